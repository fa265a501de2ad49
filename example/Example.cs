// Example: the caller's part of the library. Opens the port, sends a job, reads the device's lines,
// passes each to Parse and takes the job on from one step to the next on the device's acks.
// Example.exe <port> info|marks <start> <count>|ct|course <gcid> <file>|pin <file>|flash <file>|erase-all|bypass <file>|arc4 <file>|listen
// Example.exe des-encrypt|des-decrypt|rc4 <key> <in> <out>
using System;
using System.IO;
using System.IO.Ports;
using System.Text;

internal class Example
{
    private static SerialPort port;
    private static GarlaNexInterpreter nx = new GarlaNexInterpreter();
    /// <summary>
    /// The job name from args[1]; the flash-mode ack handler reads it to choose between a block
    /// erase and a full erase.
    /// </summary>
    private static String job;
    //書き込むデータ
    private static byte[] data;

    static void Main(String[] args)
    {
        // The three crypto commands work on files only and return before any port is opened; any
        // other first argument is taken as the port name.
        switch (args[0])
        {
            case "des-encrypt":
                File.WriteAllBytes(args[3], MyCrypt.Encrypt(File.ReadAllBytes(args[2]), args[1]));
                return;
            case "des-decrypt":
                File.WriteAllBytes(args[3], MyCrypt.Decrypt(File.ReadAllBytes(args[2]), args[1]));
                return;
            case "rc4":
                data = File.ReadAllBytes(args[2]);
                // rc4 ciphers the buffer in place over its whole length, keyed by the UTF-8 bytes
                // of args[1], then writes that same buffer out.
                new ArcFourCipher(Encoding.UTF8.GetBytes(args[1])).cipher(data, data.Length);
                File.WriteAllBytes(args[3], data);
                return;
        }
        job = args[1];
        //ファイルを書き込むジョブ
        if (args.Length == 3 || job == "course")
        {
            data = File.ReadAllBytes(args[args.Length - 1]);
        }
        port = new SerialPort(args[0], 115200);
        // Listen returns once no line arrives for this long, so 3 seconds of silence ends the
        // handshake phase and, later, the job itself.
        port.ReadTimeout = 3000;
        port.Open();
        //送信と進捗は必ず購読する
        nx.SNP_MessageSended += m => Console.WriteLine("sent " + m);
        nx.SNP_WritedProgressReached += p => Console.WriteLine("progress " + p + "%");
        nx.SNP_TestAckReached += f => Console.WriteLine("test ack " + f);
        nx.SNP_AckReveived += m => Console.WriteLine("ack " + m);
        nx.SNP_NMEA_CheckCodeReveived += () => Console.WriteLine("check code request");
        // Both mark events print through Mark, which acks with the command number of the sentence
        // received: 903 for requested marks, 021 for the other kind.
        nx.SNP_MarkDataReceived += (m, g, c, h, s, dt, la, lo) => Mark("903", m, g, c, h, s, dt, la, lo);
        nx.SNP_PlayMarkDataReveived += (m, g, c, h, s, dt, la, lo) => Mark("021", m, g, c, h, s, dt, la, lo);
        nx.SNP_MarkDateReceived += (min, max, dts, cts) =>
        {
            Console.WriteLine("CT min " + min + ", max " + max);
            // Stops at the first count that is not positive, so zero-filled trailing entries are
            // not printed.
            for (int i = 0; i < cts.Length && cts[i] > 0; i++)
            {
                Console.WriteLine("  " + dts[i].ToString("yyyy-MM-dd") + " CT " + cts[i]);
            }
        };
        nx.SNP_WriteDataWrited += f => Console.WriteLine("written, flag " + f);
        //応答で次の手順へ
        nx.SNP_QueCourseDataAckReached += f => nx.SendSNP_WriteData(port, data);
        nx.SNP_QuePinDataAckReached += f => nx.SendSNP_WriteData(port, data);
        // flash and erase-all both start here; flash erases by block and then writes data, while
        // erase-all erases everything and ends flash mode without writing.
        nx.SNP_EnterFlashModeAckReached += f =>
        {
            if (job == "flash")
            {
                nx.SendSNP_RomFlashErase(port);
            }
            else
            {
                nx.SendSNP_RomFlashEraseAll(port);
            }
        };
        nx.SNP_RomFlashEraseAckReached += f => nx.SendSNP_WriteData(port, data);
        nx.SNP_RomFlashEraseAllAckReached += f => nx.SendSNP_RomFlashEnd(port);
        nx.SNP_SwitchBypassModeAckReached += f =>
        {
            // Data goes out only if isBinaryMode is set after this ack; otherwise the job sends
            // nothing more.
            if (nx.isBinaryMode)
            {
                nx.SendSNP_WriteDataBinary(port, data);
            }
        };
        nx.SNP_SwitchArc4ModeAckReached += f => nx.SendSNP_WriteDataArc4(port, data);

        // The three handshake requests go out back to back and the first Listen collects all
        // replies, so the line printed after it shows what Parse stored from them.
        nx.SendSNP_Test(port);
        nx.SendSNP_CheckModelNeo(port);
        nx.SendSNP_CheckFWVer(port);
        Listen();
        Console.WriteLine("connected " + nx.isSnpConnected + ", model " + nx.snpModelName + ", FW " + nx.fwVersion);
        // info has no case, so it only runs the handshake and the second Listen just drains lines.
        switch (job)
        {
            case "marks":
                nx.SendSNP_ReqMarkData(port, int.Parse(args[2]), int.Parse(args[3]));
                break;
            case "ct":
                nx.SendSNP_ReqMarkDate(port);
                break;
            case "course":
                nx.SendSNP_QueCourseData(port, int.Parse(args[2]));
                break;
            case "pin":
                nx.SendSNP_QuePinData(port);
                break;
            case "flash":
            case "erase-all":
                nx.SendSNP_EnterFlashMode(port);
                break;
            case "bypass":
                nx.SendSNP_SwitchBypassMode(port);
                break;
            case "arc4":
                nx.SendSNP_SwitchArc4Mode(port);
                break;
            case "listen":
                port.ReadTimeout = 60000;
                break;
        }
        Listen();
        port.Close();
    }

    //機器が黙るまで行を読んで解析する
    private static void Listen()
    {
        // The loop ends only through the TimeoutException from ReadLine; any other exception
        // leaves Main.
        try
        {
            while (true)
            {
                String line = port.ReadLine().Trim();
                if (line.Length > 0 && nx.Parse(line) == false)
                {
                    Console.WriteLine("Parse false: " + line);
                }
            }
        }
        catch (TimeoutException)
        {
        }
    }

    //マーキングデータを表示して応答を返す
    private static void Mark(String cmd, int markNo, int gcId, int courseId, int holeNo, int shotNo, DateTime dt, String latitude, String longitude)
    {
        Console.WriteLine("mark " + markNo + ": GC " + gcId + ", course " + courseId + ", hole " + holeNo + ", shot " + shotNo + ", " + dt.ToString("yyyy-MM-dd HH:mm:ss") + ", " + latitude + " " + longitude);
        // Each mark is acked with flag 1 and two empty fields on the command it came from.
        nx.SendSNP_Ack(port, cmd, "", "", 1);
    }
}
