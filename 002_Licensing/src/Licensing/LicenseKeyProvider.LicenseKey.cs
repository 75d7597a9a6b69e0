/*
 * Builds a machine-bound license key string from six optional machine factors. Each factor adds
 * one segment. When a factor is included, its value is hashed and bytes 3 and 11 of the hash are
 * formatted into the segment. When it is excluded, the key built so far is hashed instead and a
 * different byte pair is used, so later segments depend on earlier ones. On macOS the work is
 * handed to BuildLicenseKey2. On other platforms it runs under SyncRoot, optionally passing a
 * stored segment to ExtractLicenseKey first.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Licensing
{
    internal partial class LicenseKeyProvider : LicenseProvider
    {
        /// <summary>
        /// Returns six segments joined by the separator from Strings.GetString(4202). There are
        /// five separators, because the board vendor segment has none after it. The flags must
        /// match between runs for the same machine to produce the same key.
        /// </summary>
        internal static string BuildLicenseKey(bool includeSerial, bool includeHardwareId, bool includeSystemCode, bool includePrimaryKey, bool includePrimaryCode, bool includeBoardVendor, bool useStoredSegment)
        {
            // On macOS the stored-segment step is always requested from BuildLicenseKey2, because
            // true is passed whatever useStoredSegment was.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return BuildLicenseKey2(includeSerial, includeHardwareId, includeSystemCode, includePrimaryKey, includePrimaryCode, includeBoardVendor, true);
            }
            else
            {
                // The lock keeps ThirdSegment from changing between its length check and the
                // ExtractLicenseKey call, and serialises the key build with other code that locks
                // SyncRoot.
                lock (SyncRoot)
                {
                    // The stored segment is used only when it has at least 29 characters
                    // (0b11101). A null or shorter segment skips this step, and the key is still
                    // built.
                    if (useStoredSegment && ThirdSegment != null && ThirdSegment.Length >= 0b11101)
                    {
                        ExtractLicenseKey(ThirdSegment, includeSerial, includeHardwareId, includeSystemCode, includePrimaryKey, includePrimaryCode, includeBoardVendor);
                    }

                    string result = string.Empty;
                    if (includePrimaryCode)
                    {
                        // The primary code is Unicode-encoded and hashed. Hash bytes 3 and 11 are
                        // formatted with the format string from Strings.GetString(5896). Every
                        // other included factor uses the same byte pair.
                        var hash = AesAlgorithmFactory.Strings.ComputeHash(Encoding.Unicode.GetBytes(GetPrimaryCode()));
                        { result = hash[3].ToString(AesAlgorithmFactory.Strings.GetString(5896)); }
                        {
                            result += hash[11].ToString(AesAlgorithmFactory.Strings.GetString(5896)) + AesAlgorithmFactory.Strings.GetString(4202);
                        }
                    }
                    else
                    {
                        // Without a primary code the key starts from a fixed string. The
                        // excluded-factor steps below then hash that fixed prefix, not an empty
                        // string.
                        result = AesAlgorithmFactory.Strings.GetString(5904);
                    }

                    if (includeSerial)
                    {
                        var hash = AesAlgorithmFactory.Strings.ComputeHash(Encoding.Unicode.GetBytes(GetPrimarySerial()));
                        { result += hash[3].ToString(AesAlgorithmFactory.Strings.GetString(5896)); }
                        {
                            result = result + hash[11].ToString(AesAlgorithmFactory.Strings.GetString(5896)) + AesAlgorithmFactory.Strings.GetString(4202);
                        }
                    }
                    else
                    {
                        // When the serial is excluded, bytes 6 and 7 come from a hash of the key
                        // so far. For example, a key that starts with the fixed prefix always
                        // yields the same pair here.
                        var hash = AesAlgorithmFactory.Strings.ComputeHash(Encoding.Unicode.GetBytes(result));
                        { result += hash[0x6].ToString(AesAlgorithmFactory.Strings.GetString(5896)); }
                        {
                            result = result + hash[0x7].ToString(AesAlgorithmFactory.Strings.GetString(5896)) + AesAlgorithmFactory.Strings.GetString(4202);
                        }
                    }

                    if (includeHardwareId)
                    {
                        var hash = AesAlgorithmFactory.Strings.ComputeHash(Encoding.Unicode.GetBytes(GetHardwareId()));
                        { result += hash[3].ToString(AesAlgorithmFactory.Strings.GetString(5896)); }
                        {
                            result = result + hash[11].ToString(AesAlgorithmFactory.Strings.GetString(5896)) + AesAlgorithmFactory.Strings.GetString(4202);
                        }
                    }
                    else
                    {
                        // Excluding the hardware ID hashes the now longer key and takes bytes 15
                        // and 7. Reordering these steps would change every later excluded-factor
                        // segment.
                        var hash = AesAlgorithmFactory.Strings.ComputeHash(Encoding.Unicode.GetBytes(result));
                        { result += hash[0b1111].ToString(AesAlgorithmFactory.Strings.GetString(5896)); }
                        {
                            result = result + hash[0x7].ToString(AesAlgorithmFactory.Strings.GetString(5896)) + AesAlgorithmFactory.Strings.GetString(4202);
                        }
                    }

                    // The system code segment follows the same pattern. When excluded, it falls
                    // back to bytes 2 and 14 of the hash of the key so far.
                    if (includeSystemCode)
                    {
                        var hash = AesAlgorithmFactory.Strings.ComputeHash(Encoding.Unicode.GetBytes(GetSystemCode()));
                        { result += hash[3].ToString(AesAlgorithmFactory.Strings.GetString(5896)); }
                        {
                            result = result + hash[11].ToString(AesAlgorithmFactory.Strings.GetString(5896)) + AesAlgorithmFactory.Strings.GetString(4202);
                        }
                    }
                    else
                    {
                        var hash = AesAlgorithmFactory.Strings.ComputeHash(Encoding.Unicode.GetBytes(result));
                        { result += hash[0x2].ToString(AesAlgorithmFactory.Strings.GetString(5896)); }
                        {
                            result = result + hash[0b1110].ToString(AesAlgorithmFactory.Strings.GetString(5896)) + AesAlgorithmFactory.Strings.GetString(4202);
                        }
                    }

                    // ComputePrimaryKey supplies the value here rather than a getter. When
                    // excluded, bytes 1 and 9 of the hash of the key so far are used.
                    if (includePrimaryKey)
                    {
                        var hash = AesAlgorithmFactory.Strings.ComputeHash(Encoding.Unicode.GetBytes(ComputePrimaryKey()));
                        { result += hash[3].ToString(AesAlgorithmFactory.Strings.GetString(5896)); }
                        {
                            result = result + hash[11].ToString(AesAlgorithmFactory.Strings.GetString(5896)) + AesAlgorithmFactory.Strings.GetString(4202);
                        }
                    }
                    else
                    {
                        var hash = AesAlgorithmFactory.Strings.ComputeHash(Encoding.Unicode.GetBytes(result));
                        { result += hash[0x1].ToString(AesAlgorithmFactory.Strings.GetString(5896)); }
                        {
                            result = result + hash[9].ToString(AesAlgorithmFactory.Strings.GetString(5896)) + AesAlgorithmFactory.Strings.GetString(4202);
                        }
                    }

                    if (includeBoardVendor)
                    {
                        // This is the final segment, so neither branch appends the separator. The
                        // key ends with two formatted hash bytes.
                        var hash = AesAlgorithmFactory.Strings.ComputeHash(Encoding.Unicode.GetBytes(GetBoardVendor()));
                        { result += hash[3].ToString(AesAlgorithmFactory.Strings.GetString(5896)); }
                        {
                            result += hash[11].ToString(AesAlgorithmFactory.Strings.GetString(5896));
                        }
                    }
                    else
                    {
                        // An excluded board vendor takes bytes 6 and 8 from a hash of the complete
                        // five-segment prefix.
                        var hash = AesAlgorithmFactory.Strings.ComputeHash(Encoding.Unicode.GetBytes(result));
                        { result += hash[0x6].ToString(AesAlgorithmFactory.Strings.GetString(5896)); }
                        {
                            result += hash[0b1000].ToString(AesAlgorithmFactory.Strings.GetString(5896));
                        }
                    }

                    // The result is returned while the lock is still held, and the lock is
                    // released as the method exits.
                    return result;
                }
            }
        }
    }
}
