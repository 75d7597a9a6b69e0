/*
 * Keeps one SQLite database file per floating license pool and uses it to track active sessions:
 * each session is a row keyed by an instance identity and stamped with its latest ping. Every
 * public operation resolves the pool's file path, takes an in-process lock for that path, makes
 * sure the file and schema exist, and then does its work inside a BEGIN IMMEDIATE transaction. The
 * in-process lock only serialises threads in one process, while the immediate transaction and busy
 * timeout keep writers in separate processes apart. Expired rows are removed before seats are
 * counted, and GetSnapshot can optionally do the same. A set of paths records which files already
 * have a checked schema, so that work runs once per path until TryDeleteDatabase clears the entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using DB;

/// <summary>
/// Provides concurrency-safe persistence for active floating license sessions.
/// </summary>
public static class FloatingLicenseSessionStore
{
    private const int SchemaVersion = 2;
    private const int BusyTimeoutMilliseconds = 5000;
    /// <summary>
    /// Guards both PoolLocks and InitializedPools, and is held only briefly, never while a database
    /// call runs.
    /// </summary>
    private static readonly object PoolMapSync = new object();
    /// <summary>
    /// One lock object per resolved database path. The comparison ignores case, so paths that
    /// differ only in letter case share a lock.
    /// </summary>
    private static readonly Dictionary<string, object> PoolLocks = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paths whose table, columns, index and user_version have been checked since the process
    /// started, or since the file was last deleted through TryDeleteDatabase.
    /// </summary>
    private static readonly HashSet<string> InitializedPools = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Attempts to acquire or renew a floating license session atomically.
    /// </summary>
    /// <param name="floatingLicenseId">Floating license pool identifier.</param>
    /// <param name="uniqueInstanceId">Opaque identity for one product instance, or an empty value in per computer mode.</param>
    /// <param name="hardwareId">Encrypted hardware identifier.</param>
    /// <param name="ipAddress">Client IP address.</param>
    /// <param name="timeoutSeconds">Session lifetime in seconds.</param>
    /// <param name="maximumUsers">Maximum concurrent users.</param>
    /// <returns>The atomic acquisition result.</returns>
    public static FloatingLicenseAcquireResult Acquire(string floatingLicenseId, string uniqueInstanceId, string hardwareId,
        string ipAddress, int timeoutSeconds, int maximumUsers)
    {
        // Records an empty computer name and user name for the session.
        return Acquire(floatingLicenseId, uniqueInstanceId, hardwareId, ipAddress, string.Empty, string.Empty, timeoutSeconds, maximumUsers);
    }

    /// <summary>
    /// Attempts to acquire or renew a floating license session atomically.
    /// </summary>
    /// <param name="floatingLicenseId">Floating license pool identifier.</param>
    /// <param name="uniqueInstanceId">Opaque identity for one product instance, or an empty value in per computer mode.</param>
    /// <param name="hardwareId">Encrypted hardware identifier.</param>
    /// <param name="ipAddress">Client IP address.</param>
    /// <param name="computerName">Client or service machine name.</param>
    /// <param name="userName">Operating system identity querying the license.</param>
    /// <param name="timeoutSeconds">Session lifetime in seconds.</param>
    /// <param name="maximumUsers">Maximum concurrent users.</param>
    /// <returns>The atomic acquisition result.</returns>
    public static FloatingLicenseAcquireResult Acquire(string floatingLicenseId, string uniqueInstanceId, string hardwareId,
        string ipAddress, string computerName, string userName, int timeoutSeconds, int maximumUsers)
    {
        string databasePath = GetDatabasePath(floatingLicenseId);
        lock (GetPoolLock(databasePath))
        {
            // Creates the file and schema when needed, so a first Acquire for a new pool also
            // creates its database.
            EnsureDatabaseUnsafe(databasePath);
            using (SqliteConnection connection = OpenConnection(databasePath))
            {
                // The write lock is taken before the count, so no other connection can insert
                // between the COUNT and the INSERT and push the pool over its limit.
                BeginImmediate(connection);
                try
                {
                    // Stale rows are purged first so they do not hold seats. Example: with
                    // maximumUsers 3, two live rows and one expired row, the purge leaves 2, so
                    // the new instance is inserted.
                    DeleteExpiredUnsafe(connection, timeoutSeconds, DateTime.UtcNow);
                    DateTime now = DateTime.UtcNow;

                    // A session that already exists is refreshed here even when the pool is full;
                    // the user limit only applies to new rows. The row is matched by
                    // UniqueInstanceID alone, which is the table's primary key.
                    int updated = ExecuteNonQuery(connection,
                        "UPDATE [FloatingLicenseUser] SET [HardwareID]=@hardware, [LatestPing]=@ping, [FloatingLicenseID]=@floating, [IPAddress]=@ip, [ComputerName]=@computer, [UserName]=@user WHERE [UniqueInstanceID]=@id",
                        new SqliteParameter("@hardware", hardwareId ?? string.Empty),
                        new SqliteParameter("@ping", now),
                        new SqliteParameter("@floating", floatingLicenseId),
                        new SqliteParameter("@ip", ipAddress ?? string.Empty),
                        new SqliteParameter("@computer", computerName ?? string.Empty),
                        new SqliteParameter("@user", userName ?? string.Empty),
                        new SqliteParameter("@id", uniqueInstanceId ?? string.Empty));

                    if (updated == 0)
                    {
                        int activeCount = Convert.ToInt32(ExecuteScalar(connection,
                            "SELECT COUNT(*) FROM [FloatingLicenseUser]"), CultureInfo.InvariantCulture);
                        // A maximumUsers of zero or less refuses every new session, but sessions
                        // that already exist can still renew through the update above.
                        if (maximumUsers <= 0 || activeCount >= maximumUsers)
                        {
                            // Committing, not rolling back, keeps the expired-row purge even
                            // though the request is refused.
                            Commit(connection);
                            return new FloatingLicenseAcquireResult { Granted = false, LimitReached = true };
                        }

                        ExecuteNonQuery(connection,
                            "INSERT INTO [FloatingLicenseUser] ([UniqueInstanceID], [HardwareID], [LatestPing], [FloatingLicenseID], [IPAddress], [ComputerName], [UserName]) VALUES (@id, @hardware, @ping, @floating, @ip, @computer, @user)",
                            new SqliteParameter("@id", uniqueInstanceId ?? string.Empty),
                            new SqliteParameter("@hardware", hardwareId ?? string.Empty),
                            new SqliteParameter("@ping", now),
                            new SqliteParameter("@floating", floatingLicenseId),
                            new SqliteParameter("@ip", ipAddress ?? string.Empty),
                            new SqliteParameter("@computer", computerName ?? string.Empty),
                            new SqliteParameter("@user", userName ?? string.Empty));
                    }

                    Commit(connection);
                    return new FloatingLicenseAcquireResult { Granted = true, LimitReached = false };
                }
                catch
                {
                    // Any failure undoes the purge and the write together, and the original
                    // exception reaches the caller.
                    RollbackNoThrow(connection);
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Renews an active floating license session.
    /// </summary>
    /// <param name="floatingLicenseId">Floating license pool identifier.</param>
    /// <param name="uniqueInstanceId">Opaque identity for one product instance, or an empty value in per computer mode.</param>
    /// <returns><c>true</c> when the session was updated; otherwise <c>false</c>.</returns>
    public static bool Renew(string floatingLicenseId, string uniqueInstanceId)
    {
        string databasePath = GetDatabasePath(floatingLicenseId);
        lock (GetPoolLock(databasePath))
        {
            // When the pool has no file, the method returns false and does not create one, unlike
            // Acquire.
            if (!File.Exists(databasePath))
            {
                return false;
            }

            EnsureDatabaseUnsafe(databasePath);
            using (SqliteConnection connection = OpenConnection(databasePath))
            {
                BeginImmediate(connection);
                try
                {
                    // No expiry purge runs first, so a row past its timeout that has not been
                    // deleted yet can still be renewed. The return is 1 or 0 because
                    // UniqueInstanceID is the primary key.
                    int updated = ExecuteNonQuery(connection,
                        "UPDATE [FloatingLicenseUser] SET [LatestPing]=@ping WHERE [UniqueInstanceID]=@id",
                        new SqliteParameter("@ping", DateTime.UtcNow),
                        new SqliteParameter("@id", uniqueInstanceId ?? string.Empty));
                    Commit(connection);
                    return updated == 1;
                }
                catch
                {
                    RollbackNoThrow(connection);
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Releases one floating license session.
    /// </summary>
    /// <param name="floatingLicenseId">Floating license pool identifier.</param>
    /// <param name="uniqueInstanceId">Opaque identity for one product instance, or an empty value in per computer mode.</param>
    /// <returns><c>true</c> when the session was removed; otherwise <c>false</c>.</returns>
    public static bool Release(string floatingLicenseId, string uniqueInstanceId)
    {
        string databasePath = GetDatabasePath(floatingLicenseId);
        lock (GetPoolLock(databasePath))
        {
            // A missing file means there is nothing to release, and no database is created.
            if (!File.Exists(databasePath))
            {
                return false;
            }

            EnsureDatabaseUnsafe(databasePath);
            using (SqliteConnection connection = OpenConnection(databasePath))
            {
                BeginImmediate(connection);
                try
                {
                    // At most one row can match the primary key, so true means exactly that
                    // session was removed.
                    int deleted = ExecuteNonQuery(connection,
                        "DELETE FROM [FloatingLicenseUser] WHERE [UniqueInstanceID]=@id",
                        new SqliteParameter("@id", uniqueInstanceId ?? string.Empty));
                    Commit(connection);
                    return deleted == 1;
                }
                catch
                {
                    RollbackNoThrow(connection);
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Releases all active sessions for a floating license pool.
    /// </summary>
    /// <param name="floatingLicenseId">Floating license pool identifier.</param>
    /// <returns>The number of removed sessions.</returns>
    public static int ReleaseAll(string floatingLicenseId)
    {
        string databasePath = GetDatabasePath(floatingLicenseId);
        lock (GetPoolLock(databasePath))
        {
            // Returns zero for a pool that has never been created, without creating its file.
            if (!File.Exists(databasePath))
            {
                return 0;
            }

            EnsureDatabaseUnsafe(databasePath);
            using (SqliteConnection connection = OpenConnection(databasePath))
            {
                BeginImmediate(connection);
                try
                {
                    // Deletes every row and reports how many were removed.
                    int deleted = ExecuteNonQuery(connection, "DELETE FROM [FloatingLicenseUser]");
                    Commit(connection);
                    return deleted;
                }
                catch
                {
                    RollbackNoThrow(connection);
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Retrieves active sessions for a floating license pool.
    /// </summary>
    /// <param name="floatingLicenseId">Floating license pool identifier.</param>
    /// <param name="timeoutSeconds">Session lifetime in seconds.</param>
    /// <param name="removeExpired">Whether expired sessions should be removed before reading.</param>
    /// <returns>The session snapshot.</returns>
    public static FloatingLicenseSessionSnapshot GetSnapshot(string floatingLicenseId, int timeoutSeconds, bool removeExpired)
    {
        string databasePath = GetDatabasePath(floatingLicenseId);
        lock (GetPoolLock(databasePath))
        {
            FloatingLicenseSessionSnapshot snapshot = new FloatingLicenseSessionSnapshot();
            // With no file, the snapshot is returned empty and DatabaseExists keeps its initial
            // value.
            if (!File.Exists(databasePath))
            {
                return snapshot;
            }

            EnsureDatabaseUnsafe(databasePath);
            snapshot.DatabaseExists = true;

            using (SqliteConnection connection = OpenConnection(databasePath))
            {
                // A write transaction is only opened when a purge is requested; otherwise the read
                // below takes no write lock.
                if (removeExpired)
                {
                    BeginImmediate(connection);
                    try
                    {
                        // RemovedExpiredCount is only set on this path, and uses the same cutoff
                        // rule as Acquire.
                        snapshot.RemovedExpiredCount = DeleteExpiredUnsafe(connection, timeoutSeconds, DateTime.UtcNow);
                        Commit(connection);
                    }
                    catch
                    {
                        RollbackNoThrow(connection);
                        throw;
                    }
                }

                using (SqliteCommand command = connection.CreateCommand())
                {
                    // Newest ping first; rows with the same ping are ordered by instance ID so the
                    // order stays stable.
                    command.CommandText = "SELECT [UniqueInstanceID], [HardwareID], [LatestPing], [FloatingLicenseID], [IPAddress], [ComputerName], [UserName] FROM [FloatingLicenseUser] ORDER BY [LatestPing] DESC, [UniqueInstanceID]";
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            snapshot.Sessions.Add(new FloatingLicenseSessionRecord
                            {
                                UniqueInstanceID = Convert.ToString(reader["UniqueInstanceID"], CultureInfo.InvariantCulture),
                                HardwareID = Convert.ToString(reader["HardwareID"], CultureInfo.InvariantCulture),
                                FloatingLicenseID = Convert.ToString(reader["FloatingLicenseID"], CultureInfo.InvariantCulture),
                                LatestPingUtc = ReadUtcDateTime(reader["LatestPing"]),
                                IPAddress = Convert.ToString(reader["IPAddress"], CultureInfo.InvariantCulture),
                                ComputerName = Convert.ToString(reader["ComputerName"], CultureInfo.InvariantCulture),
                                UserName = Convert.ToString(reader["UserName"], CultureInfo.InvariantCulture)
                            });
                        }
                    }
                }
            }

            return snapshot;
        }
    }

    /// <summary>
    /// Attempts to delete the database and companion SQLite files.
    /// </summary>
    /// <param name="floatingLicenseId">Floating license pool identifier.</param>
    /// <param name="error">A safe error message when deletion fails.</param>
    /// <returns><c>true</c> when deletion succeeds; otherwise <c>false</c>.</returns>
    public static bool TryDeleteDatabase(string floatingLicenseId, out string error)
    {
        string databasePath;
        try
        {
            // An invalid identifier is reported through error instead of thrown, which matches the
            // method's Try pattern.
            databasePath = GetDatabasePath(floatingLicenseId);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }

        lock (GetPoolLock(databasePath))
        {
            try
            {
                // Releases pooled SQLite connections held anywhere in the process that could keep
                // the files open. This store's own connections are not pooled.
                SqliteConnection.ClearAllPools();
                // The WAL, shared-memory and journal files are removed before the main file.
                DeleteIfPresent(databasePath + "-wal");
                DeleteIfPresent(databasePath + "-shm");
                DeleteIfPresent(databasePath + "-journal");
                DeleteIfPresent(databasePath);
                lock (PoolMapSync)
                {
                    // Forgetting the path makes the next operation on this pool rebuild the
                    // schema. The PoolLocks entry stays, so later callers for this path still
                    // share one lock object.
                    InitializedPools.Remove(databasePath);
                }

                error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                error = "The floating session database could not be removed: " + ex.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Resolves and validates the database path for a floating license identifier.
    /// </summary>
    /// <param name="floatingLicenseId">Floating license pool identifier.</param>
    /// <returns>The fully qualified database path.</returns>
    public static string GetDatabasePath(string floatingLicenseId)
    {
        // Rejects blank values, values containing directory parts (GetFileName returns something
        // different, e.g. "../x" becomes "x"), and characters that are not allowed in file names.
        if (string.IsNullOrWhiteSpace(floatingLicenseId) ||
            !string.Equals(Path.GetFileName(floatingLicenseId), floatingLicenseId, StringComparison.Ordinal) ||
            floatingLicenseId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException("The floating license identifier is not valid.");
        }

        // Requires the app domain's DataDirectory data value. Every pool file lives in its
        // "floatinglicenses" subfolder.
        string directory = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.GetData("DataDirectory").ToString(), "floatinglicenses"));
        string path = Path.GetFullPath(Path.Combine(directory, floatingLicenseId));
        // Keeps identifiers that resolve outside the folder. Example: ".." passes the checks above
        // but resolves to the parent folder itself; "." resolves to the folder, which lacks the
        // trailing separator. Both are rejected here.
        if (!path.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The floating license identifier is not valid.");
        }

        return path;
    }

    /// <summary>
    /// Returns the same object for every call with an equal path, creating it on first use. Entries
    /// are never removed.
    /// </summary>
    private static object GetPoolLock(string databasePath)
    {
        lock (PoolMapSync)
        {
            object poolLock;
            if (!PoolLocks.TryGetValue(databasePath, out poolLock))
            {
                poolLock = new object();
                PoolLocks.Add(databasePath, poolLock);
            }

            return poolLock;
        }
    }

    /// <summary>
    /// Callers hold the pool lock. The fast path skips all work only when the path is marked as
    /// initialised and the file still exists, so a file deleted from outside the store is
    /// recreated.
    /// </summary>
    private static void EnsureDatabaseUnsafe(string databasePath)
    {
        lock (PoolMapSync)
        {
            if (InitializedPools.Contains(databasePath) && File.Exists(databasePath))
            {
                return;
            }
        }

        string directory = Path.GetDirectoryName(databasePath);
        Directory.CreateDirectory(directory);
        if (!File.Exists(databasePath))
        {
            // A template file in DataDirectory, if present, seeds a new pool file. Otherwise
            // SQLite creates an empty file when the connection opens.
            string template = Path.Combine(AppDomain.CurrentDomain.GetData("DataDirectory").ToString(), "fldb_default.db");
            if (File.Exists(template))
            {
                try
                {
                    // Overwriting is off, so an existing file is never replaced. If the copy fails
                    // with an IOException but the file now exists (for example, another process
                    // created it first), the error is ignored.
                    File.Copy(template, databasePath, false);
                }
                catch (IOException)
                {
                    if (!File.Exists(databasePath))
                    {
                        throw;
                    }
                }
            }
        }

        using (SqliteConnection connection = OpenConnection(databasePath))
        {
            // Attempted before the transaction because the journal mode is set outside one. The
            // mode persists in the file for later connections.
            TryEnableWal(connection);
            BeginImmediate(connection);
            try
            {
                ExecuteNonQuery(connection,
                    "CREATE TABLE IF NOT EXISTS [FloatingLicenseUser] ([UniqueInstanceID] TEXT NOT NULL PRIMARY KEY, [HardwareID] TEXT NULL, [LatestPing] DATETIME NULL, [FloatingLicenseID] TEXT NULL, [IPAddress] TEXT NULL, [ComputerName] TEXT NULL, [UserName] TEXT NULL)");
                // Brings files made from an older template or schema up to the current column set.
                // CREATE TABLE IF NOT EXISTS does not change an existing table.
                EnsureColumn(connection, "HardwareID", "TEXT NULL");
                EnsureColumn(connection, "LatestPing", "DATETIME NULL");
                EnsureColumn(connection, "FloatingLicenseID", "TEXT NULL");
                EnsureColumn(connection, "IPAddress", "TEXT NULL");
                EnsureColumn(connection, "ComputerName", "TEXT NULL");
                EnsureColumn(connection, "UserName", "TEXT NULL");
                int schemaVersion = Convert.ToInt32(ExecuteScalar(connection, "PRAGMA user_version"), CultureInfo.InvariantCulture);
                // Files with user_version 0 are treated as holding timestamps that may not be UTC,
                // and are converted once before the version is raised.
                if (schemaVersion < 1)
                {
                    ConvertLegacyTimestampsToUtc(connection);
                }

                // The version is only raised, never lowered, so a file with a higher version is
                // left as it is.
                if (schemaVersion < SchemaVersion)
                {
                    ExecuteNonQuery(connection, "PRAGMA user_version=" + SchemaVersion.ToString(CultureInfo.InvariantCulture));
                }

                // Supports the expiry delete and the snapshot ordering, both of which filter or
                // sort on LatestPing.
                ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS [IX_FloatingLicenseUser_LatestPing] ON [FloatingLicenseUser] ([LatestPing])");
                Commit(connection);
            }
            catch
            {
                RollbackNoThrow(connection);
                throw;
            }
        }

        lock (PoolMapSync)
        {
            // Marked only after a successful commit, so a failed initialisation is tried again on
            // the next call.
            InitializedPools.Add(databasePath);
        }
    }

    private static SqliteConnection OpenConnection(string databasePath)
    {
        // Runs before every connection is opened.
        DatabaseProvider.EnsureInitialized();
        SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Pooling = false,
            DefaultTimeout = BusyTimeoutMilliseconds / 1000
        };

        SqliteConnection connection = new SqliteConnection(builder.ConnectionString);
        connection.Open();
        // Makes SQLite wait up to 5000 ms for a lock held by another connection instead of failing
        // with a busy error straight away.
        ExecuteNonQuery(connection, "PRAGMA busy_timeout=" + BusyTimeoutMilliseconds.ToString(CultureInfo.InvariantCulture));
        ExecuteNonQuery(connection, "PRAGMA synchronous=NORMAL");
        return connection;
    }

    private static void TryEnableWal(SqliteConnection connection)
    {
        try
        {
            ExecuteScalar(connection, "PRAGMA journal_mode=WAL");
        }
        catch (SqliteException)
        {
            // A rollback journal preserves correctness whilst WAL is being enabled by another process.
        }
    }

    private static void EnsureColumn(SqliteConnection connection, string columnName, string definition)
    {
        bool exists = false;
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA table_info([FloatingLicenseUser])";
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    if (string.Equals(Convert.ToString(reader["name"], CultureInfo.InvariantCulture), columnName, StringComparison.OrdinalIgnoreCase))
                    {
                        exists = true;
                        break;
                    }
                }
            }
        }

        if (!exists)
        {
            ExecuteNonQuery(connection, "ALTER TABLE [FloatingLicenseUser] ADD COLUMN [" + columnName + "] " + definition);
        }
    }

    /// <summary>
    /// All rows are read before any update, so no update runs while the reader is still open on the
    /// same connection.
    /// </summary>
    private static void ConvertLegacyTimestampsToUtc(SqliteConnection connection)
    {
        List<KeyValuePair<string, DateTime>> updates = new List<KeyValuePair<string, DateTime>>();
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = "SELECT [UniqueInstanceID], [LatestPing] FROM [FloatingLicenseUser] WHERE [LatestPing] IS NOT NULL";
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    DateTime value = ReadDateTime(reader["LatestPing"]);
                    // A value with no kind is treated as machine-local time. Example: on a machine
                    // at UTC+2, an unspecified 10:00 is rewritten as 08:00 UTC.
                    DateTime utc = value.Kind == DateTimeKind.Utc
                        ? value
                        : value.Kind == DateTimeKind.Local
                            ? value.ToUniversalTime()
                            : DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime();
                    updates.Add(new KeyValuePair<string, DateTime>(Convert.ToString(reader["UniqueInstanceID"], CultureInfo.InvariantCulture), utc));
                }
            }
        }

        foreach (KeyValuePair<string, DateTime> update in updates)
        {
            ExecuteNonQuery(connection, "UPDATE [FloatingLicenseUser] SET [LatestPing]=@ping WHERE [UniqueInstanceID]=@id",
                new SqliteParameter("@ping", update.Value), new SqliteParameter("@id", update.Key));
        }
    }

    /// <summary>
    /// A timeout of zero or less is treated as 1 second. Example: timeout 300 at 12:00:00 UTC gives
    /// a cutoff of 11:55:00, and rows with older or null pings are deleted. Returns the number of
    /// deleted rows.
    /// </summary>
    private static int DeleteExpiredUnsafe(SqliteConnection connection, int timeoutSeconds, DateTime nowUtc)
    {
        int effectiveTimeout = Math.Max(1, timeoutSeconds);
        DateTime cutoff = nowUtc.AddSeconds(-effectiveTimeout);
        return ExecuteNonQuery(connection,
            "DELETE FROM [FloatingLicenseUser] WHERE [LatestPing] IS NULL OR [LatestPing] < @cutoff",
            new SqliteParameter("@cutoff", cutoff));
    }

    /// <summary>
    /// Unlike the legacy conversion, a value with no kind is labelled as UTC without shifting it,
    /// because stored pings are UTC after the schema upgrade.
    /// </summary>
    private static DateTime ReadUtcDateTime(object value)
    {
        DateTime parsed = ReadDateTime(value);
        if (parsed.Kind == DateTimeKind.Utc)
        {
            return parsed;
        }

        // Text parsed under AssumeUniversal comes back as local time, so converting it again
        // restores the original UTC instant.
        if (parsed.Kind == DateTimeKind.Local)
        {
            return parsed.ToUniversalTime();
        }

        return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
    }

    private static DateTime ReadDateTime(object value)
    {
        if (value is DateTime)
        {
            return (DateTime)value;
        }

        DateTime parsed;
        string text = Convert.ToString(value, CultureInfo.InvariantCulture);
        // Text with no offset is read as UTC, and whitespace anywhere is tolerated.
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeUniversal,
            out parsed))
        {
            return parsed;
        }

        // Text that cannot be parsed becomes DateTime.MinValue.
        return DateTime.MinValue;
    }

    private static int ExecuteNonQuery(SqliteConnection connection, string sql, params SqliteParameter[] parameters)
    {
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = sql;
            // Each call creates and disposes its own command. The return is the affected-row count
            // that the callers use for their results.
            AddParameters(command, parameters);
            return command.ExecuteNonQuery();
        }
    }

    private static object ExecuteScalar(SqliteConnection connection, string sql, params SqliteParameter[] parameters)
    {
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = sql;
            AddParameters(command, parameters);
            return command.ExecuteScalar();
        }
    }

    private static void AddParameters(SqliteCommand command, SqliteParameter[] parameters)
    {
        // A null array, or null entries in it, are skipped without error.
        if (parameters == null)
        {
            return;
        }

        foreach (SqliteParameter parameter in parameters)
        {
            if (parameter != null)
            {
                command.Parameters.Add(parameter);
            }
        }
    }

    private static void BeginImmediate(SqliteConnection connection)
    {
        // Takes the database write lock when the transaction starts rather than at the first
        // write, waiting for the busy timeout if another connection holds it.
        ExecuteNonQuery(connection, "BEGIN IMMEDIATE");
    }

    private static void Commit(SqliteConnection connection)
    {
        ExecuteNonQuery(connection, "COMMIT");
    }

    /// <summary>
    /// Errors during rollback are swallowed so the caller's catch block can rethrow the first
    /// exception instead of a rollback failure.
    /// </summary>
    private static void RollbackNoThrow(SqliteConnection connection)
    {
        try
        {
            ExecuteNonQuery(connection, "ROLLBACK");
        }
        catch
        {
        }
    }

    private static void DeleteIfPresent(string path)
    {
        // Companion files that do not exist are skipped, so deletion succeeds for a pool that
        // never created them.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
