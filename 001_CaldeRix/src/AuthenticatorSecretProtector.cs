/*
 * Encrypts TOTP secrets for storage and reads them back. Protect derives 64 key bytes with PBKDF2
 * from the database password, a 32-byte pepper file and a random salt. It encrypts with
 * AES-256-CBC using the first 32 bytes and signs the version byte, salt, IV and ciphertext with
 * HMAC-SHA256 using the last 32. The stored value is the prefix plus Base64 of the payload
 * followed by the MAC; UnprotectOrReadLegacy splits it the same way, checks the MAC in fixed time
 * before decrypting, and passes values without the prefix through unchanged. Every temporary
 * buffer is zeroed in a finally block.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

/// <summary>
/// Protects TOTP secrets with authenticated encryption before they are stored.
/// Legacy unprotected secrets are read back unchanged.
/// </summary>
public static class AuthenticatorSecretProtector
{
	#region "Constants & Fields"

	/// <summary>
	/// Marks an encrypted value; the version byte inside the payload must also be 1 for
	/// UnprotectOrReadLegacy to accept it.
	/// </summary>
	private const string Prefix = "totp-secret-v1:";
	private const int SaltLength = 16;
	private const int IvLength = 16;
	private const int KeyLength = 32;
	private const int MacLength = 32;
	/// <summary>
	/// PBKDF2 iteration count that DeriveKeys uses on every protect and unprotect call, so each
	/// call pays for the full derivation.
	/// </summary>
	private const int Iterations = 200000;

	#endregion

	#region "Public Methods and Subroutines"
	public static bool IsProtected(string value)
	{
		return !string.IsNullOrEmpty(value) && value.StartsWith(Prefix, StringComparison.Ordinal);
	}

	/// <summary>
	/// Null or empty input becomes an empty string, and an already protected value is returned as
	/// it is, so calling Protect twice never encrypts twice.
	/// </summary>
	public static string Protect(string clearText)
	{
		if (string.IsNullOrEmpty(clearText))
		{
			return string.Empty;
		}
		if (IsProtected(clearText))
		{
			return clearText;
		}

		byte[] clear = Encoding.UTF8.GetBytes(clearText);
		byte[] salt = new byte[SaltLength];
		byte[] iv = new byte[IvLength];
		byte[] keys = null, encryptionKey = null, macKey = null, encrypted = null, payload = null, mac = null, protectedBytes = null;
		try
		{
			using (var generator = RandomNumberGenerator.Create())
			{
				generator.GetBytes(salt);
				generator.GetBytes(iv);
			}
			keys = DeriveKeys(salt);
			encryptionKey = Slice(keys, 0, KeyLength);
			macKey = Slice(keys, KeyLength, KeyLength);
			using (var aes = Aes.Create())
			{
				aes.KeySize = 256;
				aes.Mode = CipherMode.CBC;
				aes.Padding = PaddingMode.PKCS7;
				aes.Key = encryptionKey;
				aes.IV = iv;
				using (var encryptor = aes.CreateEncryptor())
				{
					encrypted = encryptor.TransformFinalBlock(clear, 0, clear.Length);
				}
			}

			// Layout is 1 version byte, 16 salt bytes, 16 IV bytes, then the ciphertext. A
			// 32-character ASCII secret gives 48 bytes of ciphertext, because PKCS7 adds a full
			// padding block, so the payload is 81 bytes and 113 with the MAC.
			int payloadLength = 1 + SaltLength + IvLength + encrypted.Length;
			payload = new byte[payloadLength];
			payload[0] = 1;
			Buffer.BlockCopy(salt, 0, payload, 1, SaltLength);
			Buffer.BlockCopy(iv, 0, payload, 1 + SaltLength, IvLength);
			Buffer.BlockCopy(encrypted, 0, payload, 1 + SaltLength + IvLength, encrypted.Length);
			// The MAC covers the version, salt and IV as well as the ciphertext, so changing any
			// of them makes UnprotectOrReadLegacy reject the value.
			using (var hmac = new HMACSHA256(macKey))
			{
				mac = hmac.ComputeHash(payload);
			}
			protectedBytes = new byte[payload.Length + mac.Length];
			Buffer.BlockCopy(payload, 0, protectedBytes, 0, payload.Length);
			Buffer.BlockCopy(mac, 0, protectedBytes, payload.Length, mac.Length);
			return Prefix + Convert.ToBase64String(protectedBytes);
		}
		finally
		{
			Clear(clear);
			Clear(salt);
			Clear(iv);
			Clear(keys);
			Clear(encryptionKey);
			Clear(macKey);
			Clear(encrypted);
			Clear(payload);
			Clear(mac);
			Clear(protectedBytes);
		}
	}

	/// <summary>
	/// Values without the prefix are returned unchanged. A prefixed value that is truncated,
	/// altered, of another version or not valid Base64 raises CryptographicException, with a Base64
	/// error wrapped in it.
	/// </summary>
	public static string UnprotectOrReadLegacy(string storedValue)
	{
		if (string.IsNullOrEmpty(storedValue))
		{
			return string.Empty;
		}
		if (!IsProtected(storedValue))
		{
			return storedValue;
		}

		byte[] protectedBytes = null;
		byte[] payload = null;
		byte[] salt = null;
		byte[] iv = null;
		byte[] encrypted = null;
		byte[] expectedMac = null;
		byte[] actualMac = null;
		byte[] cacheKey = null;
		byte[] encryptionKey = null;
		byte[] macKey = null;
		byte[] clear = null;
		try
		{
			protectedBytes = Convert.FromBase64String(storedValue.Substring(Prefix.Length));
			// Smallest accepted shape is version, salt, IV, at least one ciphertext byte and the
			// MAC, 66 bytes in all.
			int minimumLength = 1 + SaltLength + IvLength + 1 + MacLength;
			if (protectedBytes.Length < minimumLength)
			{
				throw new CryptographicException("The stored authenticator secret is incomplete.");
			}
			int payloadLength = protectedBytes.Length - MacLength;
			payload = Slice(protectedBytes, 0, payloadLength);
			expectedMac = Slice(protectedBytes, payloadLength, MacLength);
			if (payload[0] != 1)
			{
				throw new CryptographicException("The authenticator secret version is unsupported.");
			}
			salt = Slice(payload, 1, SaltLength);
			iv = Slice(payload, 1 + SaltLength, IvLength);
			int encryptedLength = payload.Length - 1 - SaltLength - IvLength;
			encrypted = Slice(payload, 1 + SaltLength + IvLength, encryptedLength);
			cacheKey = DeriveKeys(salt);
			encryptionKey = Slice(cacheKey, 0, KeyLength);
			macKey = Slice(cacheKey, KeyLength, KeyLength);
			using (var hmac = new HMACSHA256(macKey))
			{
				actualMac = hmac.ComputeHash(payload);
			}
			// The MAC is checked before any decryption, so AES never runs on altered data.
			if (!FixedTimeEquals(expectedMac, actualMac))
			{
				throw new CryptographicException("The stored authenticator secret is invalid.");
			}
			using (var aes = Aes.Create())
			{
				aes.KeySize = 256;
				aes.Mode = CipherMode.CBC;
				aes.Padding = PaddingMode.PKCS7;
				aes.Key = encryptionKey;
				aes.IV = iv;
				using (var decryptor = aes.CreateDecryptor())
				{
					clear = decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
				}
			}
			return Encoding.UTF8.GetString(clear);
		}
		catch (FormatException ex)
		{
			throw new CryptographicException("The stored authenticator secret is invalid.", ex);
		}
		finally
		{
			Clear(protectedBytes);
			Clear(payload);
			Clear(salt);
			Clear(iv);
			Clear(encrypted);
			Clear(expectedMac);
			Clear(actualMac);
			Clear(cacheKey);
			Clear(encryptionKey);
			Clear(macKey);
			Clear(clear);
		}
	}
	/// <summary>
	/// Reads the pepper file on every call and requires exactly 32 bytes, so a missing file or
	/// wrong length makes both protect and unprotect fail. A different database password, pepper or
	/// purpose label yields different keys, and existing protected secrets then fail the MAC check.
	/// </summary>
	private static byte[] DeriveKeys(byte[] salt)
	{
		var settings = InstallationSettings.Current;
		string pepperPath = Path.Combine(InstallationSettings.GetAppDataDirectory(), settings.PepperFileName);
		byte[] pepper = File.ReadAllBytes(pepperPath);
		try
		{
			if (pepper.Length != 32)
			{
				throw new InvalidOperationException("The installation pepper is invalid.");
			}
			using (var derive = new Rfc2898DeriveBytes(
				settings.DatabasePassword + "|" + Convert.ToBase64String(pepper) + "|Allavan.Authentication.TotpSecrets.v1",
				salt,
				Iterations))
			{
				// 64 bytes: the first half is the AES key and the second half the HMAC key.
				return derive.GetBytes((KeyLength * 2));
			}
		}
		finally
		{
			Clear(pepper);
		}
	}

	private static byte[] Slice(byte[] source, int offset, int count)
	{
		byte[] result = new byte[count];
		Buffer.BlockCopy(source, offset, result, 0, count);
		return result;
	}

	/// <summary>
	/// Compares every byte up to the longer length, so timing does not show where two MACs first
	/// differ; arrays of different lengths always compare unequal.
	/// </summary>
	private static bool FixedTimeEquals(byte[] left, byte[] right)
	{
		int difference = left.Length ^ right.Length;
		int maxLength = Math.Max(left.Length, right.Length);
		for (int i = 0; i < maxLength; i++)
		{
			byte lhs = i < left.Length ? left[i] : (byte)0;
			byte rhs = i < right.Length ? right[i] : (byte)0;
			difference |= lhs ^ rhs;
		}
		return difference == 0;
	}

	/// <summary>
	/// Accepts null so the finally blocks can clear buffers that were never assigned.
	/// </summary>
	private static void Clear(byte[] bytes)
	{
		if (bytes != null)
		{
			Array.Clear(bytes, 0, bytes.Length);
		}
	}
	#endregion
}
