using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using CaldeRix;
using DB;
using IntelliLock;

/// <summary>
/// Creates, inspects and upgrades the explicit internal IntelliLock database schema version.
/// </summary>
public static class DatabaseSchemaManager
{
    public const int CurrentSchemaVersion = 6;
    public const string MetadataTableName = "DatabaseMetadata";
    /// <summary>
    /// Key of the single metadata row; every read and write of DatabaseMetadata in this class
    /// selects by this id.
    /// </summary>
    public const string MetadataRowId = "intellilock-schema";

    /// <summary>
    /// Guards _ready so that only one thread at a time runs the live-database upgrade in
    /// EnsureReady.
    /// </summary>
    private static readonly object ReadySync = new object();
    private static bool _ready;

    /// <summary>
    /// Table-to-column contract that a current database must contain. The comparer ignores case,
    /// matching SQLite's case-insensitive identifiers, so "customer" in a file still satisfies
    /// "Customer".
    /// </summary>
    private static readonly Dictionary<string, string[]> CurrentCoreSchema =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        { "AccessManager", new[] { "AccessID", "UserName", "Password", "Authenticator", "AuthenticatorKey", "LastAuthenticatorStep", "MustChangePassword", "SecurityStamp", "EditRecords", "AddRecords", "DeleteRecords", "AccessToTableEditor", "AccessToDatabaseManager", "AccessToAccessManager", "MaxEditsPerDay", "LastEdit", "CurrentDayEditCounter" } },
        { "Customer", new[] { "CustomerID", "Title", "FirstName", "LastName", "Company", "EMail", "Address", "City", "ZipCode", "Country", "State", "Phone", "Comments" } },
        { "FloatingLicense", new[] { "FloatingLicenseID", "LicenseID", "Blocked", "CountUserPerMachine", "CountUserPerAppInstance", "CustomerID", "ProductID", "Comments", "ConcurrentMaxUser", "UserRefreshTimeSeconds", "UserTimeoutSeconds" } },
        { "License", new[] { "LicenseID", "CustomerID", "ProductID", "LicenseType", "CreationDate", "ExpirationDate", "NeverExpires", "IsBlocked", "Comments" } },
        { "LicenseTrack", new[] { "LicenseTrackID", "Date", "LicenseID", "HardwareID", "FloatingLicenseID", "EventType", "Successful", "Floating_Enabled", "HardwareID_Enabled", "Comments" } },
        { "LicenseTrackingSettings", new[] { "SettingsID", "TrackValidationAccepted", "TrackValidationRejected", "TrackFloatingAccepted", "TrackFloatingRejected", "StoreHardwareID" } },
        { "LoginThrottle", new[] { "LoginThrottleID", "Username", "IPAddress", "UtcDate" } },
        { "MachineTrack", new[] { "ProductID", "CustomerID", "HardwareID", "LicenseTrackID", "MachineTrackID", "Date" } },
        { "Product", new[] { "ProductID", "ProductName", "ProductInformation", "ProductVersion", "ProjectID", "Comments" } },
        { "Project", new[] { "ProjectID", "Name", "ProjectFilePath", "IsDefault", "Comments" } },
        { "Sale", new[] { "SaleID", "CustomerID", "ProductID", "SaleDate", "Quantity", "UnitPrice", "TotalPrice", "Comments" } }
    };

    /// <summary>
    /// Index names handed out through GetRequiredCoreIndexNames; UpgradeSchema itself creates only
    /// the FloatingLicense and LicenseTrack indexes among them.
    /// </summary>
    private static readonly string[] CurrentCoreIndexNames =
    {
        "IX_AccessManager_UserName",
        "IX_Customer_Identity",
        "IX_FloatingLicense_Customer",
        "IX_FloatingLicense_Product",
        "IX_FloatingLicense_License",
        "IX_License_Customer",
        "IX_License_Product",
        "IX_LicenseTrack_License",
        "IX_LicenseTrack_Floating",
        "IX_LicenseTrack_Date",
        "IX_LoginThrottle_UserDate",
        "IX_MachineTrack_Ids",
        "IX_Product_Project",
        "IX_Product_NameVersion",
        "IX_Project_Name",
        "IX_Sale_Customer",
        "IX_Sale_Product"
    };

    /// <summary>
    /// Full definition of the metadata table with all seven columns; the upgrade and stamping
    /// methods repeat the same definition inline with IF NOT EXISTS.
    /// </summary>
    public const string CreateMetadataTableSql =
        "CREATE TABLE [DatabaseMetadata] (" +
        "[MetadataID] TEXT PRIMARY KEY, " +
        "[SchemaVersion] INTEGER NOT NULL, " +
        "[PasswordPepperFingerprint] TEXT NOT NULL, " +
        "[EncryptionFormat] TEXT NOT NULL, " +
        "[EncryptionVersion] INTEGER NOT NULL, " +
        "[CreatedUtc] DATETIME NOT NULL, " +
        "[UpdatedUtc] DATETIME NOT NULL)";

    /// <summary>
    /// Returns a copy of the runtime schema contract used by upgrades and uploads.
    /// </summary>
    public static IDictionary<string, string[]> GetRequiredCoreSchema()
    {
        // The copy uses the same case-insensitive comparer, so lookups on the result behave like
        // lookups on the static contract.
        Dictionary<string, string[]> copy = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, string[]> pair in CurrentCoreSchema)
        {
            // Each column array is cloned as well, so a caller that edits an entry cannot change
            // CurrentCoreSchema for later inspections.
            copy[pair.Key] = (string[])pair.Value.Clone();
        }

        return copy;
    }

    /// <summary>
    /// Returns a copy of the application-owned index names.
    /// </summary>
    public static string[] GetRequiredCoreIndexNames()
    {
        // A clone, so writes into the returned array never reach the static list.
        return (string[])CurrentCoreIndexNames.Clone();
    }

    /// <summary>
    /// Inspects an uploaded database without leaving it attached to the live provider.
    /// </summary>
    /// <param name="path">Full path to the uploaded SQLite database.</param>
    /// <param name="password">Database password.</param>
    public static IntelliLockDatabaseInspection Inspect(string path, string password)
    {
        // The connection is disposed before returning, so the uploaded file is not left open or
        // attached.
        using (SqliteConnection connection = Open(path, password))
        {
            // The integrity check runs first; a damaged file throws InvalidDataException before
            // any schema or version is read from it.
            EnsureIntegrity(connection);
            Dictionary<string, HashSet<string>> schema = LoadSchema(connection);
            bool hasMetadata = schema.ContainsKey(MetadataTableName);
            int version = ReadVersion(connection, hasMetadata);
            // Files without the metadata table carry an empty fingerprint, which
            // ValidatePepperCompatibility later treats as nothing to compare.
            string fingerprint = hasMetadata ? ReadMetadataFingerprint(connection) : string.Empty;
            // A newer schema is refused before the column check, so a file from a later release is
            // reported by its version rather than by some column it happens to lack.
            if (version > CurrentSchemaVersion)
            {
                return new IntelliLockDatabaseInspection(
                    IntelliLockDatabaseKind.Unsupported,
                    version,
                    hasMetadata,
                    fingerprint,
                    "The database uses schema version " + version.ToString(CultureInfo.InvariantCulture) +
                    ", but this website supports versions up to " + CurrentSchemaVersion.ToString(CultureInfo.InvariantCulture) + ".");
            }

            // Null means every table and column in CurrentCoreSchema exists; otherwise it is a
            // message naming the first missing table or column.
            string currentProblem = GetCurrentSchemaProblem(schema);
            if (currentProblem == null)
            {
                if (version < 0 || version > CurrentSchemaVersion)
                {
                    return new IntelliLockDatabaseInspection(
                        IntelliLockDatabaseKind.Unsupported,
                        version,
                        hasMetadata,
                        fingerprint,
                        "No migration is available for database schema version " + version.ToString(CultureInfo.InvariantCulture) + ".");
                }

                return new IntelliLockDatabaseInspection(IntelliLockDatabaseKind.Current, version, hasMetadata, fingerprint, string.Empty);
            }

            // Legacy detection runs only after the current check fails, so a file that has all
            // current tables is never classified as classic legacy.
            if (IsClassicLegacySchema(schema))
            {
                // Classic legacy files are reported with version 0, no metadata and no fingerprint
                // whatever their markers hold.
                return new IntelliLockDatabaseInspection(IntelliLockDatabaseKind.ClassicLegacy, 0, false, string.Empty, string.Empty);
            }

            // An older stamped version whose schema lacks only the additive columns is still
            // reported as Current, because UpgradeSchema adds those columns; for example version 3
            // missing License.NeverExpires is accepted here.
            if (version >= 0 && version < CurrentSchemaVersion && GetVersionOneSchemaProblem(schema) == null)
            {
                return new IntelliLockDatabaseInspection(IntelliLockDatabaseKind.Current, version, hasMetadata, fingerprint, string.Empty);
            }

            // The message reports the current-schema problem, not the older-schema one, so the
            // user sees what a current database would need.
            return new IntelliLockDatabaseInspection(IntelliLockDatabaseKind.Unsupported, version, hasMetadata, fingerprint, currentProblem);
        }
    }

    /// <summary>
    /// Validates the uploaded current database before it is imported.
    /// </summary>
    /// <param name="path">Full path to the uploaded database.</param>
    /// <param name="password">Database password.</param>
    /// <param name="requireAdministrator">True to require at least one management account.</param>
    /// <param name="requireUsableProjectFiles">True to require the database-relative project files to exist.</param>
    public static void ValidateCurrentDatabase(
        string path,
        string password,
        bool requireAdministrator,
        bool requireUsableProjectFiles)
    {
        // Inspect opens and closes its own connection; the checks below reopen the file
        // afterwards.
        IntelliLockDatabaseInspection inspection = Inspect(path, password);
        if (inspection.Kind != IntelliLockDatabaseKind.Current)
        {
            // Inspect leaves Problem empty for classic legacy files, so those get the generic
            // message.
            throw new InvalidDataException(string.IsNullOrEmpty(inspection.Problem)
                ? "The database does not use the current IntelliLock schema."
                : inspection.Problem);
        }

        using (SqliteConnection connection = Open(path, password))
        {
            // An empty AccessManager table fails when an administrator is required, since no one
            // could sign in after the import.
            if (requireAdministrator && ExecuteCount(connection, "SELECT COUNT(*) FROM [AccessManager]") == 0)
            {
                throw new InvalidDataException("The database contains no management administrator and cannot be imported safely.");
            }

            // The Project count check comes first, so an empty table fails with its own message
            // instead of passing the per-row path checks vacuously.
            if (requireUsableProjectFiles && ExecuteCount(connection, "SELECT COUNT(*) FROM [Project]") == 0)
            {
                throw new InvalidDataException("The database contains no license project and cannot be imported safely.");
            }

            if (requireUsableProjectFiles)
            {
                // Passing true also requires each referenced project file to exist under App_Data,
                // not just to have a safe relative path.
                ValidateProjectPaths(connection, true);
            }

            // Runs last, after the structural checks, and only compares fingerprints when the file
            // holds securehash passwords and metadata.
            ValidatePepperCompatibility(connection, inspection);
        }
    }

    /// <summary>
    /// Ensures metadata, additive compatibility columns and indexes, then stamps the current version.
    /// </summary>
    /// <param name="path">Full path to the database.</param>
    /// <param name="password">Database password.</param>
    public static DatabaseSchemaUpgradeResult EnsureCurrentVersion(string path, string password)
    {
        // Inspect runs the integrity check and classification on a separate connection before any
        // change is made.
        IntelliLockDatabaseInspection inspection = Inspect(path, password);
        if (inspection.Kind != IntelliLockDatabaseKind.Current)
        {
            throw new InvalidDataException("Only a current IntelliLock database can be versioned.");
        }

        // The upgrade and the version stamp share one transaction; if either throws, the
        // transaction is disposed without Commit and none of the changes are kept.
        using (SqliteConnection connection = Open(path, password))
        using (SqliteTransaction transaction = connection.BeginTransaction())
        {
            DatabaseSchemaUpgradeResult upgrade = UpgradeSchema(connection, transaction);
            // Stamps the fingerprint of this installation's pepper file, so a later
            // ValidatePepperCompatibility on the same file compares against this value.
            StampCurrentVersion(connection, transaction, GetCurrentPepperFingerprint());
            transaction.Commit();
            return upgrade;
        }
    }

    /// <summary>
    /// Ensures the current schema for the data layer already open on a database.
    /// </summary>
    /// <param name="database">Attached live database.</param>
    public static DatabaseSchemaUpgradeResult EnsureCurrentVersion(DataBase database)
    {
        // Unlike the path overload, this one does not run Inspect first; it upgrades whatever
        // database the data layer holds.
        if (database == null)
        {
            throw new ArgumentNullException("database");
        }

        // Every statement here goes through the data layer one at a time with no explicit
        // transaction, unlike the path overload.
        DatabaseSchemaUpgradeResult upgrade = UpgradeSchema(database);
        database.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS [DatabaseMetadata] ([MetadataID] TEXT PRIMARY KEY, [SchemaVersion] INTEGER NOT NULL, [PasswordPepperFingerprint] TEXT NOT NULL, [EncryptionFormat] TEXT NOT NULL, [EncryptionVersion] INTEGER NOT NULL, [CreatedUtc] DATETIME NOT NULL, [UpdatedUtc] DATETIME NOT NULL)");
        string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        string fingerprint = GetCurrentPepperFingerprint();
        // INSERT OR IGNORE creates the row with equal created and updated times only when no row
        // with MetadataRowId exists yet; the UPDATE below then sets the remaining fields in both
        // cases.
        database.ExecuteNonQuery(
            "INSERT OR IGNORE INTO [DatabaseMetadata] " +
            "([MetadataID], [SchemaVersion], [PasswordPepperFingerprint], [EncryptionFormat], [EncryptionVersion], [CreatedUtc], [UpdatedUtc]) " +
            "VALUES (@id, @version, @fingerprint, @encryptionFormat, @encryptionVersion, @created, @updated)",
            new SqliteParameter("@id", MetadataRowId),
            new SqliteParameter("@version", CurrentSchemaVersion),
            new SqliteParameter("@fingerprint", fingerprint),
            new SqliteParameter("@encryptionFormat", "sqlite3mc-chacha20-poly1305"),
            new SqliteParameter("@encryptionVersion", 1),
            new SqliteParameter("@created", now),
            new SqliteParameter("@updated", now));
        // The UPDATE leaves CreatedUtc alone, so an existing row keeps its original creation time
        // while UpdatedUtc moves to now.
        database.ExecuteNonQuery(
            "UPDATE [DatabaseMetadata] SET [SchemaVersion]=@version, [PasswordPepperFingerprint]=@fingerprint, [EncryptionFormat]=@encryptionFormat, [EncryptionVersion]=@encryptionVersion, [UpdatedUtc]=@updated WHERE [MetadataID]=@id",
            new SqliteParameter("@version", CurrentSchemaVersion),
            new SqliteParameter("@fingerprint", fingerprint),
            new SqliteParameter("@encryptionFormat", "sqlite3mc-chacha20-poly1305"),
            new SqliteParameter("@encryptionVersion", 1),
            new SqliteParameter("@updated", now),
            new SqliteParameter("@id", MetadataRowId));
        database.ExecuteNonQuery("PRAGMA user_version=" + CurrentSchemaVersion.ToString(CultureInfo.InvariantCulture));
        return upgrade;
    }

    /// <summary>
    /// Ensures the configured database has been versioned for this worker
    /// before runtime traffic begins.
    /// </summary>
    public static void EnsureReady()
    {
        // Fast path without the lock once a previous call has finished successfully.
        if (_ready)
        {
            return;
        }

        lock (ReadySync)
        {
            // Checked again inside the lock so a thread that waited while another finished the
            // upgrade returns without repeating it.
            if (_ready)
            {
                return;
            }

            // The database from DBHelper is disposed after the upgrade and not kept for later
            // requests.
            using (DataBase database = DBHelper.GetDataBase())
            {
                EnsureCurrentVersion(database);
            }

            // Set only after EnsureCurrentVersion returns; if it throws, the flag stays false and
            // the next call tries again.
            _ready = true;
        }
    }

    /// <summary>
    /// Clears the startup guard.
    /// </summary>
    public static void InvalidateReadyState()
    {
        // After this the next EnsureReady call runs the upgrade against the configured database
        // again.
        lock (ReadySync)
        {
            _ready = false;
        }
    }

    /// <summary>
    /// Brings an open database up to the current columns, rows and indexes inside the caller's
    /// transaction. Each step checks before adding or only touches rows that need it, so running it
    /// on an already current database changes no schema and returns zero counts.
    /// </summary>
    public static DatabaseSchemaUpgradeResult UpgradeSchema(SqliteConnection connection, SqliteTransaction transaction)
    {
        if (connection == null)
        {
            throw new ArgumentNullException("connection");
        }

        // CREATE TABLE IF NOT EXISTS leaves an older metadata table untouched, which is why the
        // two EnsureColumn calls below add its newer columns separately.
        ExecuteNonQuery(connection, transaction, "CREATE TABLE IF NOT EXISTS [DatabaseMetadata] ([MetadataID] TEXT PRIMARY KEY, [SchemaVersion] INTEGER NOT NULL, [PasswordPepperFingerprint] TEXT NOT NULL, [EncryptionFormat] TEXT NOT NULL, [EncryptionVersion] INTEGER NOT NULL, [CreatedUtc] DATETIME NOT NULL, [UpdatedUtc] DATETIME NOT NULL)");
        // SQLite only allows ADD COLUMN with NOT NULL when a default is given, so every NOT NULL
        // column here carries one that existing rows take.
        EnsureColumn(connection, transaction, MetadataTableName, "EncryptionFormat", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, transaction, MetadataTableName, "EncryptionVersion", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(connection, transaction, "FloatingLicense", "LicenseID", "TEXT");
        EnsureColumn(connection, transaction, "LicenseTrack", "FloatingLicenseID", "TEXT");
        EnsureColumn(connection, transaction, "LicenseTrack", "EventType", "TEXT");
        EnsureColumn(connection, transaction, "LicenseTrack", "Successful", "BOOLEAN");
        EnsureColumn(connection, transaction, "License", "NeverExpires", "BOOLEAN NOT NULL DEFAULT 0");
        EnsureColumn(connection, transaction, "AccessManager", "SecurityStamp", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, transaction, "AccessManager", "LastAuthenticatorStep", "INTEGER NOT NULL DEFAULT -1");
        // randomblob is evaluated per row, so each account with a blank stamp gets its own
        // 64-character lowercase hex value.
        ExecuteNonQuery(connection, transaction, "UPDATE [AccessManager] SET [SecurityStamp]=lower(hex(randomblob(32))) WHERE TRIM(COALESCE([SecurityStamp], ''))=''");
        // Covers rows where the column existed without the NOT NULL default and holds nulls.
        ExecuteNonQuery(connection, transaction, "UPDATE [License] SET [NeverExpires]=0 WHERE [NeverExpires] IS NULL");
        ExecuteNonQuery(connection, transaction, "CREATE TABLE IF NOT EXISTS [LicenseTrackingSettings] ([SettingsID] TEXT PRIMARY KEY, [TrackValidationAccepted] BOOLEAN NOT NULL, [TrackValidationRejected] BOOLEAN NOT NULL, [TrackFloatingAccepted] BOOLEAN NOT NULL, [TrackFloatingRejected] BOOLEAN NOT NULL, [StoreHardwareID] BOOLEAN NOT NULL)");
        // INSERT OR IGNORE adds the 'default' settings row with all tracking off only when it is
        // absent; existing settings are kept.
        ExecuteNonQuery(connection, transaction, "INSERT OR IGNORE INTO [LicenseTrackingSettings] ([SettingsID], [TrackValidationAccepted], [TrackValidationRejected], [TrackFloatingAccepted], [TrackFloatingRejected], [StoreHardwareID]) VALUES ('default', 0, 0, 0, 0, 0)");
        // Linking runs before the legacy-row cleanup and returns the result object that the
        // cleanup count is then added to.
        DatabaseSchemaUpgradeResult result = LinkLegacyFloatingLicenses(connection, transaction);
        // Legacy tracking rows are those whose LicenseTrackID equals their LicenseID and whose
        // EventType is null or blank; they are counted before deletion because the delete returns
        // no count here.
        result.RemovedLegacyTrackingRows = Convert.ToInt32(
            ExecuteScalar(connection, transaction, "SELECT COUNT(*) FROM [LicenseTrack] WHERE [LicenseTrackID]=[LicenseID] AND TRIM(COALESCE([EventType], ''))=''"),
            CultureInfo.InvariantCulture);
        // MachineTrack rows are deleted first because their subquery finds the legacy LicenseTrack
        // rows; deleting those first would leave the machine rows unmatched and in place.
        ExecuteNonQuery(connection, transaction, "DELETE FROM [MachineTrack] WHERE [LicenseTrackID] IN (SELECT [LicenseTrackID] FROM [LicenseTrack] WHERE [LicenseTrackID]=[LicenseID] AND TRIM(COALESCE([EventType], ''))='')");
        ExecuteNonQuery(connection, transaction, "DELETE FROM [LicenseTrack] WHERE [LicenseTrackID]=[LicenseID] AND TRIM(COALESCE([EventType], ''))=''");
        // IF NOT EXISTS makes the index steps repeatable on an already upgraded database.
        ExecuteNonQuery(connection, transaction, "CREATE INDEX IF NOT EXISTS [IX_FloatingLicense_License] ON [FloatingLicense] ([LicenseID])");
        ExecuteNonQuery(connection, transaction, "CREATE INDEX IF NOT EXISTS [IX_LicenseTrack_License] ON [LicenseTrack] ([LicenseID])");
        ExecuteNonQuery(connection, transaction, "CREATE INDEX IF NOT EXISTS [IX_LicenseTrack_Floating] ON [LicenseTrack] ([FloatingLicenseID])");
        ExecuteNonQuery(connection, transaction, "CREATE INDEX IF NOT EXISTS [IX_LicenseTrack_Date] ON [LicenseTrack] ([Date])");
        return result;
    }

    /// <summary>
    /// Same steps as the transactional overload, run through the data layer; here columns are added
    /// by type only, so the extra LastAuthenticatorStep update below fills null values with -1.
    /// </summary>
    private static DatabaseSchemaUpgradeResult UpgradeSchema(DataBase database)
    {
        database.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS [DatabaseMetadata] ([MetadataID] TEXT PRIMARY KEY, [SchemaVersion] INTEGER NOT NULL, [PasswordPepperFingerprint] TEXT NOT NULL, [EncryptionFormat] TEXT NOT NULL, [EncryptionVersion] INTEGER NOT NULL, [CreatedUtc] DATETIME NOT NULL, [UpdatedUtc] DATETIME NOT NULL)");
        // This overload passes only a column type and no default to the data layer.
        EnsureColumn(database, MetadataTableName, "EncryptionFormat", CaldeRix.ColumnType.TEXT);
        EnsureColumn(database, MetadataTableName, "EncryptionVersion", CaldeRix.ColumnType.INTEGER);
        EnsureColumn(database, "FloatingLicense", "LicenseID", CaldeRix.ColumnType.TEXT);
        EnsureColumn(database, "LicenseTrack", "FloatingLicenseID", CaldeRix.ColumnType.TEXT);
        EnsureColumn(database, "LicenseTrack", "EventType", CaldeRix.ColumnType.TEXT);
        EnsureColumn(database, "LicenseTrack", "Successful", CaldeRix.ColumnType.BOOLEAN);
        EnsureColumn(database, "License", "NeverExpires", CaldeRix.ColumnType.BOOLEAN);
        EnsureColumn(database, "AccessManager", "SecurityStamp", CaldeRix.ColumnType.TEXT);
        EnsureColumn(database, "AccessManager", "LastAuthenticatorStep", CaldeRix.ColumnType.INTEGER);
        // Without a declared default, a newly added LastAuthenticatorStep holds null in existing
        // rows; -1 matches the default the transactional overload declares.
        database.ExecuteNonQuery("UPDATE [AccessManager] SET [LastAuthenticatorStep]=-1 WHERE [LastAuthenticatorStep] IS NULL");
        database.ExecuteNonQuery("UPDATE [AccessManager] SET [SecurityStamp]=lower(hex(randomblob(32))) WHERE TRIM(COALESCE([SecurityStamp], ''))=''");
        database.ExecuteNonQuery("UPDATE [License] SET [NeverExpires]=0 WHERE [NeverExpires] IS NULL");
        database.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS [LicenseTrackingSettings] ([SettingsID] TEXT PRIMARY KEY, [TrackValidationAccepted] BOOLEAN NOT NULL, [TrackValidationRejected] BOOLEAN NOT NULL, [TrackFloatingAccepted] BOOLEAN NOT NULL, [TrackFloatingRejected] BOOLEAN NOT NULL, [StoreHardwareID] BOOLEAN NOT NULL)");
        database.ExecuteNonQuery("INSERT OR IGNORE INTO [LicenseTrackingSettings] ([SettingsID], [TrackValidationAccepted], [TrackValidationRejected], [TrackFloatingAccepted], [TrackFloatingRejected], [StoreHardwareID]) VALUES ('default', 0, 0, 0, 0, 0)");
        DatabaseSchemaUpgradeResult result = LinkLegacyFloatingLicenses(database);
        // The null coalesce to 0 covers a data layer that returns null instead of a count.
        result.RemovedLegacyTrackingRows = Convert.ToInt32(
            database.ExecuteScalar("SELECT COUNT(*) FROM [LicenseTrack] WHERE [LicenseTrackID]=[LicenseID] AND TRIM(COALESCE([EventType], ''))=''") ?? 0,
            CultureInfo.InvariantCulture);
        // Same order as the transactional overload: child MachineTrack rows go before the
        // LicenseTrack rows their subquery depends on.
        database.ExecuteNonQuery("DELETE FROM [MachineTrack] WHERE [LicenseTrackID] IN (SELECT [LicenseTrackID] FROM [LicenseTrack] WHERE [LicenseTrackID]=[LicenseID] AND TRIM(COALESCE([EventType], ''))='')");
        database.ExecuteNonQuery("DELETE FROM [LicenseTrack] WHERE [LicenseTrackID]=[LicenseID] AND TRIM(COALESCE([EventType], ''))=''");
        database.ExecuteNonQuery("CREATE INDEX IF NOT EXISTS [IX_FloatingLicense_License] ON [FloatingLicense] ([LicenseID])");
        database.ExecuteNonQuery("CREATE INDEX IF NOT EXISTS [IX_LicenseTrack_License] ON [LicenseTrack] ([LicenseID])");
        database.ExecuteNonQuery("CREATE INDEX IF NOT EXISTS [IX_LicenseTrack_Floating] ON [LicenseTrack] ([FloatingLicenseID])");
        database.ExecuteNonQuery("CREATE INDEX IF NOT EXISTS [IX_LicenseTrack_Date] ON [LicenseTrack] ([Date])");
        return result;
    }

    /// <summary>
    /// Records the current internal schema version.
    /// </summary>
    /// <param name="connection">Open database connection.</param>
    /// <param name="transaction">Open transaction.</param>
    /// <param name="pepperFingerprint">Fingerprint of the active password pepper.</param>
    public static void StampCurrentVersion(SqliteConnection connection, SqliteTransaction transaction, string pepperFingerprint)
    {
        if (connection == null)
        {
            throw new ArgumentNullException("connection");
        }

        // Creates the metadata table if absent so the insert and update below always have a
        // target.
        ExecuteNonQuery(connection, transaction, "CREATE TABLE IF NOT EXISTS [DatabaseMetadata] ([MetadataID] TEXT PRIMARY KEY, [SchemaVersion] INTEGER NOT NULL, [PasswordPepperFingerprint] TEXT NOT NULL, [EncryptionFormat] TEXT NOT NULL, [EncryptionVersion] INTEGER NOT NULL, [CreatedUtc] DATETIME NOT NULL, [UpdatedUtc] DATETIME NOT NULL)");
        string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        using (SqliteCommand insert = connection.CreateCommand())
        {
            // Every command here is bound to the caller's transaction, so the stamp commits or
            // rolls back together with the caller's other work.
            insert.Transaction = transaction;
            // Inserts the row only when none exists; an existing row is left for the update below.
            insert.CommandText =
                "INSERT OR IGNORE INTO [DatabaseMetadata] " +
                "([MetadataID], [SchemaVersion], [PasswordPepperFingerprint], [EncryptionFormat], [EncryptionVersion], [CreatedUtc], [UpdatedUtc]) " +
                "VALUES (@id, @version, @fingerprint, @encryptionFormat, @encryptionVersion, @created, @updated)";
            insert.Parameters.AddWithValue("@id", MetadataRowId);
            insert.Parameters.AddWithValue("@version", CurrentSchemaVersion);
            // A null fingerprint is stored as an empty string because the column is NOT NULL.
            insert.Parameters.AddWithValue("@fingerprint", pepperFingerprint ?? string.Empty);
            insert.Parameters.AddWithValue("@encryptionFormat", "sqlite3mc-chacha20-poly1305");
            insert.Parameters.AddWithValue("@encryptionVersion", 1);
            insert.Parameters.AddWithValue("@created", now);
            insert.Parameters.AddWithValue("@updated", now);
            insert.ExecuteNonQuery();
        }

        // Runs in both cases; on a fresh row it rewrites the same values, on an existing row it
        // moves the version, fingerprint and UpdatedUtc forward while CreatedUtc keeps its first
        // value.
        using (SqliteCommand update = connection.CreateCommand())
        {
            update.Transaction = transaction;
            update.CommandText =
                "UPDATE [DatabaseMetadata] SET [SchemaVersion]=@version, [PasswordPepperFingerprint]=@fingerprint, [EncryptionFormat]=@encryptionFormat, [EncryptionVersion]=@encryptionVersion, [UpdatedUtc]=@updated WHERE [MetadataID]=@id";
            update.Parameters.AddWithValue("@version", CurrentSchemaVersion);
            update.Parameters.AddWithValue("@fingerprint", pepperFingerprint ?? string.Empty);
            update.Parameters.AddWithValue("@encryptionFormat", "sqlite3mc-chacha20-poly1305");
            update.Parameters.AddWithValue("@encryptionVersion", 1);
            update.Parameters.AddWithValue("@updated", now);
            update.Parameters.AddWithValue("@id", MetadataRowId);
            update.ExecuteNonQuery();
        }

        ExecuteNonQuery(connection, transaction, "PRAGMA user_version=" + CurrentSchemaVersion.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Returns the SHA-256 of the pepper as hex without dashes: 32 hash bytes become "AB-CD-..."
    /// from BitConverter and then a 64-character uppercase string.
    /// </summary>
    public static string ComputePepperFingerprint(byte[] pepper)
    {
        // An empty pepper throws instead of producing the hash of zero bytes.
        if (pepper == null || pepper.Length == 0)
        {
            throw new ArgumentException("The password pepper is missing.", "pepper");
        }

        using (SHA256 sha256 = SHA256.Create())
        {
            byte[] hash = sha256.ComputeHash(pepper);
            try
            {
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
            finally
            {
                // The hash buffer is cleared after the string is built; the finally clause runs
                // even though the return happens first.
                Array.Clear(hash, 0, hash.Length);
            }
        }
    }

    public static string GetCurrentPepperFingerprint()
    {
        // Reads the whole pepper file into memory; a missing file throws from File.ReadAllBytes
        // before any fingerprint is computed.
        byte[] pepper = File.ReadAllBytes(GetCurrentPepperFile());
        try
        {
            return ComputePepperFingerprint(pepper);
        }
        finally
        {
            // The pepper bytes are cleared whether or not hashing succeeded.
            Array.Clear(pepper, 0, pepper.Length);
        }
    }

    /// <summary>
    /// Resolves where the pepper file lives, depending on whether installation settings are
    /// present.
    /// </summary>
    internal static string GetCurrentPepperFile()
    {
        string pepperFile;
        if (InstallationSettings.IsInstalled)
        {
            // Installed: the configured pepper file name inside the installation's App_Data
            // directory.
            pepperFile = System.IO.Path.Combine(
                InstallationSettings.GetAppDataDirectory(),
                InstallationSettings.Current.PepperFileName);
        }
        else
        {
            // Not installed: the configured path has its "~/App_Data" prefix replaced by the
            // AppDomain's DataDirectory value.
            pepperFile = Secrets.PepperFile.Replace(
                "~/App_Data",
                Convert.ToString(AppDomain.CurrentDomain.GetData("DataDirectory")));
        }

        return pepperFile;
    }

    /// <summary>
    /// Throws when the file holds securehash passwords and its stamped fingerprint is empty or
    /// differs from this installation's pepper fingerprint.
    /// </summary>
    private static void ValidatePepperCompatibility(SqliteConnection connection, IntelliLockDatabaseInspection inspection)
    {
        // A database without securehash passwords, such as a bootstrap no-login file,
        // cannot be affected by a password-pepper mismatch.
        if (ExecuteCount(connection, "SELECT COUNT(*) FROM [AccessManager] WHERE [Password] LIKE 'securehash:%'") == 0 ||
            !inspection.HasVersionMetadata)
        {
            return;
        }

        string currentFingerprint = GetCurrentPepperFingerprint();
        // The comparison ignores case, so an uppercase fingerprint from ComputePepperFingerprint
        // matches a lowercase one stored elsewhere.
        if (string.IsNullOrEmpty(inspection.PepperFingerprint) ||
            !string.Equals(inspection.PepperFingerprint, currentFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The database belongs to an installation with a different password pepper. Its management accounts cannot be verified in this installation.");
        }
    }

    /// <summary>
    /// Checks that every Project row refers to a relative .ilproj or .nrproj file that resolves
    /// inside the App_Data directory and, when requireFiles is true, that the file exists.
    /// </summary>
    private static void ValidateProjectPaths(SqliteConnection connection, bool requireFiles)
    {
        string dataDirectory = Path.GetFullPath(InstallationSettings.GetAppDataDirectory());
        // Trailing separators are trimmed and one is added back, so for a directory D the prefix
        // is always D plus one separator and a sibling such as D2 cannot pass the StartsWith test.
        string dataDirectoryComparable = dataDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string rootPrefix = dataDirectoryComparable + Path.DirectorySeparatorChar;

        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = "SELECT [ProjectFilePath] FROM [Project]";
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    string path = reader.IsDBNull(0) ? string.Empty : Convert.ToString(reader.GetValue(0));
                    // Null, blank and absolute paths are all rejected; only paths relative to
                    // App_Data are accepted.
                    if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path))
                    {
                        throw new InvalidDataException("A project file path is not safely relative to App_Data.");
                    }

                    // The extension check ignores case, so "Main.ILPROJ" is accepted.
                    string extension = Path.GetExtension(path);
                    if (!string.Equals(extension, ".ilproj", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(extension, ".nrproj", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("A project references an unsupported project file type.");
                    }

                    // GetFullPath resolves ".." segments before the prefix test; for example
                    // "../other/x.ilproj" resolves to a sibling of App_Data and fails below.
                    string fullPath = Path.GetFullPath(Path.Combine(dataDirectory, path));
                    if (!fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("A project file path escapes App_Data.");
                    }

                    // Existence is checked only after the path is known to lie inside App_Data.
                    if (requireFiles && !File.Exists(fullPath))
                    {
                        throw new InvalidDataException("A project file referenced by the database is missing from App_Data.");
                    }
                }
            }
        }
    }

    private static int ReadVersion(SqliteConnection connection, bool hasMetadata)
    {
        int versionPragma;
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA user_version";
            // user_version reads as 0 on a file that was never stamped.
            versionPragma = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        if (!hasMetadata)
        {
            return versionPragma;
        }

        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = "SELECT [SchemaVersion] FROM [DatabaseMetadata] WHERE [MetadataID]=@id";
            command.Parameters.AddWithValue("@id", MetadataRowId);
            object value = command.ExecuteScalar();
            // A metadata table without the expected row, or with a null version, is treated as
            // damaged rather than as version 0.
            if (value == null || value is DBNull)
            {
                throw new InvalidDataException("The database schema metadata is incomplete.");
            }

            int metadataVersion = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            if (versionPragma != 0 && versionPragma != metadataVersion)
            {
                throw new InvalidDataException("The database schema version markers do not agree.");
            }

            return metadataVersion;
        }
    }

    /// <summary>
    /// Returns the stored pepper fingerprint, or an empty string when the row or value is missing.
    /// </summary>
    private static string ReadMetadataFingerprint(SqliteConnection connection)
    {
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = "SELECT [PasswordPepperFingerprint] FROM [DatabaseMetadata] WHERE [MetadataID]=@id";
            command.Parameters.AddWithValue("@id", MetadataRowId);
            object value = command.ExecuteScalar();
            return value == null || value is DBNull ? string.Empty : Convert.ToString(value);
        }
    }

    /// <summary>
    /// Walks the contract in dictionary order and returns the first missing table or column, or
    /// null when all are present; column lookups ignore case through the HashSet comparer.
    /// </summary>
    private static string GetCurrentSchemaProblem(Dictionary<string, HashSet<string>> schema)
    {
        foreach (KeyValuePair<string, string[]> pair in CurrentCoreSchema)
        {
            HashSet<string> columns;
            if (!schema.TryGetValue(pair.Key, out columns))
            {
                return "Required database table '" + pair.Key + "' is missing.";
            }

            foreach (string column in pair.Value)
            {
                if (!columns.Contains(column))
                {
                    return "Required database column '" + pair.Key + "." + column + "' is missing.";
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Like GetCurrentSchemaProblem, but tolerates what UpgradeSchema adds to an older schema, so a
    /// database that passes here can be brought to the current schema.
    /// </summary>
    private static string GetVersionOneSchemaProblem(Dictionary<string, HashSet<string>> schema)
    {
        foreach (KeyValuePair<string, string[]> pair in CurrentCoreSchema)
        {
            // LicenseTrackingSettings may be absent because UpgradeSchema creates it.
            if (string.Equals(pair.Key, "LicenseTrackingSettings", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            HashSet<string> columns;
            if (!schema.TryGetValue(pair.Key, out columns))
            {
                return "Required database table '" + pair.Key + "' is missing.";
            }

            foreach (string column in pair.Value)
            {
                // The exempted columns are those UpgradeSchema adds with EnsureColumn outside the
                // metadata table; any other contract column must already exist.
                bool version1AdditiveColumn =
                    (string.Equals(pair.Key, "FloatingLicense", StringComparison.OrdinalIgnoreCase) &&
                     string.Equals(column, "LicenseID", StringComparison.OrdinalIgnoreCase)) ||
                    (string.Equals(pair.Key, "LicenseTrack", StringComparison.OrdinalIgnoreCase) &&
                     (string.Equals(column, "FloatingLicenseID", StringComparison.OrdinalIgnoreCase) ||
                      string.Equals(column, "EventType", StringComparison.OrdinalIgnoreCase) ||
                      string.Equals(column, "Successful", StringComparison.OrdinalIgnoreCase))) ||
                    (string.Equals(pair.Key, "License", StringComparison.OrdinalIgnoreCase) &&
                     string.Equals(column, "NeverExpires", StringComparison.OrdinalIgnoreCase)) ||
                    (string.Equals(pair.Key, "AccessManager", StringComparison.OrdinalIgnoreCase) &&
                     (string.Equals(column, "SecurityStamp", StringComparison.OrdinalIgnoreCase) ||
                      string.Equals(column, "LastAuthenticatorStep", StringComparison.OrdinalIgnoreCase)));
                if (!version1AdditiveColumn && !columns.Contains(column))
                {
                    return "Required database column '" + pair.Key + "." + column + "' is missing.";
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Recognises the older layout by its column signature: the Customer and MachineTrack tables
    /// exist, Product has AssociatedMasterKey but no ProjectID, Sale has Date and Price but no
    /// SaleDate, LicenseTrack holds the creation, expiration and block columns, and no Project or
    /// License table exists.
    /// </summary>
    private static bool IsClassicLegacySchema(Dictionary<string, HashSet<string>> schema)
    {
        HashSet<string> product;
        HashSet<string> sale;
        HashSet<string> track;
        // Any of the five tables missing means the file is not classic legacy.
        if (!schema.TryGetValue("Product", out product) ||
            !schema.TryGetValue("Sale", out sale) ||
            !schema.TryGetValue("LicenseTrack", out track) ||
            !schema.ContainsKey("Customer") ||
            !schema.ContainsKey("MachineTrack"))
        {
            return false;
        }

        return product.Contains("AssociatedMasterKey") &&
            !product.Contains("ProjectID") &&
            sale.Contains("Date") &&
            sale.Contains("Price") &&
            !sale.Contains("SaleDate") &&
            track.Contains("CreationDate") &&
            track.Contains("ExpirationDate") &&
            track.Contains("BlockLicense") &&
            !schema.ContainsKey("Project") &&
            !schema.ContainsKey("License");
    }

    /// <summary>
    /// Builds a map from each user table name to its set of column names, both compared
    /// case-insensitively.
    /// </summary>
    private static Dictionary<string, HashSet<string>> LoadSchema(SqliteConnection connection)
    {
        Dictionary<string, HashSet<string>> result = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        List<string> tables = new List<string>();
        using (SqliteCommand command = connection.CreateCommand())
        {
            // Tables whose names begin with "sqlite_" are excluded.
            command.CommandText = "SELECT [name] FROM sqlite_master WHERE [type]='table' AND [name] NOT LIKE 'sqlite_%'";
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Names are collected in full before the per-table column queries below run.
                    tables.Add(Convert.ToString(reader.GetValue(0)));
                }
            }
        }

        foreach (string table in tables)
        {
            HashSet<string> columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA table_info(" + QuoteIdentifier(table) + ")";
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        columns.Add(Convert.ToString(reader["name"]));
                    }
                }
            }

            // A table with no readable columns still gets an entry with an empty set, so a later
            // check reports its first missing column rather than a missing table.
            result[table] = columns;
        }

        return result;
    }

    private static void EnsureIntegrity(SqliteConnection connection)
    {
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA integrity_check";
            string result = Convert.ToString(command.ExecuteScalar());
            if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The uploaded database failed SQLite's integrity check.");
            }
        }
    }

    private static SqliteConnection Open(string path, string password)
    {
        // Opening, and any key handling, is left to DatabaseProvider.OpenDetected.
        return DatabaseProvider.OpenDetected(path, password);
    }

    /// <summary>
    /// Adds a column with the given declaration only when table_info shows no column of that name,
    /// ignoring case; the declaration text is appended unquoted after the column name.
    /// </summary>
    private static void EnsureColumn(SqliteConnection connection, SqliteTransaction transaction, string tableName, string columnName, string declaredType)
    {
        bool exists = false;
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "PRAGMA table_info(" + QuoteIdentifier(tableName) + ")";
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    if (string.Equals(Convert.ToString(reader["name"]), columnName, StringComparison.OrdinalIgnoreCase))
                    {
                        exists = true;
                        break;
                    }
                }
            }
        }

        // The ALTER runs only after the reader above is disposed.
        if (!exists) ExecuteNonQuery(connection, transaction, "ALTER TABLE " + QuoteIdentifier(tableName) + " ADD COLUMN " + QuoteIdentifier(columnName) + " " + declaredType);
    }

    /// <summary>
    /// Data-layer version of the column check: returns on the first name match, ignoring case, and
    /// otherwise adds the column with only a type.
    /// </summary>
    private static void EnsureColumn(DataBase database, string tableName, string columnName, ColumnType columnType)
    {
        foreach (ILDBColumn column in database.GetColumns(tableName))
        {
            if (string.Equals(column.Name, columnName, StringComparison.OrdinalIgnoreCase)) return;
        }
        database.AddColumnToTable(tableName, new ILDBColumn(columnName, columnType));
    }

    /// <summary>
    /// Fills missing FloatingLicense.LicenseID values where a unique License match exists, marks
    /// linked licenses blocked where the floating license is blocked, and reports how many rows
    /// were linked and how many stay unlinked.
    /// </summary>
    private static DatabaseSchemaUpgradeResult LinkLegacyFloatingLicenses(
        SqliteConnection connection, SqliteTransaction transaction)
    {
        DatabaseSchemaUpgradeResult result = new DatabaseSchemaUpgradeResult();
        // Unlinked means a LicenseID that is null, empty or only spaces.
        long before = Convert.ToInt64(
            ExecuteScalar(
                connection,
                transaction,
                "SELECT COUNT(*) FROM [FloatingLicense] WHERE TRIM(COALESCE([LicenseID], ''))=''"),
            CultureInfo.InvariantCulture);
        ExecuteNonQuery(connection, transaction, GetFloatingLicenseLinkSql());
        // Propagation covers every linked floating license with a nonzero Blocked value, including
        // ones linked before this run.
        ExecuteNonQuery(connection, transaction, GetFloatingLicenseBlockPropagationSql());
        long unresolved = Convert.ToInt64(
            ExecuteScalar(
                connection,
                transaction,
                "SELECT COUNT(*) FROM [FloatingLicense] WHERE TRIM(COALESCE([LicenseID], ''))=''"),
            CultureInfo.InvariantCulture);
        // Linked is the drop in unlinked rows; for example 5 unlinked before and 2 after gives 3
        // linked and 2 unresolved.
        result.LinkedFloatingLicenses = Convert.ToInt32(before - unresolved, CultureInfo.InvariantCulture);
        result.UnresolvedFloatingLicenses = Convert.ToInt32(unresolved, CultureInfo.InvariantCulture);
        return result;
    }

    /// <summary>
    /// Same linking and counting as the transactional overload, run through the data layer.
    /// </summary>
    private static DatabaseSchemaUpgradeResult LinkLegacyFloatingLicenses(DataBase database)
    {
        DatabaseSchemaUpgradeResult result = new DatabaseSchemaUpgradeResult();
        // A null scalar from the data layer counts as 0.
        long before = Convert.ToInt64(
            database.ExecuteScalar("SELECT COUNT(*) FROM [FloatingLicense] WHERE TRIM(COALESCE([LicenseID], ''))=''") ?? 0,
            CultureInfo.InvariantCulture);
        database.ExecuteNonQuery(GetFloatingLicenseLinkSql());
        database.ExecuteNonQuery(GetFloatingLicenseBlockPropagationSql());
        long unresolved = Convert.ToInt64(
            database.ExecuteScalar("SELECT COUNT(*) FROM [FloatingLicense] WHERE TRIM(COALESCE([LicenseID], ''))=''") ?? 0,
            CultureInfo.InvariantCulture);
        // Same arithmetic as the other overload: before minus unresolved.
        result.LinkedFloatingLicenses = Convert.ToInt32(before - unresolved, CultureInfo.InvariantCulture);
        result.UnresolvedFloatingLicenses = Convert.ToInt32(unresolved, CultureInfo.InvariantCulture);
        return result;
    }

    /// <summary>
    /// The SET subquery uses LIMIT 1, but the count condition already requires exactly one License
    /// for that customer and product, so that is the license chosen; the second count requires the
    /// row to be the only unlinked floating license for that pair, and NOT EXISTS skips licenses
    /// another floating license already references.
    /// </summary>
    private static string GetFloatingLicenseLinkSql()
    {
        // Only an unresolved floating license with exactly one Customer/Product license
        // counterpart that no other floating license already claims is linked.
        return "UPDATE [FloatingLicense] SET [LicenseID] = (" +
            "SELECT l.[LicenseID] FROM [License] l WHERE l.[CustomerID]=[FloatingLicense].[CustomerID] AND l.[ProductID]=[FloatingLicense].[ProductID] LIMIT 1" +
            ") WHERE TRIM(COALESCE([LicenseID], ''))='' AND TRIM(COALESCE([CustomerID], ''))<>'' AND TRIM(COALESCE([ProductID], ''))<>'' " +
            "AND (SELECT COUNT(*) FROM [License] l WHERE l.[CustomerID]=[FloatingLicense].[CustomerID] AND l.[ProductID]=[FloatingLicense].[ProductID])=1 " +
            "AND (SELECT COUNT(*) FROM [FloatingLicense] f2 WHERE TRIM(COALESCE(f2.[LicenseID], ''))='' AND f2.[CustomerID]=[FloatingLicense].[CustomerID] AND f2.[ProductID]=[FloatingLicense].[ProductID])=1 " +
            "AND NOT EXISTS (SELECT 1 FROM [FloatingLicense] assigned WHERE TRIM(COALESCE(assigned.[LicenseID], ''))<>'' AND assigned.[LicenseID]=(SELECT l2.[LicenseID] FROM [License] l2 WHERE l2.[CustomerID]=[FloatingLicense].[CustomerID] AND l2.[ProductID]=[FloatingLicense].[ProductID] LIMIT 1))";
    }

    /// <summary>
    /// Sets IsBlocked on every License referenced by a floating license whose Blocked value is
    /// nonzero; a null Blocked counts as 0, and licenses are never unblocked here.
    /// </summary>
    private static string GetFloatingLicenseBlockPropagationSql()
    {
        return "UPDATE [License] SET [IsBlocked]=1 WHERE [LicenseID] IN (SELECT [LicenseID] FROM [FloatingLicense] WHERE TRIM(COALESCE([LicenseID], ''))<>'' AND COALESCE([Blocked], 0)<>0)";
    }

    /// <summary>
    /// Returns the first column of the first row in the given transaction, or null when the query
    /// yields no rows.
    /// </summary>
    private static object ExecuteScalar(SqliteConnection connection, SqliteTransaction transaction, string sql)
    {
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = sql;
            return command.ExecuteScalar();
        }
    }

    /// <summary>
    /// Runs with no transaction, so it is used only on connections without an open one, as in
    /// ValidateCurrentDatabase.
    /// </summary>
    private static long ExecuteCount(SqliteConnection connection, string sql)
    {
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = sql;
            return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Binds the command to the transaction, which may be null when the caller has none.
    /// </summary>
    private static void ExecuteNonQuery(SqliteConnection connection, SqliteTransaction transaction, string sql)
    {
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Wraps a name in square brackets and doubles any closing bracket inside it, for example "a]b"
    /// becomes "[a]]b]".
    /// </summary>
    internal static string QuoteIdentifier(string identifier)
    {
        // Null or empty names throw InvalidDataException instead of producing empty brackets.
        if (string.IsNullOrEmpty(identifier))
        {
            throw new InvalidDataException("A database identifier is empty.");
        }

        return "[" + identifier.Replace("]", "]]") + "]";
    }

}
