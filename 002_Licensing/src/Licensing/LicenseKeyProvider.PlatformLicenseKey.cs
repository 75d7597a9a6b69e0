/*
 * Builds six-group, hardware-derived key strings. Each group is two bytes of EtF48oxBsB output
 * over the UTF-16 bytes of a machine value. When that value is left out, the group is instead
 * derived from the key built so far. BuildLicenseKeyForPlatform picks between
 * BuildLicenseKeyNonMac and BuildLicenseKey by comparing two fixed strings. On macOS,
 * BuildLicenseKeyNonMac and ExtractLicenseKey both hand off to BuildLicenseKey2, which derives
 * every group from one machine identifier and caches the result together with many primary fields
 * of the class. Elsewhere, when useStored is set and a stored key of at least 29 characters
 * exists, ExtractLicenseKey copies groups from it instead of recomputing them.
 */
namespace Licensing {
	internal partial class LicenseKeyProvider : System.ComponentModel.LicenseProvider {
		/// <summary>
		/// On non-Windows systems the flags and useStored are ignored: all six groups come from one
		/// machine identifier, and the key is cached in cachedResult. On Windows no identifier is
		/// read, and the method falls through to the locked, flag-driven build. That build matches
		/// BuildLicenseKeyNonMac except for the stored field it reuses and the getter behind the
		/// source group.
		/// </summary>
		internal static string BuildLicenseKey2(bool includeSerial, bool includeAdapter, bool includeThirdPart, bool includeSource, bool includeCode, bool includeVendor, bool useStored) {
			// Once resultCached is set, every later call returns the same string without rereading
			// any file, whatever flags are passed.
			if (LicenseKeyProvider.resultCached) {
				return LicenseKeyProvider.cachedResult;
			}
			// Stays empty on Windows, because none of the branches below assign it there; the
			// Windows path further down never reads it.
			string produce = "";
			if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX)) {
				produce = LicenseKeyProvider.MachineIdReader.GetMachineId();
			} else {
				if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux)) {
					// Linux tries two file paths in order and keeps the text of the first one that
					// yields any; a missing file leaves produce empty and moves on to the next
					// source.
					string input = AesAlgorithmFactory.Strings.gG94cMwLew(5918);
					if (System.IO.File.Exists(input)) {
						produce = System.IO.File.ReadAllText(input);
					}
					// Checking the length rather than only existence means an empty file is
					// treated the same as a missing one.
					if (produce.Length == 0) {
						input = AesAlgorithmFactory.Strings.gG94cMwLew(5970);
						if (System.IO.File.Exists(input)) {
							produce = System.IO.File.ReadAllText(input);
						}
					}
					if (produce.Length == 0) {
						// If neither file gave text, a fixed fallback string is used, so produce
						// is never empty past this point on Linux.
						produce = AesAlgorithmFactory.Strings.gG94cMwLew(6004);
					}
				} else {
					if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)) {
						// Any other non-Windows system reads a single file and falls back to the
						// same fixed string as Linux.
						string input = AesAlgorithmFactory.Strings.gG94cMwLew(6026);
						if (System.IO.File.Exists(input)) {
							produce = System.IO.File.ReadAllText(input);
						}
						if (produce.Length == 0) {
							produce = AesAlgorithmFactory.Strings.gG94cMwLew(6004);
						}
					}
				}
			}
			// The first group takes bytes 3 and 11 of EtF48oxBsB over produce alone. Each later
			// group takes bytes 6 and 8 over produce plus its own fixed suffix, formatted with the
			// format string from gG94cMwLew(5896). EtF48oxBsB must return at least 12 bytes here
			// or the indexing throws.
			if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)) {
				byte[] array = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(produce));
				string value = array[3].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + array[11].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
				byte[] array2 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes((produce + AesAlgorithmFactory.Strings.gG94cMwLew(6052))));
				string value2 = value + array2[6].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + array2[8].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
				byte[] array3 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes((produce + AesAlgorithmFactory.Strings.gG94cMwLew(6058))));
				string value3 = value2 + array3[6].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + array3[8].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
				byte[] array4 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes((produce + AesAlgorithmFactory.Strings.gG94cMwLew(6064))));
				string value4 = value3 + array4[6].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + array4[8].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
				byte[] array5 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes((produce + AesAlgorithmFactory.Strings.gG94cMwLew(6070))));
				string value5 = value4 + array5[6].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + array5[8].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
				byte[] array6 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes((produce + AesAlgorithmFactory.Strings.gG94cMwLew(6076))));
				LicenseKeyProvider.cachedResult = value5 + array6[6].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + array6[8].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
				// Fills the primary fields and their loaded flags with the same suffixed strings
				// used for groups two to six, so other members of the class see values that match
				// the cached key. Some fields share one string: seedBCopy, Vaym0VprfZ and
				// primaryKey all take FallbackPayloadOne, and hardwareId takes networkAdapterId.
				LicenseKeyProvider.primaryUuidLoaded = true;
				LicenseKeyProvider.FallbackPayloadTwo = produce + AesAlgorithmFactory.Strings.gG94cMwLew(6052);
				LicenseKeyProvider.primaryCodeLoaded = true;
				LicenseKeyProvider.primaryCode = produce + AesAlgorithmFactory.Strings.gG94cMwLew(6076);
				LicenseKeyProvider.primarySerialLoaded = true;
				LicenseKeyProvider.FallbackPayloadOne = produce + AesAlgorithmFactory.Strings.gG94cMwLew(6058);
				LicenseKeyProvider.seedBCopyReady = true;
				LicenseKeyProvider.seedBCopy = LicenseKeyProvider.FallbackPayloadOne;
				LicenseKeyProvider.lowmBIfn88 = true;
				LicenseKeyProvider.Vaym0VprfZ = LicenseKeyProvider.FallbackPayloadOne;
				LicenseKeyProvider.keyCached = true;
				LicenseKeyProvider.primaryKey = LicenseKeyProvider.FallbackPayloadOne;
				LicenseKeyProvider.networkAdapterIdLoaded = true;
				LicenseKeyProvider.networkAdapterId = produce + AesAlgorithmFactory.Strings.gG94cMwLew(6064);
				LicenseKeyProvider.hardwareIdLoaded = true;
				LicenseKeyProvider.hardwareId = LicenseKeyProvider.networkAdapterId;
				LicenseKeyProvider.boardVendorLoaded = true;
				LicenseKeyProvider.boardVendor = produce + AesAlgorithmFactory.Strings.gG94cMwLew(6070);
				// Set after every field above is assigned, so the early return at the top follows
				// a completed fill on this thread.
				LicenseKeyProvider.resultCached = true;
				return LicenseKeyProvider.cachedResult;
			}
			// SyncRoot is also taken by BuildLicenseKeyNonMac, so the two Windows builds never run
			// their flag-driven steps at the same time.
			lock (LicenseKeyProvider.SyncRoot) {
				// A stored key shorter than 29 characters is skipped because ExtractLicenseKey
				// slices up to index 28.
				if ((useStored && LicenseKeyProvider.FirstSegment != null && LicenseKeyProvider.FirstSegment.Length >= 29)) {
					return LicenseKeyProvider.ExtractLicenseKey(LicenseKeyProvider.FirstSegment, includeSerial, includeAdapter, includeThirdPart, includeSource, includeCode, includeVendor);
				} else {
					// Groups are built in a fixed order, and each excluded group is filled from
					// EtF48oxBsB over the partial key so far, so a filler depends on every earlier
					// group. For example, with includeCode and includeSerial both false, iv starts
					// as the fixed string from gG94cMwLew(5904). The second group is then bytes 6
					// and 7 of EtF48oxBsB over that string's UTF-16 bytes.
					string iv = "";
					if (includeCode) {
						byte[] array = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(LicenseKeyProvider.GetPrimaryCode()));
						iv = array[3].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + array[11].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
					} else {
						// With includeCode false the first group is a fixed string rather than a
						// digest, so every machine produces the same start of the key.
						iv = AesAlgorithmFactory.Strings.gG94cMwLew(5904);
					}
					if (includeSerial) {
						byte[] array2 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(LicenseKeyProvider.GetPrimarySerial()));
						iv += array2[3].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
						iv += array2[11].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
					} else {
						byte[] array3 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(iv));
						iv += array3[6].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
						iv += array3[7].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
					}
					if (includeAdapter) {
						byte[] array4 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(GetNetworkAdapterId()));
						iv += array4[3].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
						iv += array4[11].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
					} else {
						byte[] array5 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(iv));
						// Reading byte 15 requires EtF48oxBsB to return at least 16 bytes.
						iv += array5[15].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
						iv += array5[7].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
					}
					if (includeThirdPart) {
						byte[] array6 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(Rixeg1NT6C()));
						iv += array6[3].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
						iv += array6[11].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
					} else {
						byte[] array7 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(iv));
						iv += array7[2].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
						iv += array7[14].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
					}
					if (includeSource) {
						byte[] array8 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(GetSourceName()));
						iv += array8[3].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
						iv += array8[11].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
					} else {
						byte[] array9 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(iv));
						iv += array9[1].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
						iv += array9[9].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
					}
					// The last group gets no trailing gG94cMwLew(4202) string, so the key ends on
					// the two formatted bytes.
					if (includeVendor) {
						byte[] array10 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(GetBoardVendor()));
						iv += array10[3].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
						iv += array10[11].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
					} else {
						byte[] array11 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(iv));
						iv += array11[6].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
						iv += array11[8].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
					}
					return iv;
				}
			}
		}

		internal static string GetKeyLabel() {
			// Returns a fixed string from the string table.
			return AesAlgorithmFactory.Strings.gG94cMwLew(4372);
		}

		internal static string GetPlatformTag() {
			// Returns a fixed string that BuildLicenseKeyForPlatform compares with another fixed
			// string.
			return AesAlgorithmFactory.Strings.gG94cMwLew(6082);
		}

		/// <summary>
		/// Both operands of the comparison are fixed strings, so the same builder is chosen on
		/// every call; either builder is asked to reuse a stored key when one qualifies.
		/// </summary>
		internal static string BuildLicenseKeyForPlatform(bool includeSerial, bool includeAdapter, bool includeThirdPart, bool includeSource, bool includeCode, bool includeVendor) {
			if ((LicenseKeyProvider.GetPlatformTag() == AesAlgorithmFactory.Strings.gG94cMwLew(6090))) {
				return LicenseKeyProvider.BuildLicenseKeyNonMac(includeSerial, includeAdapter, includeThirdPart, includeSource, includeCode, includeVendor, true);
			} else {
				return LicenseKeyProvider.BuildLicenseKey(includeSerial, includeAdapter, includeThirdPart, includeSource, includeCode, includeVendor, true);
			}
		}

		internal static string BuildLicenseKeyNonMac(bool includeSerial, bool includeAdapter, bool includeThirdPart, bool includeSource, bool includeCode, bool includeVendor, bool useStored) {
			// On macOS this defers to the cached identifier-based key, ignoring useStored and
			// pOpP5ApleA.
			if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX)) {
				return LicenseKeyProvider.BuildLicenseKey2(includeSerial, includeAdapter, includeThirdPart, includeSource, includeCode, includeVendor, true);
			}
			lock (LicenseKeyProvider.SyncRoot) {
				// Reuses pOpP5ApleA where BuildLicenseKey2 reuses FirstSegment; the 29-character
				// minimum is what ExtractLicenseKey needs to slice all six groups.
				if ((useStored && LicenseKeyProvider.pOpP5ApleA != null && LicenseKeyProvider.pOpP5ApleA.Length >= 29)) {
					return LicenseKeyProvider.ExtractLicenseKey(LicenseKeyProvider.pOpP5ApleA, includeSerial, includeAdapter, includeThirdPart, includeSource, includeCode, includeVendor);
				} else {
					string iv = "";
					if (includeCode) {
						byte[] array = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(LicenseKeyProvider.GetPrimaryCode()));
						iv = array[3].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + array[11].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
					} else {
						iv = AesAlgorithmFactory.Strings.gG94cMwLew(5904);
					}
					if (includeSerial) {
						byte[] array2 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(LicenseKeyProvider.GetPrimarySerial()));
						iv += array2[3].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
						iv += array2[11].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
					} else {
						byte[] array3 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(iv));
						iv += array3[6].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
						iv += array3[7].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
					}
					if (includeAdapter) {
						byte[] array4 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(GetNetworkAdapterId()));
						iv += array4[3].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
						iv += array4[11].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
					} else {
						byte[] array5 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(iv));
						iv += array5[15].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
						iv += array5[7].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
					}
					if (includeThirdPart) {
						byte[] array6 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(Rixeg1NT6C()));
						iv += array6[3].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
						iv += array6[11].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
					} else {
						byte[] array7 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(iv));
						iv += array7[2].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
						iv += array7[14].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
					}
					if (includeSource) {
						// The source group here digests PpeeEG00Qk() rather than GetSourceName().
						// Byte positions and filler rules otherwise match BuildLicenseKey2's
						// Windows path.
						byte[] array8 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(PpeeEG00Qk()));
						iv += array8[3].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
						iv += array8[11].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
					} else {
						byte[] array9 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(iv));
						iv += array9[1].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
						iv += array9[9].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
					}
					if (includeVendor) {
						byte[] array10 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(GetBoardVendor()));
						iv += array10[3].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
						iv += array10[11].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
					} else {
						byte[] array11 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(iv));
						iv += array11[6].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
						iv += array11[8].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
					}
					return iv;
				}
			}
		}

		/// <summary>
		/// Included groups are copied as four-character slices starting at 0, 5, 10, 15, 20 and 25.
		/// Excluded groups are recomputed from the partial key with the same byte positions the
		/// builders use. The caller must supply at least 29 characters, or Substring throws.
		/// </summary>
		internal static string ExtractLicenseKey(string source, bool includeSerial, bool includeAdapter, bool includeThirdPart, bool includeSource, bool includeCode, bool includeVendor) {
			if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX)) {
				// On macOS the source argument is ignored and the cached identifier-based key is
				// returned instead.
				return LicenseKeyProvider.BuildLicenseKey2(includeSerial, includeAdapter, includeThirdPart, includeSource, includeCode, includeVendor, true);
			}
			string iv = "";
			if (includeCode) {
				// The character after each slice in source is skipped, and the gG94cMwLew(4202)
				// string is appended in its place.
				iv = source.Substring(0, 4) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
			} else {
				iv = AesAlgorithmFactory.Strings.gG94cMwLew(5904);
			}
			if (includeSerial) {
				iv += source.Substring(5, 4) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
			} else {
				byte[] array = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(iv));
				iv += array[6].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
				iv += array[7].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
			}
			if (includeAdapter) {
				iv += source.Substring(10, 4) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
			} else {
				byte[] array2 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(iv));
				iv += array2[15].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
				iv += array2[7].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
			}
			if (includeThirdPart) {
				iv += source.Substring(15, 4) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
			} else {
				byte[] array3 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(iv));
				iv += array3[2].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
				iv += array3[14].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
			}
			if (includeSource) {
				iv += source.Substring(20, 4) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
			} else {
				byte[] array4 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(iv));
				iv += array4[1].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
				iv += array4[9].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896)) + AesAlgorithmFactory.Strings.gG94cMwLew(4202);
			}
			if (includeVendor) {
				// The last slice covers indices 25 to 28 and takes no trailing string, matching
				// how the builders end the key.
				iv += source.Substring(25, 4);
			} else {
				byte[] array5 = AesAlgorithmFactory.Strings.EtF48oxBsB(System.Text.Encoding.Unicode.GetBytes(iv));
				iv += array5[6].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
				iv += array5[8].ToString(AesAlgorithmFactory.Strings.gG94cMwLew(5896));
			}
			return iv;
		}
	}
}
