using System;
using System.IO;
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
            using (DataBase db = new DataBase(DatabasePath, Password))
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
