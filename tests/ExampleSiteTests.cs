/*
 * Drives the example web site end to end over HTTP. ExampleSite starts the server script on a free
 * local port, waits until it answers, and stops it on Dispose. Its helpers replay ASP.NET
 * postbacks by copying the page's hidden fields and setting the event target and argument. Count,
 * Ids and Chips scrape the count text, the license IDs and the active filter chips from the HTML
 * with regular expressions, so the tests depend on the exact markup. All tests in ExampleSiteTests
 * share one server and database through the class fixture, and one of them edits and deletes
 * license L026.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace LicenseServer.Tests
{
    /// <summary>
    /// Serves the example site with serve-example.sh on a free port of 127.0.0.1, from a new
    /// database, for the tests below.
    /// </summary>
    public sealed class ExampleSite : IDisposable
    {
        readonly Process _server;

        public ExampleSite()
        {
            // The repository root is four folders above the test binaries, and the example and its
            // script are found from there.
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
            string database = Path.Combine(root, "examples/App_Data/example.ildb");
            // Removing the database makes the server build a new one, so rows changed or deleted
            // by an earlier run do not carry over.
            if (File.Exists(database)) File.Delete(database);
            // Port 0 lets the system pick a free port. The listener is stopped at once so the
            // server can bind the port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Root = root;
            Url = "http://127.0.0.1:" + port + "/Default.aspx";
            _server = Process.Start(new ProcessStartInfo("bash", Path.Combine(root, "serve-example.sh") + " " + port) { UseShellExecute = false });
            // Polls the page until it answers. A WebException is retried up to 120 times, 500 ms
            // apart, which is about a minute; after that the exception filter no longer matches,
            // and the error fails the fixture.
            for (int attempt = 0; ; attempt++)
            {
                try { Get(); break; }
                catch (WebException) when (attempt < 120) { System.Threading.Thread.Sleep(500); }
            }
        }

        public string Root { get; private set; }
        public string Url { get; private set; }

        public string Get(string path = "Default.aspx")
        {
            // The path is resolved against Url, so "Grids.aspx" replaces Default.aspx in the same
            // folder.
            using (var client = new WebClient()) return client.DownloadString(new Uri(new Uri(Url), path));
        }

        /// <summary>
        /// Posts the page's form back with its hidden fields, as a browser does.
        /// </summary>
        public string Post(string page, string target, string argument, NameValueCollection fields = null)
        {
            var form = new NameValueCollection();
            // Only hidden inputs whose attributes appear in the order type, name, id, value are
            // copied. Their values are HTML-decoded because the page encodes them.
            foreach (Match hidden in Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
                form[hidden.Groups[1].Value] = WebUtility.HtmlDecode(hidden.Groups[2].Value);
            // These are the two fields that __doPostBack fills in the browser. With both empty,
            // the post acts as a plain submit and a button field decides the event.
            form["__EVENTTARGET"] = target;
            form["__EVENTARGUMENT"] = argument;
            // NameValueCollection.Add appends, so a name present both here and in the hidden
            // fields is posted with both values.
            if (fields != null) form.Add(fields);
            // The form's action is decoded and resolved against Url, so a post goes back to the
            // page that rendered the form.
            string action = WebUtility.HtmlDecode(Regex.Match(page, "<form [^>]*action=\"([^\"]*)\"").Groups[1].Value);
            using (var client = new WebClient()) return Encoding.UTF8.GetString(client.UploadValues(new Uri(new Uri(Url), action), form));
        }

        /// <summary>
        /// Fills the filter toolbar and presses one of its buttons.
        /// </summary>
        public string Filter(string page, string column, string text = "", string match = "Contains", string join = "AND",
            string yesNo = "1", string from = "", string to = "", string button = "AllavanSearchButton")
        {
            // Takes the naming prefix of the toolbar controls, such as LicenseGrid$ctl05$, from
            // the first LicenseGrid column selector on the page.
            string prefix = Regex.Match(page, "name=\"(LicenseGrid\\$ctl\\d+\\$)AllavanSearchColumn\"").Groups[1].Value;
            var values = new Dictionary<string, string>
            {
                { "AllavanSearchColumn", column }, { "AllavanSearchText", text }, { "AllavanSearchMatch", match },
                { "AllavanSearchConnector", join }, { "AllavanBooleanValue", yesNo }, { "AllavanDateFrom", from },
                { "AllavanDateTo", to }, { button, "x" }
            };
            var fields = new NameValueCollection();
            // Only fields the rendered toolbar actually has are posted. Giving the chosen button a
            // value is what marks it as the button that was pressed.
            foreach (var value in values.Where(v => page.Contains("name=\"" + prefix + v.Key + "\"")))
                fields[prefix + value.Key] = value.Value;
            return Post(page, "", "", fields);
        }

        public static string Count(string page)
        {
            // Reads the first count cell on the page and strips bold tags, so the text compares as
            // plain words.
            return Regex.Replace(Regex.Match(page, "allavan-count-cell[^>]*>(.*?)</td>").Groups[1].Value, "</?b>", "");
        }

        public static string[] Ids(string page)
        {
            // Matches only cells that hold exactly L followed by three digits.
            return Regex.Matches(page, "<td>(L\\d{3})</td>").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        public static string[] Chips(string page)
        {
            // Chip texts are HTML-decoded so tests can compare them with plain strings.
            return Regex.Matches(page, "allavan-filter-chip-text\">([^<]*)").Cast<Match>().Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).ToArray();
        }

        public void Dispose()
        {
            // Kills the script's process by ID, then gives it up to ten seconds to exit.
            using (Process stop = Process.Start("kill", _server.Id.ToString())) stop.WaitForExit();
            _server.WaitForExit(10000);
        }
    }

    /// <summary>
    /// The fixture is created once for the class, so every test here talks to the same running site
    /// and database.
    /// </summary>
    public class ExampleSiteTests : IClassFixture<ExampleSite>
    {
        readonly ExampleSite _site;

        public ExampleSiteTests(ExampleSite site)
        {
            _site = site;
        }

        static string[] Licenses(params int[] numbers)
        {
            // For example, 7 becomes "L007".
            return numbers.Select(n => "L" + n.ToString("000")).ToArray();
        }

        [Fact]
        public void CountRowAndPagesFollowTheMarkupFilter()
        {
            string page = _site.Get();
            // The page opens with a filter already set in the markup, shown as the chip "Comments:
            // demo". It matches 25 rows, displayed 10 per page across a 10-column grid.
            Assert.Equal("Displaying items 1 to 10 from 25", ExampleSite.Count(page));
            Assert.Equal(new[] { "Comments: demo" }, ExampleSite.Chips(page));
            Assert.Contains("class=\"allavan-count-cell\" colspan=\"10\"", page);
            Assert.Contains("<meta charset=\"utf-8\"", page);

            // Page$2 is the GridView paging argument. The count text and IDs must follow the page,
            // and the third page holds the last 5 rows.
            page = _site.Post(page, "LicenseGrid", "Page$2");
            Assert.Equal("Displaying items 11 to 20 from 25", ExampleSite.Count(page));
            Assert.Equal(Licenses(11, 12, 13, 14, 15, 16, 17, 18, 19, 20), ExampleSite.Ids(page));
            page = _site.Post(page, "LicenseGrid", "Page$3");
            Assert.Equal("Displaying items 21 to 25 from 25", ExampleSite.Count(page));
        }

        [Fact]
        public void SortingGoesBothWaysAndLabelsTheRightHeader()
        {
            // The ascending sort lists rows 1, 4, 7 and so on, all of one type, before row 2. The
            // header link must then offer the descending sort.
            string page = _site.Post(_site.Get(), "LicenseGrid", "Sort$LicenseType");
            Assert.Equal(Licenses(1, 4, 7, 10, 13, 16, 19, 22, 25, 2), ExampleSite.Ids(page));
            Assert.Contains("aria-label=\"LicenseType, sorted ascending. Activate to sort descending.\" href=\"javascript:__doPostBack(&#39;LicenseGrid&#39;,&#39;Sort$LicenseType&#39;)\"", page);
            // Posting the same sort again reverses the order, so the rows with IDs 3, 6, 9 and so
            // on come first.
            page = _site.Post(page, "LicenseGrid", "Sort$LicenseType");
            Assert.Equal(Licenses(3, 6, 9, 12, 15, 18, 21, 24, 2, 5), ExampleSite.Ids(page));
        }

        [Fact]
        public void TextAndYesNoFiltersJoinWithAndOrAndSurviveAPostback()
        {
            // Contains "Tri" matches every third license within the demo rows, 8 in all.
            string page = _site.Filter(_site.Get(), "LicenseType", "Tri");
            Assert.Equal(Licenses(3, 6, 9, 12, 15, 18, 21, 24), ExampleSite.Ids(page));
            // A sorting postback must keep both the markup chip and the added filter.
            page = _site.Post(page, "LicenseGrid", "Sort$LicenseID");
            Assert.Equal(new[] { "Comments: demo", "LicenseType: Tri" }, ExampleSite.Chips(page));
            Assert.Equal("Displaying items 1 to 8 from 8", ExampleSite.Count(page));

            // Each Yes/No filter is added with AND to the earlier filters: blocked leaves L012 and
            // L024, not blocked leaves the other six.
            string blocked = _site.Filter(page, "IsBlocked", yesNo: "1");
            Assert.Equal(Licenses(12, 24), ExampleSite.Ids(blocked));
            Assert.Equal(Licenses(3, 6, 9, 15, 18, 21), ExampleSite.Ids(_site.Filter(page, "IsBlocked", yesNo: "0")));
            // An OR join widens the result to 12 rows, so the count goes back to showing 10 per
            // page.
            Assert.Equal("Displaying items 1 to 10 from 12", ExampleSite.Count(_site.Filter(blocked, "LicenseType", "Full", join: "OR")));
        }

        [Fact]
        public void DateRangeAndExactRecordIdFilters()
        {
            string page = _site.Get();
            // A creation date range from January 5 to January 7 must give exactly L004 to L006.
            Assert.Equal(Licenses(4, 5, 6), ExampleSite.Ids(_site.Filter(page, "CreationDate", from: "2024-01-05", to: "2024-01-07")));
            // An exact ID finds its single row, but the partial ID "L00" finds nothing even with
            // Contains. The test therefore expects LicenseID to match only as a whole value.
            Assert.Equal(Licenses(7), ExampleSite.Ids(_site.Filter(page, "LicenseID", "L007", match: "Exact")));
            Assert.Empty(ExampleSite.Ids(_site.Filter(page, "LicenseID", "L00", match: "Contains")));
        }

        [Fact]
        public void FiltersAreRemovedOneByOneOrAllAndAnEmptyValueIsRefused()
        {
            string page = _site.Filter(_site.Get(), "LicenseType", "Tri");
            // Presses the remove link of chip 0, the markup filter. Only the added chip remains,
            // and rows outside the demo set such as L027 appear.
            string removed = _site.Post(page, Regex.Match(page, "__doPostBack\\(&#39;(LicenseGrid\\$ctl\\d+\\$AllavanRemoveFilter0)").Groups[1].Value, "");
            Assert.Equal(new[] { "LicenseType: Tri" }, ExampleSite.Chips(removed));
            Assert.Contains("L027", ExampleSite.Ids(removed));

            // Reset clears every chip, including the one from the markup, so the count rises above
            // the demo set's 25.
            string cleared = _site.Filter(page, "*", button: "AllavanResetButton");
            Assert.Empty(ExampleSite.Chips(cleared));
            Assert.True(int.Parse(ExampleSite.Count(cleared).Split(' ').Last()) > 25);

            // An empty search value is refused with a message, and the two existing chips stay.
            string refused = _site.Filter(page, "LicenseType", "");
            Assert.Contains("<span>Enter a search value.</span>", refused);
            Assert.Equal(2, ExampleSite.Chips(refused).Length);
        }

        /// <summary>
        /// A page of the tests' own beside the example: the grid without paging over the server query
        /// source, with a record ID field that is no data key, and a grid over a plain SqlDataSource.
        /// </summary>
        const string GridsPage = @"<%@ Page Language=""C#"" %>
<%@ Register TagPrefix=""allavan"" Namespace=""Allavan.WebControls"" Assembly=""Allavan.WebControls"" %>
<script runat=""server"">
void Page_Init(object sender, EventArgs e) { LicenseSource.ConnectionString = PlainSource.ConnectionString = DBHelper.GenerateConnectionString(""example.ildb"", ""example-password""); }
</script>
<html><body><form id=""form1"" runat=""server"">
<allavan:AllavanSqlDataSource ID=""LicenseSource"" runat=""server"" ProviderName=""Microsoft.Data.Sqlite"" SelectCommand=""SELECT * FROM [License]"" />
<allavan:CompleteGridView ID=""LicenseGrid"" runat=""server"" DataSourceID=""LicenseSource"" DataKeyNames=""LicenseID"" RecordIdField=""CustomerID""
  AutoGenerateColumns=""false"" ShowFilter=""true"" ShowCount=""true""><Columns><asp:BoundField DataField=""LicenseID"" /><asp:BoundField DataField=""LicenseType"" /></Columns></allavan:CompleteGridView>
<asp:SqlDataSource ID=""PlainSource"" runat=""server"" ProviderName=""Microsoft.Data.Sqlite"" SelectCommand=""SELECT * FROM [License] WHERE [LicenseType] = 'Trial'"" />
<allavan:CompleteGridView ID=""PlainGrid"" runat=""server"" DataSourceID=""PlainSource"" AllowPaging=""true"" PageSize=""4"" ShowCount=""true"" />
</form></body></html>";

        [Fact]
        public void AnUnpagedGridFiltersOnTheServerAndEveryGridCountsItsRows()
        {
            // The page is written into the served folder for this test only, and the finally block
            // removes it even when an assertion fails.
            string path = Path.Combine(_site.Root, "examples/Grids.aspx");
            File.WriteAllText(path, GridsPage);
            try
            {
                string page = _site.Get("Grids.aspx");
                // Splitting on the plain grid's id puts the plain grid in part 1. It pages the 10
                // Trial rows four at a time.
                Assert.Equal("Displaying items 1 to 4 from 10", ExampleSite.Count(Regex.Split(page, "id=\"PlainGrid\"")[1]));

                // The toolbar prefix belongs to LicenseGrid, so only the unpaged grid is filtered.
                // It shows all 10 Trial rows, while the plain grid's count stays the same.
                page = _site.Filter(page, "LicenseType", "Trial");
                string[] grids = Regex.Split(page, "id=\"PlainGrid\"");
                // The IDs are sorted before comparing, so the grid's row order does not matter.
                Assert.Equal(Licenses(3, 6, 9, 12, 15, 18, 21, 24, 27, 30), ExampleSite.Ids(grids[0]).OrderBy(id => id));
                Assert.Equal("Displaying items 1 to 10 from 10", ExampleSite.Count(grids[0]));
                Assert.Equal("Displaying items 1 to 4 from 10", ExampleSite.Count(grids[1]));

                // CustomerID is the grid's RecordIdField but not its data key. An exact match
                // still filters on it, together with the Trial filter, leaving L012 and L027.
                page = _site.Filter(page, "CustomerID", "C2", match: "Exact");
                Assert.Equal(Licenses(12, 27), ExampleSite.Ids(Regex.Split(page, "id=\"PlainGrid\"")[0]).OrderBy(id => id));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void RowsAreEditedUpdatedAndDeleted()
        {
            // Resets every filter and then selects L026 exactly, so the row to edit is row 0.
            string page = _site.Filter(_site.Filter(_site.Get(), "*", button: "AllavanResetButton"), "LicenseID", "L026", match: "Exact");
            string editing = _site.Post(page, "LicenseGrid", "Edit$0");
            // Finds the update link by its Enter shortcut. Group 2 is the postback target that
            // pressing it would send.
            string update = Regex.Match(editing, "<a id=\"(LicenseGrid_ctl\\d+_ctl00)_0\" aria-keyshortcuts=\"Enter\" href=\"javascript:__doPostBack\\(&#39;([^&]+)&#39;").Groups[2].Value;
            Assert.NotEmpty(update);
            // The edit boxes carry an onkeydown handler that refers to the update link, so
            // pressing Enter in a box triggers the update.
            Assert.Matches("onkeydown=\"[^\"]*LicenseGrid_ctl\\d+_ctl00_0", editing);

            var values = new NameValueCollection();
            // Collects every edit text box by name, keyed on its title. LicenseType and
            // ExpirationDate get new values, and the rest keep their decoded current values.
            foreach (Match box in Regex.Matches(editing, "<input type=\"text\" (?:value=\"([^\"]*)\" )?name=\"([^\"]+)\" title=\"([^\"]+)\""))
                values[box.Groups[2].Value] = box.Groups[3].Value == "LicenseType" ? "Enterprise" :
                    box.Groups[3].Value == "ExpirationDate" ? "02/15/2025" : WebUtility.HtmlDecode(box.Groups[1].Value);
            // Ticks the check box just before the box holding "archived" by posting "on", as a
            // browser does for a checked box.
            values[Regex.Match(editing, "name=\"([^\"]+)\" />\\s*</span></td><td><input type=\"text\" value=\"archived\"").Groups[1].Value] = "on";
            string updated = _site.Post(editing, update, "", values);
            // The row must show the new type, and the typed date 02/15/2025 must be displayed as
            // 2025-02-15.
            Assert.Matches("<td>L026</td><td>C1</td><td>&nbsp;</td><td>Enterprise</td><td>2024-01-27</td><td>2025-02-15</td>", updated);
            Assert.Matches("disabled=\"disabled\" checked=\"checked\" /></span></td><td>archived</td>", updated);

            // A February 2025 expiration range after a reset finds only L026, confirming that the
            // new date was stored.
            updated = _site.Filter(_site.Filter(updated, "*", button: "AllavanResetButton"), "ExpirationDate", from: "2025-02-01", to: "2025-02-28");
            Assert.Equal(Licenses(26), ExampleSite.Ids(updated));

            // Deleting row 0 leaves no rows, and the count text then reads "0 results".
            string deleted = _site.Post(updated, "LicenseGrid", "Delete$0");
            Assert.Empty(ExampleSite.Ids(deleted));
            Assert.Equal("0 results", ExampleSite.Count(deleted));
        }
    }
}
