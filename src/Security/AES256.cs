/*
 * Encrypts and decrypts byte arrays, strings, memory streams and files with AES in CBC mode. The
 * key and IV are derived by PBKDF2 from a SHA-256 hash of a password. String, stream and file
 * methods convert their input to bytes and go through EncryptBytes or DecryptBytes, which hash the
 * password and call AES_Encrypt or AES_Decrypt. Short overloads take salt and iteration count from
 * static fields, which the constructor and properties overwrite for every caller. Separate PBKDF2
 * helpers create and compare hashes from the unhashed password.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace Bravibex.Security
{
	class AES256
	{
		/// <summary>
		/// The cipher methods read this static field rather than a parameter, so a change through
		/// KeySize affects every later encryption and decryption in the process.
		/// </summary>
		private static int keySize = 256;
		private static int blockSize = 128;
		private static int iterations = 1000;
		private static byte[] saltBytes = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

		public AES256()
		{ 
		}
		/// <summary>
		/// Each value goes through the property to a shared static field, so nothing is held per
		/// object. A salt shorter than 8 bytes is ignored and the previous salt stays.
		/// </summary>
		public AES256(int keySize, int blockSize, int iterations, byte[] saltBytes)
		{
			this.KeySize = keySize;
			this.BlockSize = blockSize;
			this.Iterations = iterations;
			this.SaltBytes = saltBytes;
		}

		public int KeySize { get{ return keySize; } set { keySize = value; } }
		public int BlockSize { get { return blockSize; } set { blockSize = value; } }
		public int Iterations { get { return iterations; } set { iterations = value; } }
		public byte[] SaltBytes
		{
			get
			{
				return saltBytes;
			}
			set
			{
				// Shorter arrays are skipped, which keeps the salt at the 8-byte minimum that
				// Rfc2898DeriveBytes accepts; a null value throws here on Length.
				if (value.Length >= 8)
				{
					saltBytes = value;
				}
			}
		}
		private static byte[] AES_Encrypt(byte[] bytesToBeEncrypted, byte[] passwordBytes, byte[] saltBytes, int iterations)
		{
			byte[] encryptedBytes = null;
			using(MemoryStream ms = new MemoryStream())
			{
				using(RijndaelManaged AES = new RijndaelManaged())
				{
					AES.KeySize = keySize;
					AES.BlockSize = blockSize;

					var key = new Rfc2898DeriveBytes(passwordBytes, saltBytes, iterations);

					// Key and IV come from one PBKDF2 output stream in order. With 256 and 128
					// bits, the first 32 bytes become the key and the next 16 the IV, and
					// AES_Decrypt draws them in the same order to match.
					AES.Key = key.GetBytes(AES.KeySize / 8);
					AES.IV = key.GetBytes(AES.BlockSize / 8);
					key.Dispose();

					AES.Mode = System.Security.Cryptography.CipherMode.CBC;

					// Disposing the CryptoStream writes the final padded block before ToArray.
					// With the default PKCS7 padding, 20 input bytes become 32 bytes of
					// ciphertext.
					using(var cs = new CryptoStream(ms, AES.CreateEncryptor(), CryptoStreamMode.Write))
					{
						cs.Write(bytesToBeEncrypted, 0, bytesToBeEncrypted.Length);
					}
					encryptedBytes = ms.ToArray();
				}
			}
			return encryptedBytes;
		}

		private static byte[] AES_Decrypt(byte[] bytesToBeDecrypted, byte[] passwordBytes, byte[] saltBytes, int iterations)
		{
			byte[] decryptedBytes = null;

			using(MemoryStream ms = new MemoryStream())
			{
				using(RijndaelManaged AES = new RijndaelManaged())
				{
					AES.KeySize = keySize;
					AES.BlockSize = blockSize;

					var key = new Rfc2898DeriveBytes(passwordBytes, saltBytes, iterations);

					AES.Key = key.GetBytes(AES.KeySize / 8);
					AES.IV = key.GetBytes(AES.BlockSize / 8);
					key.Dispose();

					AES.Mode = CipherMode.CBC;

					// Padding is checked when this stream is disposed, so a wrong password or
					// altered data usually throws here instead of returning bytes.
					using(var cs = new CryptoStream(ms, AES.CreateDecryptor(), CryptoStreamMode.Write))
					{
						cs.Write(bytesToBeDecrypted, 0, bytesToBeDecrypted.Length);
					}
					decryptedBytes = ms.ToArray();
				}
			}
			return decryptedBytes;
		}

		/// <summary>
		/// Unlike the encryption path, the raw password bytes go into PBKDF2 without the SHA-256
		/// step.
		/// </summary>
		private static byte[] GenerateHash(byte[] password, byte[] saltBytes, int iterations, int length)
		{
			using(var deriveBytes = new Rfc2898DeriveBytes(password, saltBytes, iterations))
			{
				return deriveBytes.GetBytes(length);
			}
		}
		/// <summary>
		/// Requests below 8 are raised, so GenerateSalt(4) returns 8 random bytes.
		/// </summary>
		public static byte[] GenerateSalt(int length = 8)
		{
			if (length < 8)
			{
				length = 8;
			}

			byte[] salt = new byte[length];
			using(RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
			{
				rng.GetBytes(salt);
			}
			return salt;
		}
		public static byte[] GenerateHash(string password, int length = 8)
		{
			return GenerateHash(Encoding.UTF8.GetBytes(password), saltBytes, iterations, length);
		}
		public static byte[] GenerateHash(string password, byte[] saltBytes, int iterations, int length = 8)
		{
			return GenerateHash(Encoding.UTF8.GetBytes(password), saltBytes, iterations, length);
		}
		/// <summary>
		/// Uses the shared static salt and iteration count, so it matches only hashes made with
		/// those same defaults and the same length.
		/// </summary>
		public static bool ValidateHash(byte[] hash, string password, int length = 8)
		{
			var compare = GenerateHash(password, saltBytes, iterations, length);
			if (compare.SequenceEqual(hash))
			{
				return true;
			}
			return false;
		}
		public static bool ValidateHash(byte[] hash, string password, byte[] saltBytes, int iterations, int length = 8)
		{
			var compare = GenerateHash(password, saltBytes, iterations, length);
			if (compare.SequenceEqual(hash))
			{
				return true;
			}
			return false;
		}

		//Byte methods
		public static byte[] EncryptBytes(byte[] bytesToBeEncrypted, string password)
		{
			return EncryptBytes(bytesToBeEncrypted, password, saltBytes, iterations);
		}
		public static byte[] EncryptBytes(byte[] bytesToBeEncrypted, string password, byte[] saltBytes, int iterations)
		{
			try
			{ 
				// Hash the password with SHA256
				byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
				// The 32-byte digest, not the UTF-8 text, is the PBKDF2 password, and DecryptBytes
				// hashes the same way.
				passwordBytes = SHA256.Create().ComputeHash(passwordBytes);

				return AES_Encrypt(bytesToBeEncrypted, passwordBytes, saltBytes, iterations);
			}
			catch
			{ 
				// A failure is passed on; zeros in place of the ciphertext would pass for data.
				throw;
			}
		}

		public static byte[] DecryptBytes(byte[] bytesToBeDecrypted, string password)
		{ 
			return DecryptBytes(bytesToBeDecrypted, password, saltBytes, iterations);
		}
		public static byte[] DecryptBytes(byte[] bytesToBeDecrypted, string password, byte[] saltBytes, int iterations)
		{
			try
			{
				// Hash the password with SHA256
				byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
				passwordBytes = SHA256.Create().ComputeHash(passwordBytes);

				return AES_Decrypt(bytesToBeDecrypted, passwordBytes, saltBytes, iterations);
			}
			catch
			{ 
				// A wrong password or broken data is passed on, never written out as zeros.
				throw;
			}
		}
		//string methods
		public static string EncryptString(string input, string password)
		{
			return EncryptString(input, password, saltBytes, iterations);
		}
		public static string EncryptString(string input, string password, byte[] saltBytes, int iterations)
		{
			// The ciphertext is returned as Base64 text; DecryptString reverses each step.
			return Convert.ToBase64String(EncryptBytes(Encoding.UTF8.GetBytes(input), password, saltBytes, iterations));
		}
		public static string DecryptString(string input, string password)
		{
			return DecryptString(input, password, saltBytes, iterations);
		}
		public static string DecryptString(string input, string password, byte[] saltBytes, int iterations)
		{
			// Invalid Base64 throws FormatException before any decryption.
			byte[] decryptedBytes = DecryptBytes(Convert.FromBase64String(input), password, saltBytes, iterations);
			return Encoding.UTF8.GetString(decryptedBytes);
		}
		//Stream methods
		public static MemoryStream EncryptStream(MemoryStream input, string password)
		{
			return EncryptStream(input, password, saltBytes, iterations);
		}
		public static MemoryStream EncryptStream(MemoryStream input, string password, byte[] saltBytes, int iterations)
		{
			// ToArray copies the whole buffer regardless of Position, and the new stream starts at
			// position 0.
			return new MemoryStream(EncryptBytes(input.ToArray(), password, saltBytes, iterations));
		}
		public static MemoryStream DecryptStream(MemoryStream input, string password)
		{
			return DecryptStream(input, password, saltBytes, iterations);
		}
		public static MemoryStream DecryptStream(MemoryStream input, string password, byte[] saltBytes, int iterations)
		{
			return new MemoryStream(DecryptBytes(input.ToArray(), password, saltBytes, iterations));
		}
		//File methods
		public static void EncryptFile(string inputPath, string outputPath, string password)
		{
			EncryptFile(inputPath, outputPath, password, saltBytes, iterations);
		}
		public static void EncryptFile(string inputPath, string outputPath, string password, byte[] saltBytes, int iterations)
		{
			// The whole file is held in memory, and WriteAllBytes replaces any existing file at
			// outputPath.
			byte[] encryptedBytes = EncryptBytes(File.ReadAllBytes(inputPath), password, saltBytes, iterations);
			File.WriteAllBytes(outputPath, encryptedBytes);
		}
		public static void DecryptFile(string inputPath, string outputPath, string password)
		{
			DecryptFile(inputPath, outputPath, password, saltBytes, iterations);
		}
		public static void DecryptFile(string inputPath, string outputPath, string password, byte[] saltBytes, int iterations)
		{
			// If decryption throws, nothing is written to outputPath.
			byte[] decryptedBytes = DecryptBytes(File.ReadAllBytes(inputPath), password, saltBytes, iterations);
			File.WriteAllBytes(outputPath, decryptedBytes);
		}
	}
}
