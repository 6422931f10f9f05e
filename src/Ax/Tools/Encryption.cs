/*
 * Provides DES encryption of strings and bytes with a key cut or padded to 8 bytes, gzip
 * compression, and base64 BinaryFormatter deserialization. Text is turned into bytes with the
 * system ANSI code page on both the encrypt and decrypt side, so a round trip depends on matching
 * code pages. The decrypt, decompress and deserialize paths report bad input by returning the
 * input or null instead of throwing.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;

namespace Ax.Tools
{
	/// <summary>
	/// 加密类库
	/// </summary>
	public class Encryption
	{
		/// <summary>
		/// Public Constructor
		/// </summary>
		public Encryption()
		{

		}

		/// <summary>
		/// DES加密字符串
		/// </summary>
		/// <param name="plainText"></param>
		/// <param name="encrKey"></param>
		/// <returns></returns>
		public static string DESEncrypt(string plainText, string encrKey)
		{
			Byte[] plainBytes = System.Text.Encoding.Default.GetBytes(plainText);
			MemoryStream ms = DESEncrypt(plainBytes, encrKey);
			if (ms == null)
			{
				return plainText;
			}
			else
			{
				// The cipher bytes are returned as base64 text, which DESDecrypt(string) expects.
				String str = Convert.ToBase64String(ms.ToArray());
				ms.Dispose();
				return str;
			}
		}

		/// <summary>
		/// DES加密字节流
		/// </summary>
		/// <param name="plainBytes"></param>
		/// <param name="encrKey"></param>
		/// <returns></returns>
		public static MemoryStream DESEncrypt(Byte[] plainBytes, string encrKey)
		{
			byte[] rgbIV = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
			// Short keys are left-padded with spaces and only the first 8 characters are kept,
			// e.g. "abc" becomes five spaces plus "abc". Keys that differ only after the eighth
			// character therefore encrypt the same.
			encrKey = encrKey.PadLeft(8, ' ');

			MemoryStream ms = null;

			using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
			{
				// In ECB mode each 8-byte block is encrypted on its own and the IV argument has no
				// effect. The default PKCS7 padding turns 5 input bytes into 8 and 8 input bytes
				// into 16.
				des.Mode = System.Security.Cryptography.CipherMode.ECB;
				using (MemoryStream encStream = new MemoryStream())
				{
					Byte[] rgbKey = Encoding.UTF8.GetBytes(encrKey.Substring(0, 8));
					Array.Resize(ref rgbKey, 8); // 非ASCII字符的UTF-8编码超过8字节，DES密钥只取前8字节

					using (CryptoStream cryptoStream = new CryptoStream(encStream, des.CreateEncryptor(rgbKey, rgbIV), CryptoStreamMode.Write))
					{
						cryptoStream.Write(plainBytes, 0, plainBytes.Length);
						// FlushFinalBlock writes the padded last block, and encStream has to hold
						// it before it is copied.
						cryptoStream.FlushFinalBlock();
						cryptoStream.Close();
					}
					ms = new MemoryStream(encStream.ToArray());
					encStream.Close();
				}
				des.Clear();
			}
			return ms;
		}

		/// <summary>
		/// DES解密字符串
		/// </summary>
		/// <param name="cipherText"></param>
		/// <param name="decrKey"></param>
		/// <returns></returns>
		public static string DESDecrypt(string cipherText, string decrKey)
		{
			string result = null;

			byte[] buff;
			// Input that is not base64 is returned unchanged. A wrong key or bad padding also
			// returns the input. Callers therefore cannot tell undecryptable text from plain text.
			try
			{
				buff = Convert.FromBase64String(cipherText);
			}
			catch
			{
				return cipherText;
			}

			MemoryStream ms = DESDecrypt(buff, decrKey);
			if (ms == null)
			{
				return cipherText;
			}
			else
			{
				result = Encoding.Default.GetString(ms.ToArray());
				ms.Dispose();
				return result;
			}
		}

		/// <summary>
		/// DES解密成字节流
		/// </summary>
		/// <param name="cipherBytes"></param>
		/// <param name="decrKey"></param>
		/// <returns></returns>
		public static MemoryStream DESDecrypt(Byte[] cipherBytes, string decrKey)
		{
			// Must derive the key exactly as DESEncrypt does, or decryption fails and null is
			// returned.
			decrKey = decrKey.PadLeft(8, ' ');
			MemoryStream result;

			byte[] rgbIV = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };

			using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
			{
				des.Mode = System.Security.Cryptography.CipherMode.ECB;
				using (MemoryStream decStream = new MemoryStream())
				{
					Byte[] rgbKey = Encoding.UTF8.GetBytes(decrKey.Substring(0, 8));
					Array.Resize(ref rgbKey, 8); // 非ASCII字符的UTF-8编码超过8字节，DES密钥只取前8字节

					try
					{
						using (CryptoStream cryptoStream = new CryptoStream(decStream, des.CreateDecryptor(rgbKey, rgbIV), CryptoStreamMode.Write))
						{
							cryptoStream.Write(cipherBytes, 0, cipherBytes.Length);
							cryptoStream.FlushFinalBlock();
							cryptoStream.Close();
						}
					}
					catch
					{
						return null;
					}

					result = new MemoryStream(decStream.ToArray());
					decStream.Close();
				}
				des.Clear();
			}
			return result;
		}

		/// <summary>
		/// The gzip stream is closed before ToArray so its final block and trailer are written into
		/// ms.
		/// </summary>
		public static byte[] ZipCompress(byte[] data)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				using (GZipStream stream = new GZipStream(ms, CompressionMode.Compress))
				{
					stream.Write(data, 0, data.Length);
					stream.Close();

					return ms.ToArray();
				}
			}
		}

		/// <summary>
		/// Reads 512-byte chunks until Read returns 0. Any read error returns the original array,
		/// so non-gzip data passes through unchanged.
		/// </summary>
		public static byte[] ZipDecompress(byte[] data)
		{
			using (GZipStream stream = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
			{
				byte[] bytes = new byte[512];
				using (MemoryStream ms = new MemoryStream())
				{
					int leng = 0;
					try
					{
						do
						{
							leng = stream.Read(bytes, 0, 512);
							if (leng > 0)
							{
								ms.Write(bytes, 0, leng);
							}
						}
						while (leng > 0);
					}
					catch
					{
						return data;
					}

					return ms.ToArray();
				}
			}
		}

		/// <summary>
		/// Null input gives null. Text that is not valid base64 makes FromBase64String throw, and
		/// only deserialization errors inside BytesToObject become null.
		/// </summary>
		public static object Deserialize(string str)
		{
			if (str == null)
				return null;

			byte[] bytes = Convert.FromBase64String(str);

			return BytesToObject(bytes);
		}

        private static object BytesToObject(byte[] bytes)
        {
            if (bytes == null)
                return null;

            try
            {
                BinaryFormatter bf = new BinaryFormatter();
                using (MemoryStream ms = new MemoryStream(bytes))
                {
                    object obj = bf.Deserialize(ms);
                    ms.Close();

                    return obj;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
	}
}
