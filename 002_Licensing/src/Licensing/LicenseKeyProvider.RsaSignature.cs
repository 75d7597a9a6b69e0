/*
 * Implements the trial-expiry handler and a self-contained RSA public-key layer built on the
 * LicenseEntry big-integer type. On each timer tick, PendingNotifier increments a shared usage
 * counter, saves the state under two key names and, once the policy limit is reached, runs the
 * configured actions, which can include showing a message, disabling the main window, restarting
 * and terminating the process. LicenseTable loads key parts from XML or RSAParameters into
 * LicenseEntry values, raises inputs to the public or private exponent through LicenseEntry, and
 * checks PKCS#1 v1.5 signature blocks by comparing a fixed prefix and a 16-byte digest.
 * LicenseEntry stores unsigned integers as little-endian arrays of 32-bit words, and its operators
 * pass the actual arithmetic to BigNumberMath.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;

namespace Licensing
{
	internal partial class LicenseKeyProvider : LicenseProvider
	{
		internal partial class PendingNotifier
		{
			/// <summary>
			/// Timer callback run under LicenseKeyProvider.SyncRootOne so that ticks never update
			/// State or Counters at the same time. The count in State.e33aTmcjd2 is incremented,
			/// reported to the host and saved twice, under PrimaryKeyName and then
			/// SecondaryKeyName, before the limit is tested, so the new count is stored even on the
			/// tick that ends the trial.
			/// </summary>
			internal void OnTimerElapsed(object state)
			{
				lock (LicenseKeyProvider.SyncRootOne)
				{
					this.State.e33aTmcjd2++;
					LicenseHost.HostRuntime.z1sZG1q8Aa().irH0tYdyol(this.State.e33aTmcjd2);
					LicenseKeyProvider.SaveRecord(ref this.State, this.StateType, this.PrimaryKeyName);
					LicenseKeyProvider.SaveRecord(ref this.State, this.StateType, this.SecondaryKeyName);
					if (this.State.e33aTmcjd2 >= this.Policy.uk51nUmX0T)
					{
						// Counted makes sure this notifier adds at most one to Counters.Attempts,
						// however many ticks follow after the limit is reached.
						if (!this.Counted)
						{
							this.Counters.Attempts++;
							this.Counted = true;
						}
						// When x1X1jlSFTB is set, actions run only once Attempts has reached
						// Counters.Threshold; otherwise the first counted attempt is enough.
						if ((this.Policy.x1X1jlSFTB && this.Counters.Threshold <= this.Counters.Attempts) || (!this.Policy.x1X1jlSFTB && this.Counters.Attempts > 0))
						{
							if (this.Policy != null && this.Policy.pZu1aUITBJ)
							{
								LicenseHost.HostRuntime.z1sZG1q8Aa().UI3NwPO2Nj(ProtectionActions.ActionKind.Enterprice);
							}
							else
							{
								LicenseHost.HostRuntime.z1sZG1q8Aa().UI3NwPO2Nj(ProtectionActions.ActionKind.Trial);
							}
							if (LicenseHost.HostRuntime.z1sZG1q8Aa().TFXNEWPGOA() == HostEnvironment.HostType.HDD)
							{
								LicenseHost.HostRuntime.z1sZG1q8Aa().kSwNMNMu2j(LicenseHost.HostRuntime.z1sZG1q8Aa().XRVNJKTWVT());
							}
							if (LicenseHost.HostRuntime.z1sZG1q8Aa().TFXNEWPGOA() == HostEnvironment.HostType.ExternalAssembly)
							{
								LicenseHost.HostRuntime.z1sZG1q8Aa().TS2N7PB2h2(LicenseHost.HostRuntime.z1sZG1q8Aa().XRVNJKTWVT());
							}
							this.nZdVENPLED.Dispose();
							if (this.Policy.ocd1LTd4Km)
							{
								// Remaining uses is clamped to zero; for example, a limit of 10
								// with a count of 12 gives -2, which is shown as 0.
								int num = this.Policy.uk51nUmX0T - this.State.e33aTmcjd2;
								if (num < 0)
								{
									num = 0;
								}
								// The policy text has three placeholders replaced with the current
								// count, the limit and the remaining uses, in that order.
								string text = this.Policy.aiP1kkNCc5;
								text = text.Replace(LicenseKeyProvider.PathPrefixes.ResourceString26, this.State.e33aTmcjd2.ToString());
								text = text.Replace(LicenseKeyProvider.PathPrefixes.URaYMBY0x3, this.Policy.uk51nUmX0T.ToString());
								text = text.Replace(LicenseKeyProvider.PathPrefixes.ResourceString18, num.ToString());
								if (this.Policy.V6Z18OLES2)
								{
									if (LicenseKeyProvider.IsActivated)
									{
										// Only when activated, a restart timer starts after
										// ActivationStatus milliseconds and fires again every
										// 30000 ms; the handler instance is created inline and the
										// timer is stored in a static field.
										LicenseKeyProvider.RestartHandler.UIVVfre2MO = new Timer(new TimerCallback(new LicenseKeyProvider.RestartHandler().OnRestartDue), null, LicenseKeyProvider.ActivationStatus, 30000);
									}
									try
									{
										// EnableWindow is called only on Windows, and any failure
										// is swallowed so that the message is still shown.
										if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
										{
											LicenseKeyProvider.EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
										}
									}
									catch
									{
									}
								}
								LicenseKeyProvider.ShowMessage(text);
							}
							LicenseHost.HostRuntime.CZ9ZmFFCtj();
							if (this.Policy.V6Z18OLES2)
							{
								try
								{
									// Exit code 1 is passed to TerminateProcess; exceptions are
									// ignored because nothing else can run past this point.
									LicenseKeyProvider.TerminateProcess(LicenseKeyProvider.GetCurrentProcess(), 1);
								}
								catch
								{
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// The attribute names LicenseKeyProvider as the provider for this class; ValidateLicense
		/// asks LicenseManager to validate the License type.
		/// </summary>
		[LicenseProvider(typeof(LicenseKeyProvider))]
		private class LicenseValidator2
		{
			private void ValidateLicense()
			{
				LicenseManager.Validate(typeof(License));
			}
		}

		/// <summary>
		/// License handed back to callers, holding the instance and key it was built with; Dispose
		/// has nothing to release.
		/// </summary>
		internal class LicenseResponse : License
		{
			public LicenseResponse(object instance, string key)
			{
				this.licensedInstance = instance;
				this.keyValue = key;
			}

			public override string LicenseKey
			{
				get
				{
					return this.keyValue;
				}
			}

			public override void Dispose()
			{
			}

			private object licensedInstance;

			private string keyValue;

			internal object Context;
		}

		/// <summary>
		/// RSA implementation whose key parts are LicenseEntry values and whose fixed byte length,
		/// keyByteLength, sets the exact size of every input and output block.
		/// </summary>
		internal class LicenseTable : RSA
		{
			/// <summary>
			/// 256 bytes, which is a 2048-bit key.
			/// </summary>
			public LicenseTable()
			{
				this.keyByteLength = 256;
			}

			/// <summary>
			/// The key size is given in bits; for example, 1024 gives a block length of 128 bytes.
			/// </summary>
			public LicenseTable(int keySize)
			{
				this.keyByteLength = keySize / 8;
			}

			/// <summary>
			/// All key parts are cleared first, so any element missing from the XML stays null.
			/// Element names are matched without regard to case by TryReadBigNumber, and
			/// unrecognised elements are skipped by reading their text. End elements are consumed,
			/// and any other node type raises ArgumentException. DTDs are ignored.
			/// </summary>
			public override void FromXmlString(string xmlString)
			{
				XmlTextReader xmlTextReader = new XmlTextReader(new StringReader(xmlString));
				xmlTextReader.DtdProcessing = DtdProcessing.Ignore;
				this.Modulus = (this.Exponent = (this.PrimeP = (this.PrimeQ = (this.ExponentP = (this.ExponentQ = (this.Coefficient = (this.PrivateExponent = null)))))));
				while (xmlTextReader.MoveToContent() != XmlNodeType.None)
				{
					if (xmlTextReader.NodeType == XmlNodeType.Element)
					{
						string text = xmlTextReader.Name;
						if (this.TryReadBigNumber(xmlTextReader, text, AesAlgorithmFactory.Strings.gG94cMwLew(14762), ref this.Modulus))
						{
							continue;
						}
						if (this.TryReadBigNumber(xmlTextReader, text, AesAlgorithmFactory.Strings.gG94cMwLew(14780), ref this.Exponent))
						{
							continue;
						}
						if (this.TryReadBigNumber(xmlTextReader, text, AesAlgorithmFactory.Strings.gG94cMwLew(14800), ref this.PrimeP))
						{
							continue;
						}
						if (this.TryReadBigNumber(xmlTextReader, text, AesAlgorithmFactory.Strings.gG94cMwLew(14806), ref this.PrimeQ))
						{
							continue;
						}
						if (this.TryReadBigNumber(xmlTextReader, text, AesAlgorithmFactory.Strings.gG94cMwLew(14812), ref this.ExponentP))
						{
							continue;
						}
						if (this.TryReadBigNumber(xmlTextReader, text, AesAlgorithmFactory.Strings.gG94cMwLew(14820), ref this.ExponentQ))
						{
							continue;
						}
						if (this.TryReadBigNumber(xmlTextReader, text, AesAlgorithmFactory.Strings.gG94cMwLew(14828), ref this.Coefficient))
						{
							continue;
						}
						if (this.TryReadBigNumber(xmlTextReader, text, AesAlgorithmFactory.Strings.gG94cMwLew(6070), ref this.PrivateExponent))
						{
							continue;
						}
						xmlTextReader.ReadString();
					}
					else
					{
						if (xmlTextReader.NodeType != XmlNodeType.EndElement)
						{
							throw new ArgumentException();
						}
						xmlTextReader.ReadEndElement();
					}
				}
			}

			/// <summary>
			/// Modulus and Exponent must be present because they are converted unconditionally;
			/// each private part stays null when its array is null.
			/// </summary>
			public override void ImportParameters(RSAParameters parameters)
			{
				this.Modulus = new LicenseKeyProvider.LicenseEntry(parameters.Modulus);
				this.Exponent = new LicenseKeyProvider.LicenseEntry(parameters.Exponent);
				this.PrimeP = ((parameters.P != null) ? new LicenseKeyProvider.LicenseEntry(parameters.P) : null);
				this.PrimeQ = ((parameters.Q != null) ? new LicenseKeyProvider.LicenseEntry(parameters.Q) : null);
				this.ExponentP = ((parameters.DP != null) ? new LicenseKeyProvider.LicenseEntry(parameters.DP) : null);
				this.ExponentQ = ((parameters.DQ != null) ? new LicenseKeyProvider.LicenseEntry(parameters.DQ) : null);
				this.Coefficient = ((parameters.InverseQ != null) ? new LicenseKeyProvider.LicenseEntry(parameters.InverseQ) : null);
				this.PrivateExponent = ((parameters.D != null) ? new LicenseKeyProvider.LicenseEntry(parameters.D) : null);
			}

			/// <summary>
			/// With includePrivateParameters true, every private field must already be set, because
			/// each one is dereferenced to produce its byte array.
			/// </summary>
			public override RSAParameters ExportParameters(bool includePrivateParameters)
			{
				return new RSAParameters
				{
					Modulus = this.Modulus.EVIGkhaTGd(),
					Exponent = this.Exponent.EVIGkhaTGd(),
					P = (includePrivateParameters ? this.PrimeP.EVIGkhaTGd() : null),
					Q = (includePrivateParameters ? this.PrimeQ.EVIGkhaTGd() : null),
					DP = (includePrivateParameters ? this.ExponentP.EVIGkhaTGd() : null),
					DQ = (includePrivateParameters ? this.ExponentQ.EVIGkhaTGd() : null),
					InverseQ = (includePrivateParameters ? this.Coefficient.EVIGkhaTGd() : null),
					D = (includePrivateParameters ? this.PrivateExponent.EVIGkhaTGd() : null)
				};
			}

			/// <summary>
			/// The input must be exactly keyByteLength bytes and numerically smaller than Modulus.
			/// The value from qQeGra8g2P with Exponent and Modulus is left-padded back to the block
			/// length, because EVIGkhaTGd can return fewer bytes when the high bytes are zero.
			/// </summary>
			public byte[] PublicEncrypt(byte[] data)
			{
				if (data.Length != this.keyByteLength)
				{
					throw new ArgumentException(AesAlgorithmFactory.Strings.gG94cMwLew(14848));
				}
				if (this.Modulus is null)
				{
					throw new ArgumentException(AesAlgorithmFactory.Strings.gG94cMwLew(14920));
				}
				LicenseKeyProvider.LicenseEntry entry = new LicenseKeyProvider.LicenseEntry(data);
				if (entry >= this.Modulus)
				{
					throw new ArgumentException(AesAlgorithmFactory.Strings.gG94cMwLew(14946));
				}
				byte[] array = entry.qQeGra8g2P(this.Exponent, this.Modulus).EVIGkhaTGd();
				return this.PadToLength(array, this.keyByteLength);
			}

			/// <summary>
			/// Same checks and padding as PublicEncrypt, but uses PrivateExponent, which must have
			/// been loaded.
			/// </summary>
			public byte[] PrivateDecrypt(byte[] data)
			{
				if (data.Length != this.keyByteLength)
				{
					throw new ArgumentException(AesAlgorithmFactory.Strings.gG94cMwLew(14848));
				}
				if (this.PrivateExponent is null)
				{
					throw new ArgumentException(AesAlgorithmFactory.Strings.gG94cMwLew(14992));
				}
				LicenseKeyProvider.LicenseEntry entry = new LicenseKeyProvider.LicenseEntry(data);
				if (entry >= this.Modulus)
				{
					throw new ArgumentException(AesAlgorithmFactory.Strings.gG94cMwLew(14946));
				}
				byte[] array = entry.qQeGra8g2P(this.PrivateExponent, this.Modulus).EVIGkhaTGd();
				return this.PadToLength(array, this.keyByteLength);
			}

			/// <summary>
			/// Checks the block-type-1 layout: 00 01, then a run of FF bytes, then a 00 separator
			/// followed by exactly 34 bytes. Those are 18 bytes compared with Md5DigestInfoPrefix
			/// and 16 digest bytes. For a 256-byte key, the separator sits at index 221, byte 235
			/// must be 5, and bytes 240 to 255 must match the hash. Any byte other than FF or 00 in
			/// the padding returns false. A signature not smaller than Modulus raises an exception
			/// from PublicEncrypt instead of returning false.
			/// </summary>
			public bool VerifyPkcs1Signature(byte[] hash, byte[] signature)
			{
				if (signature.Length != this.keyByteLength)
				{
					return false;
				}
				byte[] array = this.PublicEncrypt(signature);
				if (array[0] != 0 || array[1] != 1)
				{
					return false;
				}
				int i = array.Length;
				int num = 2;
				while (num < i - 1)
				{
					byte b = array[num];
					if (b == 0)
					{
						num++;
						if (i - num != 34)
						{
							return false;
						}
						if (array[num + 13] != 5)
						{
							return false;
						}
						// The byte at offset 13 is required to be 5 and is then zeroed so that the
						// whole 18-byte prefix can be compared in one pass; array is a fresh
						// result, so no caller data is changed.
						array[num + 13] = 0;
						if (!this.MatchBytes(array, num, LicenseKeyProvider.LicenseTable.Md5DigestInfoPrefix, 0, 18))
						{
							return false;
						}
						return this.MatchBytes(array, num + 18, hash, 0, 16);
					}
					else
					{
						if (b != 255)
						{
							break;
						}
						num++;
					}
				}
				return false;
			}

			/// <summary>
			/// The digest comes from EtF48oxBsB, and only its first 16 bytes are compared against
			/// the block.
			/// </summary>
			public bool VerifyDataSignature(byte[] data, byte[] signature)
			{
				byte[] array = AesAlgorithmFactory.Strings.EtF48oxBsB(data);
				return this.VerifyPkcs1Signature(array, signature);
			}

			public override byte[] EncryptValue(byte[] rgb)
			{
				return this.PublicEncrypt(rgb);
			}

			public override byte[] DecryptValue(byte[] rgb)
			{
				return this.PrivateDecrypt(rgb);
			}

			public override string KeyExchangeAlgorithm
			{
				get
				{
					return AesAlgorithmFactory.Strings.gG94cMwLew(15034);
				}
			}

			public override string SignatureAlgorithm
			{
				get
				{
					return AesAlgorithmFactory.Strings.gG94cMwLew(15068);
				}
			}

			/// <summary>
			/// The size is fixed by the constructor, so the setter always throws.
			/// </summary>
			public override int KeySize
			{
				get
				{
					return this.keyByteLength * 8;
				}
				set
				{
					throw new ArgumentException();
				}
			}

			/// <summary>
			/// Drops references to all key parts; later encrypt or decrypt calls then fail their
			/// null checks.
			/// </summary>
			protected override void Dispose(bool disposing)
			{
				this.Modulus = (this.Exponent = (this.PrimeP = (this.PrimeQ = (this.ExponentP = (this.ExponentQ = (this.Coefficient = (this.PrivateExponent = null)))))));
			}

			/// <summary>
			/// Performs no bounds checks, so callers must make sure both ranges exist.
			/// </summary>
			private bool MatchBytes(byte[] left, int leftOffset, byte[] right, int rightOffset, int count)
			{
				for (int i = 0; i < count; i++)
				{
					if (left[i + leftOffset] != right[i + rightOffset])
					{
						return false;
					}
				}
				return true;
			}

			/// <summary>
			/// Left-pads with zeros, which keeps a big-endian value unchanged; for example, [0x12,
			/// 0x34] padded to 4 becomes [0, 0, 0x12, 0x34]. Input that is already long enough is
			/// returned as it is, not copied.
			/// </summary>
			internal byte[] PadToLength(byte[] data, int length)
			{
				int num = data.Length;
				if (num >= length)
				{
					return data;
				}
				byte[] array = new byte[length];
				int num2 = length - num;
				for (int i = 0; i < num2; i++)
				{
					array[i] = 0;
				}
				Array.Copy(data, 0, array, num2, num);
				return array;
			}

			/// <summary>
			/// Returns false without reading when the name differs. On a match, the element text is
			/// Base64-decoded into a big-endian number, so malformed text throws FormatException.
			/// </summary>
			private bool TryReadBigNumber(XmlReader reader, string elementName, string expectedName, ref LicenseKeyProvider.LicenseEntry value)
			{
				if (string.Compare(elementName, expectedName, true) != 0)
				{
					return false;
				}
				LicenseKeyProvider.LicenseEntry entry = new LicenseKeyProvider.LicenseEntry(Convert.FromBase64String(reader.ReadString()));
				value = entry;
				return true;
			}

			private const int PrivateBlockType = 1;

			private const int PublicBlockType = 2;

			/// <summary>
			/// Expected 18 bytes between the padding separator and the digest in a verified block.
			/// </summary>
			internal static byte[] Md5DigestInfoPrefix = new byte[]
			{
				48,
				32,
				48,
				12,
				6,
				8,
				42,
				134,
				72,
				134,
				247,
				13,
				2,
				0,
				5,
				0,
				4,
				16
			};

			/// <summary>
			/// Block length in bytes; every encrypt, decrypt and signature input must match it
			/// exactly.
			/// </summary>
			internal int keyByteLength;

			internal LicenseKeyProvider.LicenseEntry Modulus;

			internal LicenseKeyProvider.LicenseEntry Exponent;

			internal LicenseKeyProvider.LicenseEntry PrimeP;

			internal LicenseKeyProvider.LicenseEntry PrimeQ;

			internal LicenseKeyProvider.LicenseEntry ExponentP;

			internal LicenseKeyProvider.LicenseEntry ExponentQ;

			internal LicenseKeyProvider.LicenseEntry Coefficient;

			internal LicenseKeyProvider.LicenseEntry PrivateExponent;
		}

		internal partial class LicenseEntry
		{
			/// <summary>
			/// Allocates length zero words and counts all of them as in use.
			/// </summary>
			public LicenseEntry(LicenseKeyProvider.LicenseEntry.Sign sign, uint length)
			{
				this.wordCount = 1U;
				this.words = new uint[(int)length];
				this.wordCount = length;
			}

			/// <summary>
			/// Clones the word array so that the copy never shares storage with other.
			/// </summary>
			public LicenseEntry(LicenseKeyProvider.LicenseEntry other)
			{
				this.wordCount = 1U;
				this.words = (uint[])other.words.Clone();
				this.wordCount = other.wordCount;
			}

			/// <summary>
			/// Copies the used words of other into a larger buffer; length must be at least
			/// other.wordCount.
			/// </summary>
			public LicenseEntry(LicenseKeyProvider.LicenseEntry other, uint length)
			{
				this.wordCount = 1U;
				this.words = new uint[(int)length];
				for (uint num = 0U; num < other.wordCount; num += 1U)
				{
					this.words[(int)num] = other.words[(int)num];
				}
				this.wordCount = other.wordCount;
			}

			/// <summary>
			/// Reads big-endian bytes into words with the least significant word first, taking four
			/// bytes at a time from the end, and puts any 1 to 3 leading bytes into the top word.
			/// For example, [01 02 03 04 05] gives two words: words[0] = 0x02030405 and words[1] =
			/// 0x01.
			/// </summary>
			public LicenseEntry(byte[] inData)
			{
				this.wordCount = 1U;
				this.wordCount = (uint)(inData.Length >> 2);
				int num = inData.Length & 3;
				if (num != 0)
				{
					this.wordCount += 1U;
				}
				this.words = new uint[(int)this.wordCount];
				int i = inData.Length - 1;
				int num2 = 0;
				while (i >= 3)
				{
					this.words[num2] = ((uint)inData[i - 3] << 24 | (uint)inData[i - 2] << 16 | (uint)inData[i - 1] << 8 | (uint)inData[i]);
					i -= 4;
					num2++;
				}
				int num3 = num;
				if (num3 != 1)
				{
					if (num3 != 2)
					{
						if (num3 == 3)
						{
							this.words[(int)this.wordCount - 1] = ((uint)inData[0] << 16 | (uint)inData[1] << 8 | (uint)inData[2]);
						}
					}
					else
					{
						this.words[(int)this.wordCount - 1] = ((uint)inData[0] << 8 | (uint)inData[1]);
					}
				}
				else
				{
					this.words[(int)this.wordCount - 1] = (uint)inData[0];
				}
				this.cNCGvEEVKA();
			}

			public LicenseEntry(uint value)
			{
				this.wordCount = 1U;
				this.words = new uint[]
				{
					value
				};
			}

			/// <summary>
			/// The low half goes first; for example, 0x0000000100000002 becomes {2, 1}.
			/// </summary>
			public LicenseEntry(ulong value)
			{
				this.wordCount = 1U;
				this.words = new uint[]
				{
					(uint)value,
					(uint)(value >> 32)
				};
				this.wordCount = 2U;
				this.cNCGvEEVKA();
			}

			public static implicit operator LicenseKeyProvider.LicenseEntry(uint value)
			{
				return new LicenseKeyProvider.LicenseEntry(value);
			}

			/// <summary>
			/// Negative values throw, because only unsigned values can be represented.
			/// </summary>
			public static implicit operator LicenseKeyProvider.LicenseEntry(int value)
			{
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException(AesAlgorithmFactory.Strings.gG94cMwLew(15156));
				}
				return new LicenseKeyProvider.LicenseEntry((uint)value);
			}

			public static implicit operator LicenseKeyProvider.LicenseEntry(ulong value)
			{
				return new LicenseKeyProvider.LicenseEntry(value);
			}

			/// <summary>
			/// When either side is zero, the sum is returned as a copy of the other side, so the
			/// result never shares storage with an operand.
			/// </summary>
			public static LicenseKeyProvider.LicenseEntry operator +(LicenseKeyProvider.LicenseEntry left, LicenseKeyProvider.LicenseEntry right)
			{
				if (left == 0U)
				{
					return new LicenseKeyProvider.LicenseEntry(right);
				}
				if (right == 0U)
				{
					return new LicenseKeyProvider.LicenseEntry(left);
				}
				return LicenseKeyProvider.LicenseEntry.BigNumberMath.pq1NYrTVl8(left, right);
			}

			/// <summary>
			/// Results are unsigned, so a right side larger than the left throws
			/// ArithmeticException. BigNumberMath.e6WNb3tdgH chooses the case: equal operands give
			/// 0 without subtracting.
			/// </summary>
			public static LicenseKeyProvider.LicenseEntry operator -(LicenseKeyProvider.LicenseEntry left, LicenseKeyProvider.LicenseEntry right)
			{
				if (right == 0U)
				{
					return new LicenseKeyProvider.LicenseEntry(left);
				}
				if (left == 0U)
				{
					throw new ArithmeticException();
				}
				switch (LicenseKeyProvider.LicenseEntry.BigNumberMath.e6WNb3tdgH(left, right))
				{
				case LicenseKeyProvider.LicenseEntry.Sign.Zero:
					return 0;
				case LicenseKeyProvider.LicenseEntry.Sign.Positive:
					return LicenseKeyProvider.LicenseEntry.BigNumberMath.lQpNatJokM(left, right);
				case LicenseKeyProvider.LicenseEntry.Sign.Negative:
					throw new ArithmeticException();
				default:
					throw new Exception();
				}
			}

			/// <summary>
			/// For a negative divisor, the remainder is taken by its magnitude and then negated;
			/// for example, 7 % -3 gives ModulusUInt(7, 3) = 1 and returns -1.
			/// </summary>
			public static int operator %(LicenseKeyProvider.LicenseEntry left, int right)
			{
				if (right > 0)
				{
					return (int)LicenseKeyProvider.LicenseEntry.BigNumberMath.ModulusUInt(left, (uint)right);
				}
				return -(int)LicenseKeyProvider.LicenseEntry.BigNumberMath.ModulusUInt(left, (uint)(-(uint)right));
			}

			public static uint operator %(LicenseKeyProvider.LicenseEntry left, uint right)
			{
				return LicenseKeyProvider.LicenseEntry.BigNumberMath.ModulusUInt(left, right);
			}

			/// <summary>
			/// Element 1 of the DivRem result is the remainder, and element 0 is used by the
			/// division operator.
			/// </summary>
			public static LicenseKeyProvider.LicenseEntry operator %(LicenseKeyProvider.LicenseEntry left, LicenseKeyProvider.LicenseEntry right)
			{
				return LicenseKeyProvider.LicenseEntry.BigNumberMath.DivRem(left, right)[1];
			}

			/// <summary>
			/// Only positive divisors are accepted; zero or a negative divisor throws
			/// ArithmeticException.
			/// </summary>
			public static LicenseKeyProvider.LicenseEntry operator /(LicenseKeyProvider.LicenseEntry left, int right)
			{
				if (right > 0)
				{
					return LicenseKeyProvider.LicenseEntry.BigNumberMath.DivideByUInt(left, (uint)right);
				}
				throw new ArithmeticException();
			}

			public static LicenseKeyProvider.LicenseEntry operator /(LicenseKeyProvider.LicenseEntry left, LicenseKeyProvider.LicenseEntry right)
			{
				return LicenseKeyProvider.LicenseEntry.BigNumberMath.DivRem(left, right)[0];
			}

			/// <summary>
			/// Number of words in use, which can be smaller than words.Length when a larger buffer
			/// was allocated.
			/// </summary>
			private uint wordCount;

			private uint[] words;
		}
	}
}
