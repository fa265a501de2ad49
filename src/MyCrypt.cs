/*
 * Encrypts and decrypts byte arrays with DES in ECB mode with zero padding. The 8-byte key comes
 * from a UTF-8 string, so Encrypt and Decrypt must get the same string to round-trip.
 */
using System.Text;
using System.Security.Cryptography;

internal class MyCrypt
{
	public static byte[] Encrypt(byte[] clearData, string key)
	{
		DESCryptoServiceProvider des = new DESCryptoServiceProvider();
        
		byte[] tmp = Encoding.UTF8.GetBytes(key);
		// The UTF-8 bytes are cut or zero-filled to the key size, so "abc" becomes 3 bytes plus 5
		// zeros.
		des.Key = ResizeBytesArray(tmp, des.Key.Length);
		des.IV = ResizeBytesArray(tmp, des.IV.Length);
		des.Mode = CipherMode.ECB;
		// Zero padding rounds the output up to a multiple of 8 bytes, so 10 input bytes give 16.
		des.Padding = PaddingMode.Zeros;
		ICryptoTransform ct = des.CreateEncryptor();

		byte[] resultArray = ct.TransformFinalBlock(clearData, 0, clearData.Length);
		return resultArray;
	}

	public static byte[] Decrypt(byte[] encData, string key)
	{
		DESCryptoServiceProvider des = new DESCryptoServiceProvider();
		
		byte[] tmp=Encoding.UTF8.GetBytes(key);
		des.Key = ResizeBytesArray(tmp, des.Key.Length);
		des.IV = ResizeBytesArray(tmp, des.IV.Length);
		des.Mode = CipherMode.ECB;
		des.Padding = PaddingMode.Zeros;
		ICryptoTransform ct = des.CreateDecryptor();
		
		// The padding zeros are not removed, so the result can be longer than the original data.
		byte[] resultArray =ct.TransformFinalBlock(encData, 0, encData.Length);
		return resultArray;
	}

	private static byte[] ResizeBytesArray(byte[] bytes, int newSize)
	{
		byte[] newBytes = new byte[newSize];
		if (bytes.Length <= newSize)
		{
			for (int i = 0; i < bytes.Length; i++)
			{
				newBytes[i] = bytes[i];
			}
		}
		else
		{
			int j = 0;
			for (int i = 0; i < newSize; i++)
			{
				newBytes[j++] = bytes[i];
			}
		}
		return newBytes;
	}
}
