/*
 * Builds a cached, read-only health report for the licensing website by checking installation
 * settings, App_Data files and the SQLite database, and collecting each finding as a
 * SystemHealthIssue. GetReport serves the cached report under a lock and calls BuildReport when
 * the cache is empty, expired or a refresh is forced; Invalidate clears that cache. BuildReport
 * runs in stages: protected settings, referenced files, legacy backup files, then a long ordered
 * series of database checks sharing one open connection, one issue list and preloaded table,
 * column and index sets. Each check first confirms, through HasColumns, that the tables and
 * columns it queries exist, so a damaged or older schema produces schema findings instead of query
 * failures.
 */
using System;
using Allavan.WebManagement.Core;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

/// <summary>
/// Provides a read-only operational health check for IntelliLock installations.
/// The service intentionally reports inconsistencies instead of changing live data.
/// </summary>
public static class SystemHealthService
{
    /// <summary>
    /// Guards both cache fields below, so concurrent callers never see a report paired with the
    /// wrong expiry and only one thread builds a report at a time.
    /// </summary>
    private static readonly object SyncRoot = new object();
    /// <summary>
    /// A built report, including a failure report, is reused for this long unless a caller forces a
    /// refresh or calls Invalidate.
    /// </summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Columns required for the optional licensing-service tables, keyed case-insensitively. They
    /// are merged into the required schema only when at least one of these tables already exists. A
    /// database with neither table is therefore not flagged, but one with only
    /// LicensingServiceProfile is reported as missing LicensingServiceLegacyBinding.
    /// </summary>
    private static readonly Dictionary<string, string[]> ServiceSchema =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "LicensingServiceProfile", new[] {
                "ServiceProfileID", "Name", "RouteKey", "ProjectID", "ValidationEnabled",
                "FloatingEnabled", "Enabled", "CreatedUtc", "UpdatedUtc"
            } },
            { "LicensingServiceLegacyBinding", new[] { "ServiceKind", "ProjectID" } }
        };
    /// <summary>
    /// Columns required for the optional e-commerce tables, applied with the same all-or-nothing
    /// rule as ServiceSchema. If, for example, only CommerceProfile exists, the other five commerce
    /// tables are reported as missing.
    /// </summary>
    private static readonly Dictionary<string, string[]> CommerceSchema =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "CommerceProfile", new[] {
                "ProfileID", "Name", "Provider", "RouteKey", "Secret", "AccountIdentifier",
                "Enabled", "ProcessTestEvents", "AddCustomer", "CreateSale", "CreateLicense",
                "SendEmail", "CreatedUtc", "UpdatedUtc"
            } },
            { "CommerceProductMap", new[] {
                "ProductMapID", "ProfileID", "ExternalProductID", "ProductID", "LicenseType",
                "ExpirationDays", "Enabled"
            } },
            { "CommerceEvent", new[] {
                "EventID", "ProfileID", "ProviderEventID", "ExternalOrderID", "EventType", "IsLive",
                "ReceivedUtc", "ProcessedUtc", "Status", "ErrorMessage", "CustomerEmail", "PayloadHash"
            } },
            { "CommerceFulfillment", new[] {
                "FulfillmentID", "EventID", "ExternalItemID", "ProductID", "CustomerID", "SaleID",
                "LicenseID", "Status", "CreatedUtc", "ErrorMessage"
            } },
            { "CommerceEmailSettings", new[] {
                "SettingsID", "Enabled", "SmtpHost", "SmtpPort", "EnableTls", "UserName", "Password",
                "FromAddress", "FromDisplayName", "SubjectTemplate", "BodyTemplate",
                "AttachmentFileName"
            } },
            { "CommerceEmailOutbox", new[] {
                "EmailID", "EventID", "FulfillmentID", "Recipient", "Subject", "HtmlBody",
                "AttachmentFileName", "Attachment", "Status", "Attempts", "NextAttemptUtc",
                "LastAttemptUtc", "ErrorMessage", "CreatedUtc", "SentUtc"
            } }
        };
    /// <summary>
    /// Index names added to the required list only when the service schema is present.
    /// </summary>
    private static readonly string[] ServiceIndexNames =
    {
        "IX_LicensingServiceProfile_RouteKey", "IX_LicensingServiceProfile_Project"
    };
    /// <summary>
    /// Index names added to the required list only when the commerce schema is present.
    /// </summary>
    private static readonly string[] CommerceIndexNames =
    {
        "IX_CommerceProfile_RouteKey", "IX_CommerceProductMap_External", "IX_CommerceProductMap_Product",
        "IX_CommerceEvent_Provider", "IX_CommerceEvent_Order", "IX_CommerceFulfillment_Item",
        "IX_CommerceOutbox_Status", "IX_CommerceOutbox_Fulfillment"
    };
    /// <summary>
    /// Last built report, or null after Invalidate or before the first call. It is read and written
    /// only inside the SyncRoot lock.
    /// </summary>
    private static SystemHealthReport _cachedReport;
    /// <summary>
    /// Starts at MinValue so the first expiry comparison fails; it is reset to MinValue by
    /// Invalidate.
    /// </summary>
    private static DateTime _cacheExpiresUtc = DateTime.MinValue;

    /// <summary>
    /// Cached variant for ordinary page loads: returns the stored report while it is less than
    /// CacheDuration old.
    /// </summary>
    public static SystemHealthReport GetReport()
    {
        return GetReport(false);
    }

    /// <summary>
    /// Returns the cached report or builds a new one, and every outcome is cached for CacheDuration
    /// from nowUtc, including the fallback report. With forceRefresh set to true, a new report is
    /// built even when the cached one has not expired.
    /// </summary>
    public static SystemHealthReport GetReport(bool forceRefresh)
    {
        // Taken before the lock, so a caller that waited on the lock stamps the report and its
        // expiry with the time it asked, not the time it got the lock.
        DateTime nowUtc = DateTime.UtcNow;

        // Holding the lock during the whole build means concurrent callers wait and then receive
        // the report the first caller produced, instead of running the database checks in
        // parallel.
        lock (SyncRoot)
        {
            // All three conditions must hold to reuse the cache: no forced refresh, a report
            // exists, and the current time is strictly before the expiry.
            if (!forceRefresh && _cachedReport != null && nowUtc < _cacheExpiresUtc)
                return _cachedReport;

            // BuildReport catches database failures itself; this outer catch covers anything
            // thrown outside that inner block, such as settings loading or file-system access.
            try
            {
                _cachedReport = BuildReport(nowUtc);
            }
            catch
            {
                // The fallback report is built from a new list, so any issues BuildReport had
                // already collected before throwing are discarded and only this single failure
                // issue is shown.
                List<SystemHealthIssue> issues = new List<SystemHealthIssue>();
                AddIssue(issues, "health-check-failure", SystemHealthSeverity.Error,
                    "The system health check could not be completed",
                    "An unexpected error interrupted the read-only check. No data was changed.",
                    1, "DataBaseManager.aspx", null);
                _cachedReport = new SystemHealthReport(nowUtc, issues);
            }

            // The expiry is set after either branch, so a failed check is not retried until ten
            // minutes pass, Invalidate is called or a refresh is forced.
            _cacheExpiresUtc = nowUtc.Add(CacheDuration);
            return _cachedReport;
        }
    }

    /// <summary>
    /// Drops the cached report so the next GetReport call, with or without forceRefresh, runs a
    /// full build.
    /// </summary>
    public static void Invalidate()
    {
        lock (SyncRoot)
        {
            _cachedReport = null;
            _cacheExpiresUtc = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Produces one report from a fresh issue list. It may return early: without settings, only the
    /// settings issue is reported; without the database file, only settings and file findings are
    /// reported. Database checks run in a fixed order, and a failure inside them keeps every issue
    /// added before the failure plus one database-check issue.
    /// </summary>
    private static SystemHealthReport BuildReport(DateTime checkedUtc)
    {
        List<SystemHealthIssue> issues = new List<SystemHealthIssue>();
        InstallationSettings settings;
        string protectedSettingsError;

        // The null check catches a TryLoad that reports success but yields no settings object;
        // both cases stop the build because every later step needs file names from the settings.
        if (!InstallationSettings.TryLoad(out settings, out protectedSettingsError) || settings == null)
        {
            AddIssue(issues, "installation-settings", SystemHealthSeverity.Error,
                "Installation settings are unavailable",
                "The protected installation settings could not be loaded. Licensing and database access may be unavailable.",
                1, "../Setup.aspx", null);
            return new SystemHealthReport(checkedUtc, issues);
        }

        // All three file checks below, and the database path, are resolved against this single
        // directory.
        string appDataDirectory = InstallationSettings.GetAppDataDirectory();
        List<string> missingFiles = new List<string>();
        AddMissingInstallationFile(missingFiles, appDataDirectory, settings.DatabaseFileName, "Database");
        AddMissingInstallationFile(missingFiles, appDataDirectory, settings.ProjectFileName, "Installation project");
        AddMissingInstallationFile(missingFiles, appDataDirectory, settings.PepperFileName, "Password pepper");

        // One issue summarises all missing files: if the database and pepper files are both
        // absent, the count is 2 and both lines appear as examples.
        if (missingFiles.Count > 0)
        {
            AddIssue(issues, "installation-files", SystemHealthSeverity.Error,
                "Installation files are missing or inaccessible",
                "Files referenced by the protected installation settings are no longer available in App_Data.",
                missingFiles.Count, "DataBaseManager.aspx", missingFiles);
        }

        // The database file is checked again here, separately from the missing-file list, because
        // every following step needs an existing file; without it the report ends with the file
        // issue only.
        string databasePath = Path.Combine(appDataDirectory, settings.DatabaseFileName);
        if (!File.Exists(databasePath))
            return new SystemHealthReport(checkedUtc, issues);

        // Runs before the database is opened, so a backup warning is still reported even if
        // opening the database later fails.
        AddLegacyEncryptionBackupIssues(issues, databasePath);

        try
        {
            // The using block disposes the connection after the last check, and also when a check
            // throws into the catch below.
            using (CaldeRix.DataBase database = DBHelper.GetDataBase())
            {
                // Table, column and index metadata are loaded once and passed to every check, so
                // each check can test for its own tables and columns without further catalog
                // queries.
                HashSet<string> tables = new HashSet<string>(database.GetTableNames(), StringComparer.OrdinalIgnoreCase);
                Dictionary<string, HashSet<string>> columns = LoadColumns(database, tables);
                HashSet<string> indexNames = LoadIndexNames(database);
                // These two flags decide whether the optional service and commerce tables and
                // indexes are treated as required in the schema, index and singleton checks.
                bool serviceSchemaPresent = HasAnyTable(tables, ServiceSchema.Keys);
                bool commerceSchemaPresent = HasAnyTable(tables, CommerceSchema.Keys);

                // The integrity check runs first, so a structural problem is recorded even if a
                // later query fails on the same damaged file.
                AddIntegrityIssues(database, issues);
                AddSchemaIssues(issues, tables, columns, serviceSchemaPresent, commerceSchemaPresent);
                AddMetadataIssues(database, issues, tables, columns, appDataDirectory, settings);
                AddIndexIssues(issues, indexNames, serviceSchemaPresent, commerceSchemaPresent);
                AddSingletonAndAccountIssues(database, issues, tables, columns,
                    serviceSchemaPresent, commerceSchemaPresent);
                AddRequiredReferenceValueIssues(database, issues, tables, columns);
                AddLicenseExpirationIssues(database, issues, tables, columns);
                AddProjectFileIssues(database, issues, tables, columns);
                AddServiceProjectFileIssues(database, issues, tables, columns);

                // Each AddOrphanCheck call reports rows whose non-blank reference value has no
                // matching row in the target table; blank references are reported separately by
                // AddRequiredReferenceValueIssues. A check is skipped silently when either table
                // or one of the named columns is absent.
                AddOrphanCheck(database, issues, tables, columns, "Product", "ProductID", "ProjectID", "Project", "ProjectID",
                    "Products reference missing projects", "Products.aspx");
                AddOrphanCheck(database, issues, tables, columns, "License", "LicenseID", "CustomerID", "Customer", "CustomerID",
                    "Licenses reference missing customers", "Licenses.aspx");
                AddOrphanCheck(database, issues, tables, columns, "License", "LicenseID", "ProductID", "Product", "ProductID",
                    "Licenses reference missing products", "Licenses.aspx");
                // The floating-license link checks and the session-file check run before the
                // orphan check on FloatingLicense.LicenseID, but each uses its own queries, so
                // their order only affects the order of issues in the report.
                AddMissingFloatingLicenseLinks(database, issues, tables, columns);
                AddDuplicateFloatingLicenseLinks(database, issues, tables, columns);
                AddFloatingSessionDatabaseIssues(database, issues, tables, columns, appDataDirectory);
                AddOrphanCheck(database, issues, tables, columns, "FloatingLicense", "FloatingLicenseID", "LicenseID", "License", "LicenseID",
                    "Floating licenses reference missing licenses", "FloatingLicenses.aspx");
                AddOrphanCheck(database, issues, tables, columns, "Sale", "SaleID", "CustomerID", "Customer", "CustomerID",
                    "Sales reference missing customers", "Sales.aspx");
                AddOrphanCheck(database, issues, tables, columns, "Sale", "SaleID", "ProductID", "Product", "ProductID",
                    "Sales reference missing products", "Sales.aspx");
                AddOrphanCheck(database, issues, tables, columns, "LicenseTrack", "LicenseTrackID", "LicenseID", "License", "LicenseID",
                    "License tracking entries reference missing licenses", "LicenseTracker.aspx");
                AddOrphanCheck(database, issues, tables, columns, "LicenseTrack", "LicenseTrackID", "FloatingLicenseID", "FloatingLicense", "FloatingLicenseID",
                    "License tracking entries reference missing floating licenses", "LicenseTracker.aspx");
                // The two legacy checks only look at floating rows whose LicenseID is blank, which
                // are the rows still carrying their own customer and product references. The
                // trailing "LicenseID" makes the check require that column, so the extra predicate
                // never refers to a missing column.
                AddConditionalOrphanCheck(database, issues, tables, columns, "FloatingLicense", "FloatingLicenseID", "CustomerID",
                    "Customer", "CustomerID", "Legacy floating licenses reference missing customers", "FloatingLicenses.aspx",
                    "TRIM(COALESCE(s.[LicenseID], ''))=''", "LicenseID");
                AddConditionalOrphanCheck(database, issues, tables, columns, "FloatingLicense", "FloatingLicenseID", "ProductID",
                    "Product", "ProductID", "Legacy floating licenses reference missing products", "FloatingLicenses.aspx",
                    "TRIM(COALESCE(s.[LicenseID], ''))=''", "LicenseID");
                AddOrphanCheck(database, issues, tables, columns, "MachineTrack", "MachineTrackID", "CustomerID", "Customer", "CustomerID",
                    "Machine tracking entries reference missing customers", "LicenseTracker.aspx");
                AddOrphanCheck(database, issues, tables, columns, "MachineTrack", "MachineTrackID", "ProductID", "Product", "ProductID",
                    "Machine tracking entries reference missing products", "LicenseTracker.aspx");
                AddOrphanCheck(database, issues, tables, columns, "MachineTrack", "MachineTrackID", "LicenseTrackID", "LicenseTrack", "LicenseTrackID",
                    "Machine tracking entries reference missing license tracking records", "LicenseTracker.aspx");
                AddOrphanCheck(database, issues, tables, columns, "LicensingServiceProfile", "ServiceProfileID", "ProjectID",
                    "Project", "ProjectID", "Service endpoints reference missing projects", "ServiceEndpoints.aspx");
                AddOrphanCheck(database, issues, tables, columns, "LicensingServiceLegacyBinding", "ServiceKind", "ProjectID",
                    "Project", "ProjectID", "Root service assignments reference missing projects", "ServiceEndpoints.aspx");
                AddOrphanCheck(database, issues, tables, columns, "CommerceProductMap", "ProductMapID", "ProfileID",
                    "CommerceProfile", "ProfileID", "E-commerce mappings reference missing provider profiles", "EcommerceSettings.aspx");
                AddOrphanCheck(database, issues, tables, columns, "CommerceProductMap", "ProductMapID", "ProductID",
                    "Product", "ProductID", "E-commerce mappings reference missing products", "EcommerceSettings.aspx");
                AddOrphanCheck(database, issues, tables, columns, "CommerceEvent", "EventID", "ProfileID",
                    "CommerceProfile", "ProfileID", "E-commerce events reference missing provider profiles", "EcommerceSettings.aspx");
                AddOrphanCheck(database, issues, tables, columns, "CommerceFulfillment", "FulfillmentID", "EventID",
                    "CommerceEvent", "EventID", "E-commerce fulfillment records reference missing events", "EcommerceSettings.aspx");
                AddOrphanCheck(database, issues, tables, columns, "CommerceFulfillment", "FulfillmentID", "ProductID",
                    "Product", "ProductID", "E-commerce fulfillment records reference missing products", "EcommerceSettings.aspx");
                AddOrphanCheck(database, issues, tables, columns, "CommerceFulfillment", "FulfillmentID", "CustomerID",
                    "Customer", "CustomerID", "E-commerce fulfillment records reference missing customers", "EcommerceSettings.aspx");
                AddOrphanCheck(database, issues, tables, columns, "CommerceFulfillment", "FulfillmentID", "SaleID",
                    "Sale", "SaleID", "E-commerce fulfillment records reference missing sales", "EcommerceSettings.aspx");
                AddOrphanCheck(database, issues, tables, columns, "CommerceFulfillment", "FulfillmentID", "LicenseID",
                    "License", "LicenseID", "E-commerce fulfillment records reference missing licenses", "EcommerceSettings.aspx");
                AddOrphanCheck(database, issues, tables, columns, "CommerceEmailOutbox", "EmailID", "EventID",
                    "CommerceEvent", "EventID", "E-commerce email records reference missing events", "EcommerceSettings.aspx");
                AddOrphanCheck(database, issues, tables, columns, "CommerceEmailOutbox", "EmailID", "FulfillmentID",
                    "CommerceFulfillment", "FulfillmentID", "E-commerce email records reference missing fulfillments", "EcommerceSettings.aspx");
            }
        }
        catch
        {
            // The issues added before the failure stay in the list, so the report shows the
            // completed checks together with this notice instead of replacing them.
            AddIssue(issues, "database-check", SystemHealthSeverity.Error,
                "The database health check could not be completed",
                "The database could not be opened or one of the consistency checks failed. No data was changed.",
                1, "DataBaseManager.aspx", null);
        }

        // Returned even when the list is empty, which the report treats as a clean result for
        // checkedUtc.
        return new SystemHealthReport(checkedUtc, issues);
    }

    /// <summary>
    /// Adds a line when the configured name is null, empty or not an existing file under appData. A
    /// null name is shown as "(not configured)", so a null PepperFileName yields "Password pepper:
    /// App_Data\(not configured)".
    /// </summary>
    private static void AddMissingInstallationFile(IList<string> missingFiles, string appData, string fileName, string description)
    {
        // File.Exists returns false rather than throwing for paths it cannot access, so
        // inaccessible files are listed as missing too.
        if (String.IsNullOrEmpty(fileName) || !File.Exists(Path.Combine(appData, fileName)))
            missingFiles.Add(description + ": App_Data\\" + (fileName ?? "(not configured)"));
    }

    /// <summary>
    /// Looks next to the database for files named after it with the legacy backup suffix, for
    /// example "site.db.legacy-rc4-backup-1" next to "site.db". Directory listing errors end the
    /// check without an issue, since this warning is advisory.
    /// </summary>
    private static void AddLegacyEncryptionBackupIssues(IList<SystemHealthIssue> issues, string databasePath)
    {
        string folder = Path.GetDirectoryName(databasePath);
        string fileName = Path.GetFileName(databasePath);

        if (String.IsNullOrEmpty(folder) || String.IsNullOrEmpty(fileName))
            return;

        string[] backupFiles;
        try
        {
            // The trailing wildcard matches any suffix, so several numbered or timestamped backups
            // are all counted.
            backupFiles = Directory.GetFiles(folder, fileName + ".legacy-rc4-backup*",
                SearchOption.TopDirectoryOnly);
        }
        catch
        {
            return;
        }

        if (backupFiles.Length == 0)
            return;

        List<string> examples = new List<string>();
        // The affected count covers every match, but only the first five names are listed: seven
        // backups give a count of 7 and five examples.
        for (int index = 0; index < backupFiles.Length && index < 5; index++)
            examples.Add("App_Data\\" + Path.GetFileName(backupFiles[index]));

        AddIssue(issues, "legacy-database-encryption-backup", SystemHealthSeverity.Warning,
            "A legacy RC4 database backup is still present",
            "The live database was upgraded to ChaCha20-Poly1305, but this recovery copy still uses the weaker historic encryption. After verifying the upgraded site and a separate complete App_Data backup, remove this legacy file securely from the server.",
            backupFiles.Length, "DataBaseManager.aspx", examples);
    }

    /// <summary>
    /// Counts files in App_Data\floatinglicenses whose names do not match any FloatingLicenseID,
    /// comparing names case-insensitively. It is skipped when the table or its ID column is
    /// missing, or when the folder does not exist.
    /// </summary>
    private static void AddFloatingSessionDatabaseIssues(CaldeRix.DataBase db,
        IList<SystemHealthIssue> issues, ISet<string> tables,
        IDictionary<string, HashSet<string>> columns, string appData)
    {
        if (!HasColumns(tables, columns, "FloatingLicense", "FloatingLicenseID"))
            return;

        string sessionFolder = Path.Combine(appData, "floatinglicenses");
        if (!Directory.Exists(sessionFolder))
            return;

        HashSet<string> knownIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Empty or null IDs are left out of the set, so no file name can match a blank ID.
        db.ExecuteReader("SELECT [FloatingLicenseID] FROM [FloatingLicense]", delegate(SqliteDataReader reader)
        {
            while (reader.Read())
            {
                string id = Convert.ToString(reader["FloatingLicenseID"], CultureInfo.InvariantCulture);
                if (!String.IsNullOrEmpty(id))
                    knownIds.Add(id);
            }
        });

        List<string> examples = new List<string>();
        long orphanCount = 0;
        // The file name is compared without removing an extension, so a session file only counts
        // as known when its entire name equals a FloatingLicenseID.
        foreach (string filePath in Directory.GetFiles(sessionFolder))
        {
            string fileName = Path.GetFileName(filePath);
            // Files ending in -wal, -shm or -journal are SQLite companion files and are skipped,
            // so they are never counted, not even when they belong to an orphaned session
            // database.
            if (fileName.EndsWith("-wal", StringComparison.OrdinalIgnoreCase) ||
                fileName.EndsWith("-shm", StringComparison.OrdinalIgnoreCase) ||
                fileName.EndsWith("-journal", StringComparison.OrdinalIgnoreCase) ||
                knownIds.Contains(fileName))
            {
                continue;
            }

            orphanCount++;
            if (examples.Count < 5)
                examples.Add("Session database " + ShortValue(fileName));
        }

        // No issue is added when every session file matches a known pool.
        if (orphanCount <= 0)
            return;

        AddIssue(issues, "orphan-floating-session-databases", SystemHealthSeverity.Warning,
            "Floating session databases have no matching pool",
            "These files contain only volatile session state for floating licenses that are no longer present. They are ignored by the licensing service and can be removed after the related database import or deletion has been verified.",
            orphanCount, "FloatingLicenses.aspx", examples);
    }

    /// <summary>
    /// Builds a case-insensitive column set for each table, also keyed case-insensitively.
    /// HasColumns and AddSchemaIssues depend on this map containing exactly the tables from
    /// GetTableNames.
    /// </summary>
    private static Dictionary<string, HashSet<string>> LoadColumns(CaldeRix.DataBase db, IEnumerable<string> tables)
    {
        Dictionary<string, HashSet<string>> result = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        foreach (string table in tables)
        {
            HashSet<string> columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (CaldeRix.ILDBColumn column in db.GetColumns(table))
                columns.Add(column.Name);
            result[table] = columns;
        }

        return result;
    }

    /// <summary>
    /// Collects the names of all explicitly created indexes. SQLite's automatic indexes for primary
    /// keys and unique constraints are excluded, so only the named indexes listed as required can
    /// match.
    /// </summary>
    private static HashSet<string> LoadIndexNames(CaldeRix.DataBase db)
    {
        HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // In LIKE, the underscore matches any single character, so this filter also excludes any
        // index whose name merely resembles the sqlite_autoindex prefix.
        db.ExecuteReader("SELECT [name] FROM [sqlite_master] WHERE [type]='index' AND [name] NOT LIKE 'sqlite_autoindex_%'",
            delegate(SqliteDataReader reader)
            {
                while (reader.Read())
                    result.Add(Convert.ToString(reader[0], CultureInfo.InvariantCulture));
            });
        return result;
    }

    /// <summary>
    /// Returns true as soon as one candidate table exists; an empty candidate list yields false.
    /// </summary>
    private static bool HasAnyTable(ISet<string> tables, IEnumerable<string> candidates)
    {
        foreach (string candidate in candidates)
        {
            if (tables.Contains(candidate))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Runs SQLite's quick_check and reports one error unless the result is "ok", compared without
    /// regard to case.
    /// </summary>
    private static void AddIntegrityIssues(CaldeRix.DataBase db, IList<SystemHealthIssue> issues)
    {
        // ExecuteScalar keeps only the first row, so when quick_check lists several problems only
        // the first message is shown, shortened by ShortValue to 64 characters.
        object result = db.ExecuteScalar("PRAGMA quick_check");
        string integrity = Convert.ToString(result, CultureInfo.InvariantCulture);
        if (String.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
            return;

        AddIssue(issues, "sqlite-integrity", SystemHealthSeverity.Error,
            "The database failed its SQLite integrity check",
            "SQLite reported a structural problem. Back up App_Data before attempting a repair or restore.",
            1, "DataBaseManager.aspx", new[] { ShortValue(integrity) });
    }

    /// <summary>
    /// Compares the required tables and columns with the loaded metadata. The core schema comes
    /// from DatabaseSchemaManager, the metadata table is defined here, and the optional service and
    /// commerce tables are added only when present. Missing tables and missing columns become two
    /// separate issues.
    /// </summary>
    private static void AddSchemaIssues(IList<SystemHealthIssue> issues, ISet<string> tables,
        IDictionary<string, HashSet<string>> columns, bool serviceSchemaPresent,
        bool commerceSchemaPresent)
    {
        // Keys added below replace any definition of the same name, because the indexer assignment
        // overwrites instead of throwing on duplicates.
        IDictionary<string, string[]> schema = DatabaseSchemaManager.GetRequiredCoreSchema();
        schema["DatabaseMetadata"] = new[] {
            "MetadataID", "SchemaVersion", "PasswordPepperFingerprint",
            "EncryptionFormat", "EncryptionVersion",
            "CreatedUtc", "UpdatedUtc"
        };
        // Optional module definitions are merged after the metadata entry, so a module that
        // defines a table with the same name would take precedence.
        if (serviceSchemaPresent)
            AddSchemaDefinition(schema, ServiceSchema);
        if (commerceSchemaPresent)
            AddSchemaDefinition(schema, CommerceSchema);

        List<string> missingTables = new List<string>();
        List<string> missingColumns = new List<string>();

        // A missing table skips its column check, so it appears once in missingTables and never
        // again as a list of missing columns.
        foreach (KeyValuePair<string, string[]> table in schema)
        {
            if (!tables.Contains(table.Key))
            {
                missingTables.Add(table.Key);
                continue;
            }

            HashSet<string> existingColumns;
            // Column entries are written as "Table.Column", for example
            // "CommerceEvent.PayloadHash", and at most five of them become examples.
            if (!columns.TryGetValue(table.Key, out existingColumns))
                continue;

            foreach (string requiredColumn in table.Value)
            {
                if (!existingColumns.Contains(requiredColumn))
                    missingColumns.Add(table.Key + "." + requiredColumn);
            }
        }

        if (missingTables.Count > 0)
        {
            AddIssue(issues, "missing-tables", SystemHealthSeverity.Error,
                "Required database tables are missing",
                "The database does not contain all tables required by IntelliLock License Server.",
                missingTables.Count, "DataBaseManager.aspx", FirstExamples(missingTables));
        }

        if (missingColumns.Count > 0)
        {
            AddIssue(issues, "missing-columns", SystemHealthSeverity.Error,
                "Required database columns are missing",
                "One or more standard tables have an incompatible structure.",
                missingColumns.Count, "DataBaseManager.aspx", FirstExamples(missingColumns));
        }
    }

    /// <summary>
    /// Copies every entry from source into destination, overwriting existing keys with the source's
    /// column arrays.
    /// </summary>
    private static void AddSchemaDefinition(IDictionary<string, string[]> destination, IDictionary<string, string[]> source)
    {
        foreach (KeyValuePair<string, string[]> item in source)
            destination[item.Key] = item.Value;
    }

    /// <summary>
    /// Collects every metadata mismatch into one findings list and reports them as a single error
    /// whose affected count is the number of findings. For example, user_version 5 together with
    /// SchemaVersion 5 gives two findings and an affected count of 2. Row-level checks run only
    /// when all the metadata columns they read exist.
    /// </summary>
    private static void AddMetadataIssues(CaldeRix.DataBase db, IList<SystemHealthIssue> issues,
        ISet<string> tables, IDictionary<string, HashSet<string>> columns,
        string appData, InstallationSettings settings)
    {
        List<string> findings = new List<string>();
        // The ?? only replaces a null scalar with 0. An unset user_version is 0 in SQLite and
        // therefore also fails the comparison with 6.
        int userVersion = Convert.ToInt32(db.ExecuteScalar("PRAGMA user_version") ??
            0, CultureInfo.InvariantCulture);

        if (userVersion != 6)
        {
            findings.Add("SQLite user_version is " + userVersion.ToString(CultureInfo.InvariantCulture) +
                "; expected 6.");
        }
        if (HasColumns(tables, columns, "DatabaseMetadata", "MetadataID", "SchemaVersion",
            "PasswordPepperFingerprint", "EncryptionFormat", "EncryptionVersion"))
        {
            // The row must appear exactly once: zero rows or duplicates both produce the same
            // "missing" finding, and the later value checks are skipped.
            long metadataRows = Convert.ToInt64(db.ExecuteScalar("SELECT COUNT(*) FROM [DatabaseMetadata] WHERE [MetadataID]=@id",
                new SqliteParameter("@id", "intellilock-schema")) ?? 0, CultureInfo.InvariantCulture);
            if (metadataRows != 1)
                findings.Add("The IntelliLock schema metadata row is missing.");
            else
            {
                // Each metadata value is read with its own query on the same key; this works
                // because the count query above has confirmed that the key matches exactly one
                // row.
                int metadataVersion = Convert.ToInt32(db.ExecuteScalar("SELECT [SchemaVersion] FROM [DatabaseMetadata] WHERE [MetadataID]=@id",
                    new SqliteParameter("@id", "intellilock-schema")) ?? 0, CultureInfo.InvariantCulture);
                if (metadataVersion != 6)
                {
                    findings.Add("DatabaseMetadata reports schema version " +
                        metadataVersion.ToString(CultureInfo.InvariantCulture) + "; expected 6.");
                }
                string encryptionFormat = Convert.ToString(db.ExecuteScalar(
                    "SELECT [EncryptionFormat] FROM [DatabaseMetadata] WHERE [MetadataID]=@id",
                    new SqliteParameter("@id", "intellilock-schema")), CultureInfo.InvariantCulture);
                int encryptionVersion = Convert.ToInt32(db.ExecuteScalar(
                    "SELECT [EncryptionVersion] FROM [DatabaseMetadata] WHERE [MetadataID]=@id",
                    new SqliteParameter("@id", "intellilock-schema")) ??
                    0, CultureInfo.InvariantCulture);
                // The format is compared with case sensitivity and the version must be exactly 1;
                // either mismatch adds one combined finding that shows both stored values.
                if (!String.Equals(encryptionFormat, "sqlite3mc-chacha20-poly1305", StringComparison.Ordinal) ||
                    encryptionVersion != 1)
                {
                    findings.Add("DatabaseMetadata reports encryption format '" +
                        ShortValue(encryptionFormat) + "' version " +
                        encryptionVersion.ToString(CultureInfo.InvariantCulture) +
                        "; expected 'sqlite3mc-chacha20-poly1305' version 1.");
                }

                // An empty path makes File.Exists return false, so the fingerprint comparison is
                // skipped when no pepper file is configured or when the file is absent; that case
                // is already reported as a missing installation file.
                string pepperPath = settings == null || String.IsNullOrEmpty(settings.PepperFileName)
                    ? String.Empty : Path.Combine(appData, settings.PepperFileName);
                if (File.Exists(pepperPath))
                {
                    string storedFingerprint = Convert.ToString(db.ExecuteScalar(
                        "SELECT [PasswordPepperFingerprint] FROM [DatabaseMetadata] WHERE [MetadataID]=@id",
                        new SqliteParameter("@id", "intellilock-schema")), CultureInfo.InvariantCulture);
                    string currentFingerprint = DatabaseSchemaManager.GetCurrentPepperFingerprint();
                    // Fingerprints are compared without regard to case, so stored and computed
                    // values that differ only in letter case count as a match.
                    if (!String.Equals(storedFingerprint, currentFingerprint, StringComparison.OrdinalIgnoreCase))
                        findings.Add("The database password-pepper fingerprint does not match this installation.");
                }
            }
        }

        if (findings.Count > 0)
        {
            AddIssue(issues, "schema-metadata", SystemHealthSeverity.Error,
                "Database schema metadata is inconsistent",
                "The live database does not identify itself as the current IntelliLock schema.",
                findings.Count, "DataBaseManager.aspx", FirstExamples(findings));
        }
    }

    /// <summary>
    /// Builds the required index list from the core names plus the module names for present
    /// modules, then reports every name not in the loaded set as one warning with up to five
    /// examples.
    /// </summary>
    private static void AddIndexIssues(IList<SystemHealthIssue> issues, ISet<string> indexes, bool serviceSchemaPresent, bool commerceSchemaPresent)
    {
        // A copy is made so that AddRange never changes the collection returned by
        // DatabaseSchemaManager.
        List<string> required = new List<string>(DatabaseSchemaManager.GetRequiredCoreIndexNames());
        if (serviceSchemaPresent)
            required.AddRange(ServiceIndexNames);
        if (commerceSchemaPresent)
            required.AddRange(CommerceIndexNames);
        List<string> missing = new List<string>();

        foreach (string index in required)
        {
            if (!indexes.Contains(index))
                missing.Add(index);
        }

        if (missing.Count == 0)
            return;

        AddIssue(issues, "missing-indexes", SystemHealthSeverity.Warning,
            "Required database indexes are missing",
            "Queries may become slow and uniqueness safeguards may be unavailable.",
            missing.Count, "DataBaseManager.aspx", FirstExamples(missing));
    }

    /// <summary>
    /// Checks rows that must exist once or under fixed rules: the tracking and commerce email
    /// settings rows, one legacy binding per service kind, usable management accounts and a clear
    /// default project. Each block is guarded by its own column check, so missing tables skip only
    /// the checks that depend on them.
    /// </summary>
    private static void AddSingletonAndAccountIssues(CaldeRix.DataBase db,
        IList<SystemHealthIssue> issues, ISet<string> tables,
        IDictionary<string, HashSet<string>> columns, bool serviceSchemaPresent,
        bool commerceSchemaPresent)
    {
        // The "default" settings row must exist exactly once; zero or two rows both produce the
        // issue.
        AddRequiredRowIssue(db, issues, tables, columns, "LicenseTrackingSettings", "SettingsID", "default",
            "License tracking settings are missing",
            "The default opt-in tracking configuration row is required.",
            "LicenseTracker.aspx");
        if (commerceSchemaPresent)
        {
            AddRequiredRowIssue(db, issues, tables, columns, "CommerceEmailSettings", "SettingsID", "default",
                "E-commerce email settings are missing",
                "The default e-commerce email configuration row is required.",
                "EcommerceSettings.aspx");
        }

        // The binding check needs both the service schema flag and both columns, so it never runs
        // against a partially created binding table.
        if (serviceSchemaPresent && HasColumns(tables, columns, "LicensingServiceLegacyBinding", "ServiceKind", "ProjectID"))
        {
            string[] serviceKinds = { "Validation", "Floating" };
            foreach (string serviceKind in serviceKinds)
            {
                // COLLATE NOCASE counts "validation" and "Validation" as the same kind, so a
                // second row that differs only in case makes the count 2 and is reported like a
                // missing row.
                long bindingCount = Convert.ToInt64(db.ExecuteScalar(
                    "SELECT COUNT(*) FROM [LicensingServiceLegacyBinding] WHERE [ServiceKind]=@kind COLLATE NOCASE",
                    new SqliteParameter("@kind", serviceKind)) ?? 0, CultureInfo.InvariantCulture);
                if (bindingCount != 1)
                {
                    // The code includes the lower-cased kind, giving distinct codes such as
                    // "missing-root-service-binding-floating" for the two kinds.
                    AddIssue(issues, "missing-root-service-binding-" + serviceKind.ToLowerInvariant(),
                        SystemHealthSeverity.Error,
                        serviceKind + " root service assignment is missing",
                        "The legacy root service requires exactly one project assignment.",
                        1, "ServiceEndpoints.aspx", new[] { serviceKind });
                }
            }
        }

        // Account existence and username uniqueness need only AccessID and UserName; the
        // credential and permission checks further down need the full column set.
        if (HasColumns(tables, columns, "AccessManager", "AccessID", "UserName"))
        {
            long adminCount = Convert.ToInt64(db.ExecuteScalar("SELECT COUNT(*) FROM [AccessManager]") ?? 0, CultureInfo.InvariantCulture);
            if (adminCount == 0)
            {
                AddIssue(issues, "missing-administrator", SystemHealthSeverity.Error,
                    "No management account exists",
                    "At least one Access Control account is required to administer the website.",
                    1, "AccessManager.aspx", null);
            }

            // The predicate checks below each add their own issue with up to five AccessID
            // examples, so one account can appear under several issues.
            if (HasColumns(tables, columns, "AccessManager", "AccessID", "UserName", "Password", "Authenticator",
                "AuthenticatorKey", "LastAuthenticatorStep", "SecurityStamp", "AddRecords",
                "EditRecords", "DeleteRecords", "AccessToAccessManager",
                "AccessToDatabaseManager", "AccessToTableEditor"))
            {
                AddPredicateIssue(db, issues, "AccessManager", "AccessID",
                    "TRIM(COALESCE([UserName], ''))='' OR TRIM(COALESCE([Password], ''))=''",
                    "invalid-management-account", SystemHealthSeverity.Error,
                    "Management accounts have missing credentials",
                    "Every management account requires a username and a password hash.",
                    "AccessManager.aspx");
                // A value of -1 means no TOTP step has been used yet, so only values below -1 are
                // flagged here. Values of -1 or above are accepted as valid steps.
                AddPredicateIssue(db, issues, "AccessManager", "AccessID", "[LastAuthenticatorStep] < -1",
                    "invalid-authenticator-replay-state", SystemHealthSeverity.Warning,
                    "Authenticator replay state is invalid",
                    "Authenticator replay state should either be unused or contain a valid TOTP time step.",
                    "AccessManager.aspx");
                AddPredicateIssue(db, issues, "AccessManager", "AccessID",
                    "[Authenticator]=1 AND TRIM(COALESCE([AuthenticatorKey], ''))=''",
                    "missing-authenticator-secret", SystemHealthSeverity.Error,
                    "Enabled authenticators have no secret",
                    "Every enabled authenticator requires its encrypted TOTP secret.",
                    "AccessManager.aspx");
                AddPredicateIssue(db, issues, "AccessManager", "AccessID",
                    "TRIM(COALESCE([AuthenticatorKey], ''))<>'' AND [AuthenticatorKey] NOT LIKE 'totp-secret-v1:%'",
                    "unprotected-authenticator-secret", SystemHealthSeverity.Error,
                    "Authenticator secrets are not protected",
                    "TOTP secrets must use the installation-bound encrypted storage format.",
                    "AccessManager.aspx");
                // A disabled authenticator should hold exactly -1; any other value, including
                // larger valid steps, produces this warning.
                AddPredicateIssue(db, issues, "AccessManager", "AccessID",
                    "[Authenticator]=0 AND [LastAuthenticatorStep]<>-1",
                    "stale-authenticator-replay-state", SystemHealthSeverity.Warning,
                    "Disabled authenticators retain replay state",
                    "Authenticator reset or disable must clear its last accepted TOTP step.",
                    "AccessManager.aspx");
                AddPredicateIssue(db, issues, "AccessManager", "AccessID",
                    "TRIM(COALESCE([SecurityStamp], ''))=''",
                    "invalid-security-stamp", SystemHealthSeverity.Error,
                    "Management accounts have no security stamp",
                    "Every management account requires a security stamp so password and two-factor changes can invalidate existing sessions.",
                    "AccessManager.aspx");

                // An account counts as full only when all six permission flags equal 1; an
                // administrator missing any one of them does not count toward this requirement.
                long fullAdminCount = Convert.ToInt64(db.ExecuteScalar(
                    "SELECT COUNT(*) FROM [AccessManager] WHERE [AddRecords]=1 AND [EditRecords]=1 AND [DeleteRecords]=1 AND [AccessToAccessManager]=1 AND [AccessToDatabaseManager]=1 AND [AccessToTableEditor]=1") ?? 0, CultureInfo.InvariantCulture);
                if (fullAdminCount == 0)
                {
                    AddIssue(issues, "missing-full-administrator", SystemHealthSeverity.Error,
                        "No full administrator exists",
                        "At least one account must retain all record and administrative permissions to prevent a management lockout.",
                        1, "AccessManager.aspx", null);
                }
            }

            // Counts groups, not rows: accounts "Admin", "admin" and "ADMIN" form one group and
            // give an affected count of 1.
            long duplicateUsernameGroups = Convert.ToInt64(db.ExecuteScalar(
                "SELECT COUNT(*) FROM (SELECT [UserName] FROM [AccessManager] GROUP BY [UserName] COLLATE NOCASE HAVING COUNT(*)>1)") ?? 0, CultureInfo.InvariantCulture);
            if (duplicateUsernameGroups > 0)
            {
                AddIssue(issues, "duplicate-usernames", SystemHealthSeverity.Error,
                    "Management usernames are not unique",
                    "Usernames must be unique without regard to letter casing.",
                    duplicateUsernameGroups, "AccessManager.aspx", null);
            }
        }

        // Zero projects is an error. With two or more projects, exactly one must be marked
        // default; with a single project the default flag is not checked at all.
        if (HasColumns(tables, columns, "Project", "ProjectID", "IsDefault"))
        {
            long projectCount = Convert.ToInt64(db.ExecuteScalar("SELECT COUNT(*) FROM [Project]") ?? 0, CultureInfo.InvariantCulture);
            if (projectCount == 0)
            {
                AddIssue(issues, "missing-project", SystemHealthSeverity.Error,
                    "No license project exists",
                    "At least one project is required to generate and validate licenses.",
                    1, "Projects.aspx", null);
            }
            else if (projectCount > 1)
            {
                // The affected count is the number of default-marked projects: three projects with
                // two defaults report 2, and three projects with no default report 0.
                long defaultCount = Convert.ToInt64(db.ExecuteScalar("SELECT COUNT(*) FROM [Project] WHERE [IsDefault]=1") ?? 0, CultureInfo.InvariantCulture);
                if (defaultCount != 1)
                {
                    AddIssue(issues, "ambiguous-default-project", SystemHealthSeverity.Warning,
                        "The default license project is ambiguous",
                        "When several projects exist, exactly one should be marked as the default.",
                        defaultCount, "Projects.aspx",
                        new[] { defaultCount.ToString(CultureInfo.CurrentCulture) + " projects are marked as default" });
                }
            }
        }
    }

    /// <summary>
    /// Checks that the row with keyValue in keyColumn exists exactly once, skipping silently if the
    /// table or column is missing. The issue code appends the lower-cased table name, for example
    /// "missing-required-row-commerceemailsettings".
    /// </summary>
    private static void AddRequiredRowIssue(CaldeRix.DataBase db, IList<SystemHealthIssue> issues,
        ISet<string> tables, IDictionary<string, HashSet<string>> columns, string table,
        string keyColumn, string keyValue, string title, string description, string managementUrl)
    {
        if (!HasColumns(tables, columns, table, keyColumn))
            return;

        // Table and column names are built into the SQL through QuoteIdentifier, while the key
        // value is passed as a parameter.
        long rowCount = Convert.ToInt64(db.ExecuteScalar("SELECT COUNT(*) FROM " + QuoteIdentifier(table) +
            " WHERE " + QuoteIdentifier(keyColumn) + "=@value",
            new SqliteParameter("@value", keyValue)) ?? 0, CultureInfo.InvariantCulture);

        if (rowCount == 1)
            return;

        AddIssue(issues, "missing-required-row-" + table.ToLowerInvariant(), SystemHealthSeverity.Error,
            title, description, 1, managementUrl, new[] { table + "." + keyValue });
    }

    /// <summary>
    /// Reports blank values in reference columns that must always be filled. These are exactly the
    /// rows that the orphan checks skip, because those checks only examine non-blank references.
    /// </summary>
    private static void AddRequiredReferenceValueIssues(CaldeRix.DataBase db, IList<SystemHealthIssue> issues,
        ISet<string> tables, IDictionary<string, HashSet<string>> columns)
    {
        AddEmptyRequiredValueIssue(db, issues, tables, columns, "License", "LicenseID", "CustomerID",
            "Licenses have no customer assignment", "Licenses.aspx");
        AddEmptyRequiredValueIssue(db, issues, tables, columns, "LicensingServiceProfile", "ServiceProfileID", "ProjectID",
            "Service endpoints have no project assignment", "ServiceEndpoints.aspx");
        AddEmptyRequiredValueIssue(db, issues, tables, columns, "LicensingServiceLegacyBinding", "ServiceKind", "ProjectID",
            "Root services have no project assignment", "ServiceEndpoints.aspx");
        AddEmptyRequiredValueIssue(db, issues, tables, columns, "CommerceProductMap", "ProductMapID", "ProfileID",
            "E-commerce mappings have no provider profile", "EcommerceSettings.aspx");
        AddEmptyRequiredValueIssue(db, issues, tables, columns, "CommerceProductMap", "ProductMapID", "ProductID",
            "E-commerce mappings have no product", "EcommerceSettings.aspx");
        AddEmptyRequiredValueIssue(db, issues, tables, columns, "CommerceEvent", "EventID", "ProfileID",
            "E-commerce events have no provider profile", "EcommerceSettings.aspx");
        AddEmptyRequiredValueIssue(db, issues, tables, columns, "CommerceFulfillment", "FulfillmentID", "EventID",
            "E-commerce fulfillment records have no event", "EcommerceSettings.aspx");
        AddEmptyRequiredValueIssue(db, issues, tables, columns, "CommerceEmailOutbox", "EmailID", "FulfillmentID",
            "E-commerce email records have no fulfillment", "EcommerceSettings.aspx");
    }

    /// <summary>
    /// Builds a predicate that treats NULL, empty and whitespace-only values as blank, and reports
    /// matching rows through AddPredicateIssue. For example, License.CustomerID gives the code
    /// "missing-required-value-license-customerid".
    /// </summary>
    private static void AddEmptyRequiredValueIssue(CaldeRix.DataBase db, IList<SystemHealthIssue> issues,
        ISet<string> tables, IDictionary<string, HashSet<string>> columns, string table,
        string idColumn, string requiredColumn, string title, string managementUrl)
    {
        if (!HasColumns(tables, columns, table, idColumn, requiredColumn))
            return;

        // TRIM removes spaces only, so a value made of tabs or line breaks is not treated as
        // blank.
        string predicate = "TRIM(COALESCE(" + QuoteIdentifier(requiredColumn) + ", ''))=''";
        AddPredicateIssue(db, issues, table, idColumn, predicate,
            "missing-required-value-" + table.ToLowerInvariant() + "-" + requiredColumn.ToLowerInvariant(),
            SystemHealthSeverity.Error, title,
            "A required reference is empty.", managementUrl);
    }

    /// <summary>
    /// Three separate license checks: NeverExpires must be 0 or 1; finite licenses need a parsable
    /// ExpirationDate; and that date must not be earlier than CreationDate. A NULL NeverExpires
    /// appears in the first check and, through COALESCE, is also treated as finite by the other
    /// two.
    /// </summary>
    private static void AddLicenseExpirationIssues(CaldeRix.DataBase db, IList<SystemHealthIssue> issues,
        ISet<string> tables, IDictionary<string, HashSet<string>> columns)
    {
        if (!HasColumns(tables, columns, "License", "LicenseID", "CreationDate", "ExpirationDate", "NeverExpires"))
            return;

        AddPredicateIssue(db, issues, "License", "LicenseID",
            "[NeverExpires] IS NULL OR NOT ([NeverExpires]=0 OR [NeverExpires]=1)",
            "invalid-never-expires", SystemHealthSeverity.Error,
            "Licenses contain invalid Never Expires values",
            "Never Expires must be stored as a Boolean value.", "Licenses.aspx");

        // julianday returns NULL for text it cannot parse as a date, so unparsable values are
        // reported here together with NULL and blank dates.
        AddPredicateIssue(db, issues, "License", "LicenseID",
            "COALESCE(CAST([NeverExpires] AS INTEGER), 0)=0 AND ([ExpirationDate] IS NULL OR TRIM(CAST([ExpirationDate] AS TEXT))='' OR julianday([ExpirationDate]) IS NULL)",
            "missing-license-expiration", SystemHealthSeverity.Warning,
            "Finite licenses have no valid expiration date",
            "Select Never Expires or enter a valid Expiration Date.", "Licenses.aspx");

        // Rows whose dates cannot be parsed are excluded by the IS NOT NULL tests, so each bad
        // date is reported by the previous check and not also by this one.
        AddPredicateIssue(db, issues, "License", "LicenseID",
            "COALESCE(CAST([NeverExpires] AS INTEGER), 0)=0 AND julianday([CreationDate]) IS NOT NULL AND julianday([ExpirationDate]) IS NOT NULL AND julianday([ExpirationDate]) < julianday([CreationDate])",
            "license-expiration-before-creation", SystemHealthSeverity.Warning,
            "Licenses expire before their creation date",
            "The Expiration Date of a finite license must not precede its Creation Date.",
            "Licenses.aspx");
    }

    /// <summary>
    /// Runs two queries with the same predicate: a count that becomes the affected number, then up
    /// to five IDs in ascending order as examples. The predicate is raw SQL inserted unchanged, so
    /// callers must pass only fixed fragments or names quoted with QuoteIdentifier.
    /// </summary>
    private static void AddPredicateIssue(CaldeRix.DataBase db, IList<SystemHealthIssue> issues,
        string table, string idColumn, string predicate, string code, SystemHealthSeverity severity,
        string title, string description, string managementUrl)
    {
        string quotedTable = QuoteIdentifier(table);
        string quotedId = QuoteIdentifier(idColumn);
        // The count is taken separately from the examples, so a table with 40 matching rows
        // reports 40 and lists five IDs.
        long affectedCount = Convert.ToInt64(db.ExecuteScalar("SELECT COUNT(*) FROM " + quotedTable +
            " WHERE " + predicate) ?? 0, CultureInfo.InvariantCulture);

        if (affectedCount <= 0)
            return;

        List<string> examples = new List<string>();
        // Examples are written as "Table id", with each ID shortened by ShortValue, for example
        // "AccessManager 7".
        db.ExecuteReader("SELECT " + quotedId + " FROM " + quotedTable + " WHERE " + predicate +
            " ORDER BY " + quotedId + " LIMIT 5", delegate(SqliteDataReader reader)
        {
            while (reader.Read())
                examples.Add(table + " " + ShortValue(reader[0]));
        });

        AddIssue(issues, code, severity, title, description, affectedCount, managementUrl, examples);
    }

    /// <summary>
    /// Walks every project in name order and asks ProjectFileResolver whether its ProjectFilePath
    /// can be used for license generation. Each failure is counted, and the first five become
    /// examples that show the name, or the ID when the name is blank, followed by the stored path.
    /// </summary>
    private static void AddProjectFileIssues(CaldeRix.DataBase db, IList<SystemHealthIssue> issues,
        ISet<string> tables, IDictionary<string, HashSet<string>> columns)
    {
        if (!HasColumns(tables, columns, "Project", "ProjectID", "Name", "ProjectFilePath"))
            return;

        List<string> examples = new List<string>();
        long missingCount = 0;

        // Ordering by name without regard to case, then by ID, keeps the five examples the same
        // between runs.
        db.ExecuteReader("SELECT [ProjectID], [Name], [ProjectFilePath] FROM [Project] ORDER BY [Name] COLLATE NOCASE, [ProjectID]",
            delegate(SqliteDataReader reader)
            {
                while (reader.Read())
                {
                    string projectId = Convert.ToString(reader["ProjectID"], CultureInfo.InvariantCulture);
                    string name = Convert.ToString(reader["Name"], CultureInfo.CurrentCulture);
                    string relativePath = Convert.ToString(reader["ProjectFilePath"], CultureInfo.CurrentCulture);

                    // Availability is decided entirely by ProjectFileResolver; this method only
                    // counts and labels the projects that fail.
                    if (ProjectFileResolver.IsAvailableForLicenseGeneration(relativePath))
                        continue;

                    missingCount++;
                    if (examples.Count < 5)
                    {
                        if (String.IsNullOrEmpty(name))
                            name = projectId;
                        examples.Add(name + " - App_Data\\" + relativePath);
                    }
                }
            });

        if (missingCount <= 0)
            return;

        AddIssue(issues, "missing-project-files", SystemHealthSeverity.Warning,
            "License project files are missing or inaccessible",
            "Project records reference .ilproj or .nrproj files that cannot be found safely inside App_Data.",
            missingCount, "Projects.aspx", examples);
    }

    /// <summary>
    /// Checks project files for service profiles and for legacy root bindings with
    /// ServiceEndpointManager's rule, which is separate from the license-generation rule. Failures
    /// from both sources are combined into one issue with one count and at most five examples
    /// overall.
    /// </summary>
    private static void AddServiceProjectFileIssues(CaldeRix.DataBase db, IList<SystemHealthIssue> issues,
        ISet<string> tables, IDictionary<string, HashSet<string>> columns)
    {
        List<string> examples = new List<string>();
        long invalidCount = 0;

        if (HasColumns(tables, columns, "LicensingServiceProfile", "ServiceProfileID", "Name", "ProjectID") &&
            HasColumns(tables, columns, "Project", "ProjectID", "ProjectFilePath"))
        {
            // The inner join drops profiles whose project no longer exists; those rows are
            // reported by the orphan check on ProjectID, not here.
            db.ExecuteReader("SELECT s.[ServiceProfileID], s.[Name], p.[ProjectFilePath] FROM [LicensingServiceProfile] s INNER JOIN [Project] p ON p.[ProjectID]=s.[ProjectID]",
                delegate(SqliteDataReader reader)
                {
                    while (reader.Read())
                    {
                        string relativePath = Convert.ToString(reader[2], CultureInfo.CurrentCulture);
                        if (ServiceEndpointManager.IsProjectFileAvailable(relativePath))
                            continue;

                        invalidCount++;
                        if (examples.Count < 5)
                        {
                            string name = Convert.ToString(reader[1], CultureInfo.CurrentCulture);
                            if (String.IsNullOrEmpty(name))
                                name = ShortValue(reader[0]);
                            examples.Add("Service profile " + name + " - App_Data\\" + relativePath);
                        }
                    }
                });
        }

        if (HasColumns(tables, columns, "LicensingServiceLegacyBinding", "ServiceKind", "ProjectID") &&
            HasColumns(tables, columns, "Project", "ProjectID", "ProjectFilePath"))
        {
            // Legacy bindings are joined in the same way, and their examples continue the same
            // five-entry list, so profile failures found first can fill it completely.
            db.ExecuteReader("SELECT s.[ServiceKind], p.[ProjectFilePath] FROM [LicensingServiceLegacyBinding] s INNER JOIN [Project] p ON p.[ProjectID]=s.[ProjectID]",
                delegate(SqliteDataReader reader)
                {
                    while (reader.Read())
                    {
                        string relativePath = Convert.ToString(reader[1], CultureInfo.CurrentCulture);
                        if (ServiceEndpointManager.IsProjectFileAvailable(relativePath))
                            continue;

                        invalidCount++;
                        if (examples.Count < 5)
                            examples.Add(Convert.ToString(reader[0], CultureInfo.CurrentCulture) +
                                " root service - App_Data\\" + relativePath);
                    }
                });
        }

        // The single issue is only added when at least one profile or binding failed.
        if (invalidCount <= 0)
            return;

        AddIssue(issues, "invalid-service-project-files", SystemHealthSeverity.Error,
            "Licensing services use invalid project files",
            "Validation and Floating services require an existing .ilproj file safely inside App_Data; .nrproj files are only supported for license generation.",
            invalidCount, "ServiceEndpoints.aspx", examples);
    }

    /// <summary>
    /// Counts floating records whose LicenseID is blank, then lists up to five of their IDs in
    /// ascending order.
    /// </summary>
    private static void AddMissingFloatingLicenseLinks(CaldeRix.DataBase db, IList<SystemHealthIssue> issues,
        ISet<string> tables, IDictionary<string, HashSet<string>> columns)
    {
        if (!HasColumns(tables, columns, "FloatingLicense", "FloatingLicenseID", "LicenseID"))
            return;

        // The same blank test is used in the count and in the example query, so the count and the
        // examples always describe the same rows.
        long affectedCount = Convert.ToInt64(db.ExecuteScalar(
            "SELECT COUNT(*) FROM [FloatingLicense] WHERE TRIM(COALESCE([LicenseID], ''))=''") ?? 0,
            CultureInfo.InvariantCulture);
        if (affectedCount <= 0)
            return;

        List<string> examples = new List<string>();
        db.ExecuteReader("SELECT [FloatingLicenseID] FROM [FloatingLicense] WHERE TRIM(COALESCE([LicenseID], ''))='' ORDER BY [FloatingLicenseID] LIMIT 5",
            delegate(SqliteDataReader reader)
            {
                while (reader.Read())
                    examples.Add("FloatingLicense " + ShortValue(reader[0]));
            });

        AddIssue(issues, "floating-license-without-license", SystemHealthSeverity.Warning,
            "Floating licenses are not linked to licenses",
            "These legacy floating-license records could not be assigned safely. Select a license before generating a new floating license file.",
            affectedCount, "FloatingLicenses.aspx", examples);
    }

    /// <summary>
    /// Finds LicenseID values shared by more than one floating record, ignoring blank values, which
    /// the previous check handles.
    /// </summary>
    private static void AddDuplicateFloatingLicenseLinks(CaldeRix.DataBase db, IList<SystemHealthIssue> issues,
        ISet<string> tables, IDictionary<string, HashSet<string>> columns)
    {
        if (!HasColumns(tables, columns, "FloatingLicense", "FloatingLicenseID", "LicenseID"))
            return;

        // The affected count is the number of shared licenses, not rows: two licenses used by
        // three and two records give a count of 2.
        long affectedCount = Convert.ToInt64(db.ExecuteScalar(
            "SELECT COUNT(*) FROM (SELECT [LicenseID] FROM [FloatingLicense] WHERE TRIM(COALESCE([LicenseID], ''))<>'' GROUP BY [LicenseID] HAVING COUNT(*)>1)") ?? 0,
            CultureInfo.InvariantCulture);
        if (affectedCount <= 0)
            return;

        List<string> examples = new List<string>();
        db.ExecuteReader("SELECT [LicenseID], COUNT(*) FROM [FloatingLicense] WHERE TRIM(COALESCE([LicenseID], ''))<>'' GROUP BY [LicenseID] HAVING COUNT(*)>1 LIMIT 5",
            delegate(SqliteDataReader reader)
            {
                while (reader.Read())
                {
                    examples.Add("License " + ShortValue(reader[0]) + " is used by " +
                        Convert.ToString(reader[1], CultureInfo.CurrentCulture) + " floating records");
                }
            });

        AddIssue(issues, "duplicate-floating-license-links", SystemHealthSeverity.Warning,
            "Licenses have multiple floating settings",
            "Each license should have at most one floating-license settings record.",
            affectedCount, "FloatingLicenses.aspx", examples);
    }

    /// <summary>
    /// Shorthand for an orphan check without an extra condition. The params array arrives empty,
    /// not null, so the extra column check in AddConditionalOrphanCheck always passes.
    /// </summary>
    private static void AddOrphanCheck(CaldeRix.DataBase db, IList<SystemHealthIssue> issues,
        ISet<string> tables, IDictionary<string, HashSet<string>> columns,
        string sourceTable, string sourceId, string referenceColumn,
        string targetTable, string targetId, string title, string managementUrl)
    {
        AddConditionalOrphanCheck(db, issues, tables, columns, sourceTable, sourceId, referenceColumn,
            targetTable, targetId, title, managementUrl, null);
    }

    /// <summary>
    /// Reports rows in sourceTable whose non-blank referenceColumn value has no equal targetId in
    /// targetTable, optionally narrowed by additionalPredicate. The source table is aliased s and
    /// the target t, so extra predicates must refer to source columns as s.[Column].
    /// </summary>
    private static void AddConditionalOrphanCheck(CaldeRix.DataBase db, IList<SystemHealthIssue> issues,
        ISet<string> tables, IDictionary<string, HashSet<string>> columns,
        string sourceTable, string sourceId, string referenceColumn, string targetTable,
        string targetId, string title, string managementUrl, string additionalPredicate,
        params string[] additionalSourceColumns)
    {
        // Both tables and all the named columns must exist; otherwise the check does nothing,
        // because schema problems are reported by AddSchemaIssues.
        if (!HasColumns(tables, columns, sourceTable, sourceId, referenceColumn) ||
            !HasColumns(tables, columns, targetTable, targetId))
        {
            return;
        }

        // Columns used only by additionalPredicate are checked here, so a predicate naming a
        // column the table lacks is never run.
        if (additionalSourceColumns != null &&
            !HasColumns(tables, columns, sourceTable, additionalSourceColumns))
        {
            return;
        }

        string quotedSource = QuoteIdentifier(sourceTable);
        string quotedSourceId = QuoteIdentifier(sourceId);
        string quotedReference = QuoteIdentifier(referenceColumn);
        string quotedTarget = QuoteIdentifier(targetTable);
        string quotedTargetId = QuoteIdentifier(targetId);
        // Blank references are excluded, so NULL, empty or space-only values never count as
        // orphans; the value comparison uses SQLite's normal type and collation rules for the two
        // columns.
        string predicate = "TRIM(COALESCE(s." + quotedReference + ", '')) <> '' AND NOT EXISTS (" +
            "SELECT 1 FROM " + quotedTarget + " t WHERE t." + quotedTargetId + " = s." + quotedReference + ")";
        if (!String.IsNullOrEmpty(additionalPredicate))
            predicate += " AND (" + additionalPredicate + ")";

        // Counting first avoids the example query when there are no orphans.
        long count = Convert.ToInt64(db.ExecuteScalar("SELECT COUNT(*) FROM " + quotedSource + " s WHERE " + predicate) ?? 0, CultureInfo.InvariantCulture);
        if (count <= 0)
            return;

        List<string> examples = new List<string>();
        // Each example shows the source ID and the missing value, for example "Sale 12 references
        // missing Product 99".
        db.ExecuteReader("SELECT s." + quotedSourceId + ", s." + quotedReference + " FROM " + quotedSource + " s WHERE " + predicate + " LIMIT 5",
            delegate(SqliteDataReader reader)
            {
                while (reader.Read())
                    examples.Add(sourceTable + " " + ShortValue(reader[0]) + " references missing " + targetTable + " " + ShortValue(reader[1]));
            });

        // The code combines the lower-cased source table and reference column, for example
        // "orphan-license-productid", so each check gets its own code.
        AddIssue(issues, "orphan-" + sourceTable.ToLowerInvariant() + "-" + referenceColumn.ToLowerInvariant(),
            SystemHealthSeverity.Warning, title,
            "Referenced records no longer exist. Existing data was not changed by this check.",
            count, managementUrl, examples);
    }

    /// <summary>
    /// True only when the table is listed, has a loaded column set and contains every requested
    /// column, compared without regard to case. With no columns requested, it only confirms that
    /// the table exists.
    /// </summary>
    private static bool HasColumns(ISet<string> tables, IDictionary<string, HashSet<string>> columns,
        string table, params string[] requiredColumns)
    {
        if (!tables.Contains(table))
            return false;

        HashSet<string> available;
        if (!columns.TryGetValue(table, out available))
            return false;

        // Returns at the first missing column, so the order of the requested columns does not
        // affect the result.
        foreach (string column in requiredColumns)
        {
            if (!available.Contains(column))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Wraps a name in square brackets and doubles any closing bracket inside it, so "a]b" becomes
    /// "[a]]b]"; null becomes "[]".
    /// </summary>
    private static string QuoteIdentifier(string identifier)
    {
        return "[" + (identifier ?? String.Empty).Replace("]", "]]") + "]";
    }

    /// <summary>
    /// Converts any value for display, keeping at most 64 characters: longer text keeps its first
    /// 61 characters and gains "...". NULL and DBNull convert to an empty string, which is shown as
    /// "(empty)".
    /// </summary>
    private static string ShortValue(object value)
    {
        string result = Convert.ToString(value, CultureInfo.CurrentCulture);
        // The check comes before the empty test, which is safe because Convert.ToString returns an
        // empty string, never null, for null input.
        if (result.Length > 64)
            result = result.Substring(0, 61) + "...";
        return String.IsNullOrEmpty(result) ? "(empty)" : result;
    }

    /// <summary>
    /// Copies at most the first five entries, so all issues that build examples from lists show the
    /// same number.
    /// </summary>
    private static IList<string> FirstExamples(IList<string> values)
    {
        List<string> result = new List<string>();
        for (int index = 0; index < values.Count && index < 5; index++)
            result.Add(values[index]);
        return result;
    }

    /// <summary>
    /// Adds each finding through this single point; the affected count is stored as a long, so
    /// values above int range can be reported.
    /// </summary>
    private static void AddIssue(IList<SystemHealthIssue> issues, string code, SystemHealthSeverity severity,
        string title, string description, long affectedCount, string managementUrl, IList<string> examples)
    {
        issues.Add(new SystemHealthIssue(code, severity, title, description, affectedCount, managementUrl, examples));
    }
}
