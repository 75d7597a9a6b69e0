/*
 * Encrypts a secret with AES-256 in CBC mode under a key that PBKDF2 derives on each call from the
 * installation's database password, a 32-byte pepper file and a fresh random salt. It then signs
 * the versioned payload with HMAC-SHA256 and returns it Base64-encoded behind a fixed prefix.
 * Unprotect checks the prefix, length, version byte and MAC, in that order, before it decrypts.
 * Both directions split one 64-byte derived block into an encryption key and a MAC key, so they
 * must read the same settings and pepper. Both zero their working byte arrays in finally blocks.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Protects and retrieves commerce shared secrets without storing clear text in SQLite.
/// The payload is [version byte 1][16-byte salt][16-byte IV][ciphertext][32-byte HMAC].
/// </summary>
public static class CommerceSecretProtector
{
    /// <summary>
    /// Marks values produced by Protect; Unprotect rejects any other non-empty text with an ordinal
    /// check.
    /// </summary>
    private const string Prefix = "commerce-secret-v1:";
    private const int SaltLength = 16;
    private const int IvLength = 16;
    private const int EncryptionKeyLength = 32;
    private const int MacKeyLength = 32;
    private const int MacLength = 32;
    /// <summary>
    /// Part of the key derivation, so changing it, or the derivation password format, makes every
    /// stored secret fail authentication.
    /// </summary>
    private const int Iterations = 200000;

    public static string Protect(string clearText)
    {
        // Null or empty input gives an empty string, and Unprotect maps empty back to empty, so an
        // absent secret round-trips without reading the pepper file.
        if (string.IsNullOrEmpty(clearText))
        {
            return string.Empty;
        }

        var plainBytes = Encoding.UTF8.GetBytes(clearText);
        var salt = new byte[SaltLength];
        var iv = new byte[IvLength];
        byte[] derivedKey = null;
        byte[] encryptionKey = null;
        byte[] macKey = null;
        byte[] cipherBytes = null;
        byte[] authenticated = null;
        byte[] mac = null;

        try
        {
            // The salt and IV are new for each call, so protecting the same secret twice gives
            // different outputs.
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
                rng.GetBytes(iv);
            }

            derivedKey = DeriveKey(salt);
            // The first 32 derived bytes are the AES key and the next 32 are the HMAC key.
            encryptionKey = Slice(derivedKey, 0, EncryptionKeyLength);
            macKey = Slice(derivedKey, EncryptionKeyLength, MacKeyLength);

            using (var aes = Aes.Create())
            {
                aes.KeySize = EncryptionKeyLength * 8;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = encryptionKey;
                aes.IV = iv;
                using (var encryptor = aes.CreateEncryptor())
                {
                    // PKCS7 pads up to the next 16-byte block, so a 20-byte secret gives 32 bytes
                    // of ciphertext, and a 16-byte secret also gives 32.
                    cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                }
            }

            // The layout is version byte 1 at offset 0, salt at 1, IV at 17 and ciphertext at 33.
            // The MAC covers all of these, so altering the version, salt or IV also fails
            // verification.
            authenticated = new byte[1 + SaltLength + IvLength + cipherBytes.Length];
            authenticated[0] = 1;
            Buffer.BlockCopy(salt, 0, authenticated, 1, SaltLength);
            Buffer.BlockCopy(iv, 0, authenticated, 1 + SaltLength, IvLength);
            Buffer.BlockCopy(cipherBytes, 0, authenticated, 1 + SaltLength + IvLength, cipherBytes.Length);

            using (var hmac = new HMACSHA256(macKey))
            {
                mac = hmac.ComputeHash(authenticated);
            }

            // For a 20-byte secret this is 1+16+16+32+32 = 97 bytes, which becomes 132 Base64
            // characters after the prefix.
            var output = new byte[authenticated.Length + mac.Length];
            try
            {
                Buffer.BlockCopy(authenticated, 0, output, 0, authenticated.Length);
                Buffer.BlockCopy(mac, 0, output, authenticated.Length, mac.Length);
                return Prefix + Convert.ToBase64String(output);
            }
            finally
            {
                Clear(output);
            }
        }
        finally
        {
            Clear(plainBytes);
            Clear(salt);
            Clear(iv);
            Clear(derivedKey);
            Clear(encryptionKey);
            Clear(macKey);
            Clear(cipherBytes);
            Clear(authenticated);
            Clear(mac);
        }
    }

    public static string Unprotect(string protectedText)
    {
        if (string.IsNullOrEmpty(protectedText))
        {
            return string.Empty;
        }
        if (!protectedText.StartsWith(Prefix, StringComparison.Ordinal))
        {
            throw new CryptographicException("The stored commerce secret has an unsupported format.");
        }

        byte[] combined = null;
        byte[] authenticated = null;
        byte[] actualMac = null;
        byte[] salt = null;
        byte[] iv = null;
        byte[] cipherBytes = null;
        byte[] derivedKey = null;
        byte[] encryptionKey = null;
        byte[] macKey = null;
        byte[] expectedMac = null;
        byte[] plainBytes = null;

        try
        {
            // Bad Base64 raises FormatException, which the catch below rethrows as
            // CryptographicException.
            combined = Convert.FromBase64String(protectedText.Substring(Prefix.Length));
            // At least one 16-byte AES block of ciphertext is required.
            var minimum = 1 + SaltLength + IvLength + 16 + MacLength;
            // The minimum is 1+16+16+16+32 = 81 bytes.
            if (combined.Length < minimum)
            {
                throw new CryptographicException("The stored commerce secret is incomplete.");
            }

            // The last 32 bytes are the stored MAC, and everything before them is the
            // authenticated part.
            int authenticatedLength = combined.Length - MacLength;
            authenticated = Slice(combined, 0, authenticatedLength);
            actualMac = Slice(combined, authenticatedLength, MacLength);
            if (authenticated[0] != 1)
            {
                throw new CryptographicException("The stored commerce secret version is unsupported.");
            }

            salt = Slice(authenticated, 1, SaltLength);
            iv = Slice(authenticated, 1 + SaltLength, IvLength);
            // The ciphertext is whatever follows the 33-byte header, for example 64 bytes out of a
            // 97-byte authenticated part.
            cipherBytes = Slice(authenticated, 1 + SaltLength + IvLength, authenticated.Length - 1 - SaltLength - IvLength);

            // Using the stored salt regenerates the same two keys that Protect used.
            derivedKey = DeriveKey(salt);
            encryptionKey = Slice(derivedKey, 0, EncryptionKeyLength);
            macKey = Slice(derivedKey, EncryptionKeyLength, MacKeyLength);
            using (var hmac = new HMACSHA256(macKey))
            {
                expectedMac = hmac.ComputeHash(authenticated);
            }
            // The MAC is checked before decryption, so tampered ciphertext never reaches the
            // decryptor.
            if (!FixedTimeEquals(actualMac, expectedMac))
            {
                throw new CryptographicException("The stored commerce secret could not be authenticated.");
            }

            using (var aes = Aes.Create())
            {
                aes.KeySize = EncryptionKeyLength * 8;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = encryptionKey;
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
                }
            }

            return Encoding.UTF8.GetString(plainBytes);
        }
        catch (FormatException ex)
        {
            throw new CryptographicException("The stored commerce secret is invalid.", ex);
        }
        finally
        {
            Clear(combined);
            Clear(authenticated);
            Clear(actualMac);
            Clear(salt);
            Clear(iv);
            Clear(cipherBytes);
            Clear(derivedKey);
            Clear(encryptionKey);
            Clear(macKey);
            Clear(expectedMac);
            Clear(plainBytes);
        }
    }

    /// <summary>
    /// Derives 64 bytes from the installation password, the installation pepper and a random salt.
    /// Keeping the derived bytes unpublished prevents the encryption key from being recoverable
    /// simply by reading a SQLite file or process configuration.
    /// </summary>
    private static byte[] DeriveKey(byte[] salt)
    {
        var settings = InstallationSettings.Current;
        // The pepper file is read on every derivation, so each Protect or Unprotect call depends
        // on it being present.
        var pepperPath = Path.Combine(InstallationSettings.GetAppDataDirectory(), settings.PepperFileName);
        var pepper = File.ReadAllBytes(pepperPath);
        try
        {
            // Exactly 32 bytes are required; any other length stops both protecting and
            // unprotecting.
            if (pepper.Length != 32)
            {
                throw new InvalidOperationException("The installation pepper is invalid.");
            }

            // The pepper is Base64-encoded so that arbitrary random bytes enter the derivation input losslessly.
            var derivationPassword = settings.DatabasePassword + "|" + Convert.ToBase64String(pepper) + "|Allavan.Commerce.Secrets.v1";
            using (var pbkdf2 = new Rfc2898DeriveBytes(derivationPassword, salt, Iterations))
            {
                // Returns 64 bytes, which callers split into the two keys.
                return pbkdf2.GetBytes(EncryptionKeyLength + MacKeyLength);
            }
        }
        finally
        {
            Clear(pepper);
        }
    }

    /// <summary>
    /// Copies count bytes from offset into a new array; an out-of-range request makes
    /// Buffer.BlockCopy throw.
    /// </summary>
    private static byte[] Slice(byte[] source, int offset, int count)
    {
        var output = new byte[count];
        Buffer.BlockCopy(source, offset, output, 0, count);
        return output;
    }

    /// <summary>
    /// XORing the lengths makes unequal lengths unequal, for example 32 ^ 31 = 63. The loop then
    /// runs to the longer length, padding with zero, so the running time does not depend on where
    /// the bytes first differ.
    /// </summary>
    private static bool FixedTimeEquals(byte[] left, byte[] right)
    {
        if (left == null || right == null)
        {
            return false;
        }

        int difference = left.Length ^ right.Length;
        int maximum = Math.Max(left.Length, right.Length);
        for (int i = 0; i < maximum; i++)
        {
            byte leftByte = i < left.Length ? left[i] : (byte)0;
            byte rightByte = i < right.Length ? right[i] : (byte)0;
            difference |= leftByte ^ rightByte;
        }

        return difference == 0;
    }

    /// <summary>
    /// Null is skipped because an exception can leave later arrays unassigned before the finally
    /// block runs.
    /// </summary>
    private static void Clear(byte[] value)
    {
        if (value != null)
        {
            Array.Clear(value, 0, value.Length);
        }
    }
}
