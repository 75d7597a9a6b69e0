/*
 * These tests run the database helpers against a TestSite. They cover checks for adding and
 * removing columns, inserting rows, building the SQL data source commands, cleaning up temporary
 * files, the customer display name and the daily edit limit. Each test opens a disposable TestSite
 * that points DataDirectory at a temporary App_Data with a fresh database, so DBHelper calls
 * inside the using block reach only that database. Results are checked by reopening the database
 * through DBHelper.GetDataBase after the helper under test has written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using CaldeRix;
using Xunit;

namespace LicenseServer.Tests
{
    public class TableEditorTests
    {
        [Fact]
        public void ColumnsAreAddedAndRemovedWithTheirMessages()
        {
            using (var site = new TestSite())
            {
                // StartsWith leaves room for any text ArgumentException adds after the message,
                // such as a parameter name. The InvalidOperationException cases below compare the
                // whole message.
                Assert.StartsWith("Please select a table.", Assert.Throws<ArgumentException>(() => DBHelper.AddColumn(" ", "X", "TEXT")).Message);
                Assert.StartsWith("Please enter a column name.", Assert.Throws<ArgumentException>(() => DBHelper.AddColumn("Customer", "", "TEXT")).Message);
                Assert.StartsWith("Please select a valid column type.", Assert.Throws<ArgumentException>(() => DBHelper.AddColumn("Customer", "Rating", "NUMBER")).Message);
                // The test expects "city" to collide with an existing Customer column.
                Assert.Equal("A column with this name already exists.", Assert.Throws<InvalidOperationException>(() => DBHelper.AddColumn("Customer", "city", "TEXT")).Message);

                DBHelper.AddColumn("Customer", "Rating", "integer");
                using (DataBase db = DBHelper.GetDataBase())
                {
                    // The new column is expected to come last in the table's column order.
                    ILDBColumn added = db.GetColumns("Customer").Last();
                    Assert.Equal("Rating", added.Name);
                    Assert.Equal(ColumnType.INTEGER, added.ColumnType);
                }

                Assert.StartsWith("Please select a column.", Assert.Throws<ArgumentException>(() => DBHelper.RemoveColumn("Customer", " ")).Message);
                // Trying to remove the CustomerID column fails with the same message as removing a
                // column that is not there.
                Assert.Equal("The selected column no longer exists or cannot be removed.", Assert.Throws<InvalidOperationException>(() => DBHelper.RemoveColumn("Customer", "CustomerID")).Message);
                DBHelper.RemoveColumn("Customer", "Rating");
                // A second removal of Rating fails, which shows the first removal really dropped
                // the column.
                Assert.Throws<InvalidOperationException>(() => DBHelper.RemoveColumn("Customer", "Rating"));
            }
        }

        [Fact]
        public void InsertRowReturnsTheKeyAndDataSourceCommandsCoverTheTable()
        {
            using (var site = new TestSite())
            {
                // InsertRow returns the value supplied for the primary key column, here "pr1".
                object id = DBHelper.InsertRow("Project", new Dictionary<string, object> { { "ProjectID", "pr1" }, { "Name", "Main" }, { "IsDefault", true } });
                Assert.Equal("pr1", id);

                SqlDataSource source = DBHelper.GenerateDataSource("Project");
                using (DataBase db = DBHelper.GetDataBase())
                {
                    Assert.Equal("ProjectID", DBHelper.GetPrimaryColumnName(db, "Project"));
                    Assert.Equal("Main", db.GetTable("Project").GetById("pr1").GetString("Name"));
                }
                Assert.Equal("Microsoft.Data.Sqlite", source.ProviderName);
                Assert.Contains("test.ildb", source.ConnectionString);
                // All five columns appear in table order, each wrapped in brackets. UPDATE sets
                // every column, including the key, and filters on that same key, so @ProjectID
                // does both jobs.
                Assert.Equal("SELECT [ProjectID], [Name], [ProjectFilePath], [IsDefault], [Comments] FROM [Project]", source.SelectCommand);
                Assert.Equal("INSERT INTO [Project] ([ProjectID], [Name], [ProjectFilePath], [IsDefault], [Comments]) VALUES (@ProjectID, @Name, @ProjectFilePath, @IsDefault, @Comments)", source.InsertCommand);
                Assert.Equal("UPDATE [Project] SET [ProjectID] = @ProjectID, [Name] = @Name, [ProjectFilePath] = @ProjectFilePath, [IsDefault] = @IsDefault, [Comments] = @Comments WHERE [ProjectID] = @ProjectID", source.UpdateCommand);
                Assert.Equal("DELETE FROM [Project] WHERE [ProjectID] = @ProjectID", source.DeleteCommand);
                // Parameters take their DbType from the column, so the IsDefault flag becomes
                // Boolean.
                Assert.Equal(System.Data.DbType.Boolean, source.UpdateParameters["IsDefault"].DbType);
                // DELETE needs only the key parameter, while INSERT has one parameter per column,
                // which is five here.
                Assert.Single(source.DeleteParameters.Cast<Parameter>());
                Assert.Equal(5, source.InsertParameters.Count);

                // A column name containing a space tests that bracketing and parameter naming
                // still work for such names.
                DBHelper.AddColumn("Project", "Sales Region", "text");
                var regions = new Allavan.WebControls.AllavanSqlDataSource { ConnectionString = source.ConnectionString, ProviderName = source.ProviderName };
                using (DataBase db = DBHelper.GetDataBase())
                {
                    Assert.Equal(source.ConnectionString, DBHelper.GenerateDataSource("test.ildb", db, "Project").ConnectionString);
                    // UpdateDataSource rewrites the commands of an existing control, so regions
                    // now covers six columns, including "Sales Region".
                    DBHelper.UpdateDataSource(regions, db, "Project");
                }
                DataSourceView view = ((IDataSource)regions).GetView("DefaultView");
                // Returning false tells the view the exception was not handled. Any failure in
                // Insert or Update is then rethrown and fails the test.
                DataSourceViewOperationCallback rethrow = (rows, error) => false;
                view.Insert(new Hashtable { { "ProjectID", "pr2" }, { "Sales Region", "North" } }, rethrow);
                // The key values and the new values are passed separately. Only "Sales Region"
                // changes, and the key picks out row pr2.
                view.Update(new Hashtable { { "ProjectID", "pr2" } }, new Hashtable { { "Sales Region", "South" } }, null, rethrow);
                using (DataBase db = DBHelper.GetDataBase())
                {
                    Assert.Equal("South", db.GetTable("Project").GetById("pr2").GetString("Sales Region"));
                }
            }
        }

        [Fact]
        public void StaleTemporaryFilesAloneAreDeleted()
        {
            using (var site = new TestSite())
            {
                // Only stale is both old and named after the database with a temporary suffix.
                // fresh is recent, and other does not start with the database name.
                string stale = Path.Combine(site.AppData, "test.ildb.rebuild." + Guid.NewGuid().ToString("N") + ".tmp");
                string fresh = Path.Combine(site.AppData, "test.ildb.import." + Guid.NewGuid().ToString("N") + ".tmp");
                string other = Path.Combine(site.AppData, "notes.tmp");
                foreach (string path in new[] { stale, stale + "-wal", fresh, other })
                {
                    File.WriteAllText(path, "x");
                    File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-2));
                }
                File.SetLastWriteTimeUtc(fresh, DateTime.UtcNow);

                // A five-minute age is refused, so the helper enforces a minimum age above that.
                Assert.Throws<ArgumentOutOfRangeException>(() => DatabaseTemporaryFileCleanup.DeleteStaleFiles(site.AppData, TimeSpan.FromMinutes(5)));
                // The count is 1 although both stale and its "-wal" companion are removed, so a
                // companion file does not add to the count.
                Assert.Equal(1, DatabaseTemporaryFileCleanup.DeleteStaleFiles(site.AppData, TimeSpan.FromHours(1)));
                Assert.False(File.Exists(stale));
                Assert.False(File.Exists(stale + "-wal"));
                Assert.True(File.Exists(fresh));
                Assert.True(File.Exists(other));
                // The live database file is never among the files deleted.
                Assert.True(File.Exists(site.DatabasePath));
            }
        }

        [Fact]
        public void CustomerDisplayNameInSqlMatchesTheFormatter()
        {
            using (var site = new TestSite())
            using (DataBase db = DBHelper.GetDataBase())
            {
                // The rows mix padding, null, empty and whitespace-only parts. The last row has no
                // parts at all, so it should fall back to "(none)".
                var rows = new string[][]
                {
                    new[] { "ACME", "John", "Doe" }, new[] { " ACME ", null, null }, new[] { "", "  Ann ", " Lee  " },
                    new string[] { null, "  Ann  ", "" }, new[] { "  ", null, " Lee" }, new string[] { null, null, null }
                };
                var customers = new Customers(db);
                for (int i = 0; i < rows.Length; i++)
                {
                    Customer row = customers.New();
                    row.CustomerID = i.ToString();
                    row.Company = rows[i][0];
                    row.FirstName = rows[i][1];
                    row.LastName = rows[i][2];
                }
                customers.Save();

                for (int i = 0; i < rows.Length; i++)
                {
                    // The SQL expression is built for alias "c". For each row it must give exactly
                    // what FormatOrDefault gives for the raw values.
                    object sql = db.ExecuteScalar("SELECT " + CustomerDisplayFormatter.BuildSqlExpression("c", "(none)") + " FROM [Customer] c WHERE c.[CustomerID]=@id",
                        new Microsoft.Data.Sqlite.SqliteParameter("@id", i.ToString()));
                    Assert.Equal(CustomerDisplayFormatter.FormatOrDefault(rows[i][0], rows[i][1], rows[i][2], "(none)"), sql);
                }
                // Parts are trimmed, the company is joined with " - ", and the first and last
                // names are joined with a space.
                Assert.Equal("ACME - John Doe", CustomerDisplayFormatter.Format(" ACME", "John ", " Doe"));
                // An alias containing ";" is refused before any SQL is built.
                Assert.Throws<ArgumentException>(() => CustomerDisplayFormatter.BuildSqlExpression("c;", ""));
            }
        }

        [Fact]
        public void DailyEditLimitTakesAwayEditingUntilTheNextDay()
        {
            using (var site = new TestSite())
            {
                using (DataBase db = DBHelper.GetDataBase())
                {
                    // The counter already equals the limit of 2, but LastEdit is yesterday and all
                    // rights are still on.
                    var users = new AccessManager(db);
                    AccessManagerItem user = users.AddAccessManagerItem();
                    user.UserName = "clerk";
                    user.MaxEditsPerDay = 2;
                    user.EditRecords = user.AddRecords = user.DeleteRecords = true;
                    user.LastEdit = DateTime.Now.AddDays(-1);
                    user.CurrentDayEditCounter = 2;
                    users.Save();
                }

                // Reading an item does not by itself apply yesterday's limit.
                Assert.True(AccessManagerHelper.GetItem("clerk").EditRecords);
                // The first increment on a new day restarts the counter at 1 and moves LastEdit to
                // today.
                AccessManagerHelper.IncreaseEditCount("clerk");
                AccessManagerItem afterOne = AccessManagerHelper.GetItem("clerk");
                Assert.Equal(1, afterOne.CurrentDayEditCounter);
                Assert.Equal(DateTime.Today, afterOne.LastEdit.Date);
                Assert.True(afterOne.EditRecords);

                // Two more increments leave the counter at 2, not 3. Reaching the limit turns off
                // the edit, add and delete rights together.
                AccessManagerHelper.IncreaseEditCount("clerk");
                AccessManagerHelper.IncreaseEditCount("clerk");
                AccessManagerItem atLimit = AccessManagerHelper.GetItem("clerk");
                Assert.Equal(2, atLimit.CurrentDayEditCounter);
                Assert.False(atLimit.EditRecords);
                Assert.False(atLimit.AddRecords);
                Assert.False(atLimit.DeleteRecords);
                // An unknown user name gives null rather than an exception.
                Assert.Null(AccessManagerHelper.GetItem("nobody"));
            }
        }
    }
}
