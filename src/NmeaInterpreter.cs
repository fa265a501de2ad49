/*
 * NMEA helpers that compute and check the XOR checksum and split a sentence into comma fields;
 * Parse here refuses every sentence.
 */
using System;

internal class NmeaInterpreter
{
    //データ解析(基底では扱うセンテンスなし)
    public bool Parse(String sentence)
    {
        return false;
    }
    //チェックサム検証
    public bool IsValid(String sentence)
    {
        int pos = sentence.IndexOf('*');
        // The text after '*' must equal the computed checksum exactly, as two uppercase hex
        // digits, so a sentence without '*' or with a lowercase checksum fails.
        return pos >= 0 && sentence.Substring(pos + 1) == GetChecksum(sentence);
    }
    //'*'より前をカンマで区切る
    public String[] GetWords(String sentence)
    {
        int pos = sentence.IndexOf('*');
        return (pos >= 0 ? sentence.Substring(0, pos) : sentence).Split(',');
    }
    //'$'の次から'*'(または末尾)までのXOR
    public String GetChecksum(String sentence)
    {
        int checksum = 0;
        for (int i = sentence.IndexOf('$') + 1; i < sentence.Length && sentence[i] != '*'; i++)
        {
            checksum ^= sentence[i];
        }
        return checksum.ToString("X2");
    }
}
