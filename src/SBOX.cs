/// <summary>
/// Generates the RC4 keystream. The constructor runs the key schedule, which shuffles the values
/// 0–255 using the key. Each getByte call then advances two indices and swaps two entries to
/// produce one output byte.
/// </summary>
class SBOX
{
    private byte[] sbox;
    private int idx;
    private int num;
    private int SIZE = 256;

    public SBOX(byte[] key)
    {
        initialize(key);
    }

    private void initialize(byte[] key)
    {
        sbox = new byte[SIZE];
        for (int c = 0; c < sbox.Length; c++)
        {
            sbox[c] = (byte)c;
        }
        byte[] klen = new byte[SIZE];
        for (int c = 0; c < klen.Length; c++)
        {
            // Repeats the key cyclically to 256 bytes; an empty key makes the modulo throw.
            klen[c] = key[c % key.Length];
        }
        int j = 0;
        for (int i = 0; i < sbox.Length; i++)
        {
            int k = sbox[i];
            if (k < 0)
            {
                k += SIZE;
            }
            int k1 = klen[i];
            if (k1 < 0)
            {
                k1 += SIZE;
            }
            // For example, with i=0 and key byte 3, j becomes 0+0+3=3, so entries 0 and 3 are
            // swapped.
            j = (j + k + k1) % (SIZE);
            byte temp = sbox[i];
            sbox[i] = sbox[j];
            sbox[j] = temp;
        }
        for (int i = 0; i < klen.Length; i++)
        {
            klen[i] = 0;
        }
    }

    public byte getByte()
    {
        byte c = 0;
        idx = (idx + 1) % SIZE;
        num = (num + sbox[idx]) % SIZE;
        byte temp = sbox[idx];
        sbox[idx] = sbox[num];
        sbox[num] = temp;
        c = sbox[(sbox[idx] + sbox[num]) % SIZE];
        return c;
    }

}
