/*
 * Imports a classic database into an existing current-schema SQLite database, doing every target
 * write inside one transaction. Migrate first checks the kind of the source and validates the
 * target. With both connections open, it empties the business tables and drops non-application
 * tables in the target. It then recreates and fills the source's custom tables, copies customers,
 * products, licenses, floating licenses and sales through a shared column-matching row copier, and
 * converts legacy users. The schema is upgraded and stamped before commit, and the counts gathered
 * along the way come back in LegacyDatabaseMigrationResult, whose ToSummary turns them into one
 * message. Identifiers enter SQL text through Quote, which validates them, while row values always
 * travel as parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;
using DB;

/// <summary>
///     Result of transactionally importing a classic IntelliLock database through
///     Microsoft.Data.Sqlite.
/// </summary>
public sealed class LegacyDatabaseMigrationResult
{
    /// <summary>
    /// Internal constructor and internal setters mean only code in this assembly, such as Migrate,
    /// creates a result or fills in its counts.
    /// </summary>
    internal LegacyDatabaseMigrationResult()
    {
    }

    /// <summary>
    /// Row counts per target table. Each starts at zero and stays zero when the matching source
    /// table is absent, because the copy helpers return 0 in that case.
    /// </summary>
    public int Customers { get; internal set; }
    public int Products { get; internal set; }
    public int Licenses { get; internal set; }
    public int LicenseTracks { get; internal set; }
    public int FloatingLicenses { get; internal set; }
    public int LinkedFloatingLicenses { get; internal set; }
    /// <summary>
    /// Floating licenses the schema upgrade could not attach to exactly one license. Any value
    /// above zero appends a warning to the summary.
    /// </summary>
    public int UnresolvedFloatingLicenses { get; internal set; }
    public int Sales { get; internal set; }
    public int MachineTracks { get; internal set; }
    /// <summary>
    /// Users converted from the legacy AccessManager table, versus rows passed over for a blank
    /// name or password, a password already in stored-hash form, or a name already taken.
    /// </summary>
    public int ImportedUsers { get; internal set; }
    public int SkippedUsers { get; internal set; }
    public int CustomTables { get; internal set; }
    public int CustomRows { get; internal set; }

    /// <summary>
    /// Formats every count with the invariant culture, so no locale digit grouping appears.
    /// ImportedUsers, SkippedUsers, LicenseTracks, MachineTracks and CustomTables are not part of
    /// the text.
    /// </summary>
    public string ToSummary()
    {
        var result = "Legacy database detected and migrated to schema version " +
                     6.ToString(CultureInfo.InvariantCulture) + ". Imported: " +
                     Customers.ToString(CultureInfo.InvariantCulture) + " customers, " +
                     Products.ToString(CultureInfo.InvariantCulture) + " products, " +
                     Licenses.ToString(CultureInfo.InvariantCulture) + " licenses, " +
                     FloatingLicenses.ToString(CultureInfo.InvariantCulture) + " floating licenses, " +
                     Sales.ToString(CultureInfo.InvariantCulture) + " sales and " +
                     CustomRows.ToString(CultureInfo.InvariantCulture) + " custom-table rows. " +
                     LinkedFloatingLicenses.ToString(CultureInfo.InvariantCulture) +
                     " floating license(s) were linked to a unique license. The current administrator and project were retained.";

        // The warning is added only when UnresolvedFloatingLicenses is positive, so a clean run
        // ends with the retained-administrator sentence.
        if (UnresolvedFloatingLicenses > 0)
            result += " WARNING: " + UnresolvedFloatingLicenses.ToString(CultureInfo.InvariantCulture) +
                      " floating license(s) could not be linked uniquely. Review Floating Licenses and System Health.";

        return result;
    }
}

public static class LegacyDatabaseMigrator
{
    /// <summary>
    /// Tables owned by the application. Any other table name, except XP_PROC, counts as a
    /// user-defined custom table in both source and target, and the lookup ignores case.
    /// </summary>
    private static readonly HashSet<string> ApplicationTables = new HashSet<string>(new[]
    {
        "AccessManager", "Customer", "FloatingLicense", "License", "LicenseTrack", "LoginThrottle", "MachineTrack",
        "Product", "Project", "Sale", "Service", "LicensingServiceProfile", "LicensingServiceLegacyBinding",
        "CommerceProfile", "CommerceProductMap", "CommerceEvent", "CommerceFulfillment", "CommerceEmailSettings",
        "CommerceEmailOutbox", "LicenseTrackingSettings", "DatabaseMetadata"
    }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Tables emptied in the target before the import, so source rows replace their contents rather
    /// than merge with them.
    /// </summary>
    private static readonly string[] ReplacedBusinessTables =
    {
        "Customer", "FloatingLicense", "License", "LicenseTrack", "MachineTrack", "Product", "Sale"
    };

    /// <summary>
    /// Reads from the source outside any transaction, while every target write shares one
    /// transaction. An exception at any step leaves it uncommitted, and disposing an uncommitted
    /// SqliteTransaction rolls the target back to its state before the call.
    /// </summary>
    public static LegacyDatabaseMigrationResult Migrate(
        string legacyPath,
        string legacyPassword,
        string targetPath,
        string targetPassword)
    {
        // The source must be recognised as a classic database before anything is opened. Any other
        // kind stops the call with InvalidDataException.
        var inspected = DatabaseSchemaManager.Inspect(legacyPath, legacyPassword);
        if (inspected.Kind != IntelliLockDatabaseKind.ClassicLegacy)
            throw new InvalidDataException("The uploaded database is not a supported classic database.");

        // The target is checked before it is touched, and the same check runs again on the
        // finished file after commit.
        DatabaseSchemaManager.ValidateCurrentDatabase(targetPath, targetPassword, true, false);

        var result = new LegacyDatabaseMigrationResult();
        using (var source = Open(legacyPath, legacyPassword))
        using (var target = Open(targetPath, targetPassword))
        using (var transaction = target.BeginTransaction())
        {
            // Read first, inside the transaction, so every imported product can point at a project
            // that the clearing steps leave in place. Throws when the target has no project.
            var defaultProjectId = GetDefaultProjectId(target, transaction);
            // Clearing and dropping must come before any copy. Otherwise old business rows would
            // mix with imported ones, and CREATE TABLE for a custom table would fail if a table of
            // that name were still there.
            ClearCurrentBusinessData(target, transaction);
            DropCurrentCustomTables(target, transaction);

            // CopyCustomTables adds its row total to result.CustomRows directly and returns the
            // number of tables created.
            result.CustomTables = CopyCustomTables(source, target, transaction, result);
            result.Customers = CopyMappedTable(source, target, transaction, "Customer", "Customer", null);
            // Every legacy product is reassigned to the target's default project, overwriting any
            // ProjectID the source row carried.
            result.Products = CopyMappedTable(source, target, transaction, "Product", "Product", row =>
            {
                row["ProjectID"] = defaultProjectId;
            });
            // Source LicenseTrack rows become License rows here rather than being copied as
            // tracks, which is why LicenseTracks is reported as 0 below.
            result.Licenses = CopyLegacyLicenses(source, target, transaction);
            result.FloatingLicenses = CopyMappedTable(source, target, transaction, "FloatingLicense", "FloatingLicense", null);
            // The row already holds every source column, because CopyMappedTable first added the
            // missing ones to the target. Example: Price 2.50 with Quantity 4 gives UnitPrice 2.50
            // and TotalPrice 10.00; a NULL Quantity counts as 1 and a NULL Price as 0. The insert
            // needs SaleDate, UnitPrice and TotalPrice columns on the target Sale table.
            result.Sales = CopyMappedTable(source, target, transaction, "Sale", "Sale", row =>
            {
                row["SaleDate"] = GetValue(row, "Date");
                var price = ToDecimal(GetValue(row, "Price"));
                var quantity = ToInt32(GetValue(row, "Quantity"), 1);
                row["UnitPrice"] = price;
                row["TotalPrice"] = price * quantity;
            });

            // No rows are written to the track tables on this path, so both counts are zero.
            result.LicenseTracks = 0;
            result.MachineTracks = 0;
            // Legacy users are added next to the existing target accounts, which nothing here
            // deletes, so the current administrator remains.
            ImportLegacyUsers(source, target, transaction, result);

            // The upgrade runs on the imported rows inside the same transaction and reports how
            // many floating licenses it linked or left unresolved. The version stamp follows, so a
            // rollback undoes both.
            var schemaResult = DatabaseSchemaManager.UpgradeSchema(target, transaction);
            result.LinkedFloatingLicenses = schemaResult.LinkedFloatingLicenses;
            result.UnresolvedFloatingLicenses = schemaResult.UnresolvedFloatingLicenses;
            DatabaseSchemaManager.StampCurrentVersion(target, transaction, DatabaseSchemaManager.GetCurrentPepperFingerprint());
            transaction.Commit();
        }

        // Runs after the using block has disposed both connections, so it checks the committed
        // file through a fresh open.
        DatabaseSchemaManager.ValidateCurrentDatabase(targetPath, targetPassword, true, false);
        return result;
    }

    /// <summary>
    /// Deletes rows only; table definitions stay, including columns added by an earlier import. The
    /// four commerce tables are cleared only when they exist in the target.
    /// </summary>
    private static void ClearCurrentBusinessData(SqliteConnection target, SqliteTransaction transaction)
    {
        foreach (var tableName in ReplacedBusinessTables)
            ExecuteNonQuery(target, transaction, "DELETE FROM " + Quote(tableName));

        foreach (var optionalTableName in new[] { "CommerceProductMap", "CommerceEmailOutbox", "CommerceFulfillment", "CommerceEvent" })
        {
            if (TableExists(target, transaction, optionalTableName))
                ExecuteNonQuery(target, transaction, "DELETE FROM " + Quote(optionalTableName));
        }
    }

    /// <summary>
    /// Drops every target table that is neither an application table nor XP_PROC. GetTableNames has
    /// already left out sqlite_ internal tables.
    /// </summary>
    private static void DropCurrentCustomTables(SqliteConnection target, SqliteTransaction transaction)
    {
        var names = GetTableNames(target, transaction);
        foreach (var name in names)
        {
            if (!ApplicationTables.Contains(name) && !string.Equals(name, "XP_PROC", StringComparison.OrdinalIgnoreCase))
                ExecuteNonQuery(target, transaction, "DROP TABLE " + Quote(name));
        }
    }

    private static int CopyCustomTables(
        SqliteConnection source,
        SqliteConnection target,
        SqliteTransaction transaction,
        LegacyDatabaseMigrationResult result)
    {
        var copied = 0;
        foreach (var tableName in GetTableNames(source, null))
        {
            if (ApplicationTables.Contains(tableName) || string.Equals(tableName, "XP_PROC", StringComparison.OrdinalIgnoreCase))
                continue;

            var columns = GetColumns(source, null, tableName);
            CreateCustomTable(target, transaction, tableName, columns);
            var rows = CopyRows(source, target, transaction, tableName, tableName, columns, columns, null);
            result.CustomRows += rows;
            copied++;
        }
        return copied;
    }

    /// <summary>
    /// Returns 0 without touching the target when the source lacks the table. Otherwise it widens
    /// the target with any source-only columns, then re-reads the target columns so the new ones
    /// are included. That order keeps CopyRows' filter from dropping any source value.
    /// </summary>
    private static int CopyMappedTable(
        SqliteConnection source,
        SqliteConnection target,
        SqliteTransaction transaction,
        string sourceTable,
        string targetTable,
        Action<Dictionary<string, object>> transform)
    {
        if (!TableExists(source, null, sourceTable))
            return 0;

        var sourceColumns = GetColumns(source, null, sourceTable);
        EnsureAdditionalColumns(target, transaction, targetTable, sourceColumns);
        var targetColumns = GetColumns(target, transaction, targetTable);
        return CopyRows(source, target, transaction, sourceTable, targetTable, sourceColumns, targetColumns, transform);
    }

    /// <summary>
    /// Maps columns by name: LicenseTrackID to LicenseID and BlockLicense to IsBlocked, with
    /// LicenseType fixed to "Legacy" and NeverExpires to false. A column missing from the source
    /// row comes back as DBNull from GetValue and is stored as NULL.
    /// </summary>
    private static int CopyLegacyLicenses(SqliteConnection source, SqliteConnection target, SqliteTransaction transaction)
    {
        if (!TableExists(source, null, "LicenseTrack"))
            return 0;

        var sourceColumns = GetColumns(source, null, "LicenseTrack");
        var copied = 0;

        using (var command = source.CreateCommand())
        {
            command.CommandText = "SELECT * FROM [LicenseTrack]";
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var raw = ReadRow(reader, sourceColumns);
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    row["LicenseID"] = GetValue(raw, "LicenseTrackID");
                    row["CustomerID"] = GetValue(raw, "CustomerID");
                    row["ProductID"] = GetValue(raw, "ProductID");
                    row["LicenseType"] = "Legacy";
                    row["CreationDate"] = GetValue(raw, "CreationDate");
                    row["ExpirationDate"] = GetValue(raw, "ExpirationDate");
                    row["NeverExpires"] = false;
                    row["IsBlocked"] = GetValue(raw, "BlockLicense");
                    row["Comments"] = GetValue(raw, "Comments");
                    InsertRow(target, transaction, "License", row);
                    copied++;
                }
            }
        }

        return copied;
    }

    /// <summary>
    /// Works in two passes: the first collects the ids and names already in the target (read inside
    /// the transaction), the second converts each legacy row against those sets.
    /// </summary>
    private static void ImportLegacyUsers(
        SqliteConnection source,
        SqliteConnection target,
        SqliteTransaction transaction,
        LegacyDatabaseMigrationResult result)
    {
        if (!TableExists(source, null, "AccessManager"))
            return;

        // Both sets ignore case, so "Admin" in the source collides with "admin" in the target and
        // is skipped.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var command = target.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT [AccessID], [UserName] FROM [AccessManager]";
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    usedIds.Add(Convert.ToString(reader["AccessID"]));
                    usedNames.Add(Convert.ToString(reader["UserName"]));
                }
            }
        }

        var columns = GetColumns(source, null, "AccessManager");
        using (var command = source.CreateCommand())
        {
            command.CommandText = "SELECT * FROM [AccessManager]";
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = ReadRow(reader, columns);
                    var userName = Convert.ToString(GetValue(row, "UserName")).Trim();
                    var rawPassword = Convert.ToString(GetValue(row, "Password"));
                    // A password that already matches the stored-hash form is skipped, because
                    // hashing it again would store a hash of a hash. Names are compared after
                    // trimming.
                    if (userName.Length == 0 || rawPassword.Length == 0 || AccessManagerSecurity.IsStoredPasswordHash(rawPassword) || usedNames.Contains(userName))
                    {
                        result.SkippedUsers++;
                        continue;
                    }

                    var id = Convert.ToString(GetValue(row, "AccessID"));
                    // An empty or already-used id is replaced by a new GUID string; the user is
                    // still imported.
                    if (id.Length == 0 || usedIds.Contains(id))
                        id = Guid.NewGuid().ToString();

                    var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    values["AccessID"] = id;
                    values["UserName"] = userName;
                    // The legacy password is kept only in hashed form. Two-factor is switched off
                    // with an empty key, MustChangePassword is set, and a fresh security stamp is
                    // issued.
                    values["Password"] = AccessManagerSecurity.CreateStoredPasswordHash(rawPassword);
                    values["Authenticator"] = false;
                    values["AuthenticatorKey"] = string.Empty;
                    values["LastAuthenticatorStep"] = -1;
                    values["MustChangePassword"] = true;
                    values["SecurityStamp"] = AccessManagerSecurity.CreateSecurityStamp();
                    // Permission and edit-limit values are carried over unchanged; any column
                    // absent in the source becomes NULL through GetValue.
                    values["EditRecords"] = GetValue(row, "EditRecords");
                    values["AddRecords"] = GetValue(row, "AddRecords");
                    values["DeleteRecords"] = GetValue(row, "DeleteRecords");
                    values["AccessToTableEditor"] = GetValue(row, "AccessToTableEditor");
                    values["AccessToDatabaseManager"] = GetValue(row, "AccessToDatabaseManager");
                    values["AccessToAccessManager"] = GetValue(row, "AccessToAccessManager");
                    values["MaxEditsPerDay"] = GetValue(row, "MaxEditsPerDay");
                    values["LastEdit"] = GetValue(row, "LastEdit");
                    values["CurrentDayEditCounter"] = GetValue(row, "CurrentDayEditCounter");
                    InsertRow(target, transaction, "AccessManager", values);
                    // Recording the new id and name makes later rows from the same source collide
                    // with this one as well.
                    usedIds.Add(id);
                    usedNames.Add(userName);
                    result.ImportedUsers++;
                }
            }
        }
    }

    /// <summary>
    /// The allowed column set comes from the target only, so source values for columns the target
    /// lacks are dropped. The transform runs after filtering, which lets it add columns beyond that
    /// set. Returns the number of rows inserted.
    /// </summary>
    private static int CopyRows(
        SqliteConnection source,
        SqliteConnection target,
        SqliteTransaction transaction,
        string sourceTable,
        string targetTable,
        IList<ColumnInfo> sourceColumns,
        IList<ColumnInfo> targetColumns,
        Action<Dictionary<string, object>> transform)
    {
        var common = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in targetColumns)
            common.Add(column.Name);

        var copied = 0;
        using (var command = source.CreateCommand())
        {
            command.CommandText = "SELECT * FROM " + Quote(sourceTable);
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var raw = ReadRow(reader, sourceColumns);
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (var value in raw)
                    {
                        if (common.Contains(value.Key))
                            row[value.Key] = value.Value;
                    }
                    if (transform != null)
                        transform(row);

                    InsertRow(target, transaction, targetTable, row);
                    copied++;
                }
            }
        }
        return copied;
    }

    /// <summary>
    /// Adds each source column the target lacks, using ALTER TABLE ADD COLUMN with the normalized
    /// type and no constraints. Matching ignores case, so "customerid" matches "CustomerID".
    /// </summary>
    private static void EnsureAdditionalColumns(
        SqliteConnection target,
        SqliteTransaction transaction,
        string targetTable,
        IList<ColumnInfo> sourceColumns)
    {
        var current = ToColumnDictionary(GetColumns(target, transaction, targetTable));
        foreach (var sourceColumn in sourceColumns)
        {
            if (!current.ContainsKey(sourceColumn.Name))
            {
                ExecuteNonQuery(
                    target,
                    transaction,
                    "ALTER TABLE " + Quote(targetTable) + " ADD COLUMN " + Quote(sourceColumn.Name) + " " +
                    NormalizeType(sourceColumn.DeclaredType));
                // Keeps the lookup in step with the columns just added.
                current[sourceColumn.Name] = sourceColumn;
            }
        }
    }

    /// <summary>
    /// Accepts 1 to 256 columns and throws InvalidDataException outside that range, before any SQL
    /// is built.
    /// </summary>
    private static void CreateCustomTable(
        SqliteConnection target,
        SqliteTransaction transaction,
        string tableName,
        IList<ColumnInfo> columns)
    {
        if (columns.Count == 0 || columns.Count > 256)
            throw new InvalidDataException("A custom table has an unsupported number of columns.");

        var primaryKey = new List<ColumnInfo>();
        foreach (var column in columns)
        {
            ValidateIdentifier(column.Name);
            if (column.PrimaryKeyOrder > 0)
                primaryKey.Add(column);
        }

        // Sorting restores key order. Example: columns A with pk 2 and B with pk 1 produce PRIMARY
        // KEY (B, A) as a table constraint.
        primaryKey.Sort((left, right) => left.PrimaryKeyOrder.CompareTo(right.PrimaryKeyOrder));
        var sql = new StringBuilder();
        sql.Append("CREATE TABLE ").Append(Quote(tableName)).Append(" (");
        for (var index = 0; index < columns.Count; index++)
        {
            if (index > 0)
                sql.Append(", ");
            var column = columns[index];
            sql.Append(Quote(column.Name)).Append(' ').Append(NormalizeType(column.DeclaredType));
            // A single key column gets an inline PRIMARY KEY. NOT NULL is never written on key
            // columns, only on the others that had it.
            if (primaryKey.Count == 1 && column.PrimaryKeyOrder > 0)
                sql.Append(" PRIMARY KEY");
            if (column.NotNull && column.PrimaryKeyOrder == 0)
                sql.Append(" NOT NULL");
        }

        if (primaryKey.Count > 1)
        {
            sql.Append(", PRIMARY KEY (");
            for (var index = 0; index < primaryKey.Count; index++)
            {
                if (index > 0)
                    sql.Append(", ");
                sql.Append(Quote(primaryKey[index].Name));
            }
            sql.Append(')');
        }

        sql.Append(')');
        ExecuteNonQuery(target, transaction, sql.ToString());
    }

    private static void InsertRow(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string tableName,
        IDictionary<string, object> values)
    {
        if (values == null || values.Count == 0)
            throw new InvalidDataException("A legacy row contains no usable columns.");

        var columns = new List<string>(values.Keys);
        columns.Sort(StringComparer.OrdinalIgnoreCase);
        var sql = new StringBuilder();
        sql.Append("INSERT INTO ").Append(Quote(tableName)).Append(" (");
        for (var index = 0; index < columns.Count; index++)
        {
            if (index > 0)
                sql.Append(", ");
            sql.Append(Quote(columns[index]));
        }
        sql.Append(") VALUES (");
        for (var index = 0; index < columns.Count; index++)
        {
            if (index > 0)
                sql.Append(", ");
            sql.Append("@p").Append(index.ToString(CultureInfo.InvariantCulture));
        }
        sql.Append(')');

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = sql.ToString();
            for (var index = 0; index < columns.Count; index++)
            {
                var value = values[columns[index]];
                command.Parameters.AddWithValue("@p" + index.ToString(CultureInfo.InvariantCulture), value == null ? (object)DBNull.Value : value);
            }
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Copies values by column name from the reader's current row. Keys ignore case, so later
    /// lookups such as "userName" still find "UserName".
    /// </summary>
    private static Dictionary<string, object> ReadRow(SqliteDataReader reader, IList<ColumnInfo> columns)
    {
        var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in columns)
            row[column.Name] = reader[column.Name];
        return row;
    }

    /// <summary>
    /// Gives DBNull for a null row or a missing key, so callers treat an absent column exactly like
    /// SQL NULL.
    /// </summary>
    private static object GetValue(IDictionary<string, object> row, string name)
    {
        object value;
        return row != null && row.TryGetValue(name, out value) ? value : DBNull.Value;
    }

    /// <summary>
    /// NULL maps to 0; any other value is converted with the invariant culture and may throw if it
    /// is not numeric.
    /// </summary>
    private static decimal ToDecimal(object value)
    {
        if (value == null || value is DBNull)
            return 0M;
        return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// NULL maps to the caller's default; the sales transform passes 1 for Quantity.
    /// </summary>
    private static int ToInt32(object value, int defaultValue)
    {
        if (value == null || value is DBNull)
            return defaultValue;
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Prefers the row with IsDefault=1, otherwise the lowest ProjectID in sort order. A NULL or
    /// empty id counts as no project and throws.
    /// </summary>
    private static string GetDefaultProjectId(SqliteConnection target, SqliteTransaction transaction)
    {
        using (var command = target.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT [ProjectID] FROM [Project] ORDER BY CASE WHEN [IsDefault]=1 THEN 0 ELSE 1 END, [ProjectID] LIMIT 1";
            var value = command.ExecuteScalar();
            var projectId = value == null || value is DBNull ? "" : Convert.ToString(value);
            if (string.IsNullOrEmpty(projectId))
                throw new InvalidDataException("The current installation has no project for legacy products.");
            return projectId;
        }
    }

    /// <summary>
    /// Names come back sorted, which fixes the order in which custom tables are dropped and copied.
    /// </summary>
    private static List<string> GetTableNames(SqliteConnection connection, SqliteTransaction transaction)
    {
        var result = new List<string>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT [name] FROM sqlite_master WHERE [type]='table' AND [name] NOT LIKE 'sqlite_%' ORDER BY [name]";
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                    result.Add(Convert.ToString(reader.GetValue(0)));
            }
        }
        return result;
    }

    /// <summary>
    /// The name match uses COLLATE NOCASE, so "customer" finds "Customer". The result is true only
    /// when the count is exactly 1.
    /// </summary>
    private static bool TableExists(SqliteConnection connection, SqliteTransaction transaction, string tableName)
    {
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE [type]='table' AND [name]=@name COLLATE NOCASE";
            command.Parameters.AddWithValue("@name", tableName);
            return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
        }
    }

    private static List<ColumnInfo> GetColumns(SqliteConnection connection, SqliteTransaction transaction, string tableName)
    {
        ValidateIdentifier(tableName);
        var columns = new List<ColumnInfo>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "PRAGMA table_info(" + Quote(tableName) + ")";
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var name = Convert.ToString(reader["name"]);
                    ValidateIdentifier(name);
                    columns.Add(new ColumnInfo
                    {
                        Name = name,
                        DeclaredType = Convert.ToString(reader["type"]),
                        NotNull = Convert.ToInt32(reader["notnull"], CultureInfo.InvariantCulture) != 0,
                        PrimaryKeyOrder = Convert.ToInt32(reader["pk"], CultureInfo.InvariantCulture)
                    });
                }
            }
        }
        return columns;
    }

    private static Dictionary<string, ColumnInfo> ToColumnDictionary(IList<ColumnInfo> columns)
    {
        var result = new Dictionary<string, ColumnInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in columns)
            result[column.Name] = column;
        return result;
    }

    /// <summary>
    /// Checks run in order and the first match wins: "BIGINT" gives INTEGER, "VARCHAR(50)" gives
    /// TEXT, "DECIMAL(10,2)" gives DECIMAL, and an empty or null declaration gives BLOB. Anything
    /// unmatched falls back to TEXT.
    /// </summary>
    private static string NormalizeType(string declaredType)
    {
        var value = (declaredType ?? "").ToUpperInvariant();
        if (value.IndexOf("INT", StringComparison.Ordinal) >= 0)
            return "INTEGER";
        if (value.IndexOf("CHAR", StringComparison.Ordinal) >= 0 || value.IndexOf("CLOB", StringComparison.Ordinal) >= 0 || value.IndexOf("TEXT", StringComparison.Ordinal) >= 0)
            return "TEXT";
        if (value.IndexOf("BLOB", StringComparison.Ordinal) >= 0 || value.Length == 0)
            return "BLOB";
        if (value.IndexOf("REAL", StringComparison.Ordinal) >= 0 || value.IndexOf("FLOA", StringComparison.Ordinal) >= 0 || value.IndexOf("DOUB", StringComparison.Ordinal) >= 0)
            return "REAL";
        if (value.IndexOf("BOOL", StringComparison.Ordinal) >= 0)
            return "BOOLEAN";
        if (value.IndexOf("DATE", StringComparison.Ordinal) >= 0 || value.IndexOf("TIME", StringComparison.Ordinal) >= 0)
            return "DATETIME";
        if (value.IndexOf("DEC", StringComparison.Ordinal) >= 0 || value.IndexOf("NUM", StringComparison.Ordinal) >= 0)
            return "DECIMAL";
        return "TEXT";
    }

    /// <summary>
    /// An identifier must have 1 to 256 characters and no control characters; otherwise
    /// InvalidDataException is thrown.
    /// </summary>
    private static void ValidateIdentifier(string identifier)
    {
        if (string.IsNullOrEmpty(identifier) || identifier.Length > 256)
            throw new InvalidDataException("A database identifier is invalid.");
        foreach (var character in identifier)
        {
            if (char.IsControl(character))
                throw new InvalidDataException("A database identifier contains control characters.");
        }
    }

    /// <summary>
    /// Validation always comes before quoting, so no unchecked name reaches SQL text through this
    /// helper.
    /// </summary>
    private static string Quote(string identifier)
    {
        ValidateIdentifier(identifier);
        return DatabaseSchemaManager.QuoteIdentifier(identifier);
    }

    /// <summary>
    /// Opening is delegated to DatabaseProvider.OpenDetected with the given path and password. The
    /// caller owns the returned connection and disposes it.
    /// </summary>
    private static SqliteConnection Open(string path, string password)
    {
        return DatabaseProvider.OpenDetected(path, password);
    }

    /// <summary>
    /// Attaches the shared transaction when one is passed, so schema changes and deletes roll back
    /// together with the inserts.
    /// </summary>
    private static void ExecuteNonQuery(SqliteConnection connection, SqliteTransaction transaction, string sql)
    {
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
    }

    private sealed class ColumnInfo
    {
        public string Name;
        public string DeclaredType;
        public bool NotNull;
        public int PrimaryKeyOrder;
    }
}
