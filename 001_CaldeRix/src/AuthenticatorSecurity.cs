/*
 * Creates TOTP secrets and enrolment URIs and checks six-digit codes using SHA-256 and 30-second
 * steps. TryVerifyCode decrypts the stored secret through AuthenticatorSecretProtector and reports
 * the matched time step, which AccessManagerSecurity uses to refuse codes that were already used.
 */
using System;
using System.Security.Cryptography;
using OtpNet;

/// <summary>
/// RFC 6238 TOTP helpers for access-account authenticator enrolment and verification.
/// </summary>
public static class AuthenticatorSecurity
{
	#region "Public Methods and Subroutines"
	public static string GenerateSecretKey()
	{
		// 20 random bytes returned as Base32, the form TryVerifyCode decodes after decryption.
		byte[] key = KeyGeneration.GenerateRandomKey(20);
		return Base32Encoding.ToString(key);
	}

	public static string GenerateOtpAuthUri(string issuer, string accountName, string secretKey)
	{
		string safeIssuer = Uri.EscapeDataString(issuer ?? string.Empty);
		string safeAccount = Uri.EscapeDataString(accountName ?? string.Empty);
		string safeSecret = Uri.EscapeDataString(secretKey ?? string.Empty);

		// The algorithm, digits and period in the URI match the Totp settings in TryVerifyCode; if
		// either side changes alone, enrolled apps produce codes that never verify.
		return string.Format(
			"otpauth://totp/{0}:{1}?secret={2}&issuer={0}&algorithm=SHA256&digits=6&period=30",
			safeIssuer,
			safeAccount,
			safeSecret);
	}

	public static bool VerifyCode(string storedSecretKey, string suppliedCode)
	{
		long matchedStep;
		return TryVerifyCode(storedSecretKey, suppliedCode, out matchedStep);
	}

	public static bool TryVerifyCode(string storedSecretKey, string suppliedCode, out long matchedStep)
	{
		matchedStep = -1;
		if (string.IsNullOrWhiteSpace(storedSecretKey) || string.IsNullOrWhiteSpace(suppliedCode))
		{
			return false;
		}

		// Spaces anywhere in the code are removed, so "123 456" is accepted; any other separator
		// fails the digit check.
		string normalizedCode = suppliedCode.Trim().Replace(" ", string.Empty);
		if (normalizedCode.Length != 6)
		{
			return false;
		}
		foreach (char character in normalizedCode)
		{
			if (character < '0' || character > '9')
			{
				return false;
			}
		}

		// A failure to decrypt the secret, decode it or read the pepper is reported as a non-match
		// instead of being thrown.
		try
		{
			var secretKey = Base32Encoding.ToBytes(AuthenticatorSecretProtector.UnprotectOrReadLegacy(storedSecretKey));
			var totp = new Totp(secretKey, 30, OtpHashMode.Sha256, 6);
			return totp.VerifyTotp(normalizedCode, out matchedStep, VerificationWindow.RfcSpecifiedNetworkDelay);
		}
		catch (ArgumentException)
		{
			return false;
		}
		catch (FormatException)
		{
			return false;
		}
		catch (CryptographicException)
		{
			return false;
		}
		catch (System.IO.IOException)
		{
			return false;
		}
		catch (System.InvalidOperationException)
		{
			return false;
		}
	}

	/// <summary>
	/// Counts whole 30-second steps since the Unix epoch in UTC, matching the Totp period; 65
	/// seconds past the epoch gives step 2.
	/// </summary>
	public static long GetCurrentTimeStep()
	{
		return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds / 30L;
	}
	#endregion
}
