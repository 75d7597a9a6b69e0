using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Salted, peppered PBKDF2 password hashes. The text of a hash records its algorithm and
/// iteration count ("pbkdf2-sha256$iterations$salt$hash"), so an older one can be told apart.
/// </summary>
public static class EncryptionHelper
{
    private const string Algorithm = "pbkdf2-sha256";
    private const int Iterations = 100000;
    private const int SaltLength = 16;
    private const int HashLength = 32;

    /// <summary>
    /// Hashes with the installation's pepper file.
    /// </summary>
    public static string HashPassword(string password)
    {
        return HashPassword(password, ReadInstallationPepper());
    }

    public static string HashPassword(string password, byte[] pepper)
    {
        if (password == null) throw new ArgumentNullException("password");
        byte[] salt = new byte[SaltLength];
        using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
        {
            generator.GetBytes(salt);
        }

        byte[] hash = Derive(password, pepper, salt, Iterations);
        return Algorithm + "$" + Iterations.ToString(CultureInfo.InvariantCulture) + "$" +
            Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
    }

    /// <summary>
    /// Checks a password against a stored hash with the installation's pepper; false for a
    /// malformed hash.
    /// </summary>
    public static bool VerifyPassword(string providedPassword, string storedHash)
    {
        if (providedPassword == null) return false;
        int iterations;
        byte[] salt, expected;
        if (!TryParse(storedHash, out iterations, out salt, out expected)) return false;

        byte[] actual = Derive(providedPassword, ReadInstallationPepper(), salt, iterations);
        int difference = actual.Length ^ expected.Length;
        for (int i = 0; i < Math.Min(actual.Length, expected.Length); i++)
        {
            difference |= actual[i] ^ expected[i];
        }

        return difference == 0;
    }

    /// <summary>
    /// True when the hash is malformed or made with weaker parameters than the current ones.
    /// </summary>
    public static bool NeedsRehash(string storedHash)
    {
        int iterations;
        byte[] salt, hash;
        return !TryParse(storedHash, out iterations, out salt, out hash) || iterations < Iterations;
    }

    private static bool TryParse(string storedHash, out int iterations, out byte[] salt, out byte[] hash)
    {
        iterations = 0;
        salt = hash = null;
        string[] parts = (storedHash ?? string.Empty).Split('$');
        if (parts.Length != 4 || parts[0] != Algorithm ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out iterations) || iterations <= 0)
        {
            return false;
        }

        try
        {
            salt = Convert.FromBase64String(parts[2]);
            hash = Convert.FromBase64String(parts[3]);
            return salt.Length > 0 && hash.Length > 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static byte[] Derive(string password, byte[] pepper, byte[] salt, int iterations)
    {
        byte[] peppered;
        using (HMACSHA256 hmac = new HMACSHA256(pepper ?? new byte[0]))
        {
            peppered = hmac.ComputeHash(Encoding.UTF8.GetBytes(password));
        }

        using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(peppered, salt, iterations, HashAlgorithmName.SHA256))
        {
            return pbkdf2.GetBytes(HashLength);
        }
    }

    private static byte[] ReadInstallationPepper()
    {
        return File.ReadAllBytes(DatabaseSchemaManager.GetCurrentPepperFile());
    }
}
