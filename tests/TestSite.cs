using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CaldeRix;

namespace LicenseServer.Tests
{
    /// <summary>
    /// A temporary App_Data folder with a live database made from the shipped core schema.
    /// </summary>
    public sealed class TestSite : IDisposable
    {
        public const string Password = "test-password";

        public TestSite()
        {
            AppData = Path.Combine(Path.GetTempPath(), "ls-tests-" + Guid.NewGuid().ToString("N"), "App_Data");
            Directory.CreateDirectory(AppData);
            AppDomain.CurrentDomain.SetData("DataDirectory", AppData);
            DatabasePath = Path.Combine(AppData, "test.ildb");
            CreateDatabase(DatabasePath);
            File.WriteAllBytes(Path.Combine(AppData, "hash.pepper"), Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray());
            ForgetLoadedSettings();
            AccessManagerSecurity.InvalidateSchema();
            DatabaseSchemaManager.InvalidateReadyState();
            ServiceEndpointManager.InvalidateSchema();
            SystemHealthService.Invalidate();
        }

        /// <summary>
        /// Drops the installation settings that the process keeps once loaded.
        /// </summary>
        public static void ForgetLoadedSettings()
        {
            typeof(InstallationSettings).GetField("_cached", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>
        /// Makes an encrypted database at the path from the shipped core schema.
        /// </summary>
        public static void CreateDatabase(string path)
        {
            using (DataBase db = new DataBase(path, Password))
            {
                db.ExecuteNonQuery(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CoreSchema.sql")));
            }
        }

        /// <summary>
        /// Saves installation settings for this site, with its project file, an administrator
        /// and a default project, the way setup leaves a complete installation.
        /// </summary>
        public TestSite Install()
        {
            File.WriteAllText(Path.Combine(AppData, ProjectFile), "project");
            InstallationSettings.Save(InstallationSettings.Create("test.ildb", Password, ProjectFile, "hash.pepper"),
                InstallationProtectionMode.ServerBound);
            using (DataBase db = new DataBase(DatabasePath, Password))
            {
                db.ExecuteNonQuery("INSERT INTO [Project] ([ProjectID], [Name], [ProjectFilePath], [IsDefault]) VALUES ('pr', 'Main', @path, 1)",
                    new Microsoft.Data.Sqlite.SqliteParameter("@path", ProjectFile));
                var users = new AccessManager(db);
                AccessManagerItem admin = users.AddAccessManagerItem();
                admin.UserName = "admin";
                admin.Password = AccessManagerSecurity.CreateStoredPasswordHash("admin-password");
                users.Save();
            }
            return this;
        }

        public const string ProjectFile = "IntelliLockProject_test.ilproj";

        public string AppData { get; private set; }
        public string DatabasePath { get; private set; }

        public void Dispose()
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(Path.GetDirectoryName(AppData), true); } catch (IOException) { }
        }
    }
}
