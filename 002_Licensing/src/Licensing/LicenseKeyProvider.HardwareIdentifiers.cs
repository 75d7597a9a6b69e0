/*
 * Derives licence key strings from hardware identifiers gathered through WMI queries and the .NET
 * network interface list, and adds small file and signature helpers. Each identifier getter does
 * its lookup once, keeps the result in static fields behind a loaded flag, and swallows exceptions
 * from the lookup; the Secondary and Alt getters call their primary getter first so the shared
 * fields they read are filled. CreateKeyCore takes the first identifier source that does not
 * throw, adds a fixed string and the prefix, passes the text through EncryptToBase64, and formats
 * 16 of its bytes into a grouped key. GetHardwareId also fills macHashes as it walks the adapters,
 * and ContainsMacHash reads that table.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;

namespace Licensing
{
    internal partial class LicenseKeyProvider : LicenseProvider
    {
        /// <summary>
        /// Builds a key from a fixed table string rather than from hardware, so the same prefix
        /// always gives the same key as long as EncryptToBase64 is deterministic. The output is the
        /// first 16 bytes of the UTF-16 form of the encrypted text, each formatted with the table
        /// format string, then wrapped and split into groups.
        /// </summary>
        internal static void CreateKey(string prefix, out string key)
        {
            string text = AesAlgorithmFactory.Strings.gG94cMwLew(6098);
            // An empty prefix leaves the text unchanged; the prefix goes in front, so it changes
            // every byte that EncryptToBase64 produces from it.
            if (prefix.Length > 0)
            {
                text = prefix + text;
            }
            text = EncryptToBase64(text);
            // Unicode here is UTF-16, which gives two bytes per character, so the loop below reads
            // only the first 8 characters of the encrypted text and needs at least that many.
            byte[] bytes = System.Text.Encoding
                    .Unicode.GetBytes(text);
            text = "";
            for (int i = 0; i < 16; i++)
            {
                text += bytes[i].ToString
                (AesAlgorithmFactory.Strings.gG94cMwLew(5896));
            }
            text = AesAlgorithmFactory.Strings.gG94cMwLew(6182) + text + AesAlgorithmFactory.Strings.gG94cMwLew(6188);
            // Each insert index counts the separators already inserted, so the four separators
            // land at indices 9, 14, 19 and 24 of the final text; with a one-character separator
            // the groups between them are four characters long.
            text = text.Insert(9, AesAlgorithmFactory.Strings.gG94cMwLew(4202));
            text = text.Insert(14, AesAlgorithmFactory.Strings.gG94cMwLew(4202));
            text = text.Insert(19, AesAlgorithmFactory.Strings.gG94cMwLew(4202));
            text = text.Insert(24, AesAlgorithmFactory.Strings.gG94cMwLew(4202));
            key = text;
        }

        /// <summary>
        /// Same format as CreateKey, but the key comes from this machine's identifiers, and the
        /// bytes are scrambled before they are formatted.
        /// </summary>
        internal static void CreateProtectedKey(string prefix, out string key)
        {
            CreateKeyCore(prefix, true, out key);
        }

        /// <summary>
        /// Shared builder for hardware-bound keys. Only a ProtectedPayload of at least 29
        /// characters replaces the hardware lookup; a shorter or null payload is ignored.
        /// </summary>
        private static void CreateKeyCore(string prefix, bool scramble, out string key)
        {
            string source = "";
            if (ProtectedPayload != null &&
                    ProtectedPayload.Length >= 29)
            {
                source = ProtectedPayload;
            }
            else
            {
                // The chain moves to the next source only when the previous call throws; an empty
                // string returned without an exception is used as it is. If every call throws, the
                // key is derived from the fixed suffix and the prefix alone.
                try
                {
                    source = GetPrimaryUuid();
                }
                catch
                {
                    try
                    {
                        source = GetBiosSerial();
                    }
                    catch
                    {
                        try
                        {
                            source = GetPrimarySerial();
                        }
                        catch
                        {
                            source = "";
                        }
                    }
                }
            }
            source += AesAlgorithmFactory.Strings.gG94cMwLew(6194);
            if (prefix.Length > 0)
            {
                source = prefix + source;
            }
            source = EncryptToBase64(source);
            byte[] bytes = System.Text.Encoding
                    .Unicode.GetBytes(source);
            // Scrambling works on the full byte array before truncation, so every input byte
            // affects the seed even though only 16 output bytes are kept.
            if (scramble)
            {
                bytes = ScrambleBytes(bytes);
            }
            source = "";
            for (int i = 0; i < 16; i++)
            {
                source += bytes[i].ToString
                (AesAlgorithmFactory.Strings.gG94cMwLew(5896));
            }
            source = AesAlgorithmFactory.Strings.gG94cMwLew(6182) + source + AesAlgorithmFactory.Strings.gG94cMwLew(6188);
            source = source.Insert(9, AesAlgorithmFactory.Strings.gG94cMwLew(4202));
            source = source.Insert(14, AesAlgorithmFactory.Strings.gG94cMwLew(4202));
            source = source.Insert(19, AesAlgorithmFactory.Strings.gG94cMwLew(4202));
            source = source.Insert(24, AesAlgorithmFactory.Strings.gG94cMwLew(4202));

            key = source;
        }

        /// <summary>
        /// Deterministic byte mixer whose output has the same length as its input. An FNV-1a hash
        /// of all the input seeds a xorshift-style stream, and each output byte is the input byte
        /// XORed with the low byte of the multiplied state and with the low byte of i * 131. For
        /// example, at i = 2 that term is 262, whose low byte is 6.
        /// </summary>
        private static byte[] ScrambleBytes(byte[] data)
        {
            ulong hash = 14695981039346656037L; // FNV offset basis
            for (int i = 0; i < data.Length; i++)
            {
                hash ^= data[i];
                hash *= 1099511628211L; // FNV prime
            }
            byte[] result = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                // The state advances before each byte, so even identical input bytes at different
                // positions get different masks.
                hash ^= (hash >> 12);
                hash ^= (hash << 25);
                hash ^= (hash >> 27);
                ulong mixed = hash * 0x2545F4914F6CDD1DUL;
                result[i] = (byte)(data[i] ^ ((byte)mixed) ^ (byte)(i * 131));
            }
            return result;
        }

        /// <summary>
        /// Writes content as ASCII through WriteBytesToFile and returns the byte count. Any
        /// exception gives 0, the same value as a failed write, so callers cannot tell the two
        /// apart.
        /// </summary>
        internal static uint TryWriteValue(string directory, string fileName, string content)
        {
            try
            {
                return WriteBytesToFile(content, directory, fileName);
            }
            catch
            {
                return 0u;
            }
        }

        /// <summary>
        /// Reads the file as ASCII text. Any exception, including the one ReadFileText throws when
        /// the open fails, becomes an empty string.
        /// </summary>
        internal static string TryReadValue(string directory, string fileName)
        {
            try
            {
                return ReadFileText(directory, fileName);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Creates a LicenseTable of the given key size and loads it from the XML string.
        /// Exceptions from FromXmlString reach the caller.
        /// </summary>
        internal static LicenseTable CreateVerifier(string xml, int keySize)
        {
            LicenseTable table = new LicenseTable(keySize);
            table.FromXmlString(xml);
            return table;
        }

        /// <summary>
        /// Returns whatever table.UmjG8hlBGa reports for the data and signature pair. No exception
        /// handling is done here.
        /// </summary>
        internal static bool VerifySignature(
                        LicenseTable table, byte[] data, byte[] signature)
        {
            return table.UmjG8hlBGa(data, signature);
        }

        /// <summary>
        /// Sizes the buffer from the stream length and loops, because Read may return fewer bytes
        /// than requested. The cast to int limits this to files under 2 GB.
        /// </summary>
        internal static byte[] ReadAllBytes(string path)
        {
            byte[] buffer;
            using (System.IO.FileStream stream = new System.IO.FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                int offset = 0;
                int remaining = (int)stream.Length;
                buffer = new byte[remaining];
                while (remaining > 0)
                {
                    int read = stream.Read(buffer, offset, remaining);
                    offset += read;
                    remaining -= read;
                }
            }
            return buffer;
        }

        /// <summary>
        /// FileMode.Create truncates an existing file or creates a new one. FileShare.Read lets
        /// other readers open the file during the write.
        /// </summary>
        public static void WriteAllBytes(string path, byte[] data)
        {
            using (System.IO.FileStream stream = new System.IO.FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                stream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// The numeric arguments follow the Win32 CreateFile convention: share mode 1 allows other
        /// readers and disposition 3 opens only an existing file. 0xFFFFFFFF is the invalid-handle
        /// result, and in that case the method throws with the directory as the message.
        /// </summary>
        private static string ReadFileText(string directory, string fileName)
        {
            uint handle = CreateFile(
                              directory + AesAlgorithmFactory.Strings.gG94cMwLew(322) + fileName, GenericRead, 1u,
                               IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (handle != 0xFFFFFFFF)
            {
                uint size = GetFileSize(handle, IntPtr.Zero);
                // The buffer is sized from GetFileSize and decoded as ASCII over its whole length;
                // bytesRead is not used in the decoding.
                byte[] buffer = new byte[size];
                uint bytesRead = 0;
                ReadFile(handle, buffer, size, ref bytesRead, IntPtr.Zero);
                CloseHandle(handle);
                return System.Text.Encoding.ASCII.GetString(
                            buffer, 0, buffer.Length);
            }
            throw new Exception(directory);
        }

        /// <summary>
        /// Uses creation disposition 2, which creates the file or overwrites an existing one. It
        /// returns the WriteFile byte count, or 0 when WriteFile reports failure.
        /// </summary>
        private static uint WriteBytesToFile(
            string content, string directory, string fileName)
        {
            uint written = 0u;
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(content);
            uint handle = CreateFile(
                              directory + AesAlgorithmFactory.Strings.gG94cMwLew(322) + fileName, GenericWrite, 2u,
                                               IntPtr.Zero, 2, 0,
                                               IntPtr.Zero);
            bool success = WriteFile(
               handle, bytes, (uint)bytes.Length, ref written, IntPtr.Zero);
            CloseHandle(handle);
            if (!success)
            {
                return 0u;
            }
            return written;
        }

        /// <summary>
        /// The flag is set before the query runs, so a failed query is not retried and later calls
        /// return the cached value. boardVendorAlt is read from the same result set through the
        /// extended-property lookup.
        /// </summary>
        private static string GetBoardVendor()
        {
            if (!boardVendorLoaded)
            {
                try
                {
                    boardVendorLoaded = true;
                    WmiResultSet results = RunWmiQuery(AesAlgorithmFactory.Strings.gG94cMwLew(7000));
                    boardVendor = ReadFirstValue(results, AesAlgorithmFactory.Strings.gG94cMwLew(6454));
                    boardVendorAlt = ReadValueWithFallback(results, AesAlgorithmFactory.Strings.gG94cMwLew(6454));
                }
                catch
                {
                    boardVendor = "";
                }
            }
            return boardVendor;
        }

        /// <summary>
        /// Calls GetBoardVendor only for its side effect of filling both fields, then prefers the
        /// Alt value unless it is null or empty.
        /// </summary>
        private static string GetBoardVendorAlt()
        {
            GetBoardVendor();
            if (string.IsNullOrEmpty(boardVendorAlt))
            {
                return boardVendor;
            }
            else
            {
                return boardVendorAlt;
            }
        }

        /// <summary>
        /// A repeat call returns the cached biosSerial, which stays empty if the first call found
        /// nothing.
        /// </summary>
        private static string GetBiosSerial()
        {
            if (biosSerialLoaded)
            {
                return biosSerial;
            }
            biosSerialLoaded = true;
            biosSerial = "";
            try
            {
                ArrayList manufacturers = new ArrayList();
                WmiQuery boardQuery = new WmiQuery(AesAlgorithmFactory.Strings.gG94cMwLew(7046));

                // Collects the 7108 value of each board whose 7128 value is present and equals
                // neither of the two excluded strings.
                foreach (WmiObject board in boardQuery.Execute())
                {
                    if (board[AesAlgorithmFactory.Strings.gG94cMwLew(7108)] != null)
                    {
                        if (board[AesAlgorithmFactory.Strings.gG94cMwLew(7128)] != null)
                        {
                            if (board[AesAlgorithmFactory.Strings.gG94cMwLew(7128)].ToString() != AesAlgorithmFactory.Strings.gG94cMwLew(7158) && board[AesAlgorithmFactory.Strings.gG94cMwLew(7128)].ToString() != AesAlgorithmFactory.Strings.gG94cMwLew(7168))
                                manufacturers.Add(board[AesAlgorithmFactory.Strings.gG94cMwLew(7108)].ToString());
                        }
                    }
                }

                WmiQuery biosQuery = new WmiQuery(AesAlgorithmFactory.Strings.gG94cMwLew(7180));
                WmiResultSet biosResults = biosQuery.Execute();

                // For each collected value, scans the BIOS rows whose 7250 value matches it. The
                // first usable 6454 value is trimmed, cached and returned.
                foreach (string manufacturer in manufacturers)
                {
                    foreach (WmiObject bios in biosResults)
                    {
                        if ((bios[AesAlgorithmFactory.Strings.gG94cMwLew(7250)] != null) && (bios[AesAlgorithmFactory.Strings.gG94cMwLew(7250)].ToString() == manufacturer) && (bios[AesAlgorithmFactory.Strings.gG94cMwLew(6454)] != null))
                        {
                            object serial = bios[AesAlgorithmFactory.Strings.gG94cMwLew(6454)];
                            // A serial that is empty or starts with character code 31 counts as
                            // unusable. The break leaves only the inner loop, so the search moves
                            // on to the next collected value.
                            if ((serial == null) || (serial.ToString() == string.Empty) || serial.ToString()[0] == Convert.ToChar(31))
                            {
                                break;
                            }
                            else
                            {
                                biosSerial = serial.ToString().Trim();
                                return biosSerial;
                            }
                        }
                    }
                }
            }
            catch
            {
                biosSerial = "";
            }

            return "";
        }

        /// <summary>
        /// The same result set is enumerated twice. The first pass takes the first non-empty 6312
        /// value into FallbackPayloadOne, and the second takes the first non-empty 6338 value into
        /// secondarySerial. The loaded flag is set after both passes, because every exception
        /// inside is caught.
        /// </summary>
        private static string GetPrimarySerial()
        {
            if (!primarySerialLoaded)
            {
                try
                {
                    string serial = string.Empty;
                    WmiQuery query = new WmiQuery(AesAlgorithmFactory.Strings.gG94cMwLew(6278), AesAlgorithmFactory.Strings.gG94cMwLew(6312));
                    WmiResultSet results = query.Execute();
                    foreach (WmiObject item in results)
                    {
                        // Once serial holds a non-empty value the loop breaks. An empty value is
                        // reset and the scan goes on to the next row, and a row that throws is
                        // skipped.
                        if (serial == string.Empty)
                        {
                            try
                            {
                                if (item[AesAlgorithmFactory.Strings.gG94cMwLew(6312)] != null)
                                {
                                    serial = item[AesAlgorithmFactory.Strings.gG94cMwLew(6312)].ToString();
                                    if (serial.Length == 0)
                                    {
                                        serial = string.Empty;
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                    FallbackPayloadOne = serial;

                    foreach (WmiObject item in results)
                    {
                        // This pass fills secondarySerial only while it still equals the empty
                        // string, so a value from an earlier call is kept.
                        if (secondarySerial == string.Empty)
                        {
                            try
                            {
                                if (item[AesAlgorithmFactory.Strings.gG94cMwLew(6338)] != null)
                                {
                                    secondarySerial = item[AesAlgorithmFactory.Strings.gG94cMwLew(6338)].ToString();
                                    if (secondarySerial.Length == 0)
                                    {
                                        secondarySerial = string.Empty;
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
                primarySerialLoaded = true;
            }

            if (FallbackPayloadOne == string.Empty)
            {
                FallbackPayloadOne = "";
            }
            return FallbackPayloadOne;
        }

        /// <summary>
        /// Runs GetPrimarySerial for its side effect, then falls back to the primary serial when
        /// secondarySerial is null or empty.
        /// </summary>
        private static string GetSecondarySerial()
        {
            GetPrimarySerial();
            if (string.IsNullOrEmpty(secondarySerial))
            {
                return FallbackPayloadOne;
            }
            else
            {
                return secondarySerial;
            }
        }

        /// <summary>
        /// FallbackPayloadTwo is three first-row values joined with no separator, for example "A" +
        /// "" + "C" gives "AC"; a property missing from every row contributes nothing.
        /// secondaryUuid is built the same way through the extended-property lookup.
        /// </summary>
        private static string GetPrimaryUuid()
        {
            if (!primaryUuidLoaded)
            {
                primaryUuidLoaded = true;

                try
                {
                    WmiResultSet results = RunWmiQuery(AesAlgorithmFactory.Strings.gG94cMwLew(6374));
                    FallbackPayloadTwo = ReadFirstValue(
                        results, AesAlgorithmFactory.Strings.gG94cMwLew(6408)) + ReadFirstValue(
                            results, AesAlgorithmFactory.Strings.gG94cMwLew(6426)) + ReadFirstValue(
                            results,
                            AesAlgorithmFactory.Strings.gG94cMwLew(6454));

                    secondaryUuid = ReadValueWithFallback(
                        results,
                        AesAlgorithmFactory.Strings.gG94cMwLew(6408)) + ReadValueWithFallback(
                            results,
                            AesAlgorithmFactory.Strings.gG94cMwLew(6426)) + ReadValueWithFallback(
                                results,
                                AesAlgorithmFactory.Strings.gG94cMwLew(6454));
                }
                catch { }
                if (FallbackPayloadTwo == string.Empty)
                {
                    FallbackPayloadTwo = "";
                }
            }
            return FallbackPayloadTwo;
        }

        /// <summary>
        /// Ensures the shared fields are loaded, then prefers secondaryUuid and falls back to
        /// FallbackPayloadTwo.
        /// </summary>
        private static string GetSecondaryUuid()
        {
            GetPrimaryUuid();
            if (string.IsNullOrEmpty(secondaryUuid))
            {
                return FallbackPayloadTwo;
            }
            else
            {
                return secondaryUuid;
            }
        }

        /// <summary>
        /// Uses GetMacAddress first. Only when that returns an empty string does it query WMI and
        /// take the first row whose 6552 value, lowercased, matches 6574 and whose 6586 value is
        /// non-empty.
        /// </summary>
        private static string GetNetworkAdapterId()
        {
            if (!networkAdapterIdLoaded)
            {
                try
                {
                    string adapterId = GetMacAddress();
                    if (adapterId.Length == 0)
                    {
                        adapterId = string.Empty;
                        WmiQuery query = new
                            WmiQuery(AesAlgorithmFactory.Strings.gG94cMwLew(6482));

                        foreach (WmiObject item in query.Execute())
                        {
                            if (adapterId != string.Empty)
                            {
                                break;
                            }
                            try
                            {
                                if (item[AesAlgorithmFactory.Strings.gG94cMwLew(6552)] != null)
                                {
                                    if (item[AesAlgorithmFactory.Strings.gG94cMwLew(6552)].ToString().ToLower() == AesAlgorithmFactory.Strings.gG94cMwLew(6574))
                                    {
                                        if (item[AesAlgorithmFactory.Strings.gG94cMwLew(6586)] != null)
                                        {
                                            if (item[AesAlgorithmFactory.Strings.gG94cMwLew(6586)].ToString().Length > 0)
                                            {
                                                // The value is uppercased and the 322 separator is
                                                // removed, so it matches the plain uppercase form of
                                                // the other adapter strings.
                                                adapterId = item[AesAlgorithmFactory.Strings.gG94cMwLew(6586)].ToString().ToUpper();
                                                adapterId = adapterId.Replace(AesAlgorithmFactory.Strings.gG94cMwLew(322), "");
                                            }

                                        }

                                    }

                                }
                            }
                            catch { }
                        }
                    }
                    networkAdapterId = adapterId;
                }
                catch { }
                networkAdapterIdLoaded = true;
            }

            if (networkAdapterId == string.Empty)
            {
                networkAdapterId = "";
            }

            return networkAdapterId;
        }

        /// <summary>
        /// Checks membership in macHashes. That table is filled only while GetHardwareId enumerates
        /// adapters, so this method returns false for everything until GetHardwareId has run.
        /// </summary>
        internal static bool ContainsMacHash(string hash)
        {
            if (macHashes.Contains(hash))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks, among the Ethernet adapters with IPv4 that also appear in the WMI address list,
        /// the one with the lowest IPv4 interface index. It returns that adapter's address in
        /// separated pairs, or GetNetworkAdapterId's value when none qualifies or the lookup
        /// throws.
        /// </summary>
        private static string GetHardwareId()
        {
            if (!hardwareIdLoaded)
            {
                try
                {
                    List<string> adapterIds = new List<string>();
                    WmiQuery query = new WmiQuery(
                        AesAlgorithmFactory.Strings.gG94cMwLew(6610), AesAlgorithmFactory.Strings.gG94cMwLew(6654), AesAlgorithmFactory.Strings.gG94cMwLew(6702));

                    foreach (WmiObject item in query.Execute())
                    {
                        // Keeps the 6856 address, with separators removed, of each row whose 6818
                        // value contains 6844. These strings are later compared exactly with
                        // PhysicalAddress.ToString output.
                        if (item[AesAlgorithmFactory.Strings.gG94cMwLew(6818)] != null)
                        {
                            if (item[AesAlgorithmFactory.Strings.gG94cMwLew(6818)].ToString().Contains(AesAlgorithmFactory.Strings.gG94cMwLew(6844)))
                            {
                                if (item[AesAlgorithmFactory.Strings.gG94cMwLew(6856)] != null)
                                {
                                    string adapterAddress = item[AesAlgorithmFactory.Strings.gG94cMwLew(6856)].ToString().Replace(AesAlgorithmFactory.Strings.gG94cMwLew(322), "");
                                    adapterIds.Add(adapterAddress);
                                }
                            }
                        }
                    }

                    string bestAddress = "";
                    int bestIndex = int.MaxValue;
                    string formatted = "";
                    foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                            adapter.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx ||
                            adapter.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT)
                        {
                            if (adapter.Supports(NetworkInterfaceComponent.IPv4))
                            {
                                // PhysicalAddress.ToString gives uppercase hex with no separators;
                                // for example, 12 hex digits become 6 pairs joined by 5 separators
                                // below.
                                string address =
                                    adapter.GetPhysicalAddress().ToString();

                                try
                                {
                                    if (
                                        address != null &&
                                        address.Length > 0)
                                    {
                                        formatted = "";
                                        if (address.Length > 0)
                                        {
                                            for (int i = 0;
                                                  i <
                                                  address.Length /
                                                      2; i++)
                                            {
                                                if (i > 0)
                                                {
                                                    formatted +=
                                                        AesAlgorithmFactory.Strings.gG94cMwLew(4202);
                                                }
                                                formatted +=
                                                    address.Substring(
                                                        i * 2, 2);
                                            }
                                            // Each qualifying adapter adds one hash key to
                                            // macHashes, built from hash bytes 3 and 11 in the
                                            // table format. Any exception from hashing or from Add
                                            // is swallowed, so that adapter adds no entry.
                                            byte[] hash = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(formatted));
                                            string hashText = hash[3].ToString
                                            (AesAlgorithmFactory.Strings.gG94cMwLew(5896));
                                            hashText += hash[11].ToString
                                            (AesAlgorithmFactory.Strings.gG94cMwLew(5896));
                                            macHashes.Add(hashText, hashText);
                                        }
                                    }
                                }
                                catch { }

                                if (adapterIds.Contains(address))
                                {
                                    IPv4InterfaceProperties ipv4Properties = adapter.GetIPProperties().GetIPv4Properties();
                                    // A strict less-than keeps the first adapter seen when two
                                    // share an index. Adapters without IPv4 properties are
                                    // skipped.
                                    if (
                                            ipv4Properties != null &&
                                            ipv4Properties.Index <
                                            bestIndex)
                                    {
                                        bestIndex = ipv4Properties.Index;
                                        bestAddress = address;
                                    }
                                }
                            }
                        }
                    }
                    formatted = "";
                    if (bestAddress.Length > 0)
                    {
                        for (int i = 0; i < bestAddress.Length / 2; i++)
                        {
                            if (i > 0)
                            {
                                formatted += AesAlgorithmFactory.Strings.gG94cMwLew(4202);
                            }

                            formatted += bestAddress.Substring(
                                                               i * 2, 2);
                        }
                        hardwareId = formatted;
                    }
                    else
                    {
                        hardwareId = GetNetworkAdapterId();
                    }

                }
                catch
                {
                    hardwareId = GetNetworkAdapterId();
                }
                hardwareIdLoaded = true;
                if (hardwareId == string.Empty)
                {
                    hardwareId = "";
                }
            }
            return hardwareId;
        }

        /// <summary>
        /// Returns the property of the first row where it is non-null, because a null value makes
        /// ToString throw and the loop moves on to the next row. It returns an empty string when no
        /// row has the property or the enumeration itself fails.
        /// </summary>
        internal static string ReadFirstValue(
                    WmiResultSet results, string property)
        {
            string value = "";
            try
            {
                foreach (WmiObject item in results)
                {
                    if (value == "")
                    {
                        try
                        {
                            value = item[property].ToString();
                            break;
                        }
                        catch
                        {
                            value = "";
                        }
                    }
                }
            }
            catch
            {
                value = "";
            }

            return value;
        }

        /// <summary>
        /// Tries the property name with the 6880 suffix first, skipping rows where that value is
        /// null, and returns the first non-empty result. Otherwise it repeats the plain lookup that
        /// ReadFirstValue does.
        /// </summary>
        internal static string ReadValueWithFallback(WmiResultSet results, string property)
        {
            string value = "";
            string extendedProperty = property + AesAlgorithmFactory.Strings.gG94cMwLew(6880);
            try
            {
                foreach (WmiObject item in results)
                {
                    if (value == "")
                    {
                        try
                        {
                            if (item[extendedProperty] != null)
                            {
                                value = item[extendedProperty].ToString();
                                break;
                            }
                        }
                        catch
                        {
                            value = "";
                        }
                    }
                }
            }
            catch
            {
                value = "";
            }

            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }

            try
            {
                foreach (WmiObject item in results)
                {
                    if (value == "")
                    {
                        try
                        {
                            value = item[property].ToString();
                            break;
                        }
                        catch
                        {
                            value = "";
                        }
                    }
                }
            }
            catch
            {
                value = "";
            }
            return value;
        }

        /// <summary>
        /// Builds a single-argument WmiQuery and returns its result set without caching; callers
        /// that need the rows more than once keep the returned set.
        /// </summary>
        internal static WmiResultSet RunWmiQuery(string queryText)
        {
            WmiQuery query = new WmiQuery(queryText);
            return query.Execute();
        }

        /// <summary>
        /// Concatenates four first-row values into primaryCode, and builds secondaryCode the same
        /// way through the extended-property lookup. The flag is set before the query, so a failure
        /// leaves primaryCode empty for every later call.
        /// </summary>
        private static string GetPrimaryCode()
        {
            if (!primaryCodeLoaded)
            {
                try
                {
                    primaryCodeLoaded = true;
                    WmiResultSet results = RunWmiQuery(AesAlgorithmFactory.Strings.gG94cMwLew(6894));
                    primaryCode = ReadFirstValue(
                        results, AesAlgorithmFactory.Strings.gG94cMwLew(6426)) + ReadFirstValue(
                            results,
                            AesAlgorithmFactory.Strings.gG94cMwLew(6918)) + ReadFirstValue(
                                results,
                                AesAlgorithmFactory.Strings.gG94cMwLew(6956)) + ReadFirstValue(
                                    results,
                                    AesAlgorithmFactory.Strings.gG94cMwLew(6982));

                    secondaryCode = ReadValueWithFallback(
                        results,
                        AesAlgorithmFactory.Strings.gG94cMwLew(6426)) + ReadValueWithFallback(
                            results,
                            AesAlgorithmFactory.Strings.gG94cMwLew(6918)) + ReadValueWithFallback(
                                results,
                                AesAlgorithmFactory.Strings.gG94cMwLew(6956)) + ReadValueWithFallback(
                                    results,
                                    AesAlgorithmFactory.Strings.gG94cMwLew(6982));
                }
                catch
                {
                    primaryCode = "";
                }
            }
            return primaryCode;
        }

        /// <summary>
        /// Ensures both codes are loaded, then falls back to primaryCode when secondaryCode is null
        /// or empty.
        /// </summary>
        private static string GetSecondaryCode()
        {
            GetPrimaryCode();
            if (String.IsNullOrEmpty(secondaryCode))
            {
                return primaryCode;
            }
            else
            {
                return secondaryCode;
            }
        }

        /// <summary>
        /// Returns true exactly when generatedKeys contains the given string.
        /// </summary>
        internal static bool ContainsSerialHash(string hash)
        {
            if (generatedKeys.Contains(hash))
            {
                return true;
            }
            return false;
        }
    }
}
