/*
 * Unit tests feed built sentences straight into a GarlaNexInterpreter, with no port, and pin the
 * checksum rules, which sentences Parse accepts or refuses, the events and properties it sets from
 * each, and the outputs of the RC4, DES and CRC-32 helpers. xUnit makes a new class instance per
 * test, so each test starts with a fresh interpreter and no handlers from other tests.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

public class ParseTests
{
    private GarlaNexInterpreter nx = new GarlaNexInterpreter();

    //チェックサム付きセンテンス作成
    private String Sentence(String body)
    {
        // Appends '*' and the computed checksum so Parse sees a valid sentence.
        return body + "*" + nx.GetChecksum(body);
    }

    [Fact]
    public void ChecksumRuleAndRefusal()
    {
        Assert.Equal("34", nx.GetChecksum("$PMSJ000"));
        // The expected value shows the checksum stops at '*', ignoring a checksum already present.
        Assert.Equal("14", nx.GetChecksum("$PMSJ811,MSJFLASH*14"));
        Assert.True(nx.IsValid("$PMSJ000*34"));
        Assert.False(nx.IsValid("$PMSJ000*35"));
        Assert.False(nx.IsValid("$PMSJ000"));
        Assert.Equal(new[] { "$PMSJ001", "000", "", "", "1" }, nx.GetWords("$PMSJ001,000,,,1*00"));
        int acks = 0;
        nx.SNP_TestAckReached += flag => acks++;
        // The '*00' checksum is wrong, so Parse is expected to refuse the line before dispatch: no
        // event fires and isSnpConnected stays false.
        Assert.False(nx.Parse("$PMSJ001,000,,,1*00"));
        Assert.Equal(0, acks);
        Assert.False(nx.isSnpConnected);
        // A valid checksum alone is not enough; an unknown header is expected to be refused.
        Assert.False(nx.Parse(Sentence("$GPGGA,1")));
    }

    [Fact]
    public void AckDispatch()
    {
        int flag = 0;
        String other = null;
        nx.SNP_TestAckReached += f => flag = f;
        nx.SNP_AckReveived += s => other = s;
        Assert.True(nx.Parse(Sentence("$PMSJ001,000,,,1")));
        Assert.Equal(1, flag);
        Assert.True(nx.isSnpConnected);
        // The same 817 ack parsed twice is expected to turn isBinaryMode on and then off again.
        nx.Parse(Sentence("$PMSJ001,817,,,1"));
        Assert.True(nx.isBinaryMode);
        nx.Parse(Sentence("$PMSJ001,817,,,1"));
        Assert.False(nx.isBinaryMode);
        // An ack for an unknown command number is expected to reach SNP_AckReveived as the whole
        // sentence, checksum included.
        nx.Parse(Sentence("$PMSJ001,999,,,1"));
        Assert.Equal(Sentence("$PMSJ001,999,,,1"), other);
    }

    [Fact]
    public void ModelAndFirmware()
    {
        Assert.True(nx.Parse(Sentence("$PHLX852,NEO2")));
        Assert.True(nx.Parse(Sentence("$PHLX861,210")));
        Assert.Equal("NEO2", nx.snpModelName);
        Assert.Equal("210", nx.fwVersion);
    }

    [Fact]
    public void MarkData()
    {
        int no = -1, gc = 0, course = 0, hole = 0, shot = 0;
        DateTime when = DateTime.MinValue;
        String lat = null, lon = null;
        nx.SNP_MarkDataReceived += (m, g, c, h, s, dt, la, lo) => { no = m; gc = g; course = c; hole = h; shot = s; when = dt; lat = la; lon = lo; };
        // Worked example: mark number 1A is hex for 26; the date field is day, month, year and the
        // time field hours, minutes, seconds; 3541.1234,N becomes 35'41.1234"N and 13941.5678,E
        // becomes 139'41.5678"E, degrees split from minutes.
        Assert.True(nx.Parse(Sentence("$PMSJ903,1A,1234,2,9,3,150626,083015,3541.1234,N,13941.5678,E")));
        Assert.Equal(new[] { 26, 1234, 2, 9, 3 }, new[] { no, gc, course, hole, shot });
        Assert.Equal(new DateTime(2026, 6, 15, 8, 30, 15), when);
        Assert.Equal("35'41.1234\"N", lat);
        Assert.Equal("139'41.5678\"E", lon);
        // Day 00 is expected to give the last day of the previous month.
        nx.Parse(Sentence("$PMSJ903,1B,1234,2,9,3,000326,235959,3541.1234,N,13941.5678,E"));
        Assert.Equal(new DateTime(2026, 2, 28, 23, 59, 59), when);
        no = -1;
        // A 903 with only mark number 0 is expected to be refused without raising the event.
        Assert.False(nx.Parse(Sentence("$PMSJ903,0")));
        Assert.Equal(-1, no);
    }

    [Fact]
    public void MarkDate()
    {
        int min = 0, max = 0;
        DateTime[] dates = null;
        int[] cts = null;
        nx.SNP_MarkDateReceived += (mi, ma, d, c) => { min = mi; max = ma; dates = d; cts = c; };
        // Min 1 and max 2C (44) are hex, followed by ten date and count pairs, eight of them zero
        // padding; month 00 is expected to give December of the previous year, count 1F is 31, and
        // padding gives count 0 and a default date.
        Assert.True(nx.Parse(Sentence("$PMSJ907,1,2C,150626,1,010026,1F" + String.Concat(new String[8].Select(x => ",000000,0")))));
        Assert.Equal(1, min);
        Assert.Equal(44, max);
        Assert.Equal(new DateTime(2026, 6, 15), dates[0]);
        Assert.Equal(new DateTime(2025, 12, 1), dates[1]);
        Assert.Equal(new[] { 1, 31, 0 }, new[] { cts[0], cts[1], cts[2] });
        Assert.Equal(default(DateTime), dates[9]);
    }

    [Fact]
    public void DeviceMessages()
    {
        int play = 0, check = 0;
        nx.SNP_PlayMarkDataReveived += (m, g, c, h, s, dt, la, lo) => play = m;
        nx.SNP_NMEA_CheckCodeReveived += () => check++;
        Assert.True(nx.Parse(Sentence("$PMSJ021,2F,1234,2,9,3,150626,083015,3541.1234,N,13941.5678,E")));
        // 021 carries a mark like 903 (2F is 47); 020 is expected to raise the check code event.
        Assert.True(nx.Parse(Sentence("$PMSJ020,5A")));
        Assert.Equal(47, play);
        Assert.Equal(1, check);
    }

    [Fact]
    public void Rc4MatchesPublishedVector()
    {
        byte[] expected = { 0xBB, 0xF3, 0x16, 0xE8, 0xD9, 0x40, 0xAF, 0x0A, 0xD3 };
        byte[] data = Encoding.ASCII.GetBytes("Plaintext!");
        // Only the first 9 of the 10 bytes are ciphered, so the tenth must stay '!'; RC4_Crypt on
        // the same 9 bytes and key must give the same output.
        new ArcFourCipher(Encoding.ASCII.GetBytes("Key")).cipher(data, 9);
        Assert.Equal(expected, data.Take(9).ToArray());
        Assert.Equal((byte)'!', data[9]);
        byte[] other = Encoding.ASCII.GetBytes("Plaintext");
        nx.RC4_Crypt(ref other, Encoding.ASCII.GetBytes("Key"));
        Assert.Equal(expected, other);
    }

    [Fact]
    public void DesRoundTripPadsWithZeros()
    {
        byte[] clear = Encoding.ASCII.GetBytes("golf course");
        // 11 bytes come back as 16 because the input is padded with zero bytes to the 8-byte DES
        // block, and decryption keeps those 5 zeros.
        byte[] enc = MyCrypt.Encrypt(clear, "secret");
        Assert.Equal(16, enc.Length);
        Assert.NotEqual(clear, enc.Take(11).ToArray());
        Assert.Equal(clear.Concat(new byte[5]).ToArray(), MyCrypt.Decrypt(enc, "secret"));
    }

    [Fact]
    public void Crc32()
    {
        Assert.Equal(0x340BC6D9UL, nx.HLX_CRC32(0xFFFFFFFF, 9, Encoding.ASCII.GetBytes("123456789")));
    }
}
