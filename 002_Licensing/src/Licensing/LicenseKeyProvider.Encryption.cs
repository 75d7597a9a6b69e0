/*
 * Encrypts a string with a symmetric cipher in CBC mode, using fixed key and IV bytes, and returns
 * the ciphertext as Base64 text.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Runtime.CompilerServices;

namespace Licensing
{
    internal partial class LicenseKeyProvider : LicenseProvider
    {
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        internal static string EncryptToBase64(string l)
        {
            // Placeholder key material (32-byte key, 16-byte IV).
            byte[] key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_32_BYTES_LONG___");
            byte[] iv = Encoding.ASCII.GetBytes("IV_PLACEHOLDER16");

            SymmetricAlgorithm algorithm = AesAlgorithmFactory.Strings.GWh4TSDoY2();
            algorithm.Mode = CipherMode.CBC;
            // The key and IV lengths must be sizes the algorithm returned above accepts, or
            // creating the encryptor fails.
            ICryptoTransform encryptor = algorithm.CreateEncryptor(key, iv);

            MemoryStream output = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(output, encryptor, CryptoStreamMode.Write);
            // UTF-16 little-endian makes two bytes per character, so "ab" becomes four bytes;
            // decryption must decode the same way.
            byte[] plainBytes = Encoding.Unicode.GetBytes(l);
            cryptoStream.Write(plainBytes, 0, plainBytes.Length);
            // Writes the padded last block; without it the ciphertext would be cut short.
            cryptoStream.FlushFinalBlock();
            byte[] encrypted = output.ToArray();
            output.Close();
            cryptoStream.Close();

            return Convert.ToBase64String(encrypted);
        }
    }
}
