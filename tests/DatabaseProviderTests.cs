/*
 * Checks how DatabaseProvider handles encrypted SQLite files at the file level. A new file is
 * written in the ChaCha20-Poly1305 format and opens only with its password; it can be rekeyed and
 * copied. A file in the legacy RC4 format is converted in place. Small helpers run SQL on a raw
 * SqliteConnection, count the rows of the test table T, and test the file's first bytes for the
 * plain SQLite header. Another helper looks through /proc/self/fd for open handles, which ties
 * these tests to Linux.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using DB;
using Microsoft.Data.Sqlite;
using Xunit;

namespace LicenseServer.Tests
{
    public class DatabaseProviderTests
    {
        /// <summary>
        /// An unencrypted SQLite file starts with this 16-byte header; an encrypted file must not.
        /// </summary>
        static bool HasPlainHeader(string path)
        {
            return Encoding.ASCII.GetString(File.ReadAllBytes(path).Take(16).ToArray()) == "SQLite format 3\0";
        }

        static void Execute(SqliteConnection connection, string sql)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        static long Count(SqliteConnection connection)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM [T]";
                return (long)command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Used to resolve each /proc/self/fd entry, which is a symbolic link to the open file.
        /// </summary>
        [DllImport("libc")]
        static extern long readlink(string path, byte[] buffer, long size);

        /// <summary>
        /// Whether this process holds the file open, read from the links in /proc/self/fd.
        /// </summary>
        static bool IsOpen(string path)
        {
            // readlink writes no terminating NUL, so only the returned length of the buffer is
            // decoded and compared.
            var target = new byte[4096];
            return Directory.GetFiles("/proc/self/fd").Any(fd =>
            {
                // A failed call returns -1, which the length check treats as no match.
                long length = readlink(fd, target, target.Length);
                return length > 0 && Encoding.UTF8.GetString(target, 0, (int)length) == path;
            });
        }

        [Fact]
        public void NewFileIsEncryptedOpensWithItsPasswordOnlyAndRekeys()
        {
            using (var site = new TestSite())
            {
                string path = Path.Combine(site.AppData, "new.db");
                using (SqliteConnection connection = DatabaseProvider.OpenModern(path, "first", false))
                {
                    Execute(connection, "CREATE TABLE [T] ([A] TEXT); INSERT INTO [T] VALUES ('x')");
                }
                Assert.False(HasPlainHeader(path));
                Assert.Equal(DatabaseEncryptionFormat.ModernChaCha20Poly1305, DatabaseProvider.DetectFormat(path, "first"));
                // Both a wrong password and an empty one must be reported as InvalidDataException.
                Assert.Throws<InvalidDataException>(() => DatabaseProvider.OpenDetected(path, "wrong"));
                Assert.Throws<InvalidDataException>(() => DatabaseProvider.OpenDetected(path, ""));
                // The failed attempts must not leave a handle to the file open.
                Assert.False(IsOpen(path));

                using (SqliteConnection connection = DatabaseProvider.OpenDetected(path, "first"))
                {
                    // After the rekey, only the new password opens the file.
                    DatabaseProvider.Rekey(connection, "second");
                }
                Assert.Throws<InvalidDataException>(() => DatabaseProvider.OpenDetected(path, "first"));

                string copy = Path.Combine(site.AppData, "copy.db");
                // The rebuilt copy must also be encrypted, must open with the same password, and
                // must keep the single row.
                DatabaseProvider.CreateRebuiltCopy(path, copy, "second");
                Assert.False(HasPlainHeader(copy));
                using (SqliteConnection connection = DatabaseProvider.OpenModern(copy, "second", false))
                {
                    Assert.Equal(1, Count(connection));
                }
                // Copying a file onto itself is refused. Copying onto a target that exists, here
                // the copy made above, fails with IOException.
                Assert.Throws<InvalidOperationException>(() => DatabaseProvider.CreateRebuiltCopy(path, path, "second"));
                Assert.Throws<IOException>(() => DatabaseProvider.CreateRebuiltCopy(path, copy, "second"));
                // The engine's version text must mention Multiple Ciphers.
                Assert.Contains("Multiple Ciphers", DatabaseProvider.GetEngineVersion());
            }
        }

        [Fact]
        public void LegacyRc4DatabaseIsConvertedInPlaceKeepingABackup()
        {
            using (var site = new TestSite())
            {
                string path = Path.Combine(site.AppData, "legacy.db");
                // Builds an RC4 file through the cipher URI parameter. Pooling=False makes closing
                // the connection release the file before the provider reads it.
                using (var legacy = new SqliteConnection("Data Source=" + new Uri(path).AbsoluteUri + "?cipher=rc4;Password=pw;Pooling=False"))
                {
                    legacy.Open();
                    Execute(legacy, "CREATE TABLE [T] ([A] TEXT); INSERT INTO [T] VALUES ('x'), ('y')");
                }
                Assert.Equal(DatabaseEncryptionFormat.LegacySystemDataSQLiteRc4, DatabaseProvider.DetectFormat(path, "pw"));

                // EnsureModernDatabase returns true when it converts. The file is then modern,
                // keeps both rows, and leaves the old file beside it under the backup name.
                Assert.True(DatabaseProvider.EnsureModernDatabase(path, "pw", true));
                Assert.Equal(DatabaseEncryptionFormat.ModernChaCha20Poly1305, DatabaseProvider.DetectFormat(path, "pw"));
                Assert.True(File.Exists(path + ".legacy-rc4-backup"));
                using (SqliteConnection connection = DatabaseProvider.OpenModern(path, "pw", false))
                {
                    Assert.Equal(2, Count(connection));
                }
                // On a file that is already modern, nothing is converted and the call returns
                // false.
                Assert.False(DatabaseProvider.EnsureModernDatabase(path, "pw", true));
            }
        }
    }
}
