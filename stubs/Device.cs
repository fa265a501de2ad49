// Device: a plain stand-in for the GPS golf-marking device, on the other end of a socat pty pair.
// Not the device's firmware: it answers the PC's sentences from its inputs, as README.md says.
// Device.exe <port> <marks file> <upload file> <model> <FW version>
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;

internal class Device
{
    private static SerialPort port;
    private static GarlaNexInterpreter nx = new GarlaNexInterpreter();
    private static List<String> marks;
    private static String uploadFile;
    //書き込まれたデータ
    private static MemoryStream upload = new MemoryStream();
    //ARC4の鍵(nullなら平文)
    private static byte[] key = null;

    static void Main(String[] args)
    {
        marks = File.ReadAllLines(args[1]).Where(l => l.Trim().Length > 0).ToList();
        uploadFile = args[2];
        port = new SerialPort(args[0], 115200);
        port.Open();
        //標準入力の行をPCへ送る
        new Thread(() =>
        {
            String line;
            while ((line = Console.ReadLine()) != null)
            {
                Send(line);
            }
        }) { IsBackground = true }.Start();
        while (true)
        {
            String line = port.ReadLine().Trim();
            if (line.Length == 0)
            {
                continue;
            }
            Console.WriteLine("< " + line);
            if (nx.IsValid(line) == false)
            {
                Console.WriteLine("checksum error, ignored");
                continue;
            }
            Answer(nx.GetWords(line), args[3], args[4]);
        }
    }

    //受信センテンスへの応答
    private static void Answer(String[] w, String model, String fw)
    {
        switch (w[0])
        {
            case "$PMSJ000":
                Send(Ack(w[0], 1));
                break;
            case "$PHLX810":
                Send("$PHLX852," + model);
                break;
            case "$PHLX829":
                Send("$PHLX861," + fw);
                break;
            //新しい書き込みの開始
            case "$PMSJ801":
            case "$PMSJ802":
            case "$PMSJ810":
                upload.SetLength(0);
                Send(Ack(w[0], 1));
                break;
            case "$PMSJ817":
                if (w[1] == "1")
                {
                    upload.SetLength(0);
                }
                Send(Ack(w[0], 1));
                break;
            case "$PMSJ819":
                key = w[1] == "0" ? null : Hex(w[2]);
                if (key != null)
                {
                    upload.SetLength(0);
                    Send(Ack(w[0], 1));
                }
                break;
            case "$PMSJ812":
            case "$PMSJ813":
                Send(Ack(w[0], 1));
                break;
            case "$PMSJ815":
                byte[] data = Hex(w[3]);
                if (key != null)
                {
                    new ArcFourCipher(key).cipher(data, data.Length);
                }
                Store(Convert.ToInt32(w[1], 16), data);
                Send(Ack(w[0], 3));
                break;
            case "$PMSJ818":
                ReceiveBinary(int.Parse(w[1]), int.Parse(w[2]), Convert.ToUInt64(w[3], 16));
                break;
            case "$PMSJ803":
                int start = Convert.ToInt32(w[1], 16);
                List<String> found = marks.Where(m => No(m) >= start).Take(int.Parse(w[2])).ToList();
                foreach (String m in found)
                {
                    Send("$PMSJ903," + m);
                }
                if (found.Count == 0)
                {
                    Send("$PMSJ903,0");
                }
                break;
            case "$PMSJ807":
            case "$PMSJ019":
                String message = "$PMSJ907," + marks.Select(No).DefaultIfEmpty(0).Min().ToString("X") + "," + marks.Select(No).DefaultIfEmpty(0).Max().ToString("X");
                //日付ごとの最初のマーク番号(10組)
                List<String[]> dates = marks.Select(m => m.Split(',')).GroupBy(f => f[5]).Select(g => g.First()).Take(10).ToList();
                for (int i = 0; i < 10; i++)
                {
                    message = message + (i < dates.Count ? "," + dates[i][5] + "," + dates[i][0] : ",000000,0");
                }
                Send(message);
                break;
            default:
                break;
        }
    }

    //バイナリブロック受信(CRC-32照合)
    private static void ReceiveBinary(int addr, int len, ulong crc)
    {
        //SendMessageはWriteLineで"\r\n"の後に改行をもう一つ送る
        port.ReadByte();
        Send("$PMSJ001,818,,,1");
        byte[] bin = new byte[len];
        for (int n = 0; n < len;)
        {
            n += port.Read(bin, n, len - n);
        }
        if (nx.HLX_CRC32(0xFFFFFFFF, len, bin) == crc)
        {
            Store(addr, bin);
            Send("$PMSJ001,818,,,3");
        }
        else
        {
            Send("$PMSJ001,818,,,2");
        }
    }

    private static void Store(int addr, byte[] data)
    {
        upload.Position = addr;
        upload.Write(data, 0, data.Length);
        File.WriteAllBytes(uploadFile, upload.ToArray());
    }

    private static String Ack(String command, int flag)
    {
        return "$PMSJ001," + command.Substring(5) + ",,," + flag;
    }

    private static int No(String mark)
    {
        return Convert.ToInt32(mark.Split(',')[0], 16);
    }

    private static byte[] Hex(String hex)
    {
        byte[] bytes = new byte[hex.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
        {
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        }
        return bytes;
    }

    //送信('*'がなければチェックサムを付ける)
    private static void Send(String sentence)
    {
        if (sentence.Contains("*") == false)
        {
            sentence = sentence + "*" + nx.GetChecksum(sentence);
        }
        lock (port)
        {
            port.Write(sentence + "\r\n");
        }
        Console.WriteLine("> " + sentence);
    }
}
