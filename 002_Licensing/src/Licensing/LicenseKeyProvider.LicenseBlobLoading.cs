/*
 * Reads a license blob into the properties of the enclosing reader, and reports whether it held a
 * usable payload. TryLoadLicense strips a length-prefixed header, decodes the remaining bytes as
 * UTF-16 text of alternating key|value fields, and sends each value through one of three
 * converters: IsAffirmative, ParseInt or DecodeBase64Text. One key carries a nested Base64 list
 * that fills Settings. Only LicensedItems and Settings are cleared on each load, so every other
 * property keeps its earlier value unless the new payload names its key.
 */
using System.ComponentModel;
using System;
using System.IO;
using System.Text;

namespace Licensing
{
    [DesignTimeVisible(false)]
    internal partial class LicenseKeyProvider : LicenseProvider
    {
        internal partial class LicenseBlobReader
        {
            /// <summary>
            /// Returns true only when no exception is raised and at least one key that sets the
            /// found flag was seen. Assignments made before a failure are not rolled back, so a
            /// false result can still leave some properties and part of Settings changed.
            /// </summary>
            internal bool TryLoadLicense(byte[] l)
            {
                try
                {
                    MemoryStream stream = new MemoryStream(l);
                    BinaryReader reader = new BinaryReader(stream);

                    stream.Position = 0;
                    // The first four bytes are a little-endian Int32 giving the header length, and
                    // the header bytes follow it. If that length runs past the end of the data,
                    // ReadBytes returns only the bytes that remain. A negative length, or a blob
                    // shorter than four bytes, throws and ends in the catch.
                    byte[] header = reader.ReadBytes(reader.ReadInt32());
                    // Everything after the prefix and header is payload. For example, a 40-byte
                    // blob whose prefix says 8 gives 40 - 4 - 8 = 28 payload bytes. An overlong
                    // header leaves zero, so the text is empty and the method returns false.
                    byte[] payload = reader.ReadBytes((int)(stream.Length - 4 - header.Length));
                    reader.Close();

                    // Encoding.Unicode is UTF-16 little-endian, so each character takes two bytes.
                    // The 28 bytes above become 14 characters.
                    string text = System.Text.Encoding.Unicode.GetString(payload, 0, payload.Length);
                    // Only these two collections are reset here. Scalar properties missing from
                    // the new payload keep whatever values they held before this call.
                    LicensedItems.Clear();
                    Settings.Clear();
                    // Fields alternate key, value, key, value. For "a|b|c", three parts give one
                    // pair (a, b), and the unpaired trailing "c" is ignored by the integer
                    // division in the loop bound.
                    string[] parts = text.Split('|');
                    bool found = false;
                    for (int i = 0; i < parts.Length / 2; i++)
                    {
                        string key = parts[i * 2];
                        string value = parts[i * 2 + 1];
                        // The keys are compared with ordinal, case-sensitive string equality, and
                        // the first branch that matches wins. If a key appears twice in the
                        // payload, the later value overwrites the earlier one. Unknown keys are
                        // skipped. The CheckBlock keys, Option09, Option11 and ExclusiveOption are
                        // assigned without setting found, so a payload holding only those keys is
                        // rejected.
                        if (key == AesAlgorithmFactory.Strings.Get(11626)) { Option01 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(11978)) { Option02 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12148)) { DisplayText = DecodeBase64Text(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12232)) { AlternateDisplayText = DecodeBase64Text(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12316)) { UseAlternateText = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12356)) { Option03 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12378)) { Option04 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12444)) { Option05 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12260)) { Option06 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12626)) { CheckBlockFive = IsAffirmative(value); }
                        else if (key == AesAlgorithmFactory.Strings.Get(12636)) { CheckBlockTwo = IsAffirmative(value); }
                        else if (key == AesAlgorithmFactory.Strings.Get(12656)) { CheckBlockOne = IsAffirmative(value); }
                        else if (key == AesAlgorithmFactory.Strings.Get(12668)) { CheckBlockSix = IsAffirmative(value); }
                        else if (key == AesAlgorithmFactory.Strings.Get(12676)) { Option07 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12470)) { Option08 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12496)) { Text01 = DecodeBase64Text(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12646)) { Option09 = IsAffirmative(value); }
                        else if (key == AesAlgorithmFactory.Strings.Get(12400)) { CheckBlockFour = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12288)) { Option10 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12336)) { Option11 = IsAffirmative(value); }
                        else if (key == AesAlgorithmFactory.Strings.Get(12796)) { Text02 = DecodeBase64Text(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12012)) { Option12 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12046)) { Number01 = ParseInt(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12700)) { LicenseKey = DecodeBase64Text(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(11670)) { Number02 = ParseInt(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12946)) { AllowedMismatches = ParseInt(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(13074)) { Option13 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12978)) { Option14 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(11714)) { Number03 = ParseInt(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(13010)) { Option15 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(11758)) { LicenseTimestamp = ParseTimestamp(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12724)) { Option16 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(13226)) { Number04 = ParseInt(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(13370)) { Option17 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12826)) { Number05 = ParseInt(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12748)) { Option18 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(13262)) { Number06 = ParseInt(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12422)) { Option19 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12080)) { Number07 = ParseInt(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(13388)) { ExclusiveOption = IsAffirmative(value); }
                        else if (key == AesAlgorithmFactory.Strings.Get(13404)) { Option20 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(13548)) { Option21 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12522)) { Option22 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12114)) { Option23 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(13452)) { Option24 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12548)) { Option25 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12574)) { Option26 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(13112)) { Option27 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(13602)) { Option28 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(13298)) { Option29 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12856)) { Option30 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12772)) { Option31 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(13648)) { Option32 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(13688)) { Option33 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(11802)) { Option34 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(13042)) { Option35 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(13150)) { Text03 = DecodeBase64Text(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(13188)) { Text04 = DecodeBase64Text(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(13728)) { Text05 = DecodeBase64Text(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(13778)) { Text06 = DecodeBase64Text(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(13500)) { Text07 = DecodeBase64Text(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12190)) { Text08 = DecodeBase64Text(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(13334)) { Text09 = DecodeBase64Text(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(13836)) { Text10 = DecodeBase64Text(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(13940)) { Text11 = DecodeBase64Text(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(13888)) { Text12 = DecodeBase64Text(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(11846)) { Text13 = DecodeBase64Text(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12886)) { Option36 = IsAffirmative(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(11890)) { Number08 = ParseInt(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(11934)) { Text14 = DecodeBase64Text(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12600)) { Text15 = DecodeBase64Text(value); found = true; }
                        else if (key == AesAlgorithmFactory.Strings.Get(12916))
                        {
                            // The value is a Base64 string that decodes to another '|'-separated
                            // list of alternating setting names and values. It uses the same
                            // pairing rule as the outer list, so an odd final entry is dropped.
                            found = true;
                            string[] entries = DecodeBase64Text(value).Split('|');
                            for (int j = 0; j < entries.Length / 2; j++)
                            {
                                // The same substring replacement is applied to both the name and
                                // the value before they are added, and the replacement happens
                                // only after the split on '|'.
                                Settings.Add(entries[j * 2].Replace(AesAlgorithmFactory.Strings.Get(13996), AesAlgorithmFactory.Strings.Get(9008)), entries[j * 2 + 1].Replace(AesAlgorithmFactory.Strings.Get(13996), AesAlgorithmFactory.Strings.Get(9008)));
                            }
                        }
                    }

                    // A payload with no recognized key that sets found is treated as not a
                    // license, even if it parsed without error.
                    if (!found)
                        return false;

                    // This check runs after the loop, so the result does not depend on key order.
                    // ExclusiveOption survives only when Option14 through Option19 are all false,
                    // and any one of them being set turns it off.
                    if (ExclusiveOption && (Option14 || Option15 || Option16
                        || Option17 || Option18 || Option19))
                        ExclusiveOption = false;
                    // The swap also happens after parsing, so it applies whichever key came first.
                    // If the alternate-text key was absent, DisplayText takes whatever
                    // AlternateDisplayText held before this call.
                    if (UseAlternateText)
                        DisplayText = AlternateDisplayText;
                }
                catch
                {
                    // This catches every failure: a short or malformed blob, invalid Base64,
                    // non-numeric or out-of-range integers, and any exception thrown while filling
                    // Settings. All of them give the same false result.
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Returns true only for an exact, case-sensitive match with a single fixed string. Any
            /// other value, including null, gives false.
            /// </summary>
            internal bool IsAffirmative(string l)
            {
                if (l == AesAlgorithmFactory.Strings.Get(4508)) return true;
                return false;
            }

            internal int ParseInt(string l)
            {
                // Convert.ToInt32 returns 0 for null. It throws FormatException for non-numeric
                // text and OverflowException outside the Int32 range, and inside TryLoadLicense
                // either exception makes the whole load return false.
                return Convert.ToInt32(l);
            }

            internal string DecodeBase64Text(string l)
            {
                // An empty value gives an empty string without decoding. A null value throws here,
                // because Length is read before any check.
                if (l.Length > 0)
                {
                    byte[] bytes = Convert.FromBase64String(l);
                    // The decoded bytes are read as UTF-16 text, the same encoding used for the
                    // outer payload.
                    string decoded = System.Text.Encoding.Unicode.GetString(bytes, 0, bytes.Length);
                    // Leading and trailing whitespace is removed, so a value that decodes to only
                    // whitespace ends up the same as an empty field.
                    return decoded.Trim();
                }
                return "";
            }
        }
    }
}
