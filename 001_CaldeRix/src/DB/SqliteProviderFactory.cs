namespace DB
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using Microsoft.Data.Sqlite;

    /// <summary>
    /// The factory registered under DatabaseProvider.ProviderInvariantName for data-bound pages: the
    /// engine's own factory, which makes no data adapter, and an adapter that fills BOOLEAN columns as bool.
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
            protected override int Fill(DataSet dataSet, string srcTable, IDataReader dataReader, int startRecord, int maxRecords)
            {
                List<string> booleans = new List<string>();
                for (int i = 0; i < dataReader.FieldCount; i++)
                {
                    if (string.Equals(dataReader.GetDataTypeName(i), "BOOLEAN", StringComparison.OrdinalIgnoreCase))
                    {
                        booleans.Add(dataReader.GetName(i));
                    }
                }

                int count = base.Fill(dataSet, srcTable, dataReader, startRecord, maxRecords);
                DataTable table = dataSet.Tables[srcTable];
                foreach (string name in booleans)
                {
                    DataColumn stored = table.Columns[name];
                    DataColumn flag = table.Columns.Add(name + "\u0001", typeof(bool));
                    foreach (DataRow row in table.Rows)
                    {
                        row[flag] = row[stored] is DBNull ? (object)DBNull.Value : Convert.ToBoolean(row[stored]);
                    }

                    int ordinal = stored.Ordinal;
                    table.Columns.Remove(stored);
                    flag.ColumnName = name;
                    flag.SetOrdinal(ordinal);
                }

                table.AcceptChanges();
                return count;
            }
        }
    }
}
