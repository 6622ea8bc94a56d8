using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Encrypts save, map and campaign text with AES-256-CBC and signs it with HMAC-SHA256. The layout is
/// IV (16 bytes), then the cipher text, then the MAC (32 bytes) over IV and cipher text. Both keys
/// come from the key string through SHA256, so a file reads back only under the key that wrote it.
/// </summary>
public static class Encryption
{
	private const int IvSize = 16;
	private const int MacSize = 32;

	public static byte[] Encrypt(string json, string key)
	{
		DeriveKeys(key, out byte[] encryptionKey, out byte[] macKey);
		byte[] plain = Encoding.UTF8.GetBytes(json ?? "");

		using (Aes aes = Aes.Create())
		{
			aes.Key = encryptionKey;
			aes.GenerateIV();
			byte[] cipher = aes.EncryptCbc(plain, aes.IV, PaddingMode.PKCS7);

			byte[] output = new byte[IvSize + cipher.Length + MacSize];
			Buffer.BlockCopy(aes.IV, 0, output, 0, IvSize);
			Buffer.BlockCopy(cipher, 0, output, IvSize, cipher.Length);

			byte[] mac = ComputeMac(macKey, output, IvSize + cipher.Length);
			Buffer.BlockCopy(mac, 0, output, IvSize + cipher.Length, MacSize);
			return output;
		}
	}

	/// <summary>
	/// Returns null when the data is too short, was written under another key, or was altered.
	/// </summary>
	public static string Decrypt(byte[] data, string key)
	{
		// At least one padded block of cipher text sits between the IV and the MAC.
		if (data == null || data.Length < IvSize + 16 + MacSize)
		{
			return null;
		}

		DeriveKeys(key, out byte[] encryptionKey, out byte[] macKey);
		int signedLength = data.Length - MacSize;

		byte[] expected = ComputeMac(macKey, data, signedLength);
		if (!CryptographicOperations.FixedTimeEquals(expected, new ReadOnlySpan<byte>(data, signedLength, MacSize)))
		{
			return null;
		}

		try
		{
			using (Aes aes = Aes.Create())
			{
				aes.Key = encryptionKey;
				byte[] iv = new byte[IvSize];
				Buffer.BlockCopy(data, 0, iv, 0, IvSize);
				byte[] plain = aes.DecryptCbc(new ReadOnlySpan<byte>(data, IvSize, signedLength - IvSize), iv, PaddingMode.PKCS7);
				return Encoding.UTF8.GetString(plain);
			}
		}
		catch (CryptographicException)
		{
			return null;
		}
	}

	/// <summary>
	/// The cipher key is SHA256 of the key string; the MAC key is SHA256 of the cipher key followed
	/// by the word "mac", so the two never match.
	/// </summary>
	private static void DeriveKeys(string key, out byte[] encryptionKey, out byte[] macKey)
	{
		encryptionKey = SHA256.HashData(Encoding.UTF8.GetBytes(key ?? ""));
		byte[] suffix = Encoding.UTF8.GetBytes("mac");
		byte[] macSource = new byte[encryptionKey.Length + suffix.Length];
		Buffer.BlockCopy(encryptionKey, 0, macSource, 0, encryptionKey.Length);
		Buffer.BlockCopy(suffix, 0, macSource, encryptionKey.Length, suffix.Length);
		macKey = SHA256.HashData(macSource);
	}

	private static byte[] ComputeMac(byte[] macKey, byte[] data, int length)
	{
		using (HMACSHA256 hmac = new HMACSHA256(macKey))
		{
			return hmac.ComputeHash(data, 0, length);
		}
	}
}
