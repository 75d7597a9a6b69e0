/*
 * Checks the DataBase and table layer. Typed Customers rows are added, filtered, changed, exported
 * to XML and restored. A generic Table keyed on two columns updates and deletes single rows.
 * Saving from inside an enumeration of the same table is refused. The first test also reads the
 * raw file to confirm it is encrypted and that a wrong password fails.
 */
using System;
using System.IO;
using System.Linq;
using CaldeRix;
using Xunit;

namespace LicenseServer.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void GetDataBaseOpensTheEncryptedFileAndTablesRoundTrip()
        {
            using (var site = new TestSite())
            {
                string xml;
                using (DataBase db = DBHelper.GetDataBase())
                {
                    // Two customers are added and saved together; only the second has the last
                    // name the filter looks for.
                    var customers = new Customers(db);
                    Customer added = customers.AddCustomer();
                    added.City = "Berlin";
                    Customer other = customers.AddCustomer();
                    other.LastName = "Roe";
                    customers.Save();

                    // The filter narrows enumeration to the one matching row, and ClearFilter must
                    // be called before the next lookup sees all rows again.
                    customers.Filter("LastName", "Roe");
                    Customer found = customers.ToList().Single();
                    Assert.Equal(other.CustomerID, found.CustomerID);
                    customers.ClearFilter();

                    // A row fetched by ID can be changed and saved, and a new lookup sees the
                    // change.
                    Customer stored = customers.GetById(added.CustomerID);
                    stored.City = "Paris";
                    customers.Save();
                    Assert.Equal("Paris", customers.GetById(added.CustomerID).City);

                    // The XML taken before DeleteAll is the only copy of the rows. FromXml must
                    // bring back both of them.
                    xml = customers.ToXml();
                    customers.DeleteAll();
                    Assert.Equal(0, customers.Count());

                    customers.FromXml(xml);
                    Assert.Equal(2, customers.Count());
                    customers.Delete(customers.GetById(other.CustomerID));
                    customers.Save();
                    Assert.Equal("Paris", customers.Single().City);
                }

                // The file on disk must not start with the plain SQLite header, and opening it
                // with another password must fail.
                byte[] header = File.ReadAllBytes(site.DatabasePath).Take(16).ToArray();
                Assert.NotEqual("SQLite format 3\0", System.Text.Encoding.ASCII.GetString(header));
                Assert.ThrowsAny<Exception>(() => new DataBase(site.DatabasePath, "wrong-password").Dispose());
            }
        }

        [Fact]
        public void RowsOfATableWithATwoColumnKeyAreUpdatedAndDeletedOneByOne()
        {
            using (var site = new TestSite())
            using (DataBase db = DBHelper.GetDataBase())
            {
                // Every key part repeats across the four rows: each pool has two seats and each
                // seat number is used in both pools. An update or delete that used only one key
                // column would therefore also hit a second row.
                db.ExecuteNonQuery("CREATE TABLE [Seat] ([Pool] TEXT, [No] TEXT, [Holder] TEXT, PRIMARY KEY ([Pool], [No]))");
                Table seats = db.GetTable("Seat");
                foreach (string[] key in new[] { new[] { "a", "1" }, new[] { "a", "2" }, new[] { "b", "1" }, new[] { "b", "2" } })
                {
                    TableRow row = seats.New();
                    row.Set("Pool", key[0]);
                    row.Set("No", key[1]);
                    row.Set("Holder", "none");
                }
                seats.Save();

                // Changes one row and deletes another, then saves both changes in one call.
                seats.Single(r => r.GetString("Pool") == "b" && r.GetString("No") == "2").Set("Holder", "Ann");
                seats.Delete(seats.Single(r => r.GetString("Pool") == "a" && r.GetString("No") == "1"));
                seats.Save();

                Assert.Equal(new[] { "a/2/none", "b/1/none", "b/2/Ann" }, seats.Select(r => r.GetString("Pool") + "/" + r.GetString("No") + "/" + r.GetString("Holder")).OrderBy(s => s).ToArray());
            }
        }

        [Fact]
        public void SavingWhileReadingTheSameDatabaseIsRefused()
        {
            using (var site = new TestSite())
            using (DataBase db = DBHelper.GetDataBase())
            {
                var customers = new Customers(db);
                customers.AddCustomer();
                customers.Save();
                // Calling Save while the same table is being enumerated must throw
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() =>
                {
                    foreach (Customer row in customers)
                    {
                        customers.Save();
                    }
                });
            }
        }
    }
}
