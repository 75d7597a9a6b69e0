/*
 * Tests the schema manager and the legacy migrator against password-protected database files in
 * the test site's App_Data. Execute and Scalar each open a DataBase on a path, run one batch and
 * dispose it. MakeClassic builds a small database in the old layout, with one row in each main
 * table, two users and a custom table. The tests check that Inspect tells the layouts apart, that
 * import validation refuses a database with no administrator or project or with a project path
 * outside App_Data, that upgrades reach version 6, and that a classic database is merged into the
 * live one.
 */
using System;
using System.IO;
using System.Linq;
using CaldeRix;
using Xunit;

namespace LicenseServer.Tests
{
    public class SchemaTests
    {
        /// <summary>
        /// Each helper call opens and disposes its own connection, so its statements have finished
        /// before the code under test opens the same file.
        /// </summary>
        static void Execute(string path, string sql)
        {
            using (DataBase db = new DataBase(path, TestSite.Password))
            {
                db.ExecuteNonQuery(sql);
            }
        }

        static object Scalar(string path, string sql)
        {
            using (DataBase db = new DataBase(path, TestSite.Password))
            {
                return db.ExecuteScalar(sql);
            }
        }

        /// <summary>
        /// Used wherever a database needs to contain a management administrator.
        /// </summary>
        const string AddAdministrator = "INSERT INTO [AccessManager] ([AccessID], [UserName], [Password]) VALUES ('a1', 'admin', 'secret');";

        /// <summary>
        /// The classic layout has no Project or License table, keeps its licenses in LicenseTrack
        /// and carries an extra Notes table. AccessManager holds clerk and ADMIN, and ADMIN differs
        /// only in case from the admin user added to the live database in the import test.
        /// </summary>
        static string MakeClassic(TestSite site)
        {
            string path = Path.Combine(site.AppData, "classic.db");
            Execute(path,
                "CREATE TABLE [Customer] ([CustomerID] TEXT PRIMARY KEY, [FirstName] TEXT, [LastName] TEXT);" +
                "CREATE TABLE [Product] ([ProductID] TEXT PRIMARY KEY, [ProductName] TEXT, [AssociatedMasterKey] TEXT);" +
                "CREATE TABLE [Sale] ([SaleID] TEXT PRIMARY KEY, [CustomerID] TEXT, [ProductID] TEXT, [Date] DATETIME, [Price] DECIMAL, [Quantity] INTEGER);" +
                "CREATE TABLE [LicenseTrack] ([LicenseTrackID] TEXT PRIMARY KEY, [CustomerID] TEXT, [ProductID] TEXT, [CreationDate] DATETIME, [ExpirationDate] DATETIME, [BlockLicense] BOOLEAN, [Comments] TEXT);" +
                "CREATE TABLE [MachineTrack] ([MachineTrackID] TEXT PRIMARY KEY, [HardwareID] TEXT);" +
                "CREATE TABLE [FloatingLicense] ([FloatingLicenseID] TEXT PRIMARY KEY, [CustomerID] TEXT, [ProductID] TEXT, [Blocked] BOOLEAN);" +
                "CREATE TABLE [AccessManager] ([AccessID] TEXT PRIMARY KEY, [UserName] TEXT, [Password] TEXT);" +
                "CREATE TABLE [Notes] ([NoteID] INTEGER PRIMARY KEY, [Text] TEXT);" +
                "INSERT INTO [Customer] VALUES ('c1', 'Ann', 'Lee');" +
                "INSERT INTO [Product] VALUES ('p1', 'Tool', 'KEY');" +
                "INSERT INTO [Sale] VALUES ('s1', 'c1', 'p1', '2020-01-02', 10.5, 2);" +
                "INSERT INTO [LicenseTrack] VALUES ('l1', 'c1', 'p1', '2020-01-02', '2030-01-02', 0, 'old');" +
                "INSERT INTO [FloatingLicense] VALUES ('f1', 'c1', 'p1', 1);" +
                "INSERT INTO [AccessManager] VALUES ('u1', 'clerk', 'pw'), ('u2', 'ADMIN', 'pw');" +
                "INSERT INTO [Notes] VALUES (1, 'kept');");
            return path;
        }

        [Fact]
        public void InspectTellsCurrentClassicAndUnsupportedApart()
        {
            using (var site = new TestSite())
            {
                // The test site's own database counts as Current and MakeClassic's file as
                // ClassicLegacy. A file with only an unknown table is Unsupported, and the problem
                // text names AccessManager as the missing table.
                Assert.Equal(IntelliLockDatabaseKind.Current, DatabaseSchemaManager.Inspect(site.DatabasePath, TestSite.Password).Kind);
                Assert.Equal(IntelliLockDatabaseKind.ClassicLegacy, DatabaseSchemaManager.Inspect(MakeClassic(site), TestSite.Password).Kind);

                string other = Path.Combine(site.AppData, "other.db");
                Execute(other, "CREATE TABLE [Something] ([ID] TEXT)");
                IntelliLockDatabaseInspection inspection = DatabaseSchemaManager.Inspect(other, TestSite.Password);
                Assert.Equal(IntelliLockDatabaseKind.Unsupported, inspection.Kind);
                Assert.Equal("Required database table 'AccessManager' is missing.", inspection.Problem);
            }
        }

        [Fact]
        public void ValidateCurrentDatabaseRefusesMissingAdministratorProjectAndEscapingPath()
        {
            using (var site = new TestSite())
            {
                // Record.Exception returns null when validation passes, so validate() yields null
                // for an accepted database and the exception message otherwise. Each later step
                // fixes one problem so that the next message appears.
                Func<string> validate = () => Record.Exception(() =>
                    DatabaseSchemaManager.ValidateCurrentDatabase(site.DatabasePath, TestSite.Password, true, true))?.Message;

                Assert.Equal("The database contains no management administrator and cannot be imported safely.", validate());
                Execute(site.DatabasePath, AddAdministrator);
                Assert.Equal("The database contains no license project and cannot be imported safely.", validate());
                // A relative path that climbs out of App_Data with ../ is refused. Changing it to
                // p.ilproj and creating that file lets validation pass.
                Execute(site.DatabasePath, "INSERT INTO [Project] ([ProjectID], [Name], [ProjectFilePath]) VALUES ('pr', 'P', '../outside.ilproj')");
                Assert.Equal("A project file path escapes App_Data.", validate());
                Execute(site.DatabasePath, "UPDATE [Project] SET [ProjectFilePath]='p.ilproj'");
                File.WriteAllText(Path.Combine(site.AppData, "p.ilproj"), "project");
                Assert.Null(validate());
            }
        }

        [Fact]
        public void EnsureCurrentVersionUpgradesAnOlderDatabaseAndStampsVersionSix()
        {
            using (var site = new TestSite())
            {
                // NeverExpires is dropped, so the upgrade has to restore it, and l2 reads 0
                // afterwards. Customer c2 with product p2 matches two licenses, so f2 cannot be
                // linked, while f1 matches only l1. The single LicenseTrack row is the one
                // tracking row the upgrade removes.
                Execute(site.DatabasePath,
                    "ALTER TABLE [License] DROP COLUMN [NeverExpires];" +
                    "INSERT INTO [License] ([LicenseID], [CustomerID], [ProductID]) VALUES ('l1', 'c1', 'p1'), ('l2', 'c2', 'p2'), ('l3', 'c2', 'p2');" +
                    "INSERT INTO [FloatingLicense] ([FloatingLicenseID], [CustomerID], [ProductID], [Blocked]) VALUES ('f1', 'c1', 'p1', 1), ('f2', 'c2', 'p2', 0);" +
                    "INSERT INTO [LicenseTrack] ([LicenseTrackID], [LicenseID]) VALUES ('l1', 'l1');");

                DatabaseSchemaUpgradeResult result = DatabaseSchemaManager.EnsureCurrentVersion(site.DatabasePath, TestSite.Password);
                Assert.Equal(1, result.LinkedFloatingLicenses);
                Assert.Equal(1, result.UnresolvedFloatingLicenses);
                Assert.Equal(1, result.RemovedLegacyTrackingRows);
                Assert.Equal("1 floating license could not be linked to a unique license. Review Floating Licenses and System Health.", result.GetWarningSummary());

                // The version is read back as a long. f1 now points at l1, and its Blocked value
                // of 1 appears in l1's IsBlocked.
                Assert.Equal(6L, Scalar(site.DatabasePath, "PRAGMA user_version"));
                Assert.Equal("l1", Scalar(site.DatabasePath, "SELECT [LicenseID] FROM [FloatingLicense] WHERE [FloatingLicenseID]='f1'"));
                Assert.Equal(1L, Scalar(site.DatabasePath, "SELECT [IsBlocked] FROM [License] WHERE [LicenseID]='l1'"));
                Assert.Equal(0L, Scalar(site.DatabasePath, "SELECT [NeverExpires] FROM [License] WHERE [LicenseID]='l2'"));
                Assert.Equal(0L, Scalar(site.DatabasePath, "SELECT COUNT(*) FROM [LicenseTrack]"));
                Assert.Equal(6, DatabaseSchemaManager.Inspect(site.DatabasePath, TestSite.Password).SchemaVersion);
                // A fresh result with nothing to report gives an empty summary, while one
                // unresolved link produced the single warning above.
                Assert.Equal(string.Empty, new DatabaseSchemaUpgradeResult().GetWarningSummary());
            }
        }

        [Fact]
        public void EnsureReadyVersionsTheLiveDatabaseThroughTheDataLayer()
        {
            using (var site = new TestSite())
            {
                // With a table dropped, EnsureReady must recreate it with one row and write
                // version 6 both to user_version and to DatabaseMetadata, together with the
                // current pepper fingerprint.
                Execute(site.DatabasePath, "DROP TABLE [LicenseTrackingSettings]");
                DatabaseSchemaManager.EnsureReady();
                Assert.Equal(6L, Scalar(site.DatabasePath, "PRAGMA user_version"));
                Assert.Equal(6L, Scalar(site.DatabasePath, "SELECT [SchemaVersion] FROM [DatabaseMetadata]"));
                Assert.Equal(DatabaseSchemaManager.GetCurrentPepperFingerprint(), Scalar(site.DatabasePath, "SELECT [PasswordPepperFingerprint] FROM [DatabaseMetadata]"));
                Assert.Equal(1L, Scalar(site.DatabasePath, "SELECT COUNT(*) FROM [LicenseTrackingSettings]"));
            }
        }

        [Fact]
        public void ClassicDatabaseIsImportedIntoTheLiveDatabase()
        {
            using (var site = new TestSite())
            {
                // The live database gets an administrator, a default project pr and a customer
                // 'replaced'. After migration only c1 remains, and the imported product is
                // assigned to project pr.
                Execute(site.DatabasePath, AddAdministrator +
                    "INSERT INTO [Project] ([ProjectID], [Name], [ProjectFilePath], [IsDefault]) VALUES ('pr', 'P', 'p.ilproj', 1);" +
                    "INSERT INTO [Customer] ([CustomerID]) VALUES ('replaced');");

                LegacyDatabaseMigrationResult result = LegacyDatabaseMigrator.Migrate(MakeClassic(site), TestSite.Password, site.DatabasePath, TestSite.Password);

                Assert.Equal(1, result.Customers);
                Assert.Equal(1, result.Licenses);
                Assert.Equal(1, result.LinkedFloatingLicenses);
                Assert.Equal(1, result.ImportedUsers);
                Assert.Equal(1, result.SkippedUsers);
                Assert.Equal(1, result.CustomRows);
                Assert.StartsWith("Legacy database detected and migrated to schema version 6. Imported: 1 customers, 1 products, 1 licenses, 1 floating licenses, 1 sales and 1 custom-table rows.", result.ToSummary());

                Assert.Equal("c1", Scalar(site.DatabasePath, "SELECT group_concat([CustomerID]) FROM [Customer]"));
                Assert.Equal("pr", Scalar(site.DatabasePath, "SELECT [ProjectID] FROM [Product]"));
                // TotalPrice is the classic Price times Quantity: 10.5 × 2 = 21.0.
                Assert.Equal(21.0, Convert.ToDouble(Scalar(site.DatabasePath, "SELECT [TotalPrice] FROM [Sale]")));
                Assert.Equal("kept", Scalar(site.DatabasePath, "SELECT [Text] FROM [Notes]"));
                // The clerk's stored password must be accepted by VerifyPassword for the original
                // pw.
                string stored = (string)Scalar(site.DatabasePath, "SELECT [Password] FROM [AccessManager] WHERE [UserName]='clerk'");
                Assert.True(AccessManagerSecurity.VerifyPassword(stored, "pw"));
                // Running the migrator with the already current live database as its source throws
                // InvalidDataException.
                Assert.Throws<InvalidDataException>(() => LegacyDatabaseMigrator.Migrate(site.DatabasePath, TestSite.Password, site.DatabasePath, TestSite.Password));
            }
        }
    }
}
