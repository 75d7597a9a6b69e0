/*
 * During Page_Init, finds the database file in the App_Data directory from the il_db_filename
 * setting and creates it if it is missing. It then points LicenseSource at the file through
 * DatabaseProvider's provider name. A short-lived DataBase is opened to update the data source and
 * to build LicenseGrid's columns from the License table's schema.
 */
using System;
using System.IO;
using System.Web.UI;
using CaldeRix;

/// <summary>
/// Shows the License table of the live database in a CompleteGridView. A missing database is
/// made from the shipped core schema with thirty demonstration licenses.
/// </summary>
public partial class ExamplePage : Page
{
    protected void Page_Init(object sender, EventArgs e)
    {
        string fileName = ConfigurationHelper.GetAppSetting("il_db_filename");
        string password = ConfigurationHelper.GetAppSetting("dbpassword");
        string path = Path.Combine(InstallationSettings.GetAppDataDirectory(), fileName);
        if (!File.Exists(path))
        {
            // Creation runs before the connection string is set, so on the first request the file
            // is written and then bound.
            CreateDatabase(path, password);
        }

        LicenseSource.ConnectionString = DBHelper.GenerateConnectionString(fileName, password);
        LicenseSource.ProviderName = DB.DatabaseProvider.ProviderInvariantName;
        // This connection serves only the schema work and is closed at once. The grid's rows are
        // read later through LicenseSource.
        using (DataBase db = DBHelper.GetDataBase())
        {
            DBHelper.UpdateDataSource(LicenseSource, db, "License");
            DbViewHelper.BuildGridColumns(LicenseGrid, db, new DbViewDefinition("License", null));
        }
    }

    private void CreateDatabase(string path, string password)
    {
        using (DataBase db = new DataBase(path, password))
        {
            // The whole schema script runs as one command text.
            db.ExecuteNonQuery(File.ReadAllText(Server.MapPath("~/bin/CoreSchema.sql")));
            Licenses licenses = new Licenses(db);
            // The loop counter drives every field. For i = 12 the license is "L012" with customer
            // "C2", type Trial (12 % 3 == 0), blocked (12 % 4 == 0), not never-expiring, comment
            // "demo", created twelve days after the start date and expiring one year after
            // creation.
            for (int i = 1; i <= 30; i++)
            {
                License license = licenses.New();
                license.LicenseID = "L" + i.ToString("000");
                license.CustomerID = "C" + (i % 5).ToString();
                license.LicenseType = i % 3 == 0 ? "Trial" : i % 3 == 1 ? "Full" : "Site";
                license.CreationDate = new DateTime(2024, 1, 1).AddDays(i);
                license.ExpirationDate = license.CreationDate.AddYears(1);
                license.IsBlocked = i % 4 == 0;
                license.NeverExpires = i % 5 == 0;
                license.Comments = i <= 25 ? "demo" : "archived";
            }
            // Save runs once, after all thirty licenses are filled in.
            licenses.Save();
        }
    }
}
