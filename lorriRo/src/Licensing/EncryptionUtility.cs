/*
 * Converts data between plain and Rijndael-encrypted streams, with byte-array and MemoryStream
 * helpers layered on top. Every Encrypt and Decrypt overload ends in EncryptOrDecrypt. That method
 * builds a CryptoStream through GetEncryptOrDecryptStream and then runs Streams.CopyStream in the
 * direction its flag selects. GetEncryptor and GetDecryptor return that same kind of CryptoStream
 * to callers who stream the data themselves, and those callers must dispose it.
 */
using System.IO;
using System.Security.Cryptography;
using static lorriRo.Utilities;

namespace lorriRo.Licensing
{
	internal class EncryptionUtility
	{
		internal static readonly byte[] DefaultKey = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
																0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};

		//=======================================================
		// IMPORTANT:	Maintain Encrypt() and Decrypt() functions in PAIRS!!
		//				CHANGES NEEDED:  GetDecryptor() and GetEncryptor()
		//=======================================================


		/// <summary>
		/// Lightweight encryption used to prevent people from "peeking" in our source bits files.
		/// Use Decrypt(), not DecryptToBytes(), for efficiency
		/// THIS SHOULD ONLY BE USED TO KEEP UNSOPHISTICATED HACKERS FROM PEEKING, NOT TO KEEP
		/// EMPLOYEES FROM TINKERING WITH THE DATA FILES!
		/// </summary>
		public static byte[] DecryptToBytes(byte[] key, Stream encryptedData)
		{
			// ToArray copies the whole buffer no matter where Position is, and it still works
			// after the MemoryStream has been disposed.
			return Decrypt(key, encryptedData).ToArray();
		}
		
		public static byte[] EncryptToBytes(byte[] key, Stream unencryptedData)
		{
			return Encrypt(key, unencryptedData).ToArray();
		}

		public static MemoryStream Encrypt(byte[] key, Stream unencryptedData)
		{
			// The initial capacity is 10% more than the input length, so a 1000-byte input starts
			// at 1100. The stream still grows past that if needed. Reading Length requires a
			// seekable input.
			MemoryStream destination = new MemoryStream((int)(unencryptedData.Length * 1.1));
			EncryptionUtility.Encrypt(key, unencryptedData, destination);
			return destination;
		}
		
		public static MemoryStream Decrypt(byte[] key, Stream encryptedData)
		{
			MemoryStream destination = new MemoryStream((int)(encryptedData.Length * 1.1));
			Decrypt(key, encryptedData, destination);
			return destination;
		}
		
		public static void Decrypt(byte[] key, Stream encryptedInput, Stream decryptedOutput)
		{
			EncryptOrDecrypt(key, encryptedInput, decryptedOutput, false);
		}

		public static void Encrypt(byte[] key, Stream unencryptedData, Stream encryptedOutput)
		{
			// The output stream is passed first because EncryptOrDecrypt takes the encrypted side
			// before the plain side.
			EncryptOrDecrypt(key, encryptedOutput, unencryptedData, true);
		}

		public static CryptoStream GetDecryptor(byte[] key, Stream encryptedInputStream)
		{
			return GetEncryptOrDecryptStream(key, encryptedInputStream, false);
		}

		public static CryptoStream GetEncryptor(byte[] key, Stream encryptedOutputStream)
		{
			return GetEncryptOrDecryptStream(key, encryptedOutputStream, true);
		}

		private static CryptoStream GetEncryptOrDecryptStream(byte[] key, Stream encryptedStream, bool writingToEncrypted)
		{
			// A null key falls back to DefaultKey. The same array then serves as both key and IV,
			// so its length must be a valid Rijndael size such as 16 bytes.
			if (key == null)
				key = EncryptionUtility.DefaultKey;

			RijndaelManaged rm = new RijndaelManaged();
			ICryptoTransform transform = writingToEncrypted 
				? rm.CreateEncryptor(key, key) 
				: rm.CreateDecryptor(key, key);

			// Encrypting wraps the destination for writing, and decrypting wraps the source for
			// reading.
			CryptoStreamMode mode = writingToEncrypted ? CryptoStreamMode.Write : CryptoStreamMode.Read;
			return new CryptoStream(encryptedStream, transform, mode);
		}


		public static void EncryptOrDecrypt(byte[] key, Stream encryptedStream, Stream decryptedStream, bool encryptedIsOutput)
		{
			// Disposing the CryptoStream at the end of this block also disposes the encrypted-side
			// stream it wraps.
			using (var cst = GetEncryptOrDecryptStream(key, encryptedStream, encryptedIsOutput)) {
				if (encryptedIsOutput) {
					Streams.CopyStream(decryptedStream, encryptedStream);
				}
				else {
					Streams.CopyStream(encryptedStream, decryptedStream);
				}
			}
		}
	}
}
