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
            typeof(InstallationSettings).GetField("_cached", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            AccessManagerSecurity.InvalidateSchema();
            DatabaseSchemaManager.InvalidateReadyState();
            ServiceEndpointManager.InvalidateSchema();
            SystemHealthService.Invalidate();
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

        public string AppData { get; private set; }
        public string DatabasePath { get; private set; }

        public void Dispose()
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(Path.GetDirectoryName(AppData), true); } catch (IOException) { }
        }
    }
}
