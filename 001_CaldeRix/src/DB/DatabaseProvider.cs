/*
 * Opens SQLite databases through Microsoft.Data.Sqlite on top of the SQLite3 Multiple Ciphers
 * native library, and tells plaintext, ChaCha20 and older RC4 files apart by trying to open them.
 * EnsureInitialized must run before any connection is built; the public open, detect and version
 * methods call it themselves, directly or through CreateModernConnectionString. OpenDetected tries
 * the modern path first and then each legacy page size in turn. EnsureModernDatabase builds on it
 * to copy an RC4 file into a ChaCha20 file with the SQLite backup API, verify that copy and swap
 * it in with File.Replace. Shared static state is one initialization flag, the loaded library
 * handle and two lock objects.
 */
namespace DB
{
    using System;
    using System.Data.Common;
    using System.Data;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text;

    public static class DatabaseProvider
    {
        #region DLL Imports

        /// <summary>
        /// Win32 LoadLibrary, used only on Windows to load the native cipher library from an
        /// explicit path; SetLastError lets a failure code be read through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, EntryPoint = "LoadLibrary", CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string fileName);

        #endregion

        public const string ProviderInvariantName = "Microsoft.Data.Sqlite";
        public const string EncryptionFormatName = "sqlite3mc-chacha20-poly1305";
        public const int EncryptionFormatVersion = 1;

        /// <summary>
        /// Set only inside the lock after Batteries_V2.Init succeeds, so a failed load leaves it
        /// false and the next call tries again.
        /// </summary>
        private static bool _initialized;
        private static readonly object InitializationSync = new object();
        private static IntPtr _nativeLibraryHandle;

        /// <summary>
        /// Static lock shared by every EnsureModernDatabase call, so two migrations in this process
        /// never run at the same time, whatever their paths.
        /// </summary>
        private static readonly object MigrationSync = new object();

        /// <summary>
        /// Double-checked initialization: the unlocked test skips the lock once ready, and the
        /// second test inside the lock stops a thread that waited from initializing a second time.
        /// </summary>
        public static void EnsureInitialized()
        {
            if (_initialized)
            {
                return;
            }

            lock (InitializationSync)
            {
                if (_initialized)
                {
                    return;
                }

                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    // Elsewhere the bundle's native library is found beside the assemblies.
                    SQLitePCL.Batteries_V2.Init();
                    _initialized = true;
                    return;
                }

                // IntPtr.Size is 8 in a 64-bit process, so a 64-bit worker looks for
                // Bin\x64\sqlite3mc.dll first, then for sqlite3mc.dll in the application root.
                string architecture = IntPtr.Size == 8 ? "x64" : "x86";
                string applicationRoot = AppDomain.CurrentDomain.BaseDirectory;
                string nativeLibraryPath = Path.Combine(applicationRoot, "Bin", architecture, "sqlite3mc.dll");
                if (!File.Exists(nativeLibraryPath))
                {
                    nativeLibraryPath = Path.Combine(applicationRoot, "sqlite3mc.dll");
                }

                if (!File.Exists(nativeLibraryPath))
                {
                    throw new FileNotFoundException("The SQLite3 Multiple Ciphers native library for " + architecture + " is missing.", nativeLibraryPath);
                }

                // Loading by full path before Batteries_V2.Init puts this copy of sqlite3mc.dll
                // into the process ahead of the provider's setup; a zero handle means failure, and
                // the Win32 error code is attached to the exception.
                _nativeLibraryHandle = LoadLibrary(nativeLibraryPath);
                if (_nativeLibraryHandle == IntPtr.Zero)
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "The SQLite3 Multiple Ciphers native library could not be loaded.");
                }

                SQLitePCL.Batteries_V2.Init();
                _initialized = true;
            }
        }

        /// <summary>
        /// Builds a connection string without opening anything. Whitespace-only paths throw. A null
        /// or empty password leaves Password unset, so the database opens with no key.
        /// </summary>
        public static string CreateModernConnectionString(string dataSource, string password, bool pooling)
        {
            EnsureInitialized();

            if (String.IsNullOrWhiteSpace(dataSource))
            {
                throw new ArgumentException("The database path is empty.", "dataSource");
            }

            var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder();
            builder.DataSource = dataSource;
            builder.Pooling = pooling;
            if (!String.IsNullOrEmpty(password))
            {
                builder.Password = password;
            }

            return builder.ConnectionString;
        }

        /// <summary>
        /// Returns an open connection that has passed Probe, owned by the caller; on any failure
        /// the connection is disposed and the exception rethrown.
        /// </summary>
        public static Microsoft.Data.Sqlite.SqliteConnection OpenModern(string path, string password, bool pooling)
        {
            bool createChaCha20ForEmptyFile = !String.Equals(path, ":memory:", StringComparison.Ordinal) &&
                    (!File.Exists(path) || new FileInfo(path).Length == 0);
            string connectionString;
            if (createChaCha20ForEmptyFile)
            {
                // The cipher is chosen by a URI parameter, so the path is first made absolute and
                // turned into a file URI.
                string uri = new Uri(Path.GetFullPath(path)).AbsoluteUri + "?cipher=chacha20";
                connectionString = CreateModernConnectionString(uri, null, pooling);
            }
            else
            {
                connectionString = CreateModernConnectionString(path, password, pooling);
            }

            var connection = new Microsoft.Data.Sqlite.SqliteConnection(connectionString);
            try
            {
                connection.Open();

                // The key is applied right after Open and before Probe's first read, so the new
                // file is created under the chosen cipher and key; with an empty password it stays
                // unkeyed.
                if (createChaCha20ForEmptyFile && !String.IsNullOrEmpty(password))
                {
                    ApplyKey(connection, password);
                }

                // Probe reads sqlite_master, so a wrong key or cipher fails here inside the try,
                // not on the caller's first query.
                Probe(connection);
            }
            catch
            {
                connection.Dispose();
                throw;
            }

            return connection;
        }

        /// <summary>
        /// Overload for callers that do not need the detected format.
        /// </summary>
        public static Microsoft.Data.Sqlite.SqliteConnection OpenDetected(string path, string password)
        {
            DatabaseEncryptionFormat ignoredFormat;
            return OpenDetected(path, password, out ignoredFormat);
        }

        /// <summary>
        /// Tries the modern path first, then legacy RC4 with each page size in order, and returns
        /// the first connection that passes Probe, open and owned by the caller. A missing or empty
        /// file succeeds on the modern path as a new database.
        /// </summary>
        public static Microsoft.Data.Sqlite.SqliteConnection OpenDetected(string path, string password, out DatabaseEncryptionFormat format)
        {
            EnsureInitialized();

            Exception modernFailure;
            Microsoft.Data.Sqlite.SqliteConnection modern = TryOpenModern(path, password, out modernFailure);
            if (modern != null)
            {
                // Success on the modern path is reported as Plaintext when no password was given
                // and as ChaCha20-Poly1305 otherwise; the file bytes are not inspected.
                format = String.IsNullOrEmpty(password)
                    ? DatabaseEncryptionFormat.Plaintext
                    : DatabaseEncryptionFormat.ModernChaCha20Poly1305;
                return modern;
            }

            Exception legacyFailure = null;
            // 0 adds no legacy_page_size parameter, so the cipher uses its default; the explicit
            // sizes follow from smallest to largest.
            int[] legacyPageSizes = new int[] { 0, 1024, 2048, 4096, 8192, 16384, 32768, 65536 };
            foreach (int pageSize in legacyPageSizes)
            {
                Microsoft.Data.Sqlite.SqliteConnection legacy = TryOpenLegacy(path, password, pageSize, out legacyFailure);
                if (legacy != null)
                {
                    format = DatabaseEncryptionFormat.LegacySystemDataSQLiteRc4;
                    return legacy;
                }
            }

            // When every attempt fails, the inner exception is the one from the last legacy try,
            // page size 65536.
            throw new InvalidDataException("The database password is incorrect or the database format is unsupported.", legacyFailure ?? modernFailure);
        }

        /// <summary>
        /// Opens and at once closes a connection just to learn the format, so a wrong password
        /// throws the same InvalidDataException as OpenDetected.
        /// </summary>
        public static DatabaseEncryptionFormat DetectFormat(string path, string password)
        {
            DatabaseEncryptionFormat format;
            using (Microsoft.Data.Sqlite.SqliteConnection ignored = OpenDetected(path, password, out format)) { }
            return format;
        }

        /// <summary>
        /// Converts a legacy RC4 database at path to ChaCha20 under the same password. Returns
        /// false if it is already modern and true after a verified swap; a plaintext file throws.
        /// The live file is replaced only after the working copy has passed three integrity checks
        /// and the header test, so a failure before File.Replace leaves the original in place.
        /// </summary>
        public static bool EnsureModernDatabase(string path, string password, bool keepLegacyBackup)
        {
            if (String.IsNullOrEmpty(password))
            {
                throw new InvalidOperationException("An encrypted database requires a password.");
            }

            lock (MigrationSync)
            {
                DatabaseEncryptionFormat sourceFormat = DetectFormat(path, password);
                if (sourceFormat == DatabaseEncryptionFormat.ModernChaCha20Poly1305)
                {
                    return false;
                }

                if (sourceFormat != DatabaseEncryptionFormat.LegacySystemDataSQLiteRc4)
                {
                    throw new InvalidDataException("An unencrypted live database is not supported.");
                }

                string fullPath = Path.GetFullPath(path);
                // The working file sits beside the database with a random GUID in its name, e.g.
                // "app.db.crypto-migration.<32 hex digits>.tmp", so the swap stays in one
                // directory and no leftover from an earlier run is reused.
                string workingPath = Path.Combine(Path.GetDirectoryName(fullPath),
                    Path.GetFileName(fullPath) + ".crypto-migration." + Guid.NewGuid().ToString("N") + ".tmp");
                // The backup name is fixed before any work starts; CreateUniqueBackupPath handles
                // a name that is already taken.
                string backupPath = keepLegacyBackup ? CreateUniqueBackupPath(fullPath + ".legacy-rc4-backup") : null;

                try
                {
                    using (Microsoft.Data.Sqlite.SqliteConnection source = OpenLegacyDetected(fullPath, password))
                    {
                        PrepareSourceForBackup(source);

                        // The working path does not exist yet, so OpenModern creates a ChaCha20
                        // file keyed with the same password; with pooling off, disposing the
                        // connection really closes the file before the swap.
                        using (Microsoft.Data.Sqlite.SqliteConnection target = OpenModern(workingPath, password, false))
                        {
                            // The backup API writes valid SQLite pages through the target connection's
                            // encryption hooks. No attempt is made to encrypt raw database pages.
                            source.BackupDatabase(target);
                            // Checked once before and once after VACUUM, which rewrites the whole
                            // file through the target's cipher.
                            EnsureIntegrity(target);

                            using (Microsoft.Data.Sqlite.SqliteCommand vacuum = target.CreateCommand())
                            {
                                vacuum.CommandText = "VACUUM";
                                vacuum.ExecuteNonQuery();
                            }

                            EnsureIntegrity(target);
                        }
                    }

                    // A fresh connection proves the file reopens with the password after every
                    // earlier handle to it has been closed.
                    using (Microsoft.Data.Sqlite.SqliteConnection report = OpenModern(workingPath, password, false))
                    {
                        EnsureIntegrity(report);
                    }

                    // A file that starts with the plain SQLite header was written unencrypted, so
                    // the swap is refused.
                    if (HasPlaintextHeader(workingPath))
                    {
                        throw new InvalidDataException("The migrated database was not encrypted.");
                    }

                    // Pools are cleared before and after the swap so that no pooled connection
                    // keeps a handle on the old or the new file at this path.
                    Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                    if (keepLegacyBackup)
                    {
                        // File.Replace moves the working file over the live one and keeps the old
                        // RC4 file under backupPath; ignoreMetadataErrors is true in both
                        // branches.
                        File.Replace(workingPath, fullPath, backupPath, true);
                    }
                    else
                    {
                        File.Replace(workingPath, fullPath, null, true);
                    }
                    Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                    // WAL, shared-memory and journal files left over from the RC4 file do not
                    // belong to the new main file, so they are removed before it is opened.
                    DeleteSidecarFiles(fullPath);

                    // Final check of the new file at its real path.
                    using (Microsoft.Data.Sqlite.SqliteConnection verification = OpenModern(fullPath, password, false))
                    {
                        EnsureIntegrity(verification);
                    }

                    return true;
                }
                finally
                {
                    // After a successful Replace the working file no longer exists, so this only
                    // removes what a failed run left behind.
                    TryDelete(workingPath);
                }
            }
        }

        /// <summary>
        /// Writes a compacted, verified copy of a modern database to a new file under the same
        /// password; the source is opened only through OpenModern, with no legacy fallback. All
        /// argument checks run before the try, so a target that already existed is never deleted by
        /// the cleanup.
        /// </summary>
        public static void CreateRebuiltCopy(string sourcePath, string targetPath, string password)
        {
            if (String.IsNullOrWhiteSpace(sourcePath))
            {
                throw new ArgumentException("The source database path is empty.", "sourcePath");
            }

            if (String.IsNullOrWhiteSpace(targetPath))
            {
                throw new ArgumentException("The target database path is empty.", "targetPath");
            }

            if (String.IsNullOrEmpty(password))
            {
                throw new InvalidOperationException("An encrypted database requires a password.");
            }

            string fullSourcePath = Path.GetFullPath(sourcePath);
            string fullTargetPath = Path.GetFullPath(targetPath);
            // Paths are compared after GetFullPath and ignoring case, so "db.sqlite" and
            // ".\DB.SQLITE" count as the same file.
            if (String.Equals(fullSourcePath, fullTargetPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The rebuilt database must use a separate file.");
            }

            if (!File.Exists(fullSourcePath))
            {
                throw new FileNotFoundException("The source database is missing.", fullSourcePath);
            }

            // Because the target must not exist, OpenModern creates it as a new ChaCha20 file.
            if (File.Exists(fullTargetPath))
            {
                throw new IOException("The rebuilt database target already exists.");
            }

            try
            {
                using (Microsoft.Data.Sqlite.SqliteConnection source = OpenModern(fullSourcePath, password, false))
                using (Microsoft.Data.Sqlite.SqliteConnection target = OpenModern(fullTargetPath, password, false))
                {
                    source.BackupDatabase(target);
                    EnsureIntegrity(target);

                    using (Microsoft.Data.Sqlite.SqliteCommand vacuum = target.CreateCommand())
                    {
                        vacuum.CommandText = "VACUUM";
                        vacuum.ExecuteNonQuery();
                    }

                    EnsureIntegrity(target);
                }

                using (Microsoft.Data.Sqlite.SqliteConnection verification = OpenModern(fullTargetPath, password, false))
                {
                    EnsureIntegrity(verification);
                }

                if (HasPlaintextHeader(fullTargetPath))
                {
                    throw new InvalidDataException("The rebuilt database was not encrypted.");
                }
            }
            catch
            {
                // On any failure the partial target and its sidecar files are removed, then the
                // exception is rethrown.
                TryDelete(fullTargetPath);
                DeleteSidecarFiles(fullTargetPath);
                throw;
            }
        }

        public static void Rekey(Microsoft.Data.Sqlite.SqliteConnection connection, string newPassword)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }

            if (connection.State != ConnectionState.Open)
            {
                throw new InvalidOperationException("The database connection is not open.");
            }

            using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA rekey='" + (newPassword ?? String.Empty).Replace("'", "''") + "'";
                command.ExecuteNonQuery();
            }

            EnsureIntegrity(connection);
        }

        /// <summary>
        /// Reads the cipher library version from sqlite3mc_version() on a throwaway in-memory
        /// connection, formatted with the invariant culture.
        /// </summary>
        public static string GetEngineVersion()
        {
            EnsureInitialized();
            using (var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=:memory:"))
            {
                connection.Open();
                using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT sqlite3mc_version()";
                    return Convert.ToString(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Turns an OpenModern failure into a null result with the exception in failure, so
        /// OpenDetected can go on to the legacy attempts.
        /// </summary>
        private static Microsoft.Data.Sqlite.SqliteConnection TryOpenModern(string path, string password, out Exception failure)
        {
            Microsoft.Data.Sqlite.SqliteConnection connection = null;
            try
            {
                connection = OpenModern(path, password, false);
                failure = null;
                return connection;
            }
            catch (Exception ex)
            {
                if (connection != null)
                {
                    connection.Dispose();
                }

                failure = ex;
                return null;
            }
        }

        /// <summary>
        /// Makes one legacy attempt; if Open or Probe throws, the half-opened connection is
        /// disposed and null is returned with the exception in failure.
        /// </summary>
        private static Microsoft.Data.Sqlite.SqliteConnection TryOpenLegacy(string path, string password, int pageSize, out Exception failure)
        {
            Microsoft.Data.Sqlite.SqliteConnection connection = null;
            try
            {
                connection = new Microsoft.Data.Sqlite.SqliteConnection(CreateLegacyConnectionString(path, password, pageSize));
                connection.Open();
                Probe(connection);
                failure = null;
                return connection;
            }
            catch (Exception ex)
            {
                if (connection != null)
                {
                    connection.Dispose();
                }

                failure = ex;
                return null;
            }
        }

        /// <summary>
        /// Uses the same page-size order as OpenDetected without the modern attempt, for a file
        /// already known to be RC4.
        /// </summary>
        private static Microsoft.Data.Sqlite.SqliteConnection OpenLegacyDetected(string path, string password)
        {
            Exception lastFailure = null;
            int[] pageSizes = new int[] { 0, 1024, 2048, 4096, 8192, 16384, 32768, 65536 };
            foreach (int pageSize in pageSizes)
            {
                Microsoft.Data.Sqlite.SqliteConnection connection = TryOpenLegacy(path, password, pageSize, out lastFailure);
                if (connection != null)
                {
                    return connection;
                }
            }

            throw new InvalidDataException("The legacy RC4 database cannot be opened.", lastFailure);
        }

        private static string CreateLegacyConnectionString(string path, string password, int pageSize)
        {
            string uri = new Uri(Path.GetFullPath(path)).AbsoluteUri;
            uri = uri + "?cipher=rc4";
            if (pageSize > 0)
            {
                uri += "&legacy_page_size=" + pageSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder();
            builder.DataSource = uri;
            builder.Pooling = false;
            if (!String.IsNullOrEmpty(password))
            {
                builder.Password = password;
            }

            return builder.ConnectionString;
        }

        /// <summary>
        /// Reading sqlite_master forces the first page to be decoded, and that is where a wrong key
        /// or cipher shows up.
        /// </summary>
        private static void Probe(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM sqlite_master";
                command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Doubles single quotes so the password stays inside the SQL string literal; null is keyed
        /// as an empty string.
        /// </summary>
        private static void ApplyKey(Microsoft.Data.Sqlite.SqliteConnection connection, string password)
        {
            using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA key='" + (password ?? String.Empty).Replace("'", "''") + "'";
                command.ExecuteNonQuery();
            }
        }

        private static void PrepareSourceForBackup(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            // TRUNCATE checkpoints committed WAL pages into the main database. A source copied without its
            // sidecar files therefore remains complete and cannot leak a plaintext WAL into the target file.
            using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The first row of integrity_check is "ok" when no problem was found; any other first row,
        /// null included, throws.
        /// </summary>
        private static void EnsureIntegrity(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA integrity_check";
                string result = Convert.ToString(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
                if (!String.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The database failed SQLite's integrity check.");
                }
            }
        }

        /// <summary>
        /// If the preferred name is taken, a UTC timestamp to the second is appended, e.g.
        /// "app.db.legacy-rc4-backup.&lt;yyyyMMddHHmmss&gt;".
        /// </summary>
        private static string CreateUniqueBackupPath(string preferredPath)
        {
            if (!File.Exists(preferredPath))
            {
                return preferredPath;
            }

            return preferredPath + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Compares the first 16 bytes with the plain SQLite header, "SQLite format 3" followed by
        /// a NUL. A read shorter than 16 bytes counts as not plaintext.
        /// </summary>
        private static bool HasPlaintextHeader(string path)
        {
            byte[] expected = System.Text.Encoding.ASCII.GetBytes("SQLite format 3\0");
            byte[] actual = new byte[expected.Length];
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Read(actual, 0, actual.Length) != actual.Length)
                {
                    return false;
                }
            }

            for (int index = 0; index < expected.Length; index++)
            {
                if (actual[index] != expected[index])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// These are SQLite's fixed suffixes for the write-ahead log, its shared-memory index and
        /// the rollback journal.
        /// </summary>
        private static void DeleteSidecarFiles(string databasePath)
        {
            TryDelete(databasePath + "-wal");
            TryDelete(databasePath + "-shm");
            TryDelete(databasePath + "-journal");
        }

        /// <summary>
        /// A null or empty path is skipped, and errors are swallowed so that cleanup never hides
        /// the exception that caused it.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (!String.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // Best-effort cleanup.
            }
        }
    }
}
