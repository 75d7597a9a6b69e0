/*
 * DynamicRow keeps one row's values in an object array ordered by column position, and it looks up
 * each position by name through its attached table. Every write goes through the string indexer.
 * The indexer creates the array on first use from the table's column count, stores the value and
 * then asks the table to save the row, unless the row is flagged deleted. Typed getters read
 * through the same indexer, map null or DBNull to a type default and convert with the invariant
 * culture. TableRow is a concrete row type, and Table binds it to a database and table name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;


namespace CaldeRix
{
		public abstract class DynamicRow
		{
				/// <summary>
				/// Owning table. While it is null, the getters return null and the setters and
				/// Delete throw InvalidOperationException.
				/// </summary>
				internal ITableInternal Table;
				internal bool IsNew;
				/// <summary>
				/// When true, indexer writes still change Values but no longer call Table.Save.
				/// </summary>
				internal bool IsDeleted;
				/// <summary>
				/// Positional storage that follows Table.GetColumnIndex. It stays null until the
				/// first write, and the getters treat a null array as all columns null.
				/// </summary>
				internal object[] Values;

				public string TableName
				{
						get
						{
								if (Table != null) return Table.TableName;
								return string.Empty;
						}
				}

				public IList<ILDBColumn> Columns
				{
						get
						{
								// A detached row reports an empty read-only list instead of null,
								// so callers can iterate without checking.
								if (Table != null) return Table.Columns.AsReadOnly();
								return new List<ILDBColumn>().AsReadOnly();
						}
				}

				/// <summary>
				/// Allocates only while Values is null, so an array that already exists keeps its
				/// original length.
				/// </summary>
				private void EnsureValuesArray()
				{
						if (Values == null && Table != null)
						{
								int count = Table.GetColumnCount();
								Values = new object[count];
						}
				}

				/// <summary>
				/// The getter forgives: a detached row, an empty name, an unknown column or no
				/// values yet all yield null. The setter is strict and throws for each of these
				/// cases.
				/// </summary>
				public object this[string columnName]
				{
						get
						{
							if (Table == null || string.IsNullOrEmpty(columnName)) return null;

							int index = Table.GetColumnIndex(columnName);
							if (index < 0) return null;

							if (Values == null) return null;
							return Values[index];
						}
						set
						{
								if (Table == null) throw new InvalidOperationException("Row is not attached to a table.");
								if (string.IsNullOrEmpty(columnName)) throw new ArgumentNullException("columnName");

								int index = Table.GetColumnIndex(columnName);
								if (index < 0) throw new ArgumentException(
										"Unknown column '" + columnName + "'.",
										"columnName");

								// A freshly created row has Values null, so the array must exist
								// before the store below.
								EnsureValuesArray();
								Values[index] = value;

								// Every single write saves the row, so setting three columns in a
								// row results in three Save calls.
								if (!IsDeleted)
								{
										Table.Save(this);
								}
						}
				}

				public Guid GetGuid(string columnName)
				{
						object value = this[columnName];
						if (IsNull(value)) return Guid.Empty;
						if (value is Guid) return (Guid)value;
						// A non-Guid value is turned into text and parsed by the Guid constructor,
						// which throws FormatException for malformed text.
						return new Guid(Convert.ToString(value, CultureInfo.InvariantCulture));
				}

				public void SetGuid(string columnName, Guid data)
				{
						// Guid.Empty is stored as DBNull, and GetGuid maps DBNull back to
						// Guid.Empty, so the value round-trips.
						if (Guid.Empty.Equals(data)) this[columnName] = DBNull.Value;
						else this[columnName] = data;
				}

				/// <summary>
				/// The checks run in order: a bool is returned directly, then "true" or "false"
				/// text is parsed, and anything else is treated as a number. For example, the
				/// string "1" fails bool.TryParse, Convert.ToInt64 gives 1 and the result is true,
				/// while "yes" throws FormatException.
				/// </summary>
				public bool GetBool(string columnName)
				{
						object value = this[columnName];
						if (IsNull(value)) return false;
						if (value is bool) return (bool)value;

						bool parsed;
						if (value is string && bool.TryParse((string)value, out parsed)) return parsed;

						long numeric = Convert.ToInt64(value, CultureInfo.InvariantCulture);
						return numeric != 0L;
				}

				public void SetBool(string columnName, bool data)
				{
						this[columnName] = data;
				}

				public string GetString(string columnName)
				{
						object value = this[columnName];
						if (IsNull(value)) return string.Empty;
						return Convert.ToString(value, CultureInfo.InvariantCulture);
				}

				public void SetString(string columnName, string data)
				{
						// Null and empty strings are both stored as DBNull, and GetString returns
						// string.Empty for them, so the two cannot be told apart after storage.
						if (string.IsNullOrEmpty(data)) this[columnName] = DBNull.Value;
						else this[columnName] = data;
				}

				public int GetInt(string columnName)
				{
						object value = this[columnName];
						if (IsNull(value)) return 0;
						// Convert.ToInt32 rounds fractional values to even, so a stored 2.5 reads
						// as 2. A stored long of 3000000000 throws OverflowException.
						return Convert.ToInt32(value, CultureInfo.InvariantCulture);
				}

				public void SetInt(string columnName, int data)
				{
						this[columnName] = data;
				}

				public uint GetUInt(string columnName)
				{
						object value = this[columnName];
						if (IsNull(value)) return 0;
						// Negative stored values throw OverflowException instead of wrapping.
						return Convert.ToUInt32(value, CultureInfo.InvariantCulture);
				}

				public void SetUInt(string columnName, uint data)
				{
						this[columnName] = data;
				}

				public ulong GetUInt64(string columnName)
				{
						object value = this[columnName];
						if (IsNull(value)) return 0L;
						return Convert.ToUInt64(value, CultureInfo.InvariantCulture);
				}

				public void SetUInt64(string columnName, ulong data)
				{
						this[columnName] = data;
				}

				public long GetInt64(string columnName)
				{
						object value = this[columnName];
						if (IsNull(value)) return 0L;
						return Convert.ToInt64(value, CultureInfo.InvariantCulture);
				}

				public void SetInt64(string columnName, long data)
				{
						this[columnName] = data;
				}

				public short GetInt16(string columnName)
				{
						object value = this[columnName];
						if (IsNull(value)) return 0;
						return Convert.ToInt16(value, CultureInfo.InvariantCulture);
				}

				public void SetInt16(string columnName, short data)
				{
						this[columnName] = data;
				}

				public ushort GetUInt16(string columnName)
				{
						object value = this[columnName];
						if (IsNull(value)) return 0;
						return Convert.ToUInt16(value, CultureInfo.InvariantCulture);
				}

				public void SetUInt16(string columnName, ushort data)
				{
						this[columnName] = data;
				}

				public decimal GetDecimal(string columnName)
				{
						object value = this[columnName];
						if (IsNull(value)) return 0.0m;
						// The invariant culture means text such as "1.5" parses the same way
						// whatever the current culture is.
						return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
				}

				public void SetDecimal(string columnName, decimal data)
				{
						this[columnName] = data;
				}

				public float GetFloat(string columnName)
				{
						object value = this[columnName];
						if (IsNull(value)) return 0.0f;
						return Convert.ToSingle(value, CultureInfo.InvariantCulture);
				}

				public void SetFloat(string columnName, float data)
				{
						this[columnName] = data;
				}

				public double GetDouble(string columnName)
				{
						object value = this[columnName];
						if (IsNull(value)) return 0.0d;
						return Convert.ToDouble(value, CultureInfo.InvariantCulture);
				}

				public void SetDouble(string columnName, double data)
				{
						this[columnName] = data;
				}

				public byte GetByte(string columnName)
				{
						object value = this[columnName];
						if (IsNull(value)) return 0;
						return Convert.ToByte(value, CultureInfo.InvariantCulture);
				}

				public void SetByte(string columnName, byte data)
				{
						this[columnName] = data;
				}

				public sbyte GetSByte(string columnName)
				{
						object value = this[columnName];
						if (IsNull(value)) return 0;
						return Convert.ToSByte(value, CultureInfo.InvariantCulture);
				}

				public void SetSByte(string columnName, sbyte data)
				{
						this[columnName] = data;
				}

				public object GetObject(string columnName)
				{
						return this[columnName];
				}

				public void SetObject(string columnName, object data)
				{
						this[columnName] = data;
				}

				public byte[] GetByteArray(string columnName)
				{
						// Uses `as`, so DBNull or any value that is not a byte array gives null,
						// and no conversion is tried.
						return this[columnName] as byte[];
				}

				public void SetByteArray(string columnName, byte[] data)
				{
						this[columnName] = data;
				}

				/// <summary>
				/// The array getters behave the same way: they cast with `as` and return null on a
				/// type mismatch.
				/// </summary>
				protected bool[] GetBoolArray(string columnName)
				{
						return this[columnName] as bool[];
				}

				protected void SetBoolArray(string columnName, bool[] data)
				{
						this[columnName] = data;
				}

				protected string[] GetStringArray(string columnName)
				{
						return this[columnName] as string[];
				}

				protected void SetStringArray(string columnName, string[] data)
				{
						this[columnName] = data;
				}

				protected int[] GetIntArray(string columnName)
				{
						return this[columnName] as int[];
				}

				protected void SetIntArray(string columnName, int[] data)
				{
						this[columnName] = data;
				}

				protected long[] GetInt64Array(string columnName)
				{
						return this[columnName] as long[];
				}

				protected void SetInt64Array(string columnName, long[] data)
				{
						this[columnName] = data;
				}

				protected short[] GetInt16Array(string columnName)
				{
						return this[columnName] as short[];
				}

				protected void SetInt16Array(string columnName, short[] data)
				{
						this[columnName] = data;
				}


				protected DateTime[] GetDateTimeArray(string columnName)
				{
						return this[columnName] as DateTime[];
				}

				protected void SetDateTimeArray(string columnName, DateTime[] data)
				{
						this[columnName] = data;
				}

				protected decimal[] GetDecimalArray(string columnName)
				{
						return this[columnName] as decimal[];
				}

				protected void SetDecimalArray(string columnName, decimal[] data)
				{
						this[columnName] = data;
				}

				protected float[] GetFloatArray(string columnName)
				{
						return this[columnName] as float[];
				}

				protected void SetFloatArray(string columnName, float[] data)
				{
						this[columnName] = data;
				}

				protected double[] GetDoubleArray(string columnName)
				{
						return this[columnName] as double[];
				}

				protected void SetDoubleArray(string columnName, double[] data)
				{
						this[columnName] = data;
				}

				/// <summary>
				/// Parsing runs in two stages. The first uses the invariant culture with
				/// RoundtripKind, so round-trip formatted text keeps its DateTimeKind. The second
				/// uses the current culture. If neither stage succeeds, a FormatException names the
				/// column.
				/// </summary>
				protected DateTime GetDateTime(string columnName)
				{
						object value = this[columnName];
						if (IsNull(value)) return default(DateTime);
						if (value is DateTime) return (DateTime)value;

						string stored = Convert.ToString(value, CultureInfo.InvariantCulture);
						DateTime parsed;
						if (DateTime.TryParse(
								stored,
								CultureInfo.InvariantCulture,
								DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.RoundtripKind,
								out parsed))
						{
								return parsed;
						}

						if (DateTime.TryParse(
								stored,
								CultureInfo.CurrentCulture,
								DateTimeStyles.AllowWhiteSpaces,
								out parsed))
						{
								return parsed;
						}

						throw new FormatException("The stored value in '" + columnName + "' is not a valid date.");
				}

				protected void SetDateTime(string columnName, DateTime data)
				{
						this[columnName] = data;
				}

				protected TimeSpan GetTimeSpan(string columnName)
				{
						object value = this[columnName];
						if (IsNull(value)) return TimeSpan.Zero;
						if (value is TimeSpan) return (TimeSpan)value;
						// Non-TimeSpan values go through invariant text parsing, so "01:30:00"
						// reads as 90 minutes and invalid text throws.
						return TimeSpan.Parse(
								Convert.ToString(value, CultureInfo.InvariantCulture),
								CultureInfo.InvariantCulture);
				}

				protected void SetTimeSpan(string columnName, TimeSpan data)
				{
						this[columnName] = data;
				}

				/// <summary>
				/// Covers both a missing value (null) and a database null (DBNull), which the
				/// getters treat the same way.
				/// </summary>
				private bool IsNull(object obj)
				{
						return obj == null || obj == DBNull.Value;
				}

				/// <summary>
				/// A value that already has type TValue is cast directly. Otherwise
				/// Convert.ChangeType is used with the current culture, so a stored long 5 read as
				/// int gives 5. A value that is not IConvertible throws InvalidCastException.
				/// </summary>
				public TValue Get<TValue>(string columnName)
				{
						object value = this[columnName];
						if (value == null || value is DBNull) return default(TValue);
						if (value is TValue) return (TValue)value;
						return (TValue)Convert.ChangeType(value, typeof(TValue));
				}
				public void Set(string columnName, object value)
				{
						this[columnName] = value;
				}

				/// <summary>
				/// Removal is handed entirely to the owning table, and this method itself changes
				/// no flags.
				/// </summary>
				public void Delete()
				{
						if (Table == null) throw new InvalidOperationException("Row is not attached to a table.");
						Table.Delete(this);
				}
		}

		/// <summary>
		/// Concrete row type with no extra members, so that a generic table can create rows.
		/// </summary>
		public class TableRow : DynamicRow { }

		public class Table : Table<TableRow>
		{
				/// <summary>
				/// Passes the database and table name straight to the generic base, fixing the row
				/// type to TableRow.
				/// </summary>
				public Table(DataBase db, string tableName) : base(db, tableName) { }
		}

}
