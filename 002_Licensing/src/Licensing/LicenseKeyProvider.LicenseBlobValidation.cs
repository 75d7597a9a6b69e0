/*
 * Checks a license blob against key material loaded lazily from an embedded resource. The first
 * call reads the whole resource, decrypts it with CBC using ResourceKey and ResourceIv, and splits
 * the plaintext into consecutive entries cached in L6idesQIlc. The blob is then split into a
 * length-prefixed signature and the data after it, and both go to VerifySignature.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Licensing
{
	internal partial class LicenseKeyProvider : System.ComponentModel.LicenseProvider
	{
		internal partial class LicenseBlobReader
		{
			// Placeholder values; the real key material is supplied at build time.
			private static readonly byte[] ResourceKey = new byte[32];
			private static readonly byte[] ResourceIv = new byte[16];

			[MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
			internal static bool ValidateLicense(byte[] license)
			{
				try
				{
					// Load failures are swallowed, so L6idesQIlc may stay null or be partly
					// filled, and validation still goes on.
					try
					{
						// Once built, the table stays cached in the static field for later calls.
						if (L6idesQIlc == null)
						{
							BinaryReader resourceReader = new BinaryReader(typeof(LicenseKeyProvider).Assembly.GetManifestResourceStream(AesAlgorithmFactory.Strings.Decode(11550)));
							resourceReader.BaseStream.Position = 0L;
							byte[] encrypted = resourceReader.ReadBytes((int)resourceReader.BaseStream.Length);

							SymmetricAlgorithm algorithm = AesAlgorithmFactory.Strings.CreateAlgorithm();
							algorithm.Mode = CipherMode.CBC;
							ICryptoTransform decryptor = algorithm.CreateDecryptor(ResourceKey, ResourceIv);
							MemoryStream output = new MemoryStream();
							CryptoStream cryptoStream = new CryptoStream(output, decryptor, CryptoStreamMode.Write);
							cryptoStream.Write(encrypted, 0, encrypted.Length);
							// FlushFinalBlock processes the last block and strips padding; without
							// it the final bytes never reach output.
							cryptoStream.FlushFinalBlock();
							byte[] keyData = output.ToArray();
							output.Close();
							cryptoStream.Close();
							resourceReader.Close();

							L6idesQIlc = new LicenseTable(1024);
							// ReadEntry advances offset past each entry, so entries are taken in
							// order.
							int offset = 0;
							L6idesQIlc.KeyPart1 = new LicenseEntry(ReadEntry(ref offset, keyData));
							L6idesQIlc.KeyPart2 = new LicenseEntry(ReadEntry(ref offset, keyData));
							// Only two entries are required; the other six are read only while at
							// least two bytes remain, e.g. length 100 reads at offset 98 but not
							// at 99.
							if (offset < keyData.Length - 1)
							{
								L6idesQIlc.KeyPart3 = new LicenseEntry(ReadEntry(ref offset, keyData));
								L6idesQIlc.KeyPart4 = new LicenseEntry(ReadEntry(ref offset, keyData));
								L6idesQIlc.KeyPart5 = new LicenseEntry(ReadEntry(ref offset, keyData));
								L6idesQIlc.KeyPart6 = new LicenseEntry(ReadEntry(ref offset, keyData));
								L6idesQIlc.KeyPart7 = new LicenseEntry(ReadEntry(ref offset, keyData));
								L6idesQIlc.KeyPart8 = new LicenseEntry(ReadEntry(ref offset, keyData));
							}
						}
					}
					catch
					{
					}

					if (license == null)
					{
						return false;
					}

					MemoryStream stream = new MemoryStream(license);
					BinaryReader reader = new BinaryReader(stream);
					stream.Position = 0L;
					// Layout is a little-endian Int32 length, that many signature bytes, then data
					// to the end.
					byte[] signature = reader.ReadBytes(reader.ReadInt32());
					// A 300-byte blob with a 128-byte signature leaves 300 - 4 - 128 = 168 data
					// bytes.
					byte[] data = reader.ReadBytes((int)(stream.Length - 4L - signature.Length));
					reader.Close();

					return LicenseKeyProvider.VerifySignature(L6idesQIlc, data, signature);
				}
				catch
				{
					// Any malformed blob or verification exception counts as invalid instead of
					// propagating.
					return false;
				}
			}
		}
	}
}
