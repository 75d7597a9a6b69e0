/*
 * Static helpers that insert rows, add and remove table columns, and build an ASP.NET
 * SqlDataSource whose SELECT, INSERT, UPDATE and DELETE commands cover every column of a table.
 * Several helpers open their own database through GetDataBase, which reads the file name and
 * password from application settings, calls EnsureModernDatabase and returns a DataBase that the
 * caller disposes. Data sources get their connection string from GenerateConnectionString. Their
 * parameters are added under raw column names and renamed to encoded placeholders by
 * RenameCommandParameters each time a command runs. TableManagementPolicy separately classifies
 * table names as internal or built-in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DB;

/// <summary>
/// Classifies table names. A null or empty name is neither internal nor built-in.
/// </summary>
public static class TableManagementPolicy
{
    /// Tables used internally by the application
    private static readonly HashSet<string> InternalTables =
        new HashSet<string>(
            new string[]
            {
                "AccessManager",
                "LoginThrottle",
                "MachineTrack",
                "Service",
                "LicenseTrackingSettings",
                "DatabaseMetadata",
                "LicensingServiceProfile",
                "LicensingServiceLegacyBinding",
                "CommerceProfile",
                "CommerceProductMap",
                "CommerceEvent",
                "CommerceFulfillment",
                "CommerceEmailSettings",
                "CommerceEmailOutbox"
            },
            StringComparer.OrdinalIgnoreCase);
    /// Built-in licensing tables
    private static readonly HashSet<string> BuiltInTables =
        new HashSet<string>(
            new string[]
            {
                "Customer",
                "FloatingLicense",
                "License",
                "LicenseTrack",
                "Product",
                "Project",
                "Sale"
            },
            StringComparer.OrdinalIgnoreCase);

    public static bool IsInternalTable(string tableName)
    {
        return !string.IsNullOrEmpty(tableName) && InternalTables.Contains(tableName);
    }

    public static bool IsBuiltInTable(string tableName)
    {
        // Internal tables also count as built-in, so IsBuiltInTable("Service") is true while
        // IsInternalTable("Customer") is false. Both lookups ignore case.
        return !string.IsNullOrEmpty(tableName)
            && (InternalTables.Contains(tableName) || BuiltInTables.Contains(tableName));
    }
}
public class DBHelper
{
    /// <summary>
    /// Inserts one row into the configured database and returns the value of its primary key column.
    /// </summary>
    public static object InsertRow(string tableName, IDictionary<string, object> values)
    {
        // The opened database is disposed when the insert returns or throws. The overload below
        // works on a database the caller owns.
        using (CaldeRix.DataBase db = GetDataBase())
        {
            return InsertRow(db, tableName, values);
        }
    }

    /// <summary>
    /// Inserts one row into the given database and returns the value of its primary key column.
    /// </summary>
    public static object InsertRow(CaldeRix.DataBase database, string tableName, IDictionary<string, object> values)
    {
        if (database == null) throw new ArgumentNullException("database");
        if (string.IsNullOrWhiteSpace(tableName)) throw new ArgumentException("The table name is empty.", "tableName");
        if (values == null) throw new ArgumentNullException("values");

        CaldeRix.Table table = database.GetTable(tableName);
        CaldeRix.TableRow row = table.New();
        foreach (KeyValuePair<string, object> value in values)
        {
            if (string.IsNullOrWhiteSpace(value.Key)) throw new ArgumentException("A column name is empty.", "values");
            // A null value is stored as DBNull.Value. Columns left out of values are not set on
            // the new row.
            row.Set(value.Key, value.Value ?? DBNull.Value);
        }

        table.Save();
        // The key is read only after Save, so the result is whatever the row holds once it has
        // been saved.
        return row.GetObject(table.PrimaryKeyColumn);
    }
    public static String GetPrimaryColumnName(CaldeRix.DataBase db, String tablename)
    {
        // Returns the first column marked as primary key, in GetColumns order, or null when none
        // is marked.
        String primaryName = null;
        foreach (CaldeRix.ILDBColumn col in db.GetColumns(tablename))
        {
            if (col.IsPrimaryKey)
            {
                primaryName = col.Name;
                break;
            }
        }
        return primaryName;
    }

    public static void UpdateDataSource(System.Web.UI.WebControls.SqlDataSource datasource, CaldeRix.DataBase db, String tablename)
    {
        List<CaldeRix.ILDBColumn> cols = db.GetColumns(tablename);
        // DELETE and UPDATE match rows on the first primary key column found, so the table needs
        // one.
        CaldeRix.ILDBColumn primaryKeyColumn = null;
        foreach (CaldeRix.ILDBColumn col in cols)
        {
            if (col.IsPrimaryKey)
            {
                primaryKeyColumn = col;
                break;
            }
        }

        // Table and column names go into the SQL text inside square brackets. Each value is bound
        // through a placeholder from GetParameterName.
        datasource.DeleteCommand = "DELETE FROM [" + tablename + "] WHERE [" + primaryKeyColumn.Name + "] = " + GetParameterName(primaryKeyColumn.Name);

        int count = 0;
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        // INSERT lists every column, the primary key included, with the placeholders in the same
        // order as the column list.
        sb.Append("INSERT INTO [" + tablename + "] (");
        foreach (CaldeRix.ILDBColumn col in cols)
        {
            if (count > 0)
            {
                sb.Append(", ");
            }
            sb.Append("[" + col.Name + "]");
            count++;
        }
        sb.Append(") VALUES (");
        count = 0;
        foreach (CaldeRix.ILDBColumn col in cols)
        {
            if (count > 0)
            {
                sb.Append(", ");
            }
            sb.Append(GetParameterName(col.Name));
            count++;
        }
        sb.Append(")");
        datasource.InsertCommand = sb.ToString();

        count = 0;
        sb = new System.Text.StringBuilder();
        sb.Append("SELECT ");
        foreach (CaldeRix.ILDBColumn col in cols)
        {
            if (count > 0)
            {
                sb.Append(", ");
            }
            sb.Append("[" + col.Name + "]");
            count++;
        }
        sb.Append(" FROM [" + tablename + "]");
        datasource.SelectCommand = sb.ToString();

        count = 0;
        sb = new System.Text.StringBuilder();
        // UPDATE sets every column and matches the row on the primary key placeholder, so that
        // placeholder appears in both SET and WHERE.
        sb.Append("UPDATE [" + tablename + "] SET ");
        foreach (CaldeRix.ILDBColumn col in cols)
        {
            if (count > 0)
            {
                sb.Append(", ");
            }
            sb.Append("[" + col.Name + "] = " + GetParameterName(col.Name));
            count++;
        }
        sb.Append(" WHERE [" + primaryKeyColumn.Name + "] = " + GetParameterName(primaryKeyColumn.Name));
        datasource.UpdateCommand = sb.ToString();

        // Parameters are added under the raw column names, and the handlers attached below rename
        // them when each command runs. Example: column "Order Date" gets parameter "Order Date",
        // which is renamed to "@Order_x0020_Date" to match the command text.
        datasource.DeleteParameters.Add(primaryKeyColumn.Name, GetDBType(primaryKeyColumn.ColumnType), "");
        foreach (CaldeRix.ILDBColumn col in cols)
        {
            datasource.InsertParameters.Add(col.Name, GetDBType(col.ColumnType), "");
            datasource.UpdateParameters.Add(col.Name, GetDBType(col.ColumnType), "");
        }
        // One handler serves all three events, because only the parameter names need changing.
        datasource.Inserting += RenameCommandParameters;
        datasource.Updating += RenameCommandParameters;
        datasource.Deleting += RenameCommandParameters;
    }

    /// <summary>
    /// The placeholder of a column's command parameter. A character that a parameter name cannot
    /// hold is written as _xHHHH_, so that every column name gives a valid placeholder of its own.
    /// </summary>
    internal static String GetParameterName(String columnName)
    {
        // \W matches any non-word character, and each match becomes its code as four hex digits.
        // Example: a space becomes _x0020_, so "Unit-Price" becomes "@Unit_x002D_Price".
        return "@" + System.Text.RegularExpressions.Regex.Replace(columnName, "\\W",
            m => "_x" + ((int)m.Value[0]).ToString("X4") + "_");
    }

    /// <summary>
    /// The data source names each command parameter after its column; this gives it the name of
    /// the column's placeholder.
    /// </summary>
    internal static void RenameCommandParameters(object sender, System.Web.UI.WebControls.SqlDataSourceCommandEventArgs e)
    {
        foreach (System.Data.Common.DbParameter parameter in e.Command.Parameters)
        {
            // A leading '@' is stripped first, so a name with or without it maps to the same
            // placeholder. An already encoded name such as "@Order_x0020_Date" has no non-word
            // characters and stays unchanged.
            parameter.ParameterName = GetParameterName(parameter.ParameterName.TrimStart('@'));
        }
    }

    public static void AddColumn(String tablename, String columnname, String columntype)
    {
        if (string.IsNullOrWhiteSpace(tablename))
        {
            throw new ArgumentException("Please select a table.", "tablename");
        }
        if (string.IsNullOrWhiteSpace(columnname))
        {
            throw new ArgumentException("Please enter a column name.", "columnname");
        }

        CaldeRix.ColumnType columnType;
        // The parse ignores case. IsDefined is still needed because Enum.TryParse also accepts
        // numeric strings such as "99" that name no member.
        if (!Enum.TryParse(
                columntype,
                true,
                out columnType) ||
            !Enum.IsDefined(typeof(CaldeRix.ColumnType), columnType))
        {
            throw new ArgumentException("Please select a valid column type.", "columntype");
        }

        using (CaldeRix.DataBase db = GetDataBase())
        {
            // The duplicate check ignores case, so "Email" is refused when "email" already exists.
            foreach (CaldeRix.ILDBColumn existing in db.GetColumns(tablename))
            {
                if (string.Equals(existing.Name, columnname, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("A column with this name already exists.");
                }
            }
            db.AddColumnToTable(tablename, new CaldeRix.ILDBColumn(columnname, columnType));
        }
    }

    public static System.Web.UI.WebControls.SqlDataSource GenerateDataSource(String tablename)
    {
        System.Web.UI.WebControls.SqlDataSource ds = new System.Web.UI.WebControls.SqlDataSource();
        // Both overloads give the control this fixed ID and the Microsoft.Data.Sqlite provider.
        ds.ID = "SqlDataSource2";
        // The file name and password come from application settings. The database used to read the
        // columns is opened and disposed here.
        ds.ConnectionString = GenerateConnectionString(ConfigurationHelper.GetAppSetting("il_db_filename"), ConfigurationHelper.GetAppSetting("dbpassword"));
        ds.ProviderName = "Microsoft.Data.Sqlite";
        using (CaldeRix.DataBase db = GetDataBase())
        {
            UpdateDataSource(ds, db, tablename);
        }
        return ds;
    }

    public static System.Web.UI.WebControls.SqlDataSource GenerateDataSource(String dblocation, CaldeRix.DataBase db, String tablename)
    {
        System.Web.UI.WebControls.SqlDataSource ds = new System.Web.UI.WebControls.SqlDataSource();
        ds.ID = "SqlDataSource2";
        // Uses the caller's location and database. db is not disposed here and stays owned by the
        // caller.
        ds.ConnectionString = GenerateConnectionString(dblocation, ConfigurationHelper.GetAppSetting("dbpassword"));
        ds.ProviderName = "Microsoft.Data.Sqlite";
        UpdateDataSource(ds, db, tablename);
        return ds;
    }

    public static void RemoveColumn(String tablename, String columnname)
    {
        if (string.IsNullOrWhiteSpace(tablename))
        {
            throw new ArgumentException("Please select a table.", "tablename");
        }
        if (string.IsNullOrWhiteSpace(columnname))
        {
            throw new ArgumentException("Please select a column.", "columnname");
        }

        using (CaldeRix.DataBase db = GetDataBase())
        {
            List<CaldeRix.ILDBColumn> columns = db.GetColumns(tablename);
            bool exists = false;
            foreach (CaldeRix.ILDBColumn col in columns)
            {
                // Primary key columns never count as found, so asking to remove one gives the same
                // error as a missing column.
                if (!col.IsPrimaryKey &&
                    string.Equals(col.Name, columnname, StringComparison.OrdinalIgnoreCase))
                {
                    exists = true;
                    break;
                }
            }
            if (!exists)
            {
                throw new InvalidOperationException(
                    "The selected column no longer exists or cannot be removed.");
            }
            db.RemoveColumnFromTable(tablename, columnname);
        }
    }

    public static String GenerateConnectionString(String dblocation, String password = null)
    {
        // Runs first, so the installed database file has gone through EnsureModernDatabase before
        // a connection string for it is returned.
        EnsureCurrentDatabaseEncryption(dblocation, password);
        return DatabaseProvider.CreateModernConnectionString(
            "|DataDirectory|" + dblocation,
            password,
            true);
    }

    public static CaldeRix.DataBase GetDataBase()
    {
        // The folder is the current AppDomain's DataDirectory value. The returned DataBase belongs
        // to the caller, and every caller in this file wraps it in using.
        String dblocation = Path.Combine(AppDomain.CurrentDomain.GetData("DataDirectory").ToString(), ConfigurationHelper.GetAppSetting("il_db_filename"));
        String password = ConfigurationHelper.GetAppSetting("dbpassword");
        DatabaseProvider.EnsureModernDatabase(dblocation, password, true);
        return new CaldeRix.DataBase(dblocation, password);
    }

    private static void EnsureCurrentDatabaseEncryption(
        String databaseFileName,
        String password)
    {
        // Does nothing before installation or when no password is given.
        if (!InstallationSettings.IsInstalled || String.IsNullOrEmpty(password))
        {
            return;
        }

        InstallationSettings settings = InstallationSettings.Current;
        // Only the installed database file qualifies, compared by name ignoring case. Its full
        // path is built from the app-data directory, not from the given name.
        if (!String.Equals(
                databaseFileName,
                settings.DatabaseFileName,
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        DatabaseProvider.EnsureModernDatabase(
            Path.Combine(
                InstallationSettings.GetAppDataDirectory(),
                settings.DatabaseFileName),
            password,
            true);
    }

    static System.Data.DbType GetDBType(CaldeRix.ColumnType columntype)
    {
        // Maps the library's column types to ADO.NET parameter types. FLOAT becomes Single, and
        // any unlisted value falls back to String.
        switch (columntype)
        {
            case CaldeRix.ColumnType.BLOB: return System.Data.DbType.Object;
            case CaldeRix.ColumnType.BOOLEAN: return System.Data.DbType.Boolean;
            case CaldeRix.ColumnType.DATETIME: return System.Data.DbType.DateTime;
            case CaldeRix.ColumnType.DECIMAL: return System.Data.DbType.Decimal;
            case CaldeRix.ColumnType.DOUBLE: return System.Data.DbType.Double;
            case CaldeRix.ColumnType.FLOAT: return System.Data.DbType.Single;
            case CaldeRix.ColumnType.INTEGER: return System.Data.DbType.Int32;
            case CaldeRix.ColumnType.TEXT: return System.Data.DbType.String;
            default: return System.Data.DbType.String;
        }
    }

}
