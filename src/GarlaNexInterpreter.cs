/*
 * Runs a serial-port conversation with a device using NMEA-0183-style '$PMSJ…' and '$PHLX…'
 * sentences: it builds and sends request sentences, parses the replies, and reports each step
 * through C# events. Parse routes an incoming sentence by its first word to a per-type parser, or
 * to the NmeaInterpreter base for anything it does not list. Bulk writes are driven by replies: a
 * send method splits the data into blocks, queues them, and subscribes a Do… method to an
 * acknowledgement event, so each matching '$PMSJ001' reply sends the next queued item until the
 * queue is empty or a reply carries an error flag. The fields r_comport, r_queue, b_queue,
 * write_num, write_mode, write_ok, isRetry, retryCount, lastMessage and lastBinary carry that
 * state between sends and replies. Every write shares them, so start a new write only after the
 * previous one has raised SNP_WriteDataWrited.
 */
using System;
using System.Collections;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows.Forms;

    /// <summary>
    /// Adds device-specific sentence handling on top of NmeaInterpreter. The base class supplies
    /// IsValid, GetWords and GetChecksum, which every parser and sender here relies on for
    /// splitting sentences and for the value after '*'.
    /// </summary>
    internal class GarlaNexInterpreter : NmeaInterpreter
    {
        //シリアルポートオブジェクト
        private SerialPort r_comport;
        //データキュー（リスト型）
        private ArrayList r_list;
        //データキュー（テキスト）
        private Queue r_queue;
        //データキュー（バイナリ）
        private Queue b_queue;
        //データキューバッファ
        private int write_num = 0;
        /// <summary>
        /// Records which request started the current exchange: 801, 802, 810, 812, 813, 817 or 819,
        /// each set by the matching Send… method. The completion branches of the three Do… methods
        /// switch on it to choose a closing sentence. It starts at 0, which selects none.
        /// </summary>
        public int write_mode = 0;
        /// <summary>
        /// Set to true by an 815 reply with flag 3, and set back to false after the first block of
        /// a text write is sent. While it is true, the block loops in SendSNP_WriteData and
        /// SendSNP_WriteDataArc4 send each newly queued block straight away instead of waiting for
        /// the next reply.
        /// </summary>
        private bool write_ok = false;

        /// <summary>
        /// Becomes true when a '000' acknowledgement arrives in ParseSNP_Ack; no method shown here
        /// sets it back to false.
        /// </summary>
        public bool isSnpConnected = false;
        /// <summary>
        /// Flipped on every '817' acknowledgement whatever its flag, so it matches the device's
        /// mode only if each 817 request gets exactly one reply.
        /// </summary>
        public bool isBinaryMode = false;

        /// <summary>
        /// Last byte block handed to SendBinary. DoSendReservedBinaryData sends it again while
        /// isRetry is set, and ParseSNP_Ack prints it to the console when the retries run out.
        /// </summary>
        private byte[] lastBinary = null;
        /// <summary>
        /// Last sentence passed to SendMessage. In a binary write this is the block header, which
        /// DoSendReservedBinaryHeader sends again on a retry.
        /// </summary>
        private String lastMessage = null;

        /// <summary>
        /// Counts consecutive '818' replies with flag 2. A flag-3 reply resets it, and the eleventh
        /// error in a row gives up on the write.
        /// </summary>
        private int retryCount = 0;
        /// <summary>
        /// True from a flag-2 '818' reply until a flag-3 reply or the retry limit. While it is set,
        /// both binary Do… methods send the last header or block again instead of taking the next
        /// one from the queues.
        /// </summary>
        private bool isRetry = false;

        /// <summary>
        /// Filled from the second word of a '$PHLX852' reply by ParseHLX_Ack; it stays empty until
        /// such a reply arrives.
        /// </summary>
        public string snpModelName = "";
        /// <summary>
        /// Filled by ParseFWVer_Ack and compared as a string with CompareTo against "150", "300"
        /// and "400" to choose request types and send delays. While it is still empty it sorts
        /// before all three, so the branch for lower versions is taken.
        /// </summary>
        public string fwVersion = "";

        //イベント創出
        #region "イベント"
        //GarlaNex SNP 送信:確認電文
        public event SNP_TestSendedEventHandler SNP_TestSended
        {
            add { testSended += value; }
            remove { testSended -= value; }
        }
        /// <summary>
        /// Private backing delegate for SNP_TestSended. The explicit add/remove accessors only
        /// combine handlers into it, and it stays null while no handler is attached; every event
        /// below follows the same pattern.
        /// </summary>
        private SNP_TestSendedEventHandler testSended;
        public delegate void SNP_TestSendedEventHandler(string message);
        //GarlaNex SNP 受信:確認電文応答
        public event SNP_TestAckReachedEventHandler SNP_TestAckReached
        {
            add { testAckReached += value; }
            remove { testAckReached -= value; }
        }
        private SNP_TestAckReachedEventHandler testAckReached;
        public delegate void SNP_TestAckReachedEventHandler(int flag);
        //GarlaNex SNP 送信:機種名/型式情報取得
        public event SNP_CheckModelNeoSendedEventHandler SNP_CheckModelNeoSended
        {
            add { checkModelNeoSended += value; }
            remove { checkModelNeoSended -= value; }
        }
        private SNP_CheckModelNeoSendedEventHandler checkModelNeoSended;
        public delegate void SNP_CheckModelNeoSendedEventHandler(string message);
        //GarlaNex SNP 受信:機種名/型式情報取得応答
        public event SNP_CheckModelNeoAckReachedEventHandler SNP_CheckModelNeoAckReached
        {
            add { checkModelNeoAckReached += value; }
            remove { checkModelNeoAckReached -= value; }
        }
        private SNP_CheckModelNeoAckReachedEventHandler checkModelNeoAckReached;
        public delegate void SNP_CheckModelNeoAckReachedEventHandler(int flag);
        //GarlaNex SNP 送信:FWバージョン情報取得
        public event SNP_CheckFWVerSendedEventHandler SNP_CheckFWVerSended
        {
            add { checkFWVerSended += value; }
            remove { checkFWVerSended -= value; }
        }
        private SNP_CheckFWVerSendedEventHandler checkFWVerSended;
        public delegate void SNP_CheckFWVerSendedEventHandler(string message);
        //GarlaNex SNP 受信:FWバージョン情報取得応答
        public event SNP_CheckFWVerAckReachedEventHandler SNP_CheckFWVerAckReached
        {
            add { checkFWVerAckReached += value; }
            remove { checkFWVerAckReached -= value; }
        }
        private SNP_CheckFWVerAckReachedEventHandler checkFWVerAckReached;
        public delegate void SNP_CheckFWVerAckReachedEventHandler(int flag);
        //GarlaNex SNP 受信:応答電文
        public event SNP_AckReveivedEventHandler SNP_AckReveived 
        {
            add { ackReveived += value; }
            remove { ackReveived -= value; }
        }
        private SNP_AckReveivedEventHandler ackReveived;
        public delegate void SNP_AckReveivedEventHandler(string message);
        //GarlaNex SNP 送信:応答電文
        public event SNP_AckSendedEventHandler SNP_AckSended 
        {
            add { ackSended += value; }
            remove { ackSended -= value; }
        }
        private SNP_AckSendedEventHandler ackSended;
        public delegate void SNP_AckSendedEventHandler(string message);
        //GarlaNex SNP 受信:NMEA-0183 受信電文チェック結果電文
        public event SNP_NMEA_CheckCodeReveivedEventHandler SNP_NMEA_CheckCodeReveived
        {
            add { nmeaCheckCodeReveived += value; }
            remove { nmeaCheckCodeReveived -= value; }
        }
        private SNP_NMEA_CheckCodeReveivedEventHandler nmeaCheckCodeReveived;
        /// <summary>
        /// Raised with no arguments: the content of the '$PMSJ020' sentence is not passed on.
        /// </summary>
        public delegate void SNP_NMEA_CheckCodeReveivedEventHandler();
        //GarlaNex SNP 受信:プレーマーキング済みデータフォーマット出力
        public event SNP_PlayMarkDataReveivedEventHandler SNP_PlayMarkDataReveived
        {
            add { playMarkDataReveived += value; }
            remove { playMarkDataReveived -= value; }
        }
        private SNP_PlayMarkDataReveivedEventHandler playMarkDataReveived;
        /// <summary>
        /// markNo comes from a hex field and the four ids from decimal fields. The date and time
        /// are combined into one DateTime, and latitude and longitude arrive as display strings,
        /// not numbers.
        /// </summary>
        public delegate void SNP_PlayMarkDataReveivedEventHandler(int markNo, int gcId, int courseId, int holeNo, int shotNo, DateTime dt, string latitude, string longitude);
        // GarlaNex SNP 送信: プレーマーキング済みデータフォーマット出力応答
        public event SNP_PlayMarkDataAckSendedEventHandler SNP_PlayMarkDataAckSended
        {
            add { playMarkDataAckSended += value; }
            remove { playMarkDataAckSended -= value; }
        }
        private SNP_PlayMarkDataAckSendedEventHandler playMarkDataAckSended;
        public delegate void SNP_PlayMarkDataAckSendedEventHandler(string message);
        //GarlaNex SNP 送信:コースデータ受信要求
        public event SNP_QueCourseDataSendedEventHandler SNP_QueCourseDataSended
        {
            add { queCourseDataSended += value; }
            remove { queCourseDataSended -= value; }
        }
        private SNP_QueCourseDataSendedEventHandler queCourseDataSended;
        public delegate void SNP_QueCourseDataSendedEventHandler(string message);
        //GarlaNex SNP 受信:コースデータ受信要求応答
        public event SNP_QueCourseDataAckReachedEventHandler SNP_QueCourseDataAckReached
        {
            add { queCourseDataAckReached += value; }
            remove { queCourseDataAckReached -= value; }
        }
        private SNP_QueCourseDataAckReachedEventHandler queCourseDataAckReached;
        public delegate void SNP_QueCourseDataAckReachedEventHandler(int flag);
        //GarlaNex SNP 送信:フラッシュ化準備指示
        public event SNP_EnterFlashModeSendedEventHandler SNP_EnterFlashModeSended
        {
            add { enterFlashModeSended += value; }
            remove { enterFlashModeSended -= value; }
        }
        private SNP_EnterFlashModeSendedEventHandler enterFlashModeSended;
        public delegate void SNP_EnterFlashModeSendedEventHandler(string message);
        //GarlaNex SNP 受信:フラッシュ化準備応答電文
        public event SNP_EnterFlashModeAckReachedEventHandler SNP_EnterFlashModeAckReached
        {
            add { enterFlashModeAckReached += value; }
            remove { enterFlashModeAckReached -= value; }
        }
        private SNP_EnterFlashModeAckReachedEventHandler enterFlashModeAckReached;
        public delegate void SNP_EnterFlashModeAckReachedEventHandler(int flag);
        //GarlaNex SNP 送信:ROM領域消去指示(ブロック)
        public event SNP_RomFlashEraseSendedEventHandler SNP_RomFlashEraseSended
        {
            add { romFlashEraseSended += value; }
            remove { romFlashEraseSended -= value; }
        }
        private SNP_RomFlashEraseSendedEventHandler romFlashEraseSended;
        public delegate void SNP_RomFlashEraseSendedEventHandler(string message);
        //GarlaNex SNP 受信:ROM領域消去応答(ブロック)
        public event SNP_RomFlashEraseAckReachedEventHandler SNP_RomFlashEraseAckReached
        {
            add { romFlashEraseAckReached += value; }
            remove { romFlashEraseAckReached -= value; }
        }
        private SNP_RomFlashEraseAckReachedEventHandler romFlashEraseAckReached;
        public delegate void SNP_RomFlashEraseAckReachedEventHandler(int flag);
        //GarlaNex SNP 送信:ROM領域消去指示(全域)
        public event SNP_RomFlashEraseAllSendedEventHandler SNP_RomFlashEraseAllSended
        {
            add { romFlashEraseAllSended += value; }
            remove { romFlashEraseAllSended -= value; }
        }
        private SNP_RomFlashEraseAllSendedEventHandler romFlashEraseAllSended;
        public delegate void SNP_RomFlashEraseAllSendedEventHandler(string message);
        //GarlaNex SNP 受信:ROM領域消去応答(全域)
        public event SNP_RomFlashEraseAllAckReachedEventHandler SNP_RomFlashEraseAllAckReached
        {
            add { romFlashEraseAllAckReached += value; }
            remove { romFlashEraseAllAckReached -= value; }
        }
        private SNP_RomFlashEraseAllAckReachedEventHandler romFlashEraseAllAckReached;
        public delegate void SNP_RomFlashEraseAllAckReachedEventHandler(int flag);
        //GarlaNex SNP 送信: フラッシュ化終了電文
        public event SNP_RomFlashEndEventHandler SNP_RomFlashEnd
        {
            add{romFlashEnd += value;}
            remove{romFlashEnd -= value;}
        }
        private SNP_RomFlashEndEventHandler romFlashEnd;
        public delegate void SNP_RomFlashEndEventHandler(string message);
        //GarlaNex SNP 送信:シリアル通信透過モードへの移行指示
        public event SNP_SwitchBypassModeSendedEventHandler SNP_SwitchBypassModeSended
        {
            add { switchBypassModeSended += value; }
            remove { switchBypassModeSended -= value; }
        }
        private SNP_SwitchBypassModeSendedEventHandler switchBypassModeSended;
        public delegate void SNP_SwitchBypassModeSendedEventHandler(string message);
        //GarlaNex SNP 受信:シリアル通信透過モードへの移行応答
        public event SNP_SwitchBypassModeAckReachedEventHandler SNP_SwitchBypassModeAckReached
        {
            add { switchBypassModeAckReached += value; }
            remove { switchBypassModeAckReached -= value; }
        }
        private SNP_SwitchBypassModeAckReachedEventHandler switchBypassModeAckReached;
        public delegate void SNP_SwitchBypassModeAckReachedEventHandler(int flag);
        //GarlaNex SNP 送信: シリアル通信透過モード終了通知
        public event SNP_SwitchBypassModeEndEventHandler SNP_SwitchBypassModeEnd
        {
            add { switchBypassModeEnd += value; }
            remove { switchBypassModeEnd -= value; }
        }
        private SNP_SwitchBypassModeEndEventHandler switchBypassModeEnd;
        public delegate void SNP_SwitchBypassModeEndEventHandler(string message);
        //GarlaNex SNP 送信:ARC4アルゴリズム使用への移行指示
        public event SNP_SwitchArc4ModeSendedEventHandler SNP_SwitchArc4ModeSended
        {
            add { switchArc4ModeSended += value; }
            remove { switchArc4ModeSended -= value; }
        }
        private SNP_SwitchArc4ModeSendedEventHandler switchArc4ModeSended;
        public delegate void SNP_SwitchArc4ModeSendedEventHandler(string message);
        //GarlaNex SNP 受信:ARC4アルゴリズム使用への移行応答
        public event SNP_SwitchArc4ModeAckReachedEventHandler SNP_SwitchArc4ModeAckReached
        {
            add { switchArc4ModeAckReached += value; }
            remove { switchArc4ModeAckReached -= value; }
        }
        private SNP_SwitchArc4ModeAckReachedEventHandler switchArc4ModeAckReached;
        public delegate void SNP_SwitchArc4ModeAckReachedEventHandler(int flag);
        //GarlaNex SNP 送信: ARC4アルゴリズム使用への移行終了通知
        public event SNP_SwitchArc4ModeEndEventHandler SNP_SwitchArc4ModeEnd
        {
            add { switchArc4ModeEnd += value; }
            remove { switchArc4ModeEnd -= value; }
        }
        private SNP_SwitchArc4ModeEndEventHandler switchArc4ModeEnd;
        public delegate void SNP_SwitchArc4ModeEndEventHandler(string message);
        //GarlaNex SNP 送信:PIN配置データ受信要求
        public event SNP_QuePinDataSendedEventHandler SNP_QuePinDataSended
        {
            add { quePinDataSended += value; }
            remove { quePinDataSended -= value; }
        }
        private SNP_QuePinDataSendedEventHandler quePinDataSended;
        public delegate void SNP_QuePinDataSendedEventHandler(string message);
        //GarlaNex SNP 送信:書き込みデータ送信
        public event SNP_WriteDataWritedEventHandler SNP_WriteDataWrited
        {
            add { writeDataWrited += value; }
            remove { writeDataWrited -= value; }
        }
        private SNP_WriteDataWritedEventHandler writeDataWrited;
        /// <summary>
        /// Receives the flag that ended a write: 3 when the last block was acknowledged, or the
        /// error or header flag that stopped it early.
        /// </summary>
        public delegate void SNP_WriteDataWritedEventHandler(int flag);
        //GarlaNex SNP 受信:PIN配置データ受信要求応答
        public event SNP_QuePinDataAckReachedEventHandler SNP_QuePinDataAckReached
        {
            add { quePinDataAckReached += value; }
            remove { quePinDataAckReached -= value; }
        }
        private SNP_QuePinDataAckReachedEventHandler quePinDataAckReached;
        public delegate void SNP_QuePinDataAckReachedEventHandler(int flag);
        //GarlaNex SNP 送信:マーキングデータ受信要求
        public event SNP_ReqMarkDataSendedEventHandler SNP_ReqMarkDataSended
        {
            add { reqMarkDataSended += value; }
            remove { reqMarkDataSended -= value; }
        }
        private SNP_ReqMarkDataSendedEventHandler reqMarkDataSended;
        public delegate void SNP_ReqMarkDataSendedEventHandler(string message);
        //GarlaNex SNP 送信:マーキングデータ応答電文
        public event SNP_MarkDataAckSendedEventHandler SNP_MarkDataAckSended
        {
            add { markDataAckSended += value; }
            remove { markDataAckSended -= value; }
        }
        private SNP_MarkDataAckSendedEventHandler markDataAckSended;
        public delegate void SNP_MarkDataAckSendedEventHandler(string message);
        //GarlaNex SNP 送信:検索CT情報出力要求
        public event SNP_ReqMarkDateSendedEventHandler SNP_ReqMarkDateSended
        {
            add { reqMarkDateSended += value; }
            remove { reqMarkDateSended -= value; }
        }
        private SNP_ReqMarkDateSendedEventHandler reqMarkDateSended;
        public delegate void SNP_ReqMarkDateSendedEventHandler(string message);
        //GarlaNex SNP 送信: 書き込み前準備完了指示
        public event SNP_MessageSendedEventHandler SNP_MessageSended
        {
            add { messageSended += value; }
            remove { messageSended -= value; }
        }
        private SNP_MessageSendedEventHandler messageSended;
        public delegate void SNP_MessageSendedEventHandler(string message);
        //GarlaNex SNP 送信:書き込みデータ
        public event SNP_WriteSendedEventHandler SNP_WriteSended
        {
            add { writeSended += value; }
            remove { writeSended -= value; }
        }
        private SNP_WriteSendedEventHandler writeSended;
        public delegate void SNP_WriteSendedEventHandler(string message);
        //GarlaNex SNP 受信:書き込みデータ応答電文
        public event SNP_WriteAckReachedEventHandler SNP_WriteAckReached
        {
            add{writeAckReached += value;}
            remove{writeAckReached -= value;}
        }
        private SNP_WriteAckReachedEventHandler writeAckReached;
        public delegate void SNP_WriteAckReachedEventHandler(int flag);
        //GarlaNex SNP 送信:書き込みデータ BINARY Header送信
        public event SNP_WriteHeaderSendedEventHandler SNP_WriteHeaderSended
        {
            add { writeHeaderSended += value; }
            remove { writeHeaderSended -= value; }
        }
        private SNP_WriteHeaderSendedEventHandler writeHeaderSended;
        public delegate void SNP_WriteHeaderSendedEventHandler(string message);
        //GarlaNex SNP 受信:書き込みデータ BINARY Header応答
        public event SNP_WriteHeaderAckReachedEventHandler SNP_WriteHeaderAckReached
        {
            add { writeHeaderAckReached += value; }
            remove { writeHeaderAckReached -= value; }
        }
        private SNP_WriteHeaderAckReachedEventHandler writeHeaderAckReached;
        public delegate void SNP_WriteHeaderAckReachedEventHandler(int flag);
        //GarlaNex SNP 送信:書き込みデータ BINARY
        public event SNP_WriteBinarySendedEventHandler SNP_WriteBinarySended
        {
            add { writeBinarySended += value; }
            remove { writeBinarySended -= value; }
        }
        private SNP_WriteBinarySendedEventHandler writeBinarySended;
        public delegate void SNP_WriteBinarySendedEventHandler(string message);
        //GarlaNex SNP 受信:書き込みデータ BINARY応答
        public event SNP_WriteBinaryAckReachedEventHandler SNP_WriteBinaryAckReached
        {
            add { writeBinaryAckReached += value; }
            remove { writeBinaryAckReached -= value; }
        }
        private SNP_WriteBinaryAckReachedEventHandler writeBinaryAckReached;
        public delegate void SNP_WriteBinaryAckReachedEventHandler(int flag);
        //GarlaNex SNP 検出:データ転送完了
        public event SNP_WritedProgressReachedEventHandler SNP_WritedProgressReached
        {
            add { writedProgressReached += value; }
            remove { writedProgressReached -= value; }
        }
        private SNP_WritedProgressReachedEventHandler writedProgressReached;
        /// <summary>
        /// Receives a whole-number percentage from 0 to 100, computed from how many queued items
        /// have gone out against write_num.
        /// </summary>
        public delegate void SNP_WritedProgressReachedEventHandler(int progress);
        //GarlaNex SNP 受信:マーキングデータ情報(任意)
        public event SNP_MarkDataReceivedEventHandler SNP_MarkDataReceived
        {
            add { markDataReceived += value; }
            remove { markDataReceived -= value; }
        }
        private SNP_MarkDataReceivedEventHandler markDataReceived;
        public delegate void SNP_MarkDataReceivedEventHandler(int markNo, int gcId, int courseId, int holeNo, int shotNo, DateTime dt, string latitude, string longitude);
        //GarlaNex SNP 受信:検索CT情報出力
        public event SNP_MarkDateReceivedEventHandler SNP_MarkDateReceived
        {
            add { markDateReceived += value; }
            remove { markDateReceived -= value; }
        }
        private SNP_MarkDateReceivedEventHandler markDateReceived;
        /// <summary>
        /// Both arrays always have ten entries. A slot whose date field has a zero year keeps
        /// DateTime's default value and a CT of 0.
        /// </summary>
        public delegate void SNP_MarkDateReceivedEventHandler(int minCT, int maxCT, DateTime[] dts, int[] cts);
        #endregion
        /// <summary>
        /// Creates the queues once. Later writes reuse the same instances, which are emptied when a
        /// write completes or the retry limit is reached.
        /// </summary>
        public GarlaNexInterpreter()
            : base()
        {
            r_list = new ArrayList();
            r_queue = new Queue();
            b_queue = new Queue();
        }
        //データ解析
        public bool Parse(String sentence)
        {
            // Acceptance is left to the base class IsValid, so a sentence it rejects is dropped
            // before any event fires.
            if (IsValid(sentence) == false)
            {
                return false;
            }
            else
            //送信元センテンス識別
            {
                // The first word is the sentence identifier. For example, '$PMSJ001,815,…' goes to
                // ParseSNP_Ack, and a standard sentence whose identifier is not listed goes to
                // base.Parse.
                switch (GetWords(sentence)[0])
                {
                    //GarlaNex SNP 応答電文取得
                    case "$PMSJ001":
                        return ParseSNP_Ack(sentence);
                    //GarlaNex SNP NMEA-0183 受信及びチェックサム値検出、返却用電文トリガ取得
                    case "$PMSJ020":
                        return ParseSNP_NMEA_CheckCode(sentence);
                    //GarlaNex SNP プレーマーキング済みデータフォーマット出力トリガ取得
                    case "$PMSJ021":
                        return ParseSNP_PlayMarkData(sentence);
                    //GarlaNex マーキングデータ情報(任意)受信
                    case "$PMSJ903":
                        return ParseSNP_MarkData(sentence);
                    //GarlaNex 検索CT情報出力受信
                    case "$PMSJ907":
                        return ParseSNP_MarkDate(sentence);
                    //GarlaNex SNP モデルタイプ受信
                    case "$PHLX852":
                        // '$PHLX852' and '$PHLX861' are reported through the same event pairs as
                        // SendSNP_CheckModelNeo and SendSNP_CheckFWVer respectively.
                        return ParseHLX_Ack(sentence);
                    //GarlaNex SNP FWバージョン情報取得応答
                    case "$PHLX861":
                        return ParseFWVer_Ack(sentence);
                    default:
                        return base.Parse(sentence);
                }
            }
        }
        
        //GarlaNex SNP 応答電文取得解析処理
        public bool ParseSNP_Ack(String sentence)
        {
            // Replies follow the layout SendSNP_Ack builds: words[1] names the command being
            // answered and words[4] carries its flag. Each case reads the flag with int.Parse, so
            // a non-numeric flag throws FormatException instead of returning false.
            String[] words = this.GetWords(sentence);
            //FLAGがどれか
            if (words[1] != null)
            {
                switch (words[1])
                {
                    //確認電文
                    case "000":
                        if (testAckReached != null)
                        {
                            // The handler receives the flag before isSnpConnected is set, so a
                            // handler that reads the field during the call still sees the previous
                            // value.
                            testAckReached(int.Parse(words[4]));
                        }
                        this.isSnpConnected = true;
                        return true;
                    //コースデータ受信要求
                    case "801":
                        if (queCourseDataAckReached != null)
                        {
                            this.queCourseDataAckReached(int.Parse(words[4]));
                        }
                        return true;
                    //PIN配置データ受信要求
                    case "802":
                        if (quePinDataAckReached != null)
                        {
                            this.quePinDataAckReached(int.Parse(words[4]));
                        }
                        return true;
                    //フラッシュ化準備指示
                    case "810":
                        if (enterFlashModeAckReached != null)
                        {
                            this.enterFlashModeAckReached(int.Parse(words[4]));
                        }
                        return true;
                    //ROM領域消去指示(全域)
                    case "812":
                        if (romFlashEraseAllAckReached != null)
                        {
                            this.romFlashEraseAllAckReached(int.Parse(words[4]));
                        }
                        return true;
                    //ROM領域消去指示(ブロック)
                    case "813":
                        if (romFlashEraseAckReached != null)
                        {
                            this.romFlashEraseAckReached(int.Parse(words[4]));
                        }
                        return true;
                    //データ書き込み
                    case "815":
                        // For example, '$PMSJ001,815,…,…,3' sets write_ok and passes 3 to
                        // writeAckReached. During a text write that handler is
                        // DoSendReservedMessage, which sends the next block; any other flag
                        // reaches it as well and ends the write.
                        if (int.Parse(words[4]) == 3) { //書き込みが最終ブロックならフラグをかえす
                            write_ok = true;
                        }
                        if (writeAckReached != null)
                        {
                            this.writeAckReached(int.Parse(words[4]));
                        }
                        return true;
                    //シリアル通信透過モードへの移行指示
                    case "817":
                        // The flag is not consulted here: every 817 reply inverts isBinaryMode.
                        if (this.isBinaryMode == true)
                        {
                            this.isBinaryMode = false;
                        }
                        else
                        {
                            this.isBinaryMode = true;
                        }
                        if (switchBypassModeAckReached != null)
                        {
                            this.switchBypassModeAckReached(int.Parse(words[4]));
                        }
                        return true;
                    //バイナリデータ応答受信
                    case "818":
                        // 818 replies steer the binary write. Flag 1 acknowledges a header and,
                        // through writeHeaderAckReached, triggers DoSendReservedBinaryData. Flag 3
                        // acknowledges a data block and, through writeBinaryAckReached, triggers
                        // DoSendReservedBinaryHeader for the next block. Flag 2 reports an error.
                        // Any other flag value raises nothing.
                        switch (int.Parse(words[4]))
                        {
                            case 1:
                                if (writeHeaderAckReached != null)
                                {
                                    this.writeHeaderAckReached(int.Parse(words[4]));
                                }
                                break;
                            case 3:
                                // Clearing the retry state before raising the event makes
                                // DoSendReservedBinaryHeader take the next header from r_queue
                                // instead of sending the old one again.
                                this.isRetry = false;
                                this.retryCount = 0;
                                if (writeBinaryAckReached != null)
                                {
                                    this.writeBinaryAckReached(int.Parse(words[4]));
                                }
                                break;
                            case 2:
                                // isRetry is set before the event is raised, so
                                // DoSendReservedBinaryHeader sends lastMessage again instead of
                                // dequeuing, and the header acknowledgement that follows sends
                                // lastBinary again.
                                this.isRetry = true;
                                retryCount++;
                                Console.WriteLine("Write error received. Retry No."+this.retryCount);
                                // The limit is reached on the eleventh consecutive error. The
                                // failed block's byte values are printed to the console as a
                                // comma-separated list. Once the queues are emptied, the flag-2
                                // event below finds nothing left, so no closing sentence is sent.
                                if (retryCount > 10)
                                {
                                    for (int i = 0; i < this.lastBinary.Length; i++)
                                    {
                                        Console.Write(this.lastBinary[i] + ",");
                                    }
                                    //再送上限:残りを捨ててフラグ2で終了
                                    this.isRetry = false;
                                    this.retryCount = 0;
                                    this.r_queue.Clear();
                                    this.b_queue.Clear();
                                }
                                if (writeBinaryAckReached != null)
                                {
                                    this.writeBinaryAckReached(int.Parse(words[4]));
                                }
                                break;

                        }
                        return true;
                    //ARC4アルゴリズム使用への移行指示
                    case "819":
                        if (switchArc4ModeAckReached != null)
                        {
                            this.switchArc4ModeAckReached(int.Parse(words[4]));
                        }
                        return true;
                    default:
                        // An unrecognised command code is passed to ackReveived with the whole
                        // sentence, and the method returns false, which Parse returns to its own
                        // caller.
                        if (ackReveived != null)
                        {
                            ackReveived(sentence);
                        }
                        break;
                }
                return false;
            }
            return false;
        }
        //GarlaNex SNP 機種名/型式情報取得応答解析処理
        public bool ParseHLX_Ack(String sentence)
        {
            String[] words = this.GetWords(sentence);
            //FLAGがどれか
            if (words[1] != null)
            {
                // Any non-null second word is taken as the model name. The event carries a fixed
                // flag of 1, so handlers read the value from snpModelName.
                this.snpModelName = words[1];
                if (checkModelNeoAckReached != null)
                {
                    checkModelNeoAckReached(1);
                }
                return true;
            }
            return false;
        }
        //GarlaNex SNP FWバージョン情報取得応答解析処理
        public bool ParseFWVer_Ack(String sentence)
        {
            String[] words = this.GetWords(sentence);
            //FLAGがどれか
            if (words[1] != null)
            {
                // Same pattern as ParseHLX_Ack: the value goes to fwVersion, which later decides
                // request types and delays, and the event carries a fixed 1. The version is also
                // printed to the console.
                this.fwVersion = words[1];
                if (checkFWVerAckReached != null)
                {
                    checkFWVerAckReached(1);
                }
                Console.WriteLine("FW:" + this.fwVersion);
                return true;
            }
            return false;
        }
        //GarlaNex SNP NMEA-0183受信及びチェックサム値検出、応答電文作成要求解析処理
        public bool ParseSNP_NMEA_CheckCode(String sentence)
        {
            // The sentence is not examined beyond its identifier, and true is returned even when
            // no handler is attached.
            if (nmeaCheckCodeReveived != null)
            {
                nmeaCheckCodeReveived();
            }
            return true;
        }
        //GarlaNex SNP プレーマーキング済みデータフォーマット出力処理 
        public bool ParseSNP_PlayMarkData(String sentence)
        {
            // Fields by position: words[1] is a hex mark number, words[2] to words[5] are decimal
            // ids, words[6] is the date as ddmmyy, words[7] is the time as hhmmss with whole
            // seconds, and words[8]/[9] and words[10]/[11] are latitude and longitude, each with
            // its hemisphere. Short or non-numeric fields throw from Substring or int.Parse
            // instead of returning false.
            String[] words = this.GetWords(sentence);
            DateTime dt;
            // The year is everything after the fourth character plus 2000, so a field ending in
            // '07' gives 2007. The month is characters 2–3 and the day is characters 0–1.
            int year = int.Parse(words[6].Substring(4)) + 2000;
            int month = int.Parse(words[6].Substring(2, 2));
            int day = int.Parse(words[6].Substring(0, 2));
            //対象時刻が2000-01-00となる場合の対策
            if (day == 0)
            {
                // DateTime rejects day 0, so the first of the month is built and one day
                // subtracted, which gives the last day of the previous month. Day 00 of month 03
                // lands on the 28th or 29th of month 02, and month 01 rolls back into the previous
                // year. A month of 00 still makes the DateTime constructor throw here, whereas
                // ParseSNP_MarkDate maps it to December.
                dt = new DateTime(year, month, 1, int.Parse(words[7].Substring(0, 2)), int.Parse(words[7].Substring(2, 2)), int.Parse(words[7].Substring(4)));
                dt = dt.AddDays(-1);
            }
            else
            {
                dt = new DateTime(year, month, day, int.Parse(words[7].Substring(0, 2)), int.Parse(words[7].Substring(2, 2)), int.Parse(words[7].Substring(4)));
            }
            String pos_lat;
            // The digits are kept as received and only marks are inserted: words[8] '1234.5678'
            // with words[9] 'N' becomes 12'34.5678"N, that is two degree digits followed by the
            // minutes.
            pos_lat = words[8].Substring(0, 2) + "'";
            pos_lat = pos_lat + words[8].Substring(2) + "\"";
            pos_lat = pos_lat + words[9];
            String pos_lon;
            // Longitude takes three degree digits: '12345.6789' with 'E' becomes 123'45.6789"E.
            pos_lon = words[10].Substring(0, 3) + "'";
            pos_lon = pos_lon + words[10].Substring(3) + "\"";
            pos_lon = pos_lon + words[11];
            if(playMarkDataReveived != null)
            {
                // words[1] is parsed as hex, so '0000001A' gives mark number 26; the other four
                // ids are parsed as decimal.
                playMarkDataReveived(Convert.ToInt32(words[1],16), int.Parse(words[2]), int.Parse(words[3]), int.Parse(words[4]), int.Parse(words[5]), dt, pos_lat, pos_lon);
            }
            return true;
        }
        // GarlaNex マーキングデータ情報(任意)受信解析処理 
        public bool ParseSNP_MarkData(String sentence)
        {
            String[] words = this.GetWords(sentence);
            // A mark number of zero is rejected before any date parsing, so that sentence raises
            // no event and Parse returns false.
            if (Convert.ToInt32(words[1],16) == 0)
            {
                return false;
            }
            // From here on the parsing matches ParseSNP_PlayMarkData field for field, including
            // the day-00 handling; only the event raised differs.
            DateTime dt;
            int year = int.Parse(words[6].Substring(4)) + 2000;
            int month = int.Parse(words[6].Substring(2, 2));
            int day = int.Parse(words[6].Substring(0, 2));
            //対象時刻が2000-01-00となる場合の対策
            if (day == 0)
            {
                dt = new DateTime(year, month, 1, int.Parse(words[7].Substring(0, 2)), int.Parse(words[7].Substring(2, 2)), int.Parse(words[7].Substring(4)));
                dt = dt.AddDays(-1);
            }
            else
            {
                dt = new DateTime(year, month, day, int.Parse(words[7].Substring(0, 2)), int.Parse(words[7].Substring(2, 2)), int.Parse(words[7].Substring(4)));
            }
            String pos_lat;
            pos_lat = words[8].Substring(0, 2) + "'";
            pos_lat = pos_lat + words[8].Substring(2) + "\"";
            pos_lat = pos_lat + words[9];
            String pos_lon;
            pos_lon = words[10].Substring(0, 3) + "'";
            pos_lon = pos_lon + words[10].Substring(3) + "\"";
            pos_lon = pos_lon + words[11];
            if (markDataReceived != null)
            {
                markDataReceived(Convert.ToInt32(words[1], 16), int.Parse(words[2]), int.Parse(words[3]), int.Parse(words[4]), int.Parse(words[5]), dt, pos_lat, pos_lon);
            }
            return true;
        }
        // GarlaNex 検索CT情報出力受信解析処理 
        public bool ParseSNP_MarkDate(String sentence)
        {
            String[] words = this.GetWords(sentence);
            // minCT and maxCT are hex. From words[3] on come ten date/CT pairs: pair i uses
            // words[2i+3] for the date as ddmmyy and words[2i+4] for a hex CT, so pair 9 uses
            // words[21] and words[22].
            int minCT = Convert.ToInt32(words[1], 16);
            int maxCT = Convert.ToInt32(words[2], 16);
            DateTime[] dts = new DateTime[10];
            int[] cts = new int[10];
            for (int i = 0; i < 10; i++)
            {
                // A zero year marks an empty slot, which keeps its default values. Only the date
                // is stored, with no time of day.
                if (int.Parse(words[(i * 2) + 3].Substring(4)) > 0)
                {
                    int year = int.Parse(words[(i * 2) + 3].Substring(4)) + 2000;
                    int month = int.Parse(words[(i * 2) + 3].Substring(2, 2));
                    int day = int.Parse(words[(i * 2) + 3].Substring(0, 2));
                    //対象時刻が2000-01-00となる場合の対策
                    if (month == 0)
                    {
                        // Month 00 is mapped to December of the previous year before the day
                        // check, so month 00 with day 00 ends up on the 30th of November of that
                        // previous year, and month 00 with day 15 on the 15th of December.
                        year = year - 1; //年を1年前に戻す。
                        month = 12; //月を12月に
                    }
                    if (day == 0)
                    {
                        dts[i] = new DateTime(year, month, 1);
                        dts[i] = dts[i].AddDays(-1);
                    }
                    else
                    {
                        dts[i] = new DateTime(year, month, day);
                    }
                    // The CT of each pair is hex: '1F' gives 31.
                    cts[i] = Convert.ToInt32(words[(i * 2) + 4], 16);
                }
            }
            if (markDateReceived != null)
            {
                markDateReceived(minCT, maxCT, dts, cts);
            }
            return true;
        }
        //GarlaNex SNPメッセージ送信メソッド
        public bool SendMessage(SerialPort comport, String sentence)
        {
            // On a closed port nothing is sent, no event fires, lastMessage keeps its old value
            // and false is returned. SerialPort.WriteLine adds the port's NewLine after the text,
            // so each line ends with the explicit "\r\n" followed by NewLine.
            if (comport.IsOpen == true)
            {
                comport.WriteLine(sentence + "\r\n");
                // messageSended fires for every sentence, including queued blocks and closing
                // sentences, in addition to any step-specific event the caller raises. lastMessage
                // is set after the write, so a retry sends exactly this sentence again.
                messageSended(sentence);
                this.lastMessage = sentence;
                return true;
            }
            return false;
        }
        //GarlaNex SNPバイナリメッセージ送信メソッド
        public bool SendBinary(SerialPort comport, byte[] bin)
        {
            // Writes raw bytes with no framing or checksum of its own; the '$PMSJ818' header sent
            // before it carries the size and the CRC. An exception from the port is printed and
            // turned into false, and lastBinary changes only after a write that succeeded.
            try
            {
                if (comport.IsOpen == true)
                {
                    comport.Write(bin, 0, bin.Length);
                    this.lastBinary = bin;
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                return false;
            }
        }
        //GarlaNex SNP 確認電文送信メソッド
        public void SendSNP_Test(SerialPort comport)
        {
            //メッセージ作成
            String message;
            // The checksum is part of the literal rather than computed by GetChecksum, so any
            // change to the sentence text needs the value after '*' changed to match.
            message = "$PMSJ000*34";
            // The result of SendMessage is ignored, so testSended fires whether or not the port
            // was open. The other Send… methods below follow the same pattern.
            SendMessage(comport, message);
            if (testSended != null)
            {
                testSended(message);
            }
        }
        //GarlaNex SNP 機種名/型式情報取得送信メソッド
        public void SendSNP_CheckModelNeo(SerialPort comport)
        {
            //メッセージ作成
            String message;
            // The text before '*' is passed to GetChecksum from the base class to produce the
            // value after it.
            message = "$PHLX810*" + this.GetChecksum("$PHLX810");
            SendMessage(comport, message);
            if (checkModelNeoSended != null)
            {
                checkModelNeoSended(message);
            }
        }
        //GarlaNex SNP FWバージョン情報取得送信メソッド
        public void SendSNP_CheckFWVer(SerialPort comport)
        {
            //メッセージ作成
            String message;
            message = "$PHLX829*" + this.GetChecksum("$PHLX829");
            SendMessage(comport, message);
            if (checkFWVerSended != null)
            {
                checkFWVerSended(message);
            }
        }
        //GarlaNex SNP フラッシュ化終了送信メソッド
        public void SendSNP_RomFlashEnd(SerialPort comport)
        {
            //メッセージ作成
            String message;
            // A fixed sentence with a literal checksum. It is sent as the closing sentence after a
            // finished write whose write_mode is 810, 813 or 815.
            message = "$PMSJ811,MSJFLASH*14";
            SendMessage(comport, message);
            if (romFlashEnd != null)
            {
                romFlashEnd(message);
            }
        }
        //GarlaNex SNP 透過モード終了送信メソッド
        public void SendSNP_SwitchBypassModeEnd(SerialPort comport)
        {
            //メッセージ作成
            String message;
            // Closing sentence for a write started after SendSNP_SwitchBypassMode, which sent
            // ',1'. The ',0' form is built here and then checksummed.
            message = "$PMSJ817,0";
            message = message + "*" + GetChecksum(message);
            SendMessage(comport, message);
            if (switchBypassModeEnd != null)
            {
                switchBypassModeEnd(message);
            }
        }
        //GarlaNex SNP ARC4終了送信メソッド
        public void SendSNP_SwitchArc4ModeEnd(SerialPort comport)
        {
            //メッセージ作成
            String message;
            // Closing sentence for a write started after SendSNP_SwitchArc4Mode, built the same
            // way as the bypass-mode one.
            message = "$PMSJ819,0";
            message = message + "*" + GetChecksum(message);
            SendMessage(comport, message);
            if (switchArc4ModeEnd != null)
            {
                switchArc4ModeEnd(message);
            }
        }
        //GarlaNex SNP 応答電文送信メソッド
        public bool SendSNP_Ack(SerialPort comport, String cmd, String datablock, String blockno, int flag)
        {
            //メッセージ作成
            String message = "$PMSJ001";
            // Fields are joined as given, so empty datablock and blockno produce empty fields: cmd
            // '801' with flag 3 gives '$PMSJ001,801,,,3' before the checksum is appended.
            message = message + "," + cmd + "," + datablock + "," + blockno + "," + flag;
            message = message + "*" + GetChecksum(message);
            //メッセージ送信
            SendMessage(comport, message);
            // The sentence is sent for every cmd value; cmd only picks the event that reports it.
            // An unlisted code still raises ackSended but returns false, while '001' raises the
            // same event and returns true.
            switch (cmd)
            {
                //コースデータ受信要求
                case "001":
                    if (ackSended != null)
                    {
                        this.ackSended(message);
                    }
                    break;
                //プレーマーキング済みデータフォーマット出力
                case "021":
                    if (playMarkDataAckSended != null)
                    {
                        this.playMarkDataAckSended(message);
                    }
                    break;
                //マーキングデータ情報(任意)
                case "903":
                    if (markDataAckSended != null)
                    {
                        this.markDataAckSended(message);
                    }
                    break;
                default:
                    if (ackSended != null)
                    {
                        this.ackSended(message);
                    }
                    return false;
            }
            return true;
        }
        //GarlaNex SNP コースデータ受信要求送信メソッド
        public bool SendSNP_QueCourseData(SerialPort comport, int gcid)
        {
            //メッセージ作成
            String message = "$PMSJ801";
            // gcid is written in decimal. write_mode 801 later makes a finished text or binary
            // write close with SendSNP_Ack using cmd '801' and flag 3.
            message = message + "," + gcid;
            write_mode = 801;
            message = message + "*" + GetChecksum(message);
            //メッセージ送信
            SendMessage(comport, message);
            if (queCourseDataSended != null)
            {
                queCourseDataSended(message);
            }
            return true;
        }
        //GarlaNex SNP PIN配置データ受信要求送信メソッド
        public bool SendSNP_QuePinData(SerialPort comport)
        {
            //メッセージ作成
            String message = "$PMSJ802";
            // Mode 802 closes the same way as 801, with an '801' acknowledgement and flag 3.
            write_mode = 802;
            message = message + "*" + GetChecksum(message);
            //メッセージ送信
            SendMessage(comport, message);
            if (quePinDataSended != null)
            {
                quePinDataSended(message);
            }
            return true;
        }
        //GarlaNex SNP フラッシュ化準備指示送信メソッド
        public bool SendSNP_EnterFlashMode(SerialPort comport)
        {
            //メッセージ作成
            String message = "$PMSJ810";
            message = message + ",MSJFLASH";
            // write_mode 810 makes the following write close with SendSNP_RomFlashEnd after a
            // one-second pause.
            write_mode = 810;
            message = message + "*" + GetChecksum(message);
            //メッセージ送信
            SendMessage(comport, message);
            if (enterFlashModeSended != null)
            {
                enterFlashModeSended(message);
            }
            return true;
        }
        //GarlaNex SNP ROM領域消去指示(全域)送信メソッド
        public bool SendSNP_RomFlashEraseAll(SerialPort comport)
        {
            //メッセージ作成
            String message = "$PMSJ812";
            // None of the completion switches has a case for 812, so a write that follows this
            // request ends without a closing sentence.
            write_mode = 812;
            message = message + "*" + GetChecksum(message);
            //メッセージ送信
            SendMessage(comport, message);
            if (romFlashEraseAllSended != null)
            {
                romFlashEraseAllSended(message);
            }
            return true;
        }
        //GarlaNex SNP ROM領域消去指示(ブロック)送信メソッド
        public bool SendSNP_RomFlashErase(SerialPort comport)
        {
            //メッセージ作成
            String message = "$PMSJ813";
            // The two fields are fixed values. Mode 813 closes with SendSNP_RomFlashEnd, the same
            // as 810.
            message = message + ",00,30";
            write_mode = 813;
            message = message + "*" + GetChecksum(message);
            //メッセージ送信
            SendMessage(comport, message);
            if (romFlashEraseSended != null)
            {
                romFlashEraseSended(message);
            }
            return true;
        }
        //GarlaNex SNP シリアル通信透過モードへの移行指示送信メソッド
        public bool SendSNP_SwitchBypassMode(SerialPort comport)
        {
            //メッセージ作成
            String message = "$PMSJ817";
            message = message + ",1";
            // Mode 817 makes the following write close with SendSNP_SwitchBypassModeEnd after a
            // one-second pause. The reply to this request toggles isBinaryMode in ParseSNP_Ack.
            write_mode = 817;
            message = message + "*" + GetChecksum(message);
            //メッセージ送信
            SendMessage(comport, message);
            if (switchBypassModeSended != null)
            {
                switchBypassModeSended(message);
            }
            return true;
        }
        //GarlaNex SNP ARC4アルゴリズム使用への移行指示送信メソッド
        public bool SendSNP_SwitchArc4Mode(SerialPort comport)
        {
            //メッセージ作成
            String message = "$PMSJ819,8,594F55525F4B4559";
            // The parameters are a fixed literal. Mode 819 makes the following write close with
            // SendSNP_SwitchArc4ModeEnd after a one-second pause.
            write_mode = 819;
            message = message + "*" + GetChecksum(message);
            //メッセージ送信
            SendMessage(comport, message);
            if (switchArc4ModeSended != null)
            {
                switchArc4ModeSended(message);
            }
            return true;
        }
        //GarlaNex SNP 書き込みデータ送信メソッド
        public bool SendSNP_WriteData(SerialPort comport, byte[] data)
        {
            //メッセージ作成
            String command = "$PMSJ815";
            // The subscription that follows makes each 815 reply send one queued block until
            // DoSendReservedMessage removes it. Every call adds another subscription, so start a
            // new write only after SNP_WriteDataWrited has reported the previous one.
            String message;
            //繰り返し枠
            writeAckReached += new SNP_WriteAckReachedEventHandler(DoSendReservedMessage);
            //キューのデータをDoSendReservedMessageに送るため変数でポートを保持
            r_comport = comport;
            int sendcnt = 0;
            //ブロック毎にデータを転送
            int block_size = 114;
            //データサイズを見て端数を収める
            int n = 0;
            // Blocks are 114 bytes, and each becomes 228 hex characters. Example with 300 bytes:
            // offset 000000 size 72, offset 000072 size 72, offset 0000E4 size 48. The offset and
            // size fields are hex too: 114 is 0x72 and the final 72 bytes are 0x48.
            for (int dcnt = 0; dcnt < data.Length; )
            {
                //データサイズを見て端数を収める
                n = (data.Length - dcnt) > block_size ? block_size : (data.Length - dcnt);
                //書き込み先データアドレス
                message = command + "," + String.Format("{0,6:X6}", dcnt);
                //書き込みサイズ
                message = message + "," + String.Format("{0,0:X}", n);
                //データブロック
                message = message + ",";
                for (sendcnt = dcnt; sendcnt < dcnt + block_size && sendcnt < data.Length; sendcnt++)
                {
                    // Each byte becomes two upper-case hex digits, so 0x0A is written as 0A.
                    message = message + String.Format("{0,2:X2}", data[sendcnt]);
                }
                message = message + "*" + GetChecksum(message);
                //メッセージ送信
                if (dcnt == 0)
                {
                    // Only the first block is sent directly. It starts the reply-driven chain, and
                    // its 815 reply sends the second block from r_queue.
                    this.SendMessage(comport, message);
                    // Progress starts at 0, or goes straight to 100 when one block holds all the
                    // data.
                    if (data.Length <= block_size)
                    {
                        writedProgressReached(100);
                    }
                    else
                    {
                        writedProgressReached(0);
                    }
                    // write_ok is cleared only after the first block is sent, so a true value left
                    // over from an earlier write is reset here.
                    this.write_ok = false;
                }
                else
                {
                    // Later blocks wait in r_queue. If a flag-3 reply has already set write_ok,
                    // the chain is moved on at once by calling DoSendReservedMessage(3) as though
                    // another reply had arrived.
                    this.r_queue.Enqueue(message);
                    if (this.write_ok == true)
                    {
                        //空送信
                        this.DoSendReservedMessage(3);
                    }
                }
                dcnt = dcnt + block_size;
            }
            // write_num counts the queued blocks and leaves out the first one, so 300 bytes give 2
            // and the following sends report 50 and then 100. With a single block it is 0, and the
            // first reply goes straight to the completion branch without dividing.
            this.write_num = r_queue.Count;
            //メッセージ送信
            return true;
        }
        //GarlaNex SNP 書き込みデータ送信メソッド(ARC4アルゴリズム適用)
        public bool SendSNP_WriteDataArc4(SerialPort comport, byte[] data)
        {
            //メッセージ作成
            String command = "$PMSJ815";
            String message;

            //繰り返し枠
            writeAckReached += new SNP_WriteAckReachedEventHandler(DoSendReservedMessage);
            //キューのデータをDoSendReservedMessageに送るため変数でポートを保持
            r_comport = comport;

            int sendcnt = 0;
            //ブロック毎にデータを転送
            int block_size = 114;
            //データサイズを見て端数を収める
            int n = 0;
            int i = 0;
            // cdata is one 114-byte buffer reused for every block. The whole buffer is encrypted,
            // but only its first i bytes, the current block's length, are written out.
            byte[] cdata = new Byte[block_size];

            // Offsets and sizes in each sentence describe the unencrypted data. RC4 maps each byte
            // to one byte, so the hex payload has the same length as in SendSNP_WriteData.
            for (int dcnt = 0; dcnt < data.Length;)
            {
                //データサイズを見て端数を収める
                n = (data.Length - dcnt) > block_size ? block_size : (data.Length - dcnt);
                //書き込み先データアドレス
                message = command + "," + String.Format("{0,6:X6}", dcnt);
                //書き込みサイズ
                message = message + "," + String.Format("{0,0:X}", n);
                //データブロック
                message = message + ",";
                // i counts the bytes copied into cdata for this block and limits the hex loop
                // below.
                i = 0;
                for (sendcnt = dcnt; sendcnt < dcnt + block_size && sendcnt < data.Length; sendcnt++)
                {
                    cdata[i++] = data[sendcnt]; //暗号化用
                }
                //暗号化
                RC4_Crypt(ref cdata, Encoding.UTF8.GetBytes("YOUR_KEY"));
                // RC4_Crypt rebuilds its state on every call, so each block is encrypted from the
                // start of the keystream with the same key and can be decrypted on its own.
                for (int j = 0; j < i; j++)
                {
                    message = message + String.Format("{0,2:X2}", cdata[j]);
                }
                // From here on the handling matches SendSNP_WriteData: the first block is sent
                // directly and the others queue for DoSendReservedMessage.
                message = message + "*" + GetChecksum(message);
                //メッセージ送信
                if (dcnt == 0)
                {
                    this.SendMessage(comport, message);
                    if (data.Length <= block_size)
                    {
                        writedProgressReached(100);
                    }
                    else
                    {
                        writedProgressReached(0);
                    }
                    this.write_ok = false;
                }
                else
                {
                    this.r_queue.Enqueue(message);
                    if (this.write_ok == true)
                    {
                        //空送信
                        this.DoSendReservedMessage(3);
                    }

                }
                dcnt = dcnt + block_size;
            }
            this.write_num = r_queue.Count;
            //メッセージ送信
            return true;
        }
        //GarlaNex SNP 書き込みデータ バイナリヘッダーの送信
        public void DoSendReservedBinaryHeader(int flag)
        {
            // Runs first from SendSNP_WriteDataBinary, then on each flag-3 or flag-2 818 reply
            // through writeBinaryAckReached. During a retry the last header goes out again without
            // dequeuing, and no progress is reported.
            if (this.isRetry == true)
            {
                this.SendMessage(r_comport, this.lastMessage);
                if (writeHeaderSended != null)
                {
                    this.writeHeaderSended("binary header"); //Retry Binary Header
                }
            }
            else if (r_queue.Count > 0)
            {
                // Compared as strings: "410" sorts at or above "400" and waits one second before
                // each header, while "39" and an empty version sort lower and do not wait.
                if (this.fwVersion.CompareTo("400") >= 0)
                {
                    Thread.Sleep(1000);//送信データ集積待ち
                }
                String sentence = (String)r_queue.Dequeue();
                this.SendMessage(r_comport, sentence);
                // Progress counts the headers taken from r_queue: with write_num 3, the first
                // header gives (3-2)*100/3 = 33, and the next ones give 66 and 100.
                int p = (write_num - this.r_queue.Count) * 100 / write_num;
                if (writeHeaderSended != null)
                {
                    this.writeHeaderSended("binary header");
                }
                if (writedProgressReached != null)
                {
                    this.writedProgressReached(p);
                }
            }
            else
            {
                // With nothing left to send, both binary handlers are detached, so later 818
                // replies no longer drive this write. The text-write handler is not touched.
                writeHeaderAckReached -= new SNP_WriteHeaderAckReachedEventHandler(DoSendReservedBinaryData);
                writeBinaryAckReached -= new SNP_WriteBinaryAckReachedEventHandler(DoSendReservedBinaryHeader);
                // Only flag 3 sends a closing sentence chosen by write_mode: 801 and 802 send an
                // '801' acknowledgement with flag 3, 810, 813 and 815 end flash mode, 817 ends
                // bypass mode and 819 ends ARC4 mode, and the last three groups wait one second
                // first. Flag 2 after the retry limit ends the write without one.
                if (flag == 3)
                {
                    switch (this.write_mode)
                    {
                        case 801:
                        case 802:
                            this.SendSNP_Ack(r_comport, "801", "", "", 3);
                            break;
                        case 810:
                        case 813:
                        case 815:
                            System.Threading.Thread.Sleep(1000);
                            SendSNP_RomFlashEnd(r_comport);
                            break;
                        case 817:
                            System.Threading.Thread.Sleep(1000);
                            SendSNP_SwitchBypassModeEnd(r_comport);
                            break;
                        case 819:
                            System.Threading.Thread.Sleep(1000);
                            SendSNP_SwitchArc4ModeEnd(r_comport);
                            break;
                        default:
                            break;
                    }
                }
                // writeDataWrited reports the final flag whether or not a closing sentence was
                // sent.
                if (writeDataWrited != null)
                {
                    writeDataWrited(flag);
                }
            }
        }
        //GarlaNex SNP 書き込みデータ バイナリの送信
        public bool SendSNP_WriteDataBinary(SerialPort comport, byte[] data)
        {
            //メッセージ作成
            String command = "$PMSJ818";
            // The two subscriptions that follow take turns: a header acknowledgement sends that
            // block's bytes, and a block acknowledgement sends the next header.
            String message;
            //繰り返し枠
            writeHeaderAckReached += new SNP_WriteHeaderAckReachedEventHandler(DoSendReservedBinaryData);
            writeBinaryAckReached += new SNP_WriteBinaryAckReachedEventHandler(DoSendReservedBinaryHeader);
            //キューのデータをDoSendReservedBinaryHeaderに送るため変数でポートを保持
            r_comport = comport;

            int sendcnt = 0;
            //ブロック毎にデータを転送
            int block_size = 250;
            //データサイズを見て端数を収める
            int n = 0;
            // Blocks are 250 bytes. 600 bytes give headers '$PMSJ818,0,250,…',
            // '$PMSJ818,250,250,…' and '$PMSJ818,500,100,…'. Offset and size are decimal here,
            // unlike the hex fields of the 815 text write.
            for (int dcnt = 0; dcnt < data.Length;)
            {
                //データサイズを見て端数を収める
                n = (data.Length - dcnt) > block_size ? block_size : (data.Length - dcnt);
                int bc = 0;
                // bin has exactly the block's length, so the last block is not padded, and the CRC
                // covers only real data.
                byte[] bin = new byte[n];
                //バイナリデータで送る
                for (sendcnt = dcnt; sendcnt < dcnt + block_size && sendcnt < data.Length; sendcnt++)
                {
                    bin[bc++] = data[sendcnt];
                }
                // The CRC starts from 0xFFFFFFFF, and HLX_CRC32 returns the register without a
                // final inversion. X8 prints it as eight upper-case hex digits.
                ulong crc = 0xffffffff;
                //書き込み先データアドレス
                message = command + "," + String.Format("{0:D}", dcnt);
                //書き込みサイズ
                message = message + "," + String.Format("{0,0:D}", n);
                message = message + "," + String.Format("{0,8:X8}", HLX_CRC32(crc, n, bin));
                message = message + "*" + GetChecksum(message);
                //メッセージ送信
                this.r_queue.Enqueue(message);
                // Header and bytes are queued in step, so the nth header in r_queue describes the
                // nth block in b_queue. Nothing is sent inside this loop.
                this.b_queue.Enqueue(bin.Clone());
                // Progress is reported before anything is sent: 100 when the data fits in one
                // block, otherwise 0.
                if (dcnt == 0)
                {
                    if (data.Length <= block_size)
                    {
                        writedProgressReached(100);
                    }
                    else
                    {
                        writedProgressReached(0);
                    }
                    this.write_ok = false;
                }
                dcnt = dcnt + block_size;
            }
            // write_num includes the first block, because every block here, the first one too,
            // goes through the queues.
            this.write_num = b_queue.Count;
            // Sends the first header. With empty data the call goes straight to the completion
            // branch instead: the handlers are removed, the closing sentence for write_mode is
            // sent, and writeDataWrited(3) fires.
            this.DoSendReservedBinaryHeader(3);
            return true;
        }
        //GarlaNex SNPメッセージ送信メゾット(エンキューされたメッセージを送信)
        public void DoSendReservedMessage(int flag)
        {
            //書き込みエラー(フラグ3以外)なら残りを送らず終了
            if (r_queue.Count > 0 && flag == 3)
            {
                // Pause before each queued block: 1 ms when fwVersion sorts at or above "300", and
                // 110 ms otherwise, including while the version is still empty.
                if (this.fwVersion.CompareTo("300") >= 0)
                {
                    Thread.Sleep(1);//送信データ集積待ち
                }
                else
                {
                    Thread.Sleep(110);//送信データ集積待ち
                }
                String sentence = (String) r_queue.Dequeue();
                this.SendMessage(r_comport, sentence);
                // write_num leaves out the block sent directly, so with 2 queued blocks progress
                // reads 50 and then 100.
                int p = (write_num - this.r_queue.Count) * 100 / write_num;
                if (writeSended != null)
                {
                    this.writeSended(sentence);
                }
                if (writedProgressReached != null)
                {
                    this.writedProgressReached(p);
                }
            }
            else
            {
                // Reached when the queue is empty or the reply flag is not 3. The handler is
                // detached and any blocks left over are dropped, so the next write starts from an
                // empty queue.
                writeAckReached -= new SNP_WriteAckReachedEventHandler(DoSendReservedMessage);
                this.r_queue.Clear();
                // The same closing table as in DoSendReservedBinaryHeader. In a text write it is
                // reached with flag 3 only after the last queued block has been acknowledged.
                if (flag == 3)
                {
                    switch (this.write_mode)
                    {
                        case 801:
                        case 802:
                            this.SendSNP_Ack(r_comport, "801", "", "", 3);
                            break;
                        case 810:
                        case 813:
                        case 815:
                            System.Threading.Thread.Sleep(1000);
                            SendSNP_RomFlashEnd(r_comport);
                            break;
                        case 817:
                            System.Threading.Thread.Sleep(1000);
                            SendSNP_SwitchBypassModeEnd(r_comport);
                            break;
                        case 819:
                            System.Threading.Thread.Sleep(1000);
                            SendSNP_SwitchArc4ModeEnd(r_comport);
                            break;
                        default:
                            break;
                    }
                }
                if (writeDataWrited != null)
                {
                    writeDataWrited(flag);
                }
            }
        }
        //GarlaNex SNP 書き込みデータ バイナリ送信(エンキューされたデータを送信)
        public void DoSendReservedBinaryData(int flag)
        {
            // Triggered by a flag-1 818 reply through writeHeaderAckReached. During a retry the
            // bytes kept in lastBinary go out again, to match the header that
            // DoSendReservedBinaryHeader has just sent again.
            if (this.isRetry == true)
            {
                this.SendBinary(r_comport, this.lastBinary);
                if (writeBinarySended != null)
                {
                    this.writeBinarySended("binary"); //Retry Binary
                }
            }
            else if (b_queue.Count > 0)
            {
                // Blocks leave b_queue in the order SendSNP_WriteDataBinary queued them, one block
                // for each header acknowledgement.
                byte[] bin = (byte[])b_queue.Dequeue();
                this.SendBinary(r_comport, bin);
                // Progress is based on b_queue, so the header and data sends for one block report
                // the same percentage.
                int p = (write_num - this.b_queue.Count) * 100 / write_num;
                if (writeBinarySended != null)
                {
                    this.writeBinarySended("binary"); //Write Binary
                }
                if (writedProgressReached != null)
                {
                    this.writedProgressReached(p);
                }
            }
            else
            {
                // Only the header handler is detached here. writeBinaryAckReached stays attached
                // until DoSendReservedBinaryHeader finds r_queue empty and detaches both.
                writeHeaderAckReached -= new SNP_WriteHeaderAckReachedEventHandler(DoSendReservedBinaryData);
                // The same closing table as the other Do… methods. A flag-1 header acknowledgement
                // that reaches this branch does not send a closing sentence.
                if (flag == 3)
                {
                    switch (this.write_mode)
                    {
                        case 801:
                        case 802:
                            this.SendSNP_Ack(r_comport, "801", "", "", 3);
                            break;
                        case 810:
                        case 813:
                        case 815:
                            System.Threading.Thread.Sleep(1000);
                            SendSNP_RomFlashEnd(r_comport);
                            break;
                        case 817:
                            System.Threading.Thread.Sleep(1000);
                            SendSNP_SwitchBypassModeEnd(r_comport);
                            break;
                        case 819:
                            System.Threading.Thread.Sleep(1000);
                            SendSNP_SwitchArc4ModeEnd(r_comport);
                            break;
                        default:
                            break;
                    }
                }
                if (writeDataWrited != null)
                {
                    writeDataWrited(flag);
                }
            }
        }
        //GarlaNex SNPマーキングデータ要求送信
        public bool SendSNP_ReqMarkData(SerialPort comport, int startNo, int reqNum)
        {
            //メッセージ作成
            String message = "$PMSJ803";
            // startNo is written as eight hex digits and reqNum in decimal: startNo 26 with reqNum
            // 5 gives '$PMSJ803,0000001A,5'.
            message = message + "," + String.Format("{0,8:X8}", startNo);
            message = message + "," + reqNum;
            message = message + "*" + GetChecksum(message);
            //メッセージ送信
            SendMessage(comport, message);
            if (reqMarkDataSended != null)
            {
                reqMarkDataSended(message);
            }
            return true;
        }
        //GarlaNex SNP 検索CT情報取得要求送信メソッド
        public bool SendSNP_ReqMarkDate(SerialPort comport)
        {
            String message;
            // A string comparison chooses the request. A version that sorts after "150", such as
            // "200", sends '$PMSJ019'. "150" itself, versions that sort lower and an empty version
            // send '$PMSJ807'. By string order "1000" also sorts before "150".
            if (this.fwVersion.CompareTo("150") > 0)
            {
                message = "$PMSJ019";
            }
            else
            {
                message = "$PMSJ807";
            }
            message = message + "*" + GetChecksum(message);
            //メッセージ送信
            SendMessage(comport, message);
            if (reqMarkDateSended != null)
            {
                reqMarkDateSended(message);
            }
            return true;
        }

        //32ビットCRC(for SN-Pocket)
        public ulong HLX_CRC32(ulong crc, int n, byte[] c)
        {
            // Bitwise, table-free form of the reflected CRC-32 with polynomial 0xEDB88320. Each
            // byte is XORed into the low bits, then eight shift steps each fold in the polynomial
            // when the bit shifted out was 1. Only the first n bytes of c are read, so n must not
            // exceed c.Length.
            for (uint i = 0; i < n; i++)
            {
                crc ^= c[i];
                for (uint j = 0; j < 8; j++)
                {
                    if ((crc & 1) != 0)
                    {
                        crc = (crc >> 1) ^ 0xedb88320;
                    }
                    else
                    {
                        crc >>= 1;
                    }
                }
            }
            // No final XOR is applied. The result stays within 32 bits when the starting value
            // does, because each step only shifts right or XORs a 32-bit constant.
            return crc;
        }

        //RC4暗号化
        public void RC4_Crypt(ref byte[] bytes, byte[] key)
        {
            // RC4 in place: the key-scheduling loop permutes s using the key repeated out to 256
            // bytes, then the output loop makes one keystream byte per data byte and XORs it in.
            // Running it twice with the same key gives back the input.
            byte[] s = new byte[256];
            byte[] k = new byte[256];
            byte tmp;
            int i;
            int j = 0;
            //SとKを初期化
            for (i = 0; i < 256; i++)
            {
                s[i] = (byte)i;
                // The key repeats cyclically: a 5-byte key fills k with bytes 0–4, then 0–4 again,
                // and so on up to 256 entries. Only the first 256 bytes of a longer key have any
                // effect.
                k[i] = key[i % key.GetLength(0)];
            }
            //暗号化
            j = 0;
            for (i = 0; i < 256; i++)
            {
                // The modulo keeps j within 0–255, and each swap keeps s a permutation of 0–255.
                j = (j + s[i] + k[i]) % 256;
                tmp = s[i];
                s[i] = s[j];
                s[j] = tmp;
            }
            //XOR演算
            i = j = 0;
            // i and j restart at 0 and s is rebuilt on each call, so every call starts at the
            // beginning of the keystream.
            for (int x = 0; x < bytes.GetLength(0); x++)
            {
                i = (i + 1) % 256;
                j = (j + s[i]) % 256;
                tmp = s[i];
                s[i] = s[j];
                s[j] = tmp;
                int idx = (s[i] + s[j]) % 256;
                // The array is changed in place through the ref parameter and keeps its length;
                // each output byte depends only on its position and the key.
                bytes[x] = (byte)(bytes[x] ^ s[idx]);
            }
        }
    }
