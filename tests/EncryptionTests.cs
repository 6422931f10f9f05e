/*
 * Fixes the behaviour of the Encryption helpers. String DES round-trips, non-ASCII text and keys
 * included, and hands the input back unchanged for a wrong key or for text that is not Base64.
 * ZipDecompress returns data it cannot decompress as it was. Deserialize rebuilds a
 * BinaryFormatter graph from Base64 and gives null for null or unparseable bytes.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Ax.Tools;
using Xunit;

namespace Ax.Tests
{
	public class EncryptionTests
	{
		[Fact]
		public void DesRoundTripsAndGivesInputBackOnWrongKeyOrText()
		{
			string cipher = Encryption.DESEncrypt("产品信息 v1.0", "key12345");
			Assert.NotEqual("产品信息 v1.0", cipher);
			Assert.Equal("产品信息 v1.0", Encryption.DESDecrypt(cipher, "key12345"));
			// A wrong key must yield the ciphertext itself, not garbage text and not an exception.
			Assert.Equal(cipher, Encryption.DESDecrypt(cipher, "otherkey"));
			Assert.Equal("not base64!", Encryption.DESDecrypt("not base64!", "key12345"));
			Assert.Equal("产品信息 v1.0", Encryption.DESDecrypt(Encryption.DESEncrypt("产品信息 v1.0", "加密密钥"), "加密密钥"));

			byte[] plain = { 0, 1, 2, 250 };
			byte[] cipherBytes = Encryption.DESEncrypt(plain, "k").ToArray();
			Assert.Equal(plain, Encryption.DESDecrypt(cipherBytes, "k").ToArray());
		}

		[Fact]
		public void ZipRoundTripsAndLeavesOtherDataAsItWas()
		{
			byte[] data = Encoding.UTF8.GetBytes(new string('a', 2000) + "end");
			byte[] zipped = Encryption.ZipCompress(data);
			// 2000 repeated 'a' plus "end" is 2003 UTF-8 bytes, and the compressed result must
			// come in below that.
			Assert.True(zipped.Length < data.Length);
			Assert.Equal(data, Encryption.ZipDecompress(zipped));

			byte[] plain = Encoding.UTF8.GetBytes("not gzip at all");
			Assert.Equal(plain, Encryption.ZipDecompress(plain));
		}

		[Fact]
		public void DeserializeGivesObjectBackAndNullForNullOrJunk()
		{
			using (MemoryStream ms = new MemoryStream())
			{
				new BinaryFormatter().Serialize(ms, new[] { "a", "b" });
				Assert.Equal(new[] { "a", "b" }, Encryption.Deserialize(Convert.ToBase64String(ms.ToArray())));
			}
			Assert.Null(Encryption.Deserialize(null));
			Assert.Null(Encryption.Deserialize(Convert.ToBase64String(new byte[] { 1, 2, 3 })));
		}
	}
}
