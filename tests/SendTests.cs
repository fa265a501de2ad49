/*
 * Integration tests that make the interpreter write to the pc end of a linked pty pair and read
 * the exact bytes at the device end, then feed the device's acks by calling nx.Parse directly.
 * They check the text of every send and the ack-driven upload sequences: how data is cut into
 * blocks, when the next block goes out, how errors, resends and the closing sentence are handled,
 * and that a later upload starts clean. Each test builds its own pair in the constructor and
 * removes it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Xunit;

//テストが機器側を受け持つ(socatの疑似端末ペア、LD_PRELOADでptyshim)
public class SendTests : IDisposable
{
    private GarlaNexInterpreter nx = new GarlaNexInterpreter();
    private List<int> progress = new List<int>();
    private Process socat;
    private SerialPort pc;
    private SerialPort device;

    public SendTests()
    {
        // A new directory per test instance, so each socat run gets link names of its own.
        String dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        socat = Process.Start("socat", "pty,raw,echo=0,link=" + dir + "/pc pty,raw,echo=0,link=" + dir + "/device");
        // Waits up to 50 × 100 ms = 5 s for socat to create both links; if they never appear, Open
        // fails.
        for (int i = 0; i < 50 && !(File.Exists(dir + "/pc") && File.Exists(dir + "/device")); i++)
        {
            Thread.Sleep(100);
        }
        pc = Open(dir + "/pc");
        device = Open(dir + "/device");
        // A no-op handler, so this event has a subscriber.
        nx.SNP_MessageSended += m => { };
        nx.SNP_WritedProgressReached += p => progress.Add(p);
    }

    public void Dispose()
    {
        pc.Close();
        device.Close();
        socat.Kill();
    }

    private SerialPort Open(String path)
    {
        SerialPort port = new SerialPort(path, 115200);
        port.ReadTimeout = 5000;
        port.Open();
        return port;
    }

    private String Sentence(String body)
    {
        return body + "*" + nx.GetChecksum(body);
    }

    //PCが送った1センテンス(SendMessageは"\r\n"とWriteLineの改行を付ける)
    private String Read()
    {
        // ReadTo drops the terminator and gives the sentence with its checksum, throwing
        // TimeoutException after the 5 s ReadTimeout.
        return device.ReadTo("\r\n\n");
    }

    private byte[] ReadBytes(int len)
    {
        byte[] bytes = new byte[len];
        // Read can return fewer bytes than asked, so it loops until len bytes are in.
        for (int n = 0; n < len;)
        {
            n += device.Read(bytes, n, len - n);
        }
        return bytes;
    }

    private static byte[] Hex(String hex)
    {
        return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
    }

    private static byte[] Data(int len)
    {
        // Byte i is i × 7 + 3 truncated to a byte, so a block taken from the wrong offset fails
        // the comparison.
        return Enumerable.Range(0, len).Select(i => (byte)(i * 7 + 3)).ToArray();
    }

    [Fact]
    public void EachSendWritesItsSentence()
    {
        String eraseAll = null;
        nx.SNP_RomFlashEraseAllSended += m => eraseAll = m;
        nx.SendSNP_Test(pc);
        Assert.Equal("$PMSJ000*34", Read());
        nx.SendSNP_CheckModelNeo(pc);
        Assert.Equal(Sentence("$PHLX810"), Read());
        nx.SendSNP_CheckFWVer(pc);
        Assert.Equal(Sentence("$PHLX829"), Read());
        nx.SendSNP_ReqMarkData(pc, 26, 5);
        // The start 26 is expected as eight hex digits, 0000001A, while the count stays decimal.
        Assert.Equal(Sentence("$PMSJ803,0000001A,5"), Read());
        nx.SendSNP_Ack(pc, "903", "", "", 1);
        Assert.Equal(Sentence("$PMSJ001,903,,,1"), Read());
        nx.SendSNP_QueCourseData(pc, 1234);
        Assert.Equal(Sentence("$PMSJ801,1234"), Read());
        nx.SendSNP_QuePinData(pc);
        Assert.Equal(Sentence("$PMSJ802"), Read());
        nx.SendSNP_EnterFlashMode(pc);
        Assert.Equal(Sentence("$PMSJ810,MSJFLASH"), Read());
        nx.SendSNP_RomFlashErase(pc);
        Assert.Equal(Sentence("$PMSJ813,00,30"), Read());
        nx.SendSNP_RomFlashEraseAll(pc);
        Assert.Equal(Sentence("$PMSJ812"), Read());
        Assert.Equal(Sentence("$PMSJ812"), eraseAll);
        nx.SendSNP_RomFlashEnd(pc);
        Assert.Equal("$PMSJ811,MSJFLASH*14", Read());
        nx.SendSNP_SwitchBypassMode(pc);
        Assert.Equal(Sentence("$PMSJ817,1"), Read());
        nx.SendSNP_SwitchArc4Mode(pc);
        Assert.Equal(Sentence("$PMSJ819,8,594F55525F4B4559"), Read());
        // fwVersion picks the request: 151 is expected to send 019 and 150 to send 807.
        nx.fwVersion = "151";
        nx.SendSNP_ReqMarkDate(pc);
        Assert.Equal(Sentence("$PMSJ019"), Read());
        nx.fwVersion = "150";
        nx.SendSNP_ReqMarkDate(pc);
        Assert.Equal(Sentence("$PMSJ807"), Read());
    }

    [Fact]
    public void CourseUploadSendsEachBlockOnItsAck()
    {
        // 278 bytes give three blocks: 114 at 0, 114 at 114 and 50 at 228; addresses go as six hex
        // digits (000072, 0000E4) and lengths as plain hex (72, 32).
        byte[] data = Data(114 * 2 + 50);
        int written = 0;
        nx.SNP_WriteDataWrited += f => written = f;
        nx.SendSNP_QueCourseData(pc, 7);
        Read();
        nx.SendSNP_WriteData(pc, data);
        int[] addrs = { 0, 114, 228 };
        foreach (int addr in addrs)
        {
            // Waiting 300 ms with nothing pending shows each next block is sent only after the 815
            // ack with flag 3 fed here.
            if (addr > 0)
            {
                Thread.Sleep(300);
                Assert.Equal(0, device.BytesToRead);
                nx.Parse(Sentence("$PMSJ001,815,,,3"));
            }
            String[] w = nx.GetWords(Read());
            int len = Math.Min(114, data.Length - addr);
            Assert.Equal(new[] { "$PMSJ815", addr.ToString("X6"), len.ToString("X") }, w.Take(3).ToArray());
            Assert.Equal(data.Skip(addr).Take(len).ToArray(), Hex(w[3]));
        }
        // written stays 0 until the last block's ack; then a 801 ack with flag 3 is expected to go
        // to the device, with SNP_WriteDataWrited reporting 3 and progress ending at 100.
        Assert.Equal(0, written);
        nx.Parse(Sentence("$PMSJ001,815,,,3"));
        Assert.Equal(Sentence("$PMSJ001,801,,,3"), Read());
        Assert.Equal(3, written);
        Assert.Equal(100, progress.Last());
    }

    [Fact]
    public void CourseUploadStopsOnErrorAck()
    {
        int written = 0;
        nx.SNP_WriteDataWrited += f => written = f;
        nx.SendSNP_QueCourseData(pc, 7);
        Read();
        nx.SendSNP_WriteData(pc, Data(300));
        Read();
        // A flag 2 ack on the first of three blocks is expected to stop the upload: nothing more
        // is sent and written is 2.
        nx.Parse(Sentence("$PMSJ001,815,,,2"));
        Thread.Sleep(300);
        Assert.Equal(0, device.BytesToRead);
        Assert.Equal(2, written);
        //次の書き込みに前回の残りが混ざらない
        nx.SendSNP_WriteData(pc, Data(20));
        Read();
        nx.Parse(Sentence("$PMSJ001,815,,,3"));
        Assert.Equal(Sentence("$PMSJ001,801,,,3"), Read());
    }

    [Fact]
    public void FlashAfterBlockEraseEndsWithFlashEnd()
    {
        // After a block erase, the finished write is expected to end with the 811 flash end
        // sentence instead of the 801 ack.
        nx.SendSNP_EnterFlashMode(pc);
        nx.SendSNP_RomFlashErase(pc);
        Read();
        Read();
        nx.SendSNP_WriteData(pc, Data(20));
        Read();
        nx.Parse(Sentence("$PMSJ001,815,,,3"));
        Assert.Equal("$PMSJ811,MSJFLASH*14", Read());
    }

    [Fact]
    public void Arc4UploadDecryptsWithTheKeySent()
    {
        byte[] data = Data(150);
        nx.SendSNP_SwitchArc4Mode(pc);
        // The key is read from the sent 819 sentence; a new cipher for each block means every
        // 114-byte block is expected to be enciphered from the start of the key stream.
        byte[] key = Hex(nx.GetWords(Read())[2]);
        nx.SendSNP_WriteDataArc4(pc, data);
        for (int addr = 0; addr < data.Length; addr += 114)
        {
            if (addr > 0)
            {
                nx.Parse(Sentence("$PMSJ001,815,,,3"));
            }
            byte[] block = Hex(nx.GetWords(Read())[3]);
            new ArcFourCipher(key).cipher(block, block.Length);
            Assert.Equal(data.Skip(addr).Take(114).ToArray(), block);
        }
        nx.Parse(Sentence("$PMSJ001,815,,,3"));
        // After the last block, 819 with 0 is expected to leave ARC4 mode.
        Assert.Equal(Sentence("$PMSJ819,0"), Read());
    }

    [Fact]
    public void BinaryUploadResendsOnError()
    {
        byte[] data = Data(300);
        byte[] first = data.Take(250).ToArray();
        byte[] last = data.Skip(250).ToArray();
        // 300 bytes go out as blocks of 250 and 50; each header carries the address, the length in
        // decimal and the CRC-32 of that block, seeded with 0xFFFFFFFF, as eight hex digits.
        String header = Sentence("$PMSJ818,0,250," + nx.HLX_CRC32(0xFFFFFFFF, 250, first).ToString("X8"));
        nx.SendSNP_SwitchBypassMode(pc);
        Read();
        nx.SendSNP_WriteDataBinary(pc, data);
        Assert.Equal(header, Read());
        // Flag 1 lets the raw bytes follow, flag 2 repeats the same header and block, flag 3 moves
        // on, and 817 with 0 leaves bypass mode after the last block.
        nx.Parse(Sentence("$PMSJ001,818,,,1"));
        Assert.Equal(first, ReadBytes(250));
        nx.Parse(Sentence("$PMSJ001,818,,,2"));
        Assert.Equal(header, Read());
        nx.Parse(Sentence("$PMSJ001,818,,,1"));
        Assert.Equal(first, ReadBytes(250));
        nx.Parse(Sentence("$PMSJ001,818,,,3"));
        Assert.Equal(Sentence("$PMSJ818,250,50," + nx.HLX_CRC32(0xFFFFFFFF, 50, last).ToString("X8")), Read());
        nx.Parse(Sentence("$PMSJ001,818,,,1"));
        Assert.Equal(last, ReadBytes(50));
        nx.Parse(Sentence("$PMSJ001,818,,,3"));
        Assert.Equal(Sentence("$PMSJ817,0"), Read());
    }

    [Fact]
    public void BinaryUploadEndsAfterTenResendsAndNextStartsClean()
    {
        int written = 0;
        nx.SNP_WriteDataWrited += f => written = f;
        nx.SendSNP_SwitchBypassMode(pc);
        Read();
        nx.SendSNP_WriteDataBinary(pc, Data(300));
        // Eleven failed rounds, the first send and ten resends, are expected to end the upload
        // with written 2 and no further header.
        for (int i = 0; i <= 10; i++)
        {
            Read();
            nx.Parse(Sentence("$PMSJ001,818,,,1"));
            ReadBytes(250);
            nx.Parse(Sentence("$PMSJ001,818,,,2"));
        }
        Assert.Equal(2, written);
        byte[] data = Data(20);
        // The next upload must start again at address 0 with its own length and CRC, and leave
        // nothing pending after its final ack.
        nx.SendSNP_WriteDataBinary(pc, data);
        Assert.Equal(Sentence("$PMSJ818,0,20," + nx.HLX_CRC32(0xFFFFFFFF, 20, data).ToString("X8")), Read());
        nx.Parse(Sentence("$PMSJ001,818,,,1"));
        Assert.Equal(data, ReadBytes(20));
        nx.Parse(Sentence("$PMSJ001,818,,,3"));
        Assert.Equal(Sentence("$PMSJ817,0"), Read());
        Thread.Sleep(300);
        Assert.Equal(0, device.BytesToRead);
    }
}
