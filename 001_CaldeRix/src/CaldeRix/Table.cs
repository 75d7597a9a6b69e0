using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Microsoft.Data.Sqlite;

namespace CaldeRix
{
    /// <summary>
    /// Strongly typed database table wrapper.
    /// </summary>
    public abstract class Table<T> : ITableInternal, IEnumerable<T>
        where T : DynamicRow, new()
    {
        /// <summary>
        /// Creates every command and transaction for this table, and tracks open enumerations,
        /// which Save and DeleteAll check before they write.
        /// </summary>
        private readonly DataBase _db;

        /// <summary>
        /// Maps a column name to its position in _columns after sorting, ignoring case so that
        /// "name" and "NAME" find the same column. Only LoadSchema fills it; FromXml and
        /// GetColumnIndex read it.
        /// </summary>
        private readonly Dictionary<string, int> _columnIndexLookup =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        private readonly List<ILDBColumn> _columns = new List<ILDBColumn>();

        /// <summary>
        /// Position of the last primary key column in _columns, or -1 while no key has been found.
        /// The single-key paths (rowid read-back and the null-key checks in UpdateRow and
        /// MarkDeleted) use this one column, while _primaryKeyIndexes holds every key column.
        /// </summary>
        private int _primaryKeyIndex = -1;

        /// <summary>
        /// Built and prepared on first use, then reused by every later insert with new values and
        /// the current transaction; it is null until then.
        /// </summary>
        private SqliteCommand _insertCommand;
        private SqliteCommand _updateCommand;

        public string TableName { get; private set; }
        /// <summary>
        /// Name of the last key column in table order, so for a composite key it names only one of
        /// the key columns. GetById matches on this column alone.
        /// </summary>
        public string PrimaryKeyColumn { get; private set; }

        /// <summary>
        /// Returns the internal list itself, not a copy. Callers must not reorder or edit it,
        /// because cached commands and row Values follow its order.
        /// </summary>
        public List<ILDBColumn> Columns
        {
            get { return _columns; }
        }

        /// <summary>
        /// The schema is loaded right away, so a table without a primary key makes construction
        /// throw, and derived constructors run with Columns already filled.
        /// </summary>
        protected Table(DataBase db, string tableName)
        {
            if (db == null)
            {
                throw new ArgumentNullException("db");
            }

            if (string.IsNullOrEmpty(tableName))
            {
                throw new ArgumentNullException("tableName");
            }

            _db = db;
            TableName = tableName;
            LoadSchema();
        }

        private void LoadSchema()
        {
            // Clears all derived state so the lists are rebuilt from scratch.
            _columns.Clear();
            _columnIndexLookup.Clear();
            _primaryKeyIndex = -1;
            _primaryKeyIsRowId = false;

            using (SqliteCommand cmd = _db.CreateCommand())
            {
                // table_info returns one row per column with cid, name, type, notnull, dflt_value
                // and pk; the table name is bracket-quoted by Q.
                cmd.CommandText = "PRAGMA table_info(" + Q(TableName) + ");";

                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    int index = 0;
                    while (reader.Read())
                    {
                        string name = Convert.ToString(reader["name"]);
                        if (string.IsNullOrEmpty(name))
                        {
                            continue;
                        }

                        // Column 'cid' is the zero-based ordinal position from the DB
                        int ordinal = 0;
                        // When cid is missing, the column takes its arrival position as its
                        // ordinal.
                        object cidObj = reader["cid"];
                        if (cidObj == null || cidObj is DBNull)
                        {
                            ordinal = _columns.Count;
                        }
                        else
                        {
                            // Convert.ToInt32 accepts the 64-bit integer that SQLite returns for
                            // cid.
                            ordinal = Convert.ToInt32(cidObj);
                        }

                        string declaredType = Convert.ToString(reader["type"]);
                        // The ColumnType chosen here later decides how SerializeValue and
                        // DeserializeValue encode this column's values.
                        ColumnType columnType = DataBase.MapSqlTypeToColumnType(declaredType);

                        // pk is 0 for a column outside the key and otherwise its 1-based position
                        // within the key, e.g. 1 and 2 for PRIMARY KEY(a, b).
                        object pkObj = reader["pk"];
                        int pkOrder = 0;
                        if (pkObj != null && !(pkObj is DBNull))
                        {
                            pkOrder = Convert.ToInt32(pkObj);
                        }

                        // Any positive pk marks a key column, so every column of a composite key
                        // counts.
                        bool isPk = pkOrder > 0;

                        bool notNull = false;
                        object notNullObj = reader["notnull"];
                        if (notNullObj != null && !(notNullObj is DBNull))
                        {
                            notNull = Convert.ToInt32(notNullObj) != 0;
                        }

                        // An absent default is stored as an empty string rather than null.
                        string defaultValue = string.Empty;
                        object dfltObj = reader["dflt_value"];
                        if (dfltObj != null && !(dfltObj is DBNull))
                        {
                            defaultValue = Convert.ToString(dfltObj);
                        }

                        bool isRowId = false;
                        // Only an exact declared type of INTEGER, in any letter case, counts here;
                        // a key declared INT or BIGINT does not get the rowid treatment.
                        if (isPk && string.Equals(declaredType, "INTEGER", StringComparison.OrdinalIgnoreCase))
                        {
                            // SQLite: single INTEGER PRIMARY KEY = rowid alias
                            isRowId = true;
                            _primaryKeyIsRowId = true;
                        }

                        // These values are overwritten by the recalculation after sorting; they
                        // only hold the state while the rows are being read.
                        if (isPk)
                        {
                            _primaryKeyIndex = index;
                            PrimaryKeyColumn = name;
                        }

                        ILDBColumn col = new ILDBColumn(
                            name,
                            columnType,
                            isPk,
                            isRowId,
                            notNull,
                            defaultValue);

                        col.Ordinal = ordinal;
                        // SqlType is never left null.
                        col.SqlType = declaredType ?? string.Empty;

                        _columns.Add(col);
                        index++;
                    }
                }
            }

            // Sort columns by physical ordinal
            _columns.Sort(
                delegate(ILDBColumn a, ILDBColumn b) { return a.Ordinal.CompareTo(b.Ordinal); });

            // Recalculate the key column indices after sorting (indices may have changed)
            _primaryKeyIndex = -1;
            // Rebuilds the key list and the name lookup against the sorted positions. The key list
            // follows table order, not the key's declared order. For PRIMARY KEY(a, b) with b at
            // cid 0 and a at cid 2, _primaryKeyIndexes becomes [0, 2], and _primaryKeyIndex and
            // PrimaryKeyColumn end on a.
            _primaryKeyIndexes.Clear();
            for (int i = 0; i < _columns.Count; i++)
            {
                ILDBColumn c = _columns[i];
                _columnIndexLookup[c.Name] = i;
                if (c.IsPrimaryKey)
                {
                    _primaryKeyIndex = i;
                    _primaryKeyIndexes.Add(i);
                    PrimaryKeyColumn = c.Name;
                }
            }

            // Only a single INTEGER PRIMARY KEY is the rowid alias.
            _primaryKeyIsRowId = _primaryKeyIsRowId && _primaryKeyIndexes.Count == 1;

            // Reached when no column reported pk > 0, for example a table that declares no primary
            // key at all; such a table cannot be wrapped.
            if (_primaryKeyIndex < 0)
            {
                if (string.IsNullOrEmpty(PrimaryKeyColumn))
                {
                    throw new InvalidOperationException(
                        "Primary key column for table '" + TableName +
                        "' could not be detected automatically. " +
                        "Either define a PRIMARY KEY on the table or pass 'primaryKeyColumn' explicitly in the Table<> constructor.");
                }

                throw new InvalidOperationException(
                    "Primary key column '" + PrimaryKeyColumn +
                    "' not found in table '" + TableName + "'.");
            }
        }

        int ITableInternal.GetColumnCount()
        {
            return _columns.Count;
        }

        /// <summary>
        /// Returns -1 for null, empty or unknown names instead of throwing, and ignores case.
        /// </summary>
        int ITableInternal.GetColumnIndex(string columnName)
        {
            if (string.IsNullOrEmpty(columnName))
            {
                return -1;
            }

            int idx;
            if (_columnIndexLookup.TryGetValue(columnName, out idx))
            {
                return idx;
            }

            return -1;
        }

        /// <summary>
        /// index is a position in the sorted column list, the same as in a row's Values array.
        /// </summary>
        string ITableInternal.GetColumnName(int index)
        {
            if (index < 0 || index >= _columns.Count)
            {
                throw new ArgumentOutOfRangeException("index");
            }

            return _columns[index].Name;
        }

        /// <summary>
        /// The cached command keeps the parameters it was built with; only its transaction is
        /// replaced, so each call runs inside the transaction of the Save that is currently
        /// running.
        /// </summary>
        private SqliteCommand GetOrCreateInsertCommand(SqliteTransaction tx)
        {
            if (_insertCommand == null)
            {
                _insertCommand = _db.CreateCommand();
                _insertCommand.CommandText = BuildInsertSql(_insertCommand);
                _insertCommand.Prepare();
            }

            _insertCommand.Transaction = tx;
            return _insertCommand;
        }

        private SqliteCommand GetOrCreateUpdateCommand(SqliteTransaction tx)
        {
            if (_updateCommand == null)
            {
                _updateCommand = _db.CreateCommand();
                _updateCommand.CommandText = BuildUpdateSql(_updateCommand);
                _updateCommand.Prepare();
            }

            _updateCommand.Transaction = tx;
            return _updateCommand;
        }

        private string BuildInsertSql(SqliteCommand cmd)
        {
            StringBuilder cols = new StringBuilder();
            StringBuilder vals = new StringBuilder();
            int parameterIndex = 0;

            for (int i = 0; i < _columns.Count; i++)
            {
                string name = _columns[i].Name;

                if (cols.Length > 0)
                {
                    cols.Append(", ");
                    vals.Append(", ");
                }

                const string parameterPrefix = "@p";
                string pName = parameterPrefix + (parameterIndex++).ToString();
                cols.Append(Q(name));
                vals.Append(pName);

                cmd.Parameters.Add(new SqliteParameter(pName, DBNull.Value) { DbType = DbType.Object });
            }

            return "INSERT INTO " + Q(TableName) + " (" + cols + ") VALUES (" + vals + ");";
        }

        private string BuildUpdateSql(SqliteCommand cmd)
        {
            StringBuilder setPart = new StringBuilder();
            int parameterIndex = 0;

            for (int i = 0; i < _columns.Count; i++)
            {
                string name = _columns[i].Name;
                if (_columns[i].IsPrimaryKey)
                {
                    continue;
                }

                if (setPart.Length > 0)
                {
                    setPart.Append(", ");
                }

                const string parameterPrefix = "@p";
                string pName = parameterPrefix + (parameterIndex++).ToString();
                setPart.Append(Q(name)).Append(" = ").Append(pName);
                cmd.Parameters.Add(new SqliteParameter(pName, DBNull.Value) { DbType = DbType.Object });
            }

            return "UPDATE " + Q(TableName) + " SET " + setPart +
                   " WHERE " + BuildKeyCondition(cmd) + ";";
        }

        /// <summary>
        /// The condition that matches one row by all of its primary key columns, with the
        /// parameter @idN for the N-th key column.
        /// </summary>
        private string BuildKeyCondition(SqliteCommand cmd)
        {
            StringBuilder condition = new StringBuilder();
            // @idK belongs to the K-th key column in table order; UpdateRow and MarkDeleted build
            // their key values in the same order. The parameters are typed as strings because
            // callers bind key values converted with Convert.ToString.
            for (int k = 0; k < _primaryKeyIndexes.Count; k++)
            {
                if (condition.Length > 0)
                {
                    condition.Append(" AND ");
                }

                string pName = "@id" + k.ToString();
                condition.Append(Q(_columns[_primaryKeyIndexes[k]].Name)).Append(" = ").Append(pName);
                cmd.Parameters.Add(new SqliteParameter(pName, DBNull.Value) { DbType = DbType.String });
            }

            return condition.ToString();
        }

        /// <summary>
        /// Create a new row instance with IsNew == true.
        /// </summary>
        public T New()
        {
            // New does not set Values and does not queue the row; the row reaches the database
            // only after it is passed to Save(row) and then Save() runs.
            T row = new T();
            row.Table = this;
            row.IsNew = true;
            row.IsDeleted = false;
            return row;
        }

        // -------------------------------------------------------------------
        // Filter state
        // -------------------------------------------------------------------

        private struct FilterCondition
        {
            public string ColumnName;
            public FilterOperator Operator;
            public object Value;
        }

        /// <summary>
        /// Filters stay in force for every later enumeration, Count, ToXml and ExecuteReaderRaw
        /// until ClearFilter runs, and all of them are joined with AND. GetById and DeleteAll
        /// ignore them.
        /// </summary>
        private readonly List<FilterCondition> _filters = new List<FilterCondition>();

        public void Filter(string columnName, object value)
        {
            Filter(columnName, FilterOperator.Equal, value);
        }

        /// <summary>
        /// A string passes this check because it is IEnumerable; it is only rejected when a query
        /// is built.
        /// </summary>
        public void FilterIn(string columnName, System.Collections.IEnumerable values)
        {
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }

            Filter(columnName, FilterOperator.In, values);
        }

        public void FilterNotIn(string columnName, System.Collections.IEnumerable values)
        {
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }

            Filter(columnName, FilterOperator.NotIn, values);
        }

        /// <summary>
        /// The column must exist (ignoring case) and contain only letters, digits and underscores,
        /// so a real column whose name contains a space cannot be filtered. The value is stored as
        /// given and is checked against the operator only when a query is built, so a null
        /// relational filter is accepted here and throws later.
        /// </summary>
        public void Filter(string columnName, FilterOperator op, object value)
        {
            if (string.IsNullOrEmpty(columnName))
            {
                throw new ArgumentNullException("columnName");
            }

            if (!IsSafeIdentifier(columnName))
            {
                throw new ArgumentException("Invalid column name.", "columnName");
            }

            // Validate that the column exists
            bool found = false;
            foreach (ILDBColumn col in _columns)
            {
                if (string.Equals(col.Name, columnName, StringComparison.OrdinalIgnoreCase))
                {
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                throw new ArgumentException("Unknown column '" + columnName + "'.", "columnName");
            }

            FilterCondition cond;
            cond.ColumnName = columnName;
            cond.Operator = op;
            cond.Value = value;

            _filters.Add(cond);
        }

        /// <summary>
        /// Covers only the four relational operators; AppendFilters writes every other operator
        /// itself.
        /// </summary>
        private static string GetSqlOperator(FilterOperator op)
        {
            switch (op)
            {
                case FilterOperator.GreaterThan: return ">";
                case FilterOperator.GreaterThanOrEqual: return ">=";
                case FilterOperator.LessThan: return "<";
                case FilterOperator.LessThanOrEqual: return "<=";
                default: throw new NotSupportedException("Operator not supported here: " + op.ToString());
            }
        }

        private void AppendFilters(SqliteCommand cmd, List<string> whereParts)
        {
            // Numbering restarts for each call, because each query builds a fresh command.
            int paramIndex = 0;
            if (_filters.Count == 0)
            {
                return;
            }

            foreach (FilterCondition cond in _filters)
            {
                if (!IsSafeIdentifier(cond.ColumnName))
                {
                    throw new InvalidOperationException("Invalid filtered column name.");
                }

                string q = Q(cond.ColumnName);

                switch (cond.Operator)
                {
                    case FilterOperator.Equal:
                        // Equality with null becomes IS NULL, because = NULL is never true in SQL;
                        // DBNull is treated the same as null.
                        if (cond.Value == null || cond.Value is DBNull)
                        {
                            whereParts.Add(q + " IS NULL");
                        }
                        else
                        {
                            const string parameterPrefix = "@_f";
                            string eqParam = parameterPrefix + (paramIndex++).ToString();
                            whereParts.Add(q + " = " + eqParam);
                            cmd.Parameters.AddWithValue(eqParam, cond.Value);
                        }
                        break;

                    case FilterOperator.NotEqual:
                        if (cond.Value == null || cond.Value is DBNull)
                        {
                            whereParts.Add(q + " IS NOT NULL");
                        }
                        else
                        {
                            const string parameterPrefix = "@_f";
                            string neParam = parameterPrefix + (paramIndex++).ToString();
                            whereParts.Add(q + " <> " + neParam);
                            cmd.Parameters.AddWithValue(neParam, cond.Value);
                        }
                        break;

                    case FilterOperator.GreaterThan:
                    case FilterOperator.GreaterThanOrEqual:
                    case FilterOperator.LessThan:
                    case FilterOperator.LessThanOrEqual:
                        // A null bound for an ordering comparison throws at query time instead of
                        // being sent to SQL.
                        if (cond.Value == null || cond.Value is DBNull)
                        {
                            throw new InvalidOperationException(
                                "Relational filter requires non-null value.");
                        }
                        else
                        {
                            const string parameterPrefix = "@_f";
                            string opSql = GetSqlOperator(cond.Operator);
                            string relParam = parameterPrefix + (paramIndex++).ToString();
                            whereParts.Add(q + " " + opSql + " " + relParam);
                            cmd.Parameters.AddWithValue(relParam, cond.Value);
                        }
                        break;

                    case FilterOperator.Like:
                    case FilterOperator.NotLike:
                        if (cond.Value == null || cond.Value is DBNull)
                        {
                            throw new InvalidOperationException("LIKE filter requires non-null value.");
                        }
                        else
                        {
                            const string parameterPrefix = "@_f";
                            string opKeyword = (cond.Operator == FilterOperator.Like) ? "LIKE" : "NOT LIKE";
                            string likeParam = parameterPrefix + (paramIndex++).ToString();
                            whereParts.Add(q + " " + opKeyword + " " + likeParam);
                            cmd.Parameters.AddWithValue(likeParam, cond.Value);
                        }
                        break;

                    case FilterOperator.IsNull:
                        whereParts.Add(q + " IS NULL");
                        break;

                    case FilterOperator.IsNotNull:
                        whereParts.Add(q + " IS NOT NULL");
                        break;

                    case FilterOperator.In:
                    case FilterOperator.NotIn:
                        if (cond.Value == null || cond.Value is DBNull)
                        {
                            throw new InvalidOperationException(
                                "IN filter requires a value collection.");
                        }
                        // A string is an IEnumerable of chars, so it is rejected explicitly
                        // instead of becoming one parameter per character.
                        System.Collections.IEnumerable collection =
                            cond.Value as System.Collections.IEnumerable;

                        if (collection == null || collection is string)
                        {
                            throw new InvalidOperationException(
                                "IN filter requires non-string IEnumerable.");
                        }

                        var sb = new StringBuilder();
                        sb.Append(q);
                        sb.Append(cond.Operator == FilterOperator.In ? " IN (" : " NOT IN (");

                        bool first = true;
                        // Each element gets its own parameter. For FilterIn("Id", new[] { 3, 5 })
                        // as the only filter, the fragment is [Id] IN (@_f0, @_f1). A null element
                        // is bound as DBNull.
                        foreach (object element in collection)
                        {
                            const string parameterPrefix = "@_f";
                            string inParam = parameterPrefix + (paramIndex++).ToString();
                            if (!first)
                            {
                                sb.Append(", ");
                            }
                            sb.Append(inParam);
                            cmd.Parameters.AddWithValue(inParam, element ?? DBNull.Value);
                            first = false;
                        }

                        // If first is still true, the collection was empty; SQL has no empty IN
                        // list, so a constant condition with the same meaning is added instead.
                        if (first)
                        {
                            // empty collection: IN () = always false, NOT IN () = always true
                            if (cond.Operator == FilterOperator.In)
                            {
                                whereParts.Add("1 = 0");
                            }
                            else
                            {
                                whereParts.Add("1 = 1");
                            }
                        }
                        else
                        {
                            sb.Append(")");
                            whereParts.Add(sb.ToString());
                        }
                        break;

                    default:
                        throw new NotSupportedException(
                            "Unsupported filter operator: " + cond.Operator.ToString());
                }
            }
        }

        /// <summary>
        /// Only the filter state changes; queued row changes stay pending.
        /// </summary>
        public void ClearFilter()
        {
            _filters.Clear();
        }

        // -------------------------------------------------------------------
        // ITableInternal explicit methods
        // -------------------------------------------------------------------

        void ITableInternal.Save(DynamicRow row)
        {
            // The cast throws InvalidCastException when the row is not a T.
            SaveInternal((T)row);
        }

        void ITableInternal.Delete(DynamicRow row)
        {
            MarkDeleted((T)row);
        }

        /// <summary>
        /// Only queues the row; nothing is written until the parameterless Save runs.
        /// </summary>
        internal void Save(T row)
        {
            if (row == null)
            {
                throw new ArgumentNullException("row");
            }
            SaveInternal(row);
        }

        /// <summary>
        /// Marks the row deleted and, for a stored row, queues its key; nothing is removed from the
        /// database until Save() runs.
        /// </summary>
        public void Delete(T row)
        {
            MarkDeleted(row);
        }

        /// <summary>
        /// List rows that match current filter state.
        /// </summary>
        public List<T> ToList()
        {
            // Runs one full query through the enumerator, so the enumeration has ended by the time
            // this method returns.
            List<T> list = new List<T>();
            foreach (T item in this)
            {
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Disposing the enumerator after the first row stops the query early. That runs
        /// EnumerateWhereCore's finally block, which closes the reader and calls EndEnumeration.
        /// </summary>
        public T First()
        {
            using (IEnumerator<T> e = GetEnumerator())
            {
                if (e.MoveNext())
                {
                    return e.Current;
                }
            }

            throw new InvalidOperationException(
                "Table '" + TableName + "' contains no rows for the current filter.");
        }

        /// <summary>
        /// Persist all pending row changes (inserts, updates, deletes created by user).
        /// </summary>
        public void Save()
        {
            // The DataBase checks its open enumerations, which EnumerateWhereCore and
            // ExecuteReaderRaw register, before any write starts.
            _db.EnsureNoActiveEnumerationsForSave();

            // All three phases share one transaction. If any statement throws, tx is disposed
            // without Commit and none of this Save's writes are kept in the database.
            using (SqliteTransaction tx = _db.BeginTransaction())
            {
                // 1) Inserts
                if (_pendingInserts.Count > 0)
                {
                    // The set is copied to an array before the loop. Rows that were deleted after
                    // being queued are skipped.
                    T[] inserts = new T[_pendingInserts.Count];
                    _pendingInserts.CopyTo(inserts);

                    for (int i = 0; i < inserts.Length; i++)
                    {
                        T row = inserts[i];
                        if (row == null || row.IsDeleted)
                        {
                            continue;
                        }

                        // After the insert the row counts as existing, so a later Save(row) queues
                        // it as an update.
                        InsertRow(row, tx);
                        row.IsNew = false;
                        row.IsDeleted = false;
                    }

                    _pendingInserts.Clear();
                }

                // 2) Updates
                if (_pendingUpdates.Count > 0)
                {
                    // Rows that are still marked new are skipped; their data enters the database
                    // only through the insert queue.
                    T[] updates = new T[_pendingUpdates.Count];
                    _pendingUpdates.CopyTo(updates);

                    for (int i = 0; i < updates.Length; i++)
                    {
                        T row = updates[i];
                        if (row == null || row.IsDeleted || row.IsNew)
                        {
                            continue;
                        }

                        UpdateRow(row, tx);
                        row.IsDeleted = false;
                    }

                    _pendingUpdates.Clear();
                }

                // 3) Process deletes
                if (_pendingDeletes.Count > 0)
                {
                    // Each entry holds one deleted row's key values as strings, in key-column
                    // order.
                    string[][] ids = new string[_pendingDeletes.Count][];
                    _pendingDeletes.CopyTo(ids);

                    for (int i = 0; i < ids.Length; i++)
                    {
                        DeleteById(ids[i], tx);
                    }

                    _pendingDeletes.Clear();
                }

                tx.Commit();
            }
        }


        /// <summary>
        /// Enumerate all rows in the table.
        /// </summary>
        public IEnumerable<T> EnumerateAll()
        {
            // Still applies the stored filters, because EnumerateWhereCore always appends them.
            return EnumerateWhereCore(null, null);
        }

        /// <summary>
        /// Enumerate rows with an optional raw SQL predicate and optional parameters.
        /// </summary>
        public IEnumerable<T> EnumerateWhere(string whereClause, params SqliteParameter[] parameters)
        {
            // whereClause goes into the SQL text as given, after NormalizeWhereClause strips a
            // leading WHERE and a trailing semicolon. Values should be passed as parameters whose
            // names do not start with @_f.
            return EnumerateWhereCore(whereClause, parameters);
        }

        /// <summary>
        /// This is an iterator: nothing runs, not even BeginEnumeration, until the first MoveNext.
        /// The finally block calls EndEnumeration when the loop finishes or the enumerator is
        /// disposed, so an enumerator that is abandoned without being disposed stays registered.
        /// </summary>
        private IEnumerable<T> EnumerateWhereCore(string whereClause, SqliteParameter[] parameters)
        {
            _db.BeginEnumeration();
            try
            {
                string sql = "SELECT * FROM " + Q(TableName);

                using (SqliteCommand cmd = _db.CreateCommand())
                {
                    var whereParts = new List<string>();
                    var normalizedWhere = NormalizeWhereClause(whereClause);
                    if (!string.IsNullOrEmpty(normalizedWhere))
                    {
                        whereParts.Add(normalizedWhere);
                    }

                    AppendFilters(cmd, whereParts);

                    if (parameters != null)
                    {
                        foreach (SqliteParameter p in parameters)
                        {
                            if (p != null)
                            {
                                cmd.Parameters.Add(p);
                            }
                        }
                    }

                    // The raw predicate comes first and the filters follow. For whereClause "Age >
                    // @a" and one Filter("Name", "x"), the text becomes SELECT * FROM [T] WHERE
                    // Age > @a AND [Name] = @_f0.
                    if (whereParts.Count > 0)
                    {
                        sql += " WHERE " + string.Join(" AND ", whereParts.ToArray());
                    }

                    cmd.CommandText = sql;

                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        // Reader ordinals are looked up by name once per query, so row values land
                        // in _columns order whatever column order SELECT * returns.
                        int[] ordinals = new int[_columns.Count];
                        for (int i = 0; i < _columns.Count; i++)
                        {
                            ordinals[i] = reader.GetOrdinal(_columns[i].Name);
                        }

                        while (reader.Read())
                        {
                            // Each row is a fresh object marked as existing. Yielding it keeps the
                            // reader open while the caller works on the row.
                            T row = new T();
                            row.Table = this;
                            row.IsNew = false;
                            row.IsDeleted = false;

                            int n = _columns.Count;
                            row.Values = new object[n];
                            for (int i = 0; i < n; i++)
                            {
                                row.Values[i] = reader.GetValue(ordinals[i]);
                            }

                            yield return row;
                        }
                    }
                }
            }
            finally
            {
                _db.EndEnumeration();
            }
        }

        /// <summary>
        /// Deletes every row, whatever the filters, in its own committed transaction. It then drops
        /// all queued inserts, updates and deletes, including new rows that were never saved.
        /// </summary>
        public void DeleteAll()
        {
            _db.EnsureNoActiveEnumerationsForSave();

            using (SqliteTransaction tx = _db.BeginTransaction())
            {
                using (SqliteCommand cmd = _db.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "DELETE FROM " + Q(TableName) + ";";
                    cmd.ExecuteNonQuery();
                }

                tx.Commit();
            }

            _pendingInserts.Clear();
            _pendingUpdates.Clear();
            _pendingDeletes.Clear();
        }

        /// <summary>
        /// Ignores the filters and matches only PrimaryKeyColumn. It reads at most the first
        /// matching row and returns null when none matches.
        /// </summary>
        public T GetById(string id)
        {
            using (SqliteCommand cmd = _db.CreateCommand())
            {
                cmd.CommandText =
                    "SELECT * FROM " + Q(TableName) + " WHERE " + Q(PrimaryKeyColumn) + " = @id;";
                // A null id binds DBNull, and = NULL never matches, so GetById(null) returns null.
                cmd.Parameters.AddWithValue("@id", id != null ? id : (object)DBNull.Value);

                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return null;
                    }

                    T row = new T();
                    row.Table = this;
                    row.IsNew = false;
                    row.IsDeleted = false;

                    int n = _columns.Count;
                    row.Values = new object[n];
                    for (int i = 0; i < n; i++)
                    {
                        // Values are read by column name rather than by ordinal, with one lookup
                        // per column.
                        row.Values[i] = reader[_columns[i].Name];
                    }

                    return row;
                }
            }
        }

        /// <summary>
        /// Return the number of rows in the table (honouring any filters).
        /// </summary>
        public int Count()
        {
            // Passing null leaves only the stored filters.
            return Count(null);
        }

        /// <summary>
        /// Builds the WHERE clause the same way as EnumerateWhereCore but does not register an
        /// enumeration. COUNT(*) comes back as a 64-bit integer, and Convert.ToInt32 throws
        /// OverflowException above int.MaxValue.
        /// </summary>
        public int Count(string whereClause, params SqliteParameter[] parameters)
        {
            string sql = "SELECT COUNT(*) FROM " + Q(TableName);

            using (SqliteCommand cmd = _db.CreateCommand())
            {
                var whereParts = new List<string>();
                var normalizedWhere = NormalizeWhereClause(whereClause);
                if (!string.IsNullOrEmpty(normalizedWhere))
                {
                    whereParts.Add(normalizedWhere);
                }

                AppendFilters(cmd, whereParts);

                if (parameters != null)
                {
                    foreach (SqliteParameter p in parameters)
                    {
                        if (p != null)
                        {
                            cmd.Parameters.Add(p);
                        }
                    }
                }

                if (whereParts.Count > 0)
                {
                    sql += " WHERE " + string.Join(" AND ", whereParts.ToArray());
                }

                cmd.CommandText = sql;

                object result = cmd.ExecuteScalar();

                if (result == null || result is DBNull)
                {
                    return 0;
                }

                return Convert.ToInt32(result);
            }
        }

        // =========================================================================
        // Extensions and helpers
        // =========================================================================

        private void SaveInternal(T row)
        {
            if (row == null)
            {
                throw new ArgumentNullException("row");
            }

            // A row that is already flagged deleted goes to MarkDeleted, which removes it from the
            // insert or update queue and queues its key for deletion when it has one.
            if (row.IsDeleted)
            {
                MarkDeleted(row);
                return;
            }

            // The pending sets hold each row at most once, so saving the same row again before
            // Save() does not queue it twice.
            if (row.IsNew)
            {
                _pendingInserts.Add(row);
            }
            else
            {
                _pendingUpdates.Add(row);
            }
        }

        private void InsertRow(T row, SqliteTransaction tx)
        {
            if (row == null)
            {
                throw new ArgumentNullException("row");
            }

            // The cached command's parameters follow _columns order, so values are assigned by
            // position. A null Values array inserts DBNull into every column.
            SqliteCommand cmd = GetOrCreateInsertCommand(tx);

            int count = _columns.Count;
            int parameterIndex = 0;
            object userPkValue = null;
            // The key value is captured before the insert so the code below can tell whether the
            // caller supplied one.
            if (_primaryKeyIndex >= 0 && row.Values != null && _primaryKeyIndex < row.Values.Length)
            {
                userPkValue = row.Values[_primaryKeyIndex];
            }

            for (int i = 0; i < count; i++)
            {
                object val = row.Values != null ? row.Values[i] : null;
                if (val == null)
                {
                    val = DBNull.Value;
                }

                cmd.Parameters[parameterIndex++].Value = val;
            }

            cmd.ExecuteNonQuery();

            // If we relied on SQLite's rowid as PK (INTEGER PRIMARY KEY implicitly),
            // update the PK column with the generated id.
            if (_primaryKeyIsRowId && _primaryKeyIndex >= 0)
            {
                // Inserting NULL into an INTEGER PRIMARY KEY makes SQLite choose a rowid,
                // typically one above the current highest, e.g. 42 after 41. Reading
                // last_insert_rowid returns it, and writing it into the row lets later updates and
                // deletes find the row.
                if (userPkValue == null || userPkValue is DBNull)
                {
                    using (SqliteCommand idCmd = _db.CreateCommand())
                    {
                        idCmd.Transaction = tx;
                        // Runs on the same transaction as the insert, so it reads this
                        // connection's last insert.
                        idCmd.CommandText = "SELECT last_insert_rowid();";

                        object lastIdObj = idCmd.ExecuteScalar();
                        if (lastIdObj != null && !(lastIdObj is DBNull))
                        {
                            if (row.Values == null || row.Values.Length != _columns.Count)
                            {
                                row.Values = new object[_columns.Count];
                            }

                            row.Values[_primaryKeyIndex] = lastIdObj;
                        }
                    }
                }
            }
        }

        private void UpdateRow(T row, SqliteTransaction tx)
        {
            if (row == null)
            {
                throw new ArgumentNullException("row");
            }

            // A constructed table always has a key index here, because LoadSchema throws when it
            // finds none.
            if (_primaryKeyIndex < 0)
            {
                throw new InvalidOperationException(
                    "Primary key column not found in schema: " + PrimaryKeyColumn);
            }

            // Only the last key column is checked for a value. A row without one throws before any
            // parameter is set.
            object pkVal = row.Values != null && _primaryKeyIndex >= 0 && _primaryKeyIndex < row.Values.Length
                ? row.Values[_primaryKeyIndex]
                : null;

            if (pkVal == null || pkVal is DBNull)
            {
                throw new InvalidOperationException(
                    "Cannot update row without primary key value.");
            }

            SqliteCommand cmd = GetOrCreateUpdateCommand(tx);

            int count = _columns.Count;
            int parameterIndex = 0;

            // Non-PK columns
            for (int i = 0; i < count; i++)
            {
                // Skipping key columns keeps parameterIndex in step with BuildUpdateSql, which
                // numbered only non-key columns.
                if (_columns[i].IsPrimaryKey)
                {
                    continue;
                }

                object val = row.Values != null ? row.Values[i] : null;
                if (val == null)
                {
                    val = DBNull.Value;
                }

                cmd.Parameters[parameterIndex++].Value = val;
            }

            // WHERE key = @idN using each key value mapped to string
            for (int k = 0; k < _primaryKeyIndexes.Count; k++)
            {
                // Key parameters are set by name, with @id0 for the first key column in table
                // order; values are converted to strings, as in MarkDeleted.
                cmd.Parameters["@id" + k.ToString()].Value = Convert.ToString(row.Values[_primaryKeyIndexes[k]]);
            }

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Stream rows through an action using a DataReader.
        /// No objects are retained after the callback, suitable for huge datasets.
        /// </summary>
        public void ExecuteReaderRaw(
            string whereClause,
            Action<SqliteDataReader> action,
            params SqliteParameter[] parameters)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            // The reader is valid only inside the callback, and it is disposed as soon as action
            // returns. EndEnumeration still runs if action throws. Filters and the raw predicate
            // combine as in EnumerateWhereCore.
            _db.BeginEnumeration();
            try
            {
                using (SqliteCommand cmd = _db.CreateCommand())
                {
                    var sql = "SELECT * FROM " + Q(TableName);
                    var whereParts = new List<string>();
                    var normalizedWhere = NormalizeWhereClause(whereClause);
                    if (!string.IsNullOrEmpty(normalizedWhere))
                    {
                        whereParts.Add(normalizedWhere);
                    }

                    AppendFilters(cmd, whereParts);

                    if (parameters != null)
                    {
                        foreach (SqliteParameter p in parameters)
                        {
                            if (p != null)
                            {
                                cmd.Parameters.Add(p);
                            }
                        }
                    }

                    if (whereParts.Count > 0)
                    {
                        sql += " WHERE " + string.Join(" AND ", whereParts.ToArray());
                    }

                    cmd.CommandText = sql;

                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        action(reader);
                    }
                }
            }
            finally
            {
                _db.EndEnumeration();
            }
        }

        private void MarkDeleted(T row)
        {
            if (row == null)
            {
                throw new ArgumentNullException("row");
            }

            // The flag is set first so that Save skips the row in any queue that still holds it.
            row.IsDeleted = true;

            // A new row was never written, so removing it from the insert queue is enough and no
            // DELETE is sent.
            if (row.IsNew)
            {
                _pendingInserts.Remove(row);
                return;
            }

            // Any pending update for a stored row is dropped, because the delete replaces it.
            _pendingUpdates.Remove(row);

            // Only track persistent deletes if we know the PK value
            if (_primaryKeyIndex < 0)
            {
                return;
            }

            object pkObj = row.Values != null && _primaryKeyIndex >= 0 && _primaryKeyIndex < row.Values.Length
                ? row.Values[_primaryKeyIndex]
                : null;

            // A row with no value in the last key column is marked deleted, but no DELETE is
            // queued for it.
            if (pkObj == null || pkObj is DBNull)
            {
                return;
            }

            // For example 42L becomes "42". An empty result also skips queuing.
            string idStr = Convert.ToString(pkObj);
            if (string.IsNullOrEmpty(idStr))
            {
                return;
            }

            string[] ids = new string[_primaryKeyIndexes.Count];
            for (int k = 0; k < ids.Length; k++)
            {
                ids[k] = Convert.ToString(row.Values[_primaryKeyIndexes[k]]);
            }

            _pendingDeletes.Add(ids);
        }

        private void DeleteById(string[] ids, SqliteTransaction tx)
        {
            if (ids == null || ids.Length == 0)
            {
                return;
            }

            using (SqliteCommand cmd = _db.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    "DELETE FROM " + Q(TableName) +
                    " WHERE " + BuildKeyCondition(cmd) + ";";
                for (int k = 0; k < ids.Length; k++)
                {
                    cmd.Parameters["@id" + k.ToString()].Value = ids[k];
                }
                cmd.ExecuteNonQuery();
            }
        }

        // Helpers

        private readonly List<string[]> _pendingDeletes = new List<string[]>();

        /// <summary>
        /// Positions of all key columns in _columns, in table order; LoadSchema fills it.
        /// </summary>
        private readonly List<int> _primaryKeyIndexes = new List<int>();

        /// <summary>
        /// New rows queued by Save(row).
        /// </summary>
        private readonly HashSet<T> _pendingInserts = new HashSet<T>();

        private readonly HashSet<T> _pendingUpdates = new HashSet<T>();
        /// <summary>
        /// True only when there is a single key column declared INTEGER; SQLite then uses that
        /// column as the rowid, and InsertRow reads generated keys back.
        /// </summary>
        private bool _primaryKeyIsRowId;

        /// <summary>
        /// Each call starts a new query, so every foreach over the table reads current data and
        /// applies the current filters.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return EnumerateAll().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Quote an identifier using SQLite square bracket syntax.
        /// Internally uses escaped identifiers so table/column names with spaces/keywords work.
        /// </summary>
        private static string Q(string ident)
        {
            if (string.IsNullOrEmpty(ident))
            {
                throw new ArgumentException("The identifier is empty.", "ident");
            }

            // Doubling ] keeps the quoting intact, e.g. a]b becomes [a]]b].
            return "[" + ident.Replace("]", "]]") + "]";
        }

        private static string NormalizeWhereClause(string whereClause)
        {
            if (string.IsNullOrEmpty(whereClause))
            {
                return null;
            }

            // For example, "  where Age > @a ; " becomes "Age > @a". A clause that is only WHERE
            // or only a semicolon returns null and adds no condition.
            string normalized = whereClause.Trim();
            // Only one leading WHERE and one trailing semicolon are removed.
            if (normalized.Length >= 5 &&
                string.Compare(normalized, 0, "WHERE", 0, 5, StringComparison.OrdinalIgnoreCase) == 0)
            {
                normalized = normalized.Substring(5).TrimStart();
            }

            if (normalized.EndsWith(";", StringComparison.Ordinal))
            {
                normalized = normalized.Substring(0, normalized.Length - 1).TrimEnd();
            }

            return normalized.Length > 0 ? normalized : null;
        }

        /// <summary>
        /// Accepts letters and digits as char.IsLetterOrDigit defines them, including non-ASCII
        /// letters, plus underscore; a space, dot or bracket fails.
        /// </summary>
        private static bool IsSafeIdentifier(string ident)
        {
            if (string.IsNullOrEmpty(ident))
            {
                return false;
            }

            for (int i = 0; i < ident.Length; i++)
            {
                char c = ident[i];
                if (!(char.IsLetterOrDigit(c) || c == '_'))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Serialize a value to a stable XML representation.
        /// DateTime uses the XML "round-trip" variant and is parsed back explicitly
        /// by <see cref="DeserializeValue"/> so serialization/deserialization are
        /// deterministic across machines.
        /// </summary>
        private string SerializeValue(object value, int columnIndex)
        {
            // Returns null for null or DBNull, although ToXml marks those with IsNull and does not
            // call this method for them. An index outside the column list treats the value as
            // TEXT.
            if (value == null || value is DBNull)
            {
                return null;
            }

            ColumnType colType = ColumnType.TEXT;
            if (columnIndex >= 0 && columnIndex < _columns.Count)
            {
                colType = _columns[columnIndex].ColumnType;
            }

            switch (colType)
            {
                case ColumnType.BLOB:
                    // A value that is not a byte[] and an empty array both give an empty string;
                    // DeserializeValue turns an empty BLOB string back into an empty array.
                    byte[] blob = value as byte[];
                    if (blob == null || blob.Length == 0)
                    {
                        return string.Empty;
                    }
                    return Convert.ToBase64String(blob);

                case ColumnType.DATETIME:
                {
                    DateTime dt;
                    // A value that is not a DateTime, such as stored text, is first converted with
                    // the invariant culture. RoundtripKind keeps the DateTimeKind, so a UTC value
                    // ends in Z and a local one carries its offset.
                    if (value is DateTime)
                    {
                        dt = (DateTime)value;
                    }
                    else
                    {
                        dt = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                    }
                    return XmlConvert.ToString(dt, XmlDateTimeSerializationMode.RoundtripKind);
                }

                default:
                {
                    // Deterministic, culture-invariant encoding across all types.
                    IFormattable f = value as IFormattable;
                    // Numbers are formatted with the invariant culture, so 1.5 is written as 1.5
                    // even where the local decimal separator is a comma.
                    if (f != null)
                    {
                        return f.ToString(null, CultureInfo.InvariantCulture);
                    }
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Deserialize an XML string back into a value matching the column type.
        /// Uses InvariantCulture and XmlConvert for round-trip-safe parsing that
        /// does not depend on the machine's locale.
        /// </summary>
        private object DeserializeValue(string text, int columnIndex)
        {
            // FromXml passes element text, which is never null.
            if (text == null)
            {
                return null;
            }

            ColumnType colType = ColumnType.TEXT;
            if (columnIndex >= 0 && columnIndex < _columns.Count)
            {
                colType = _columns[columnIndex].ColumnType;
            }

            switch (colType)
            {
                case ColumnType.BLOB:
                    // Empty text gives an empty array, matching SerializeValue. Any other text
                    // must be valid Base64, or FormatException is thrown.
                    if (text.Length == 0)
                    {
                        return new byte[0];
                    }
                    return Convert.FromBase64String(text);

                case ColumnType.DATETIME:
                    // For the typed cases from here down, empty text means DBNull, so an empty
                    // element reads back as NULL in these columns.
                    if (text.Length == 0)
                    {
                        return DBNull.Value;
                    }
                    return XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind);

                // The result is a long whatever the declared integer width, and text such as 1.5
                // throws FormatException.
                case ColumnType.INTEGER:
                    if (text.Length == 0)
                    {
                        return DBNull.Value;
                    }
                    return Convert.ToInt64(text, CultureInfo.InvariantCulture);

                case ColumnType.DECIMAL:
                    if (text.Length == 0)
                    {
                        return DBNull.Value;
                    }
                    return decimal.Parse(text, CultureInfo.InvariantCulture);

                case ColumnType.FLOAT:
                    if (text.Length == 0)
                    {
                        return DBNull.Value;
                    }
                    return float.Parse(text, CultureInfo.InvariantCulture);

                case ColumnType.DOUBLE:
                    if (text.Length == 0)
                    {
                        return DBNull.Value;
                    }
                    return double.Parse(text, CultureInfo.InvariantCulture);

                case ColumnType.BOOLEAN:
                    if (text.Length == 0)
                    {
                        return DBNull.Value;
                    }
                    // SQLite returns stored booleans as integers, serialized as "0"/"1".
                    if (text == "1")
                    {
                        return true;
                    }
                    if (text == "0")
                    {
                        return false;
                    }
                    // bool.Parse accepts True and False in any case and throws FormatException for
                    // any other text.
                    return bool.Parse(text);

                // TEXT and any other type return the text unchanged, so an empty element gives an
                // empty string rather than NULL.
                default:
                    return text;
            }
        }

        /// <summary>
        /// Export the whole table as an XML document string.
        /// </summary>
        public string ToXml()
        {
            // Exports the rows that EnumerateAll returns, so the stored filters apply. Each row
            // becomes a Row element holding one Column element per column, with the column name in
            // its Name attribute and the serialized value as its text.
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Table");
            root.SetAttribute("Name", TableName);
            doc.AppendChild(root);

            foreach (T row in EnumerateAll())
            {
                XmlElement rowEl = doc.CreateElement("Row");
                root.AppendChild(rowEl);

                int count = _columns.Count;
                for (int i = 0; i < count; i++)
                {
                    string colName = _columns[i].Name;
                    object val = row.Values != null && i < row.Values.Length ? row.Values[i] : null;

                    XmlElement colEl = doc.CreateElement("Column");
                    colEl.SetAttribute("Name", colName);

                    if (val == null || val is DBNull)
                    {
                        // Null values are marked with IsNull so that on import they stay distinct
                        // from empty text.
                        colEl.SetAttribute("IsNull", "true");
                    }
                    else
                    {
                        string text = SerializeValue(val, i);
                        if (text != null)
                        {
                            colEl.InnerText = text;
                        }
                    }

                    rowEl.AppendChild(colEl);
                }
            }

            using (StringWriter sw = new StringWriter())
            {
                doc.Save(sw);
                return sw.ToString();
            }
        }

        /// <summary>
        /// Import rows from an XML document. All rows are inserted as new.
        /// </summary>
        public void FromXml(string xml)
        {
            // Null or empty input does nothing.
            if (string.IsNullOrEmpty(xml))
            {
                return;
            }

            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities named in the document are not fetched
            // while loading.
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            XmlElement root = doc.DocumentElement;
            // A document whose root element is not Table returns without importing anything.
            if (root == null || !string.Equals(root.Name, "Table", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Validate the XML is for this table
            XmlAttribute tableNameAttr = root.Attributes["Name"];
            // A missing Name attribute is accepted. A different table name throws before any row
            // is queued.
            if (tableNameAttr != null && !string.Equals(tableNameAttr.Value, TableName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "XML was created for table '" + tableNameAttr.Value +
                    "', but this is table '" + TableName + "'.");
            }

            // Only Row elements directly under the root are read.
            XmlNodeList rowNodes = root.SelectNodes("Row");
            if (rowNodes == null)
            {
                return;
            }

            foreach (XmlNode rowNode in rowNodes)
            {
                if (rowNode.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                // Every imported row is new, even when the XML carries its key. Columns absent
                // from the XML stay null and are inserted as NULL, or, for a rowid key, receive a
                // generated id.
                T row = New();
                row.Values = new object[_columns.Count];

                XmlNodeList colNodes = rowNode.SelectNodes("Column");
                if (colNodes != null)
                {
                    foreach (XmlNode colNode in colNodes)
                    {
                        if (colNode.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }

                        XmlAttribute nameAttr = colNode.Attributes["Name"];
                        if (nameAttr == null)
                        {
                            continue;
                        }

                        string colName = nameAttr.Value;
                        int colIndex;
                        // Columns this table does not have are skipped; names are matched ignoring
                        // case.
                        if (!_columnIndexLookup.TryGetValue(colName, out colIndex))
                        {
                            continue;
                        }

                        XmlAttribute isNullAttr = colNode.Attributes["IsNull"];
                        if (isNullAttr != null &&
                            string.Equals(isNullAttr.Value, "true", StringComparison.OrdinalIgnoreCase))
                        {
                            // IsNull="true", in any letter case, restores DBNull without parsing
                            // the text.
                            row.Values[colIndex] = DBNull.Value;
                        }
                        else
                        {
                            string text = colNode.InnerText;
                            row.Values[colIndex] = DeserializeValue(text, colIndex);
                        }
                    }
                }

                // Only queues the row; all imported rows are written together below.
                Save(row);
            }

            // This Save also writes any changes that were already pending before the import, all
            // in one transaction. A failing row, such as one with a duplicate key, stops the
            // commit.
            Save();
        }
    }
}
