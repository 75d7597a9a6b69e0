/*
 * Checks DbViewHelper against a view definition of the License table joined to Customer. It covers
 * the SQL the helper gives a SqlDataSource, the grid columns it builds, and the record summary and
 * details that follow the join.
 */
using System.Linq;
using System.Web.UI.WebControls;
using Allavan.WebControls;
using CaldeRix;
using Xunit;

namespace LicenseServer.Tests
{
    public class DbViewTests
    {
        /// <summary>
        /// Hides Comments and left joins Customer. It adds a CustomerName column built by the
        /// formatter's SQL, which falls back to "(none)", shown as a button in grid position 1
        /// under the header "Customer". A new definition is built on each call.
        /// </summary>
        static DbViewDefinition LicenseView()
        {
            var view = new DbViewDefinition("License", "l");
            view.HiddenColumns.Add("Comments");
            view.Joins.Add(new DbViewJoin("Customer", "c", "c.[CustomerID] = l.[CustomerID]", true));
            view.ComputedColumns.Add(new DbViewComputedColumn("CustomerName", "Customer", CustomerDisplayFormatter.BuildSqlExpression("c", "(none)"))
            {
                ButtonCommandName = "selectCustomer",
                DisplayIndex = 1
            });
            return view;
        }

        [Fact]
        public void CommandsAndGridColumnsFollowTheViewDefinition()
        {
            using (var site = new TestSite())
            using (DataBase db = DBHelper.GetDataBase())
            {
                // License l2 points to a customer that does not exist, so the left join gives it
                // no name and the formatter's fallback shows instead.
                db.ExecuteNonQuery("INSERT INTO [Customer] ([CustomerID], [FirstName], [LastName]) VALUES ('c1', 'Ann', 'Lee');" +
                    "INSERT INTO [License] ([LicenseID], [CustomerID]) VALUES ('l1', 'c1'), ('l2', 'gone')");
                var source = new SqlDataSource();
                var grid = new CompleteGridView();
                DbViewHelper.BuildCommands(source, grid, db, LicenseView());

                // Deletes are keyed on LicenseID alone.
                Assert.Equal("DELETE FROM [License] WHERE [LicenseID] = @LicenseID", source.DeleteCommand);
                Assert.StartsWith("SELECT l.[LicenseID], l.[CustomerID]", source.SelectCommand);
                Assert.EndsWith(" AS CustomerName FROM [License] l LEFT JOIN [Customer] c ON c.[CustomerID] = l.[CustomerID]", source.SelectCommand);
                // Runs the generated SELECT as a subquery ordered by license and joins the names:
                // l1 gets "Ann Lee" and l2 gets "(none)".
                var names = db.ExecuteScalar("SELECT group_concat(CustomerName, '|') FROM (" + source.SelectCommand + " ORDER BY l.[LicenseID])");
                Assert.Equal("Ann Lee|(none)", names);

                DbViewHelper.BuildGridColumns(grid, db, LicenseView());
                var headers = grid.Columns.Cast<DataControlField>().Select(c => c.HeaderText).ToList();
                // Comments is hidden, and the computed Customer column sits at index 1 ahead of
                // the table's columns.
                Assert.Equal(new[] { "LicenseID", "Customer", "CustomerID", "ProductID", "LicenseType", "CreationDate", "ExpirationDate", "NeverExpires", "IsBlocked" }, headers);
                // NeverExpires becomes a check box, and CreationDate uses a date-only format
                // string.
                Assert.IsType<CheckBoxField>(grid.Columns[7]);
                Assert.Equal("selectCustomer", ((ButtonField)grid.Columns[1]).CommandName);
                Assert.Equal("{0:yyyy-MM-dd}", ((BoundField)grid.Columns[5]).DataFormatString);
            }
        }

        [Fact]
        public void RecordDetailsFollowRelationsAndSummarise()
        {
            using (var site = new TestSite())
            using (DataBase db = DBHelper.GetDataBase())
            {
                db.ExecuteNonQuery("INSERT INTO [Customer] ([CustomerID], [Company], [FirstName], [LastName]) VALUES ('c1', 'ACME', 'Ann', 'Lee');" +
                    "INSERT INTO [Product] ([ProductID], [ProductName], [ProductVersion]) VALUES ('p1', 'Tool', '2');" +
                    "INSERT INTO [License] ([LicenseID], [CustomerID], [ProductID], [LicenseType]) VALUES ('l1', 'c1', 'p1', 'Full')");

                // The summary joins company, customer name, and product name with version, using "
                // - " between parts. An unknown ID gives an empty string.
                Assert.Equal("ACME - Ann Lee - Tool 2", DbViewHelper.GetRecordSummary(db, "License", "l1"));
                Assert.Equal(string.Empty, DbViewHelper.GetRecordSummary(db, "License", "missing"));

                DbRecordDetails details = DbViewHelper.BuildRecordDetails(db, LicenseView(), "l1");
                // Details have one section for the record itself and one for each joined table.
                // The Customer section carries its own summary, and the identifiers expose the key
                // used for the join.
                Assert.Equal(new[] { "Current record", "Customer" }, details.Sections.Select(s => s.Path));
                Assert.Equal("ACME - Ann Lee", details.Sections[1].Summary);
                Assert.Equal("c1", details.Identifiers["CustomerID"]);
                Assert.Contains(details.Sections[0].Fields, f => f.Value == "Full");
            }
        }
    }
}
