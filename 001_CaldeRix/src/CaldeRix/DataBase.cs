using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace CaldeRix
{
    /// <summary>
    /// One open connection to an encrypted database file, opened through DB.DatabaseProvider.
    /// </summary>
    public class DataBase : IDisposable
    {
        private readonly SqliteConnection _connection;
        /// <summary>
        /// The number of reads in progress. EndEnumeration never takes it below zero.
        /// </summary>
        private int _activeEnumerations;

        public DataBase(string fullPath, string password)
        {
            // The connection is opened here, so a failed open throws from the constructor and no
            // DataBase object is made.
            _connection = DB.DatabaseProvider.OpenModern(fullPath, password, false);
        }

        public SqliteCommand CreateCommand()
        {
            return _connection.CreateCommand();
        }

        public SqliteTransaction BeginTransaction()
        {
            return _connection.BeginTransaction();
        }

        public void BeginEnumeration()
        {
            _activeEnumerations++;
        }

        public void EndEnumeration()
        {
            // An unmatched EndEnumeration leaves the count at zero. A negative count would hide a
            // later BeginEnumeration and let a save through during a read.
            if (_activeEnumerations > 0)
            {
                _activeEnumerations--;
            }
        }

        public void EnsureNoActiveEnumerationsForSave()
        {
            if (_activeEnumerations > 0)
            {
                throw new InvalidOperationException(
                    "Changes cannot be saved while rows of this database are still being read.");
            }
        }

        public static ColumnType MapSqlTypeToColumnType(string declaredType)
        {
            // Null becomes empty, and the text is upper-cased so the exact match below ignores
            // case.
            string type = (declaredType ?? string.Empty).Trim().ToUpperInvariant();
            ColumnType exact;
            // IsDefined rejects numeric text such as "3", which TryParse accepts; an exact name
            // such as "DATETIME" returns at once.
            if (Enum.TryParse(type, out exact) && Enum.IsDefined(typeof(ColumnType), exact))
            {
                return exact;
            }

            // The tests run in order and the first substring match wins. "BIGINT" gives INTEGER,
            // "TIMESTAMP" gives DATETIME, "DOUBLE PRECISION" gives DOUBLE, and "VARCHAR(20)",
            // empty or null falls through to TEXT.
            if (type.Contains("BOOL") || type == "BIT") return ColumnType.BOOLEAN;
            if (type.Contains("INT")) return ColumnType.INTEGER;
            if (type.Contains("DATE") || type.Contains("TIME")) return ColumnType.DATETIME;
            if (type.Contains("DOUB")) return ColumnType.DOUBLE;
            if (type.Contains("REAL") || type.Contains("FLOA")) return ColumnType.FLOAT;
            if (type.Contains("DEC") || type.Contains("NUMERIC")) return ColumnType.DECIMAL;
            if (type.Contains("BLOB")) return ColumnType.BLOB;
            return ColumnType.TEXT;
        }

        public Table GetTable(string name)
        {
            return new Table(this, name);
        }

        public List<ILDBColumn> GetColumns(string name)
        {
            List<ILDBColumn> columns = new List<ILDBColumn>();
            // A table name that does not exist gives no rows, so the list comes back empty.
            ExecuteReader("PRAGMA table_info(" + Quote(name) + ")", delegate(SqliteDataReader reader)
            {
                while (reader.Read())
                {
                    string declaredType = Convert.ToString(reader["type"]);
                    // pk is the column's 1-based position in the primary key and 0 for other
                    // columns, so every key column counts.
                    bool isPrimaryKey = Convert.ToInt32(reader["pk"]) > 0;
                    // The fourth argument is true only for a key column declared exactly INTEGER,
                    // ignoring case, so an "INT" or "BIGINT" key gives false. A column with no
                    // default gets an empty string.
                    ILDBColumn column = new ILDBColumn(
                        Convert.ToString(reader["name"]),
                        MapSqlTypeToColumnType(declaredType),
                        isPrimaryKey,
                        isPrimaryKey && string.Equals(declaredType, "INTEGER", StringComparison.OrdinalIgnoreCase),
                        Convert.ToInt32(reader["notnull"]) != 0,
                        reader["dflt_value"] is DBNull ? string.Empty : Convert.ToString(reader["dflt_value"]));
                    column.Ordinal = Convert.ToInt32(reader["cid"]);
                    column.SqlType = declaredType;
                    columns.Add(column);
                }
            });
            return columns;
        }

        public List<string> GetTableNames()
        {
            List<string> names = new List<string>();
            // Only rows of type 'table' are read, so views and indexes are left out. Names come
            // back sorted.
            ExecuteReader("SELECT [name] FROM [sqlite_master] WHERE [type]='table' AND [name] NOT LIKE 'sqlite_%' ORDER BY [name]",
                delegate(SqliteDataReader reader)
                {
                    while (reader.Read())
                    {
                        names.Add(reader.GetString(0));
                    }
                });
            return names;
        }

        public void AddColumnToTable(string table, ILDBColumn column)
        {
            // The enum name is written as the declared type, so MapSqlTypeToColumnType later maps
            // it back by exact match.
            ExecuteNonQuery("ALTER TABLE " + Quote(table) + " ADD COLUMN " + Quote(column.Name) + " " + column.ColumnType);
        }

        public void RemoveColumnFromTable(string table, string column)
        {
            ExecuteNonQuery("ALTER TABLE " + Quote(table) + " DROP COLUMN " + Quote(column));
        }

        public int ExecuteNonQuery(string sql, params SqliteParameter[] parameters)
        {
            using (SqliteCommand command = CreateCommand(sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        public object ExecuteScalar(string sql, params SqliteParameter[] parameters)
        {
            using (SqliteCommand command = CreateCommand(sql, parameters))
            {
                return command.ExecuteScalar();
            }
        }

        public void ExecuteReader(string sql, Action<SqliteDataReader> action, params SqliteParameter[] parameters)
        {
            // This call is outside the try, so EndEnumeration runs only after a successful
            // increment. The reader and command are disposed before the count drops.
            BeginEnumeration();
            try
            {
                using (SqliteCommand command = CreateCommand(sql, parameters))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    action(reader);
                }
            }
            finally
            {
                EndEnumeration();
            }
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        private SqliteCommand CreateCommand(string sql, SqliteParameter[] parameters)
        {
            SqliteCommand command = CreateCommand();
            command.CommandText = sql;
            // A null parameter array, passed explicitly, adds no parameters.
            if (parameters != null)
            {
                command.Parameters.AddRange(parameters);
            }

            return command;
        }

        private static string Quote(string identifier)
        {
            // Brackets quote the name and a closing bracket is doubled: "a]b" becomes "[a]]b]",
            // and null becomes "[]".
            return "[" + (identifier ?? string.Empty).Replace("]", "]]") + "]";
        }
    }
}
