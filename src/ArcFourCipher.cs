/// <summary>
/// XORs the first len bytes of data in place with the key's keystream. The keystream position
/// carries across calls, so decrypting needs a new instance given the same bytes in the same order.
/// </summary>
public class ArcFourCipher
{
    private SBOX sbox;

    public ArcFourCipher(byte[] key)
    {
        sbox = new SBOX(key);
    }
    public void cipher(byte[] data, int len)
    {
        for (int c = 0; c < data.Length && c < len; c++)
        {
            data[c] = cipher(data[c]);
        }
    }
    private byte cipher(byte datum)
    {
        int c = datum;
        if (c < 0)
        {
            c += 256;
        }
        c ^= sbox.getByte();
        return (byte)c;
    }
}
