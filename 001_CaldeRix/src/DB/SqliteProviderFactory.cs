/*
 * Hands connections, commands, parameters and connection-string builders to
 * Microsoft.Data.Sqlite's SqliteFactory. CreateConnection first calls
 * DatabaseProvider.EnsureInitialized. The adapter's Fill notes which result columns report BOOLEAN
 * or DATETIME while the reader is still open, then lets the base adapter fill the table.
 * Afterwards it swaps each noted column for a typed copy at the same position and accepts the
 * changes, so the table looks freshly filled.
 */
namespace DB
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Globalization;
    using Microsoft.Data.Sqlite;

    /// <summary>
    /// The factory registered under DatabaseProvider.ProviderInvariantName for data-bound pages: the
    /// engine's own factory, which makes no data adapter, and an adapter that fills BOOLEAN columns as bool
    /// and DATETIME columns as DateTime.
    /// </summary>
    public sealed class SqliteProviderFactory : DbProviderFactory
    {
        public static readonly SqliteProviderFactory Instance = new SqliteProviderFactory();

        public override DbConnection CreateConnection()
        {
            DatabaseProvider.EnsureInitialized();
            return SqliteFactory.Instance.CreateConnection();
        }

        public override DbCommand CreateCommand()
        {
            return SqliteFactory.Instance.CreateCommand();
        }

        public override DbParameter CreateParameter()
        {
            return SqliteFactory.Instance.CreateParameter();
        }

        public override DbConnectionStringBuilder CreateConnectionStringBuilder()
        {
            return SqliteFactory.Instance.CreateConnectionStringBuilder();
        }

        public override DbDataAdapter CreateDataAdapter()
        {
            return new SqliteDataAdapter();
        }

        private sealed class SqliteDataAdapter : DbDataAdapter
        {
            /// <summary>
            /// Keys are matched against the type name the reader reports, ignoring case. "boolean"
            /// matches, but "BOOL" or "TIMESTAMP" does not.
            /// </summary>
            private static readonly Dictionary<string, Type> FilledTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
            {
                { "BOOLEAN", typeof(bool) }, { "DATETIME", typeof(DateTime) }
            };

            protected override int Fill(DataSet dataSet, string srcTable, IDataReader dataReader, int startRecord, int maxRecords)
            {
                // The schema is read before base.Fill, because Fill consumes the reader.
                Dictionary<string, Type> typed = new Dictionary<string, Type>();
                for (int i = 0; i < dataReader.FieldCount; i++)
                {
                    Type type;
                    if (FilledTypes.TryGetValue(dataReader.GetDataTypeName(i), out type))
                    {
                        typed.Add(dataReader.GetName(i), type);
                    }
                }

                int count = base.Fill(dataSet, srcTable, dataReader, startRecord, maxRecords);
                DataTable table = dataSet.Tables[srcTable];
                foreach (KeyValuePair<string, Type> column in typed)
                {
                    string name = column.Key;
                    DataColumn stored = table.Columns[name];
                    DataColumn filled = table.Columns.Add(name + "\u0001", column.Value);
                    foreach (DataRow row in table.Rows)
                    {
                        // Nulls stay DBNull. Other values are converted with the invariant
                        // culture: an integer 1 becomes true. Text that cannot be parsed, such as
                        // "yes" for bool, throws a FormatException.
                        row[filled] = row[stored] is DBNull ? DBNull.Value : Convert.ChangeType(row[stored], column.Value, CultureInfo.InvariantCulture);
                    }

                    // The position is saved before Remove, because removing a column shifts the
                    // later ones. SetOrdinal then restores the query's column order.
                    int ordinal = stored.Ordinal;
                    table.Columns.Remove(stored);
                    filled.ColumnName = name;
                    filled.SetOrdinal(ordinal);
                }

                // Without this, every row would be marked Modified by the copy above. The returned
                // count is the base adapter's row count.
                table.AcceptChanges();
                return count;
            }
        }
    }
}
