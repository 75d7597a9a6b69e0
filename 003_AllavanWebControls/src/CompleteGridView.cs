/*
 * Extends GridView with a filter toolbar, a row-count line and accessibility attributes, and
 * pushes filtering, sorting and paging into an AllavanSqlDataSource query. Filter rules are kept
 * as a list of criteria in view state. The toolbar click handlers, the Filter setter and
 * ResetFilters change that list, go back to page zero, request a rebind and raise Filtered. During
 * pre-render, PrepareServerQuery turns the criteria into a parameterized WHERE clause limited to
 * known column names. Base binding then rebuilds the child table, and CreateChildControls inserts
 * the count and filter rows above the header. After binding, header, pager and edit-row markup get
 * ARIA attributes and keyboard script.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Allavan.WebControls
{
    public class CompleteGridView : GridView
    {
        /// <summary>
        /// Composite format for the count row: {0} is the first shown row, {1} the last and {2} the
        /// total. The result is inserted as HTML, so the bold tags render.
        /// </summary>
        private const string DefaultCountFormat = "Displaying items <b>{0}</b> to <b>{1}</b> from <b>{2}</b>";
        /// <summary>
        /// Shown instead of CountFormat when the total is zero. Unlike the format, this text is
        /// HTML-encoded before output.
        /// </summary>
        private const string DefaultEmptyCountText = "0 results";
        /// <summary>
        /// Default cap on how many criteria may be active at once. SearchClick checks it before
        /// adding a rule.
        /// </summary>
        private const int DefaultMaxFilterCount = 10;
        /// <summary>
        /// Default cap on a filter value's length. It is applied to the search box MaxLength, in
        /// SearchClick and in the Filter setter.
        /// </summary>
        private const int DefaultMaxFilterValueLength = 256;
        /// <summary>
        /// View-state key for the criteria list, which is read and written through the Criteria
        /// property.
        /// </summary>
        private const string CriteriaViewStateKey = "AllavanFilterCriteria";
        /// <summary>
        /// View-state key for the toolbar's error message. An empty string means no error panel is
        /// rendered.
        /// </summary>
        private const string FilterErrorViewStateKey = "AllavanFilterError";
        /// <summary>
        /// Accepts exactly one rule: an optionally bracketed ASCII identifier, then LIKE or = in
        /// any case, then a single-quoted value in which a doubled quote stands for one quote. For
        /// example, "[City] LIKE 'it''s%'" gives column City, operator LIKE and raw value it''s%.
        /// </summary>
        private static readonly Regex SimpleFilterExpression = new Regex(
            "^\\s*\\[?(?<column>[A-Za-z_][A-Za-z0-9_]*)\\]?\\s+(?<operator>LIKE|=)\\s+'(?<value>(?:''|[^'])*)'\\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Toolbar inputs are rebuilt by CreateFilterRow each time child controls are created and
        /// are null before that. Their fixed IDs let posted values flow back into them, so
        /// SearchClick can read the user's choices.
        /// </summary>
        private DropDownList _columnsList;
        private DropDownList _matchList;
        private DropDownList _connectorList;
        private DropDownList _booleanList;
        private TextBox _filterText;
        /// <summary>
        /// Date inputs render as HTML date fields, whose posted values use the yyyy-MM-dd form that
        /// SearchClick parses.
        /// </summary>
        private TextBox _dateFromText;
        private TextBox _dateToText;
        /// <summary>
        /// Total matching rows. PrepareServerQuery sets it from the server count,
        /// CreateChildControls replaces it, and CreateCountRow reads it.
        /// </summary>
        private int _totalRowCount;

        /// <summary>
        /// A missing view-state entry reads as false through GetViewStateBoolean, which matches the
        /// declared default.
        /// </summary>
        [DefaultValue(false)]
        public bool ShowFilter
        {
            get { return GetViewStateBoolean("ShowFilter"); }
            set { ViewState["ShowFilter"] = value; }
        }

        /// <summary>
        /// When true, CreateChildControls inserts the count row and forces the header to show even
        /// when there are no rows.
        /// </summary>
        [DefaultValue(false)]
        public bool ShowCount
        {
            get { return GetViewStateBoolean("ShowCount"); }
            set { ViewState["ShowCount"] = value; }
        }

        /// <summary>
        /// Falls back to DefaultCountFormat when unset. A stored value must be a valid composite
        /// format for three arguments, or string.Format throws when the count row is built.
        /// </summary>
        [DefaultValue(DefaultCountFormat)]
        public string CountFormat
        {
            get { return (string)(ViewState["CountFormat"] ?? DefaultCountFormat); }
            set { ViewState["CountFormat"] = value; }
        }

        [DefaultValue(DefaultEmptyCountText)]
        public string EmptyCountText
        {
            get { return (string)(ViewState["EmptyCountText"] ?? DefaultEmptyCountText); }
            set { ViewState["EmptyCountText"] = value; }
        }

        /// <summary>
        /// Zero or negative values are rejected. The getter returns the default until a value is
        /// stored.
        /// </summary>
        [DefaultValue(DefaultMaxFilterCount)]
        public int MaxFilterCount
        {
            get { return GetViewStateInt32("MaxFilterCount", DefaultMaxFilterCount); }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentOutOfRangeException("value", "MaxFilterCount must be greater than zero.");
                }

                ViewState["MaxFilterCount"] = value;
            }
        }

        /// <summary>
        /// Also becomes the toolbar text box's MaxLength, so it limits input in the browser as well
        /// as on the server.
        /// </summary>
        [DefaultValue(DefaultMaxFilterValueLength)]
        public int MaxFilterValueLength
        {
            get { return GetViewStateInt32("MaxFilterValueLength", DefaultMaxFilterValueLength); }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentOutOfRangeException("value", "MaxFilterValueLength must be greater than zero.");
                }

                ViewState["MaxFilterValueLength"] = value;
            }
        }

        /// <summary>
        /// Optional simple column name used by exact record-ID filters.
        /// When omitted, CompleteGridView uses the first DataKeyName.
        /// </summary>
        [DefaultValue("")]
        public string RecordIdField
        {
            get { return (string)(ViewState["RecordIdField"] ?? string.Empty); }
            set
            {
                string normalized = (value ?? string.Empty).Trim();

                // Only names that IsSimpleIdentifier accepts may be stored, because this name is
                // later bracket-quoted into SQL text by QuoteIdentifier.
                if (normalized.Length > 0 && !IsSimpleIdentifier(normalized))
                {
                    throw new ArgumentException("RecordIdField must be a simple column identifier.", "value");
                }

                ViewState["RecordIdField"] = normalized;
            }
        }

        /// <summary>
        /// Holds a readable description of the active rules. Setting it replaces every criterion
        /// with at most one, parsed from a simple expression. The toolbar handlers instead store a
        /// description built by BuildFilterDescription.
        /// </summary>
        public string Filter
        {
            get { return (string)(ViewState["Filter"] ?? string.Empty); }
            set
            {
                string description = value ?? string.Empty;
                // The raw text is stored and the old criteria are dropped before validation. An
                // exception below therefore leaves this description set while the criteria list
                // stays empty.
                ViewState["Filter"] = description;
                Criteria.Clear();
                ClearFilterError();

                if (description.Length != 0)
                {
                    Match match = SimpleFilterExpression.Match(description);

                    if (!match.Success)
                    {
                        throw new ArgumentException("Only a simple Column LIKE 'value' filter is supported.", "value");
                    }

                    // Doubled quotes inside the literal become single quotes, as in SQL string
                    // syntax.
                    string filterValue = match.Groups["value"].Value.Replace("''", "'");
                    // A LIKE pattern's outer wildcards choose how its text is matched.
                    string pattern = match.Groups["operator"].Value.Length > 1 ? filterValue.Trim('%') : filterValue;

                    // The length check counts the value including any % signs, before they are
                    // trimmed from the pattern.
                    if (filterValue.Length > MaxFilterValueLength)
                    {
                        throw new ArgumentException("The filter value is too long.", "value");
                    }

                    // Worked cases. Name = 'abc' keeps pattern abc and is Exact. Name LIKE 'abc%'
                    // trims to abc and is StartsWith. Name LIKE '%abc%' or '%abc' becomes
                    // Contains. Name LIKE 'abc' loses nothing to trimming and is Exact. The column
                    // serves as its own display name.
                    Criteria.Add(new FilterCriterion
                    {
                        Column = match.Groups["column"].Value,
                        DisplayName = match.Groups["column"].Value,
                        Value = pattern,
                        DisplayValue = pattern,
                        Match = pattern.Length == filterValue.Length ? FilterMatch.Exact
                            : filterValue.StartsWith("%", StringComparison.Ordinal) ? FilterMatch.Contains : FilterMatch.StartsWith,
                        Connector = "AND"
                    });
                }

                // As with every change to the criteria, this returns to the first page, asks for a
                // rebind and raises Filtered.
                PageIndex = 0;
                RequiresDataBinding = true;
                OnFiltered(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Legacy compatibility view of Filter.
        /// Each element has Name as the display text, Value as the normalized filter value,
        /// and Keyword as the connector to the next filter.
        /// </summary>
        [Browsable(false)]
        public ArrayList Filters
        {
            get
            {
                ArrayList result = new ArrayList();

                foreach (FilterCriterion criterion in Criteria)
                {
                    string displayValue = GetDisplayValue(criterion);
                    // Each entry's name joins the display name and value with a colon. The Filter
                    // constructor receives that name and the value.
                    result.Add(new Filter(criterion.DisplayName + " : " + displayValue, displayValue)
                    {
                        Keyword = criterion.Connector
                    });
                }

                return result;
            }
        }

        /// <summary>
        /// Raised after any change to the criteria: from the Filter setter, from the add, remove
        /// and clear actions, and from ResetFilters.
        /// </summary>
        public event EventHandler Filtered;

        private List<FilterCriterion> Criteria
        {
            get
            {
                List<FilterCriterion> result = ViewState[CriteriaViewStateKey] as List<FilterCriterion>;

                // A missing entry yields a fresh empty list, so callers never receive null.
                if (result == null)
                {
                    result = new List<FilterCriterion>();
                }

                // Stored again on each use, so changes made in place are saved once tracking starts.
                ViewState[CriteriaViewStateKey] = result;

                return result;
            }
        }

        /// <summary>
        /// A numeric pager is switched to NumericFirstLast with text First and Last links before
        /// base initialization. ApplyPagerControlAccessibility later names those links by their
        /// command arguments.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            if (AllowPaging && PagerSettings.Mode == PagerButtons.Numeric)
            {
                PagerSettings.Mode = PagerButtons.NumericFirstLast;
                PagerSettings.FirstPageText = "First";
                PagerSettings.LastPageText = "Last";
            }

            base.OnInit(e);
        }

        /// <summary>
        /// Order matters here. The data source must receive its query before base.OnPreRender
        /// performs any pending binding. The accessibility and Enter-key passes run afterwards
        /// because they edit rows that binding creates.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            PrepareServerQuery();

            // Makes the header render as th cells in a thead section, which
            // ApplyAccessibilityMetadata then scopes.
            UseAccessibleHeader = true;

            base.OnPreRender(e);
            ApplyAccessibilityMetadata();
            ConfigureEditRowEnterAction();
        }

        /// <summary>
        /// Lets the base build the table and records the total row count, then inserts the count
        /// and filter rows at the top of the table's header section.
        /// </summary>
        protected override int CreateChildControls(IEnumerable dataSource, bool dataBinding)
        {
            // GridView normally omits all child-table controls, including its header
            // row, when no records are bound. Keep the toolbar and count reachable.
            if (ShowFilter || ShowCount)
            {
                ShowHeaderWhenEmpty = true;
            }

            int result = base.CreateChildControls(dataSource, dataBinding);
            // All rows: the count that binding gives, or on a postback the count kept in view state.
            ICollection restored = dataSource as ICollection;
            _totalRowCount = dataBinding ? result : restored != null ? restored.Count : 0;
            Table table = ChildTable;

            // No table exists when the base created no child controls, so nothing can be inserted.
            if (table == null)
            {
                return result;
            }

            // Both rows are inserted with AddAt(0). The filter row, inserted second, therefore
            // ends up above the count row, and both come before the grid's header row.
            if (ShowCount)
            {
                CreateCountRow(table);
            }

            if (ShowFilter)
            {
                CreateFilterRow(table);
            }

            return result;
        }

        /// <summary>
        /// The auto-generated command column, which stands before the declared columns.
        /// </summary>
        private int CommandColumnCount
        {
            get { return AutoGenerateEditButton || AutoGenerateDeleteButton || AutoGenerateSelectButton ? 1 : 0; }
        }

        /// <summary>
        /// GridView keeps its rendered table as its first child control. Null is returned before
        /// children exist or when that child is not a Table.
        /// </summary>
        private Table ChildTable
        {
            get
            {
                if (Controls.Count == 0)
                {
                    return null;
                }

                return Controls[0] as Table;
            }
        }

        /// <summary>
        /// Builds one full-width header-section row that reports the displayed range. Row and
        /// data-item index -1 mark it as not tied to any data item.
        /// </summary>
        private void CreateCountRow(Table table)
        {
            GridViewRow row = CreateRow(-1, -1, DataControlRowType.EmptyDataRow, DataControlRowState.Normal);
            row.CssClass = "allavan-count-row";
            row.TableSection = TableRowSection.TableHeader;

            TableCell cell = new TableCell();
            cell.CssClass = "allavan-count-cell";
            cell.ColumnSpan = Math.Max(1, Columns.Count + CommandColumnCount);

            // Example: PageIndex 2, PageSize 10, seven rows on the page and 27 in total give first
            // 21 and last min(27, 21 + 7 - 1) = 27. Without paging, PageIndex stays 0, so the
            // range runs from 1 to the rendered row count.
            int firstDisplayed = _totalRowCount == 0 ? 0 : PageIndex * PageSize + 1;
            int lastDisplayed = Math.Min(_totalRowCount, firstDisplayed + Rows.Count - 1);

            if (_totalRowCount == 0)
            {
                cell.Controls.Add(new LiteralControl(HttpUtility.HtmlEncode(EmptyCountText)));
            }
            else
            {
                // The format is not encoded, so markup in CountFormat renders as HTML. The numbers
                // are formatted in the current culture.
                cell.Controls.Add(new LiteralControl(string.Format(
                    CultureInfo.CurrentCulture,
                    CountFormat,
                    firstDisplayed,
                    lastDisplayed,
                    _totalRowCount)));
            }

            row.Cells.Add(cell);
            table.Rows.AddAt(0, row);
        }

        /// <summary>
        /// Rebuilds the whole toolbar each time child controls are created, all in one full-width
        /// header row. It contains a field list, value inputs for each field kind, a match list, a
        /// connector list, buttons, chips for active criteria and any stored error.
        /// </summary>
        private void CreateFilterRow(Table table)
        {
            GridViewRow row = CreateRow(-1, -1, DataControlRowType.EmptyDataRow, DataControlRowState.Normal);
            row.CssClass = "allavan-filter-row";
            row.TableSection = TableRowSection.TableHeader;

            TableCell cell = new TableCell();
            cell.CssClass = "allavan-filter-cell";
            cell.ColumnSpan = Math.Max(1, Columns.Count + CommandColumnCount);
            row.Cells.Add(cell);

            List<SearchableColumn> searchableColumns = GetSearchableColumns();
            string recordIdColumn = GetRecordIdColumn();
            Panel toolbar = new Panel();
            toolbar.CssClass = "allavan-filter-toolbar";
            toolbar.Attributes["role"] = "search";
            toolbar.Attributes["aria-label"] = "Filter table";

            _columnsList = new DropDownList();
            _columnsList.ID = "AllavanSearchColumn";
            _columnsList.CssClass = "allavan-filter-select allavan-filter-field";

            // The "All text fields" choice appears only when at least one searchable column is
            // text, because BuildWhereClause expands * to text columns only.
            bool hasTextSearchFields = false;

            foreach (SearchableColumn searchableColumn in searchableColumns)
            {
                if (searchableColumn.Kind == FilterFieldKind.Text)
                {
                    hasTextSearchFields = true;
                    break;
                }
            }

            if (hasTextSearchFields)
            {
                ListItem allFields = new ListItem("All text fields", "*");
                allFields.Attributes["data-filter-kind"] = "text";
                _columnsList.Items.Add(allFields);
            }

            // Each option carries its kind in data-filter-kind. GetSelectedFilterKind reads it
            // back on the server, and the onchange script reads it in the browser.
            foreach (SearchableColumn searchableColumn in searchableColumns)
            {
                ListItem item = new ListItem(searchableColumn.DisplayName, searchableColumn.Name);
                item.Attributes["data-filter-kind"] = GetFilterKindClientValue(searchableColumn.Kind);
                _columnsList.Items.Add(item);
            }

            // GetSearchableColumns excludes the record-ID column, so it appears only once, here,
            // as an exact-match choice whose value is the column name.
            if (!string.IsNullOrEmpty(recordIdColumn))
            {
                ListItem idFilter = new ListItem("Record ID (exact)", recordIdColumn);
                idFilter.Attributes["data-filter-kind"] = "record";
                _columnsList.Items.Add(idFilter);
            }

            // With no choices at all, a placeholder with an empty value is shown and both the list
            // and the Add button are disabled. SearchClick also rejects an empty selection.
            if (_columnsList.Items.Count == 0)
            {
                ListItem noFields = new ListItem("No searchable fields", string.Empty);
                noFields.Attributes["data-filter-kind"] = "text";
                _columnsList.Items.Add(noFields);
                _columnsList.Enabled = false;
            }

            toolbar.Controls.Add(CreateFilterGroup("Field", _columnsList, "allavan-filter-field-group"));

            // Holds the value for text and record-ID fields. MaxLength mirrors the server-side
            // length limit.
            _filterText = new TextBox();
            _filterText.ID = "AllavanSearchText";
            _filterText.MaxLength = MaxFilterValueLength;
            _filterText.CssClass = "allavan-filter-input";

            Panel textGroup = CreateFilterGroup("Search value", _filterText, "allavan-filter-text-group");
            toolbar.Controls.Add(textGroup);

            // Boolean values post as 1 or 0, and SearchClick turns them into Yes or No for
            // display.
            _booleanList = new DropDownList();
            _booleanList.ID = "AllavanBooleanValue";
            _booleanList.CssClass = "allavan-filter-select";
            _booleanList.Items.Add(new ListItem("Yes", "1"));
            _booleanList.Items.Add(new ListItem("No", "0"));

            Panel booleanGroup = CreateFilterGroup("Value", _booleanList, "allavan-filter-boolean-group");
            toolbar.Controls.Add(booleanGroup);

            // The two date inputs sit in one group so the whole range can be hidden or shown
            // together.
            Panel dateGroup = new Panel();
            dateGroup.CssClass = "allavan-filter-group allavan-filter-date-group";

            Panel dateFromPart = new Panel();
            dateFromPart.CssClass = "allavan-filter-date-part";
            _dateFromText = new TextBox();
            _dateFromText.ID = "AllavanDateFrom";
            _dateFromText.TextMode = TextBoxMode.Date;
            _dateFromText.CssClass = "allavan-filter-input allavan-filter-date";
            Label dateFromLabel = CreateAssociatedLabel("From", _dateFromText);
            dateFromPart.Controls.Add(dateFromLabel);
            dateFromPart.Controls.Add(_dateFromText);
            dateGroup.Controls.Add(dateFromPart);

            Panel dateToPart = new Panel();
            dateToPart.CssClass = "allavan-filter-date-part";
            _dateToText = new TextBox();
            _dateToText.ID = "AllavanDateTo";
            _dateToText.TextMode = TextBoxMode.Date;
            _dateToText.CssClass = "allavan-filter-input allavan-filter-date";
            Label dateToLabel = CreateAssociatedLabel("To", _dateToText);
            dateToPart.Controls.Add(dateToLabel);
            dateToPart.Controls.Add(_dateToText);
            dateGroup.Controls.Add(dateToPart);

            toolbar.Controls.Add(dateGroup);

            // Option values are FilterMatch names, so SearchClick can parse the posted value back
            // with Enum.TryParse.
            _matchList = new DropDownList();
            _matchList.ID = "AllavanSearchMatch";
            _matchList.CssClass = "allavan-filter-select";
            _matchList.Items.Add(new ListItem("Containing", FilterMatch.Contains.ToString()));
            _matchList.Items.Add(new ListItem("Beginning", FilterMatch.StartsWith.ToString()));
            _matchList.Items.Add(new ListItem("Exact", FilterMatch.Exact.ToString()));
            Panel matchGroup = CreateFilterGroup("Match", _matchList, "allavan-filter-match-group");
            toolbar.Controls.Add(matchGroup);

            // Chooses how the next rule joins the previous result. The group is shown only once a
            // rule exists, because the first rule's connector is always stored as AND.
            _connectorList = new DropDownList();
            _connectorList.ID = "AllavanSearchConnector";
            _connectorList.CssClass = "allavan-filter-select";
            _connectorList.Items.Add(new ListItem("AND", "AND"));
            _connectorList.Items.Add(new ListItem("OR", "OR"));

            Panel connectorGroup = CreateFilterGroup("Join", _connectorList, "allavan-filter-connector-group");
            connectorGroup.Visible = Criteria.Count > 0;
            toolbar.Controls.Add(connectorGroup);

            Panel actions = new Panel();
            actions.CssClass = "allavan-filter-actions";

            // The Add button follows the field list's enabled state. It skips validation so that
            // other validators on the page do not block filtering.
            Button search = new Button();
            search.ID = "AllavanSearchButton";
            search.Text = "Add filter";
            search.CausesValidation = false;
            search.CssClass = "allavan-filter-submit";
            search.Enabled = _columnsList.Enabled;
            search.Click += SearchClick;
            actions.Controls.Add(search);

            // Clear all is offered only while criteria exist.
            if (Criteria.Count > 0)
            {
                Button reset = new Button();
                reset.ID = "AllavanResetButton";
                reset.Text = "Clear all";
                reset.CausesValidation = false;
                reset.CssClass = "allavan-filter-clear";
                reset.Click += ResetClick;
                actions.Controls.Add(reset);
            }

            toolbar.Controls.Add(actions);
            // Pressing Enter inside the toolbar triggers Add filter rather than some other button
            // on the form.
            toolbar.DefaultButton = search.ID;

            // Initial visibility mirrors the client script. Text and record kinds show the value
            // box and match list, boolean shows Yes/No, and date shows the range, based on the
            // kind of the option currently selected.
            FilterFieldKind selectedKind = GetSelectedFilterKind();
            SetHidden(textGroup, selectedKind != FilterFieldKind.Text && selectedKind != FilterFieldKind.RecordId);
            SetHidden(booleanGroup, selectedKind != FilterFieldKind.Boolean);
            SetHidden(dateGroup, selectedKind != FilterFieldKind.Date);
            SetHidden(matchGroup, selectedKind != FilterFieldKind.Text && selectedKind != FilterFieldKind.RecordId);

            // A record ID is always matched exactly, so the match list is fixed to Exact and
            // disabled.
            if (selectedKind == FilterFieldKind.RecordId)
            {
                _matchList.SelectedValue = FilterMatch.Exact.ToString();
                _matchList.Enabled = false;
            }

            // Keeps the visible inputs in step with the chosen field in the browser, without a
            // postback.
            _columnsList.Attributes["onchange"] = BuildFilterKindChangeScript();

            cell.Controls.Add(toolbar);

            // Each active criterion becomes a chip. Every chip after the first is preceded by its
            // own connector, since a criterion's connector joins it to everything before it.
            if (Criteria.Count > 0)
            {
                Panel chipList = new Panel();
                chipList.CssClass = "allavan-current-filters";
                chipList.Attributes["role"] = "group";
                chipList.Attributes["aria-label"] = "Active filters";

                for (int index = 0; index < Criteria.Count; index++)
                {
                    FilterCriterion criterion = Criteria[index];

                    if (index > 0)
                    {
                        Label connector = new Label();
                        connector.Text = NormalizeConnector(criterion.Connector);
                        connector.CssClass = "allavan-filter-chip-connector";
                        chipList.Controls.Add(connector);
                    }

                    Panel chip = new Panel();
                    chip.CssClass = "allavan-filter-chip";

                    Label chipText = new Label();
                    // Label text is written out as markup, so the user-supplied value is
                    // HTML-encoded here.
                    chipText.Text = HttpUtility.HtmlEncode(
                        criterion.DisplayName + ": " + GetDisplayValue(criterion));
                    chipText.CssClass = "allavan-filter-chip-text";
                    chip.Controls.Add(chipText);

                    string removeLabel = "Remove filter " + criterion.DisplayName + ": " +
                        GetDisplayValue(criterion);

                    // The remove button's ID and CommandArgument both carry the zero-based index,
                    // which RemoveFilterClick parses and range-checks.
                    LinkButton remove = new LinkButton();
                    remove.ID = "AllavanRemoveFilter" + index.ToString(CultureInfo.InvariantCulture);
                    remove.Text = "×";
                    remove.CommandArgument = index.ToString(CultureInfo.InvariantCulture);
                    remove.CausesValidation = false;
                    remove.CssClass = "allavan-filter-chip-remove";
                    remove.ToolTip = removeLabel;
                    remove.Attributes["aria-label"] = removeLabel;
                    remove.Click += RemoveFilterClick;
                    chip.Controls.Add(remove);

                    chipList.Controls.Add(chip);
                }

                cell.Controls.Add(chipList);

                // With more than one rule, this note explains the left-nested grouping that
                // BuildWhereClause produces.
                if (Criteria.Count > 1)
                {
                    Label note = new Label();
                    note.Text = "Filters are combined from left to right.";
                    note.CssClass = "allavan-filter-order-note";
                    cell.Controls.Add(note);
                }
            }

            // Errors stored by SetFilterError appear in an alert region until the next successful
            // change clears them.
            string errorMessage = (string)(ViewState[FilterErrorViewStateKey] ?? string.Empty);

            if (errorMessage.Length > 0)
            {
                Panel error = new Panel();
                error.CssClass = "allavan-filter-error";
                error.Attributes["role"] = "alert";
                Label errorText = new Label();
                errorText.Text = errorMessage;
                error.Controls.Add(errorText);
                cell.Controls.Add(error);
            }

            // Inserted at index 0 after the count row, so this becomes the table's first row.
            table.Rows.AddAt(0, row);
        }

        /// <summary>
        /// Adds the complete toolbar rule, preserving existing filters.
        /// </summary>
        private void SearchClick(Object sender, EventArgs e)
        {
            // The cap is checked first. With MaxFilterCount 10 and ten criteria, an eleventh
            // attempt only sets an error and changes nothing else.
            if (Criteria.Count >= MaxFilterCount)
            {
                SetFilterError(
                    "A maximum of " +
                    MaxFilterCount.ToString(CultureInfo.CurrentCulture) +
                    " filters can be active at the same time.");
                return;
            }

            // The value is a column name, * for all text fields, or the record-ID column.
            string selectedColumn = _columnsList.SelectedValue;

            if (string.IsNullOrEmpty(selectedColumn))
            {
                SetFilterError("Select a field to search.");
                return;
            }

            // The kind comes from the selected option's data-filter-kind attribute, set when the
            // toolbar was built.
            FilterFieldKind kind = GetSelectedFilterKind();
            string filterValue;
            // Defaults for the non-date branches: no upper bound, an exclusive comparison, and an
            // Exact match unless changed below.
            string secondaryValue = string.Empty;
            string displayValue;
            bool secondaryInclusive = false;
            FilterMatch match = FilterMatch.Exact;

            if (kind == FilterFieldKind.Boolean)
            {
                filterValue = _booleanList.SelectedValue;
                displayValue = string.Equals(filterValue, "1", StringComparison.Ordinal) ? "Yes" : "No";
            }
            else if (kind == FilterFieldKind.Date)
            {
                DateTime fromDate = DateTime.MinValue;
                DateTime toDate = DateTime.MinValue;
                string fromText = (_dateFromText.Text ?? string.Empty).Trim();
                string toText = (_dateToText.Text ?? string.Empty).Trim();

                // At least one side of the range is required; each date is parsed only when its
                // text is non-empty.
                if (fromText.Length == 0 && toText.Length == 0)
                {
                    SetFilterError("Enter a From date, a To date, or both.");
                    return;
                }

                // Only the yyyy-MM-dd form is accepted, in the invariant culture, so the result
                // does not depend on the server's locale.
                if (fromText.Length > 0 && !DateTime.TryParseExact(
                    fromText, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out fromDate))
                {
                    SetFilterError("The From date is invalid.");
                    return;
                }

                if (toText.Length > 0 && !DateTime.TryParseExact(
                    toText, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out toDate))
                {
                    SetFilterError("The To date is invalid.");
                    return;
                }

                // Equal dates are allowed and give a one-day range.
                if (fromText.Length > 0 && toText.Length > 0 && fromDate.Date > toDate.Date)
                {
                    SetFilterError("The From date must not be later than the To date.");
                    return;
                }

                // The lower bound stays as the entered text and is compared with >=, so the whole
                // From day is included. A blank From leaves this empty, and BuildWhereClause then
                // writes no lower bound.
                filterValue = fromText;
                if (toText.Length > 0)
                {
                    if (toDate.Date == DateTime.MaxValue.Date)
                    {
                        // The last .NET calendar date cannot be made exclusive by adding a day.
                        // Keep the upper bound in date/datetime comparison mode and inclusive.
                        secondaryValue = "9999-12-31 23:59:59.9999999";
                        secondaryInclusive = true;
                    }
                    else
                    {
                        // Otherwise the To date becomes an exclusive bound one day later, so rows
                        // with any time on the To day still match. A To date of day D yields the
                        // condition < D plus one day.
                        secondaryValue = toDate.Date.AddDays(1)
                            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    }
                }
                // Formats the range for chips and the description in the current culture.
                displayValue = BuildDateRangeDisplay(fromText, toText);
                match = FilterMatch.DateRange;
            }
            else
            {
                // Text and record-ID values are trimmed. An empty or overlong value stops with an
                // error.
                filterValue = (_filterText.Text ?? string.Empty).Trim();

                if (filterValue.Length == 0)
                {
                    SetFilterError("Enter a search value.");
                    return;
                }

                if (filterValue.Length > MaxFilterValueLength)
                {
                    SetFilterError(
                        "The search value must not exceed " +
                        MaxFilterValueLength.ToString(CultureInfo.CurrentCulture) +
                        " characters.");
                    return;
                }

                // A posted value that does not parse as a FilterMatch falls back to Contains.
                if (!Enum.TryParse(_matchList.SelectedValue, out match))
                {
                    match = FilterMatch.Contains;
                }

                if (kind == FilterFieldKind.RecordId)
                {
                    match = FilterMatch.Exact;
                }

                displayValue = filterValue;
            }

            // Any rule on the record-ID column is exact, whichever way that column was chosen.
            if (string.Equals(selectedColumn, GetRecordIdColumn(), StringComparison.OrdinalIgnoreCase))
            {
                match = FilterMatch.Exact;
            }

            // The first rule is always stored with AND. BuildWhereClause and
            // BuildFilterDescription start their result from the first rule and never use its
            // connector.
            Criteria.Add(new FilterCriterion
            {
                Column = selectedColumn,
                DisplayName = _columnsList.SelectedItem.Text,
                Value = filterValue,
                SecondaryValue = secondaryValue,
                DisplayValue = displayValue,
                SecondaryInclusive = secondaryInclusive,
                Match = match,
                Connector = Criteria.Count == 0 ? "AND" : NormalizeConnector(_connectorList.SelectedValue)
            });
            ClearFilterError();
            // The description exposed through Filter is rebuilt from the whole list. It does not
            // go through the Filter setter, so the criteria are not re-parsed.
            ViewState["Filter"] = BuildFilterDescription();
            PageIndex = 0;
            RequiresDataBinding = true;
            OnFiltered(EventArgs.Empty);
        }

        /// <summary>
        /// Handles Clear all by delegating to ResetFilters.
        /// </summary>
        private void ResetClick(Object sender, EventArgs e)
        {
            ResetFilters();
        }

        /// <summary>
        /// Removes one active criterion by its zero-based position.
        /// </summary>
        private void RemoveFilterClick(Object sender, EventArgs e)
        {
            // The index comes from the clicked button's CommandArgument. NumberStyles.None rejects
            // signs and spaces, and a non-numeric or out-of-range value is ignored with no change.
            LinkButton button = sender as LinkButton;

            if (button != null)
            {
                int index;

                if (int.TryParse(
                    button.CommandArgument,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out index) && index >= 0 && index < Criteria.Count)
                {
                    Criteria.RemoveAt(index);
                    ClearFilterError();
                    ViewState["Filter"] = BuildFilterDescription();
                    PageIndex = 0;
                    RequiresDataBinding = true;
                    OnFiltered(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Clears all criteria.
        /// </summary>
        public void ResetFilters()
        {
            Criteria.Clear();
            ClearFilterError();
            // The description is emptied too, so Filter reads as empty afterwards.
            ViewState["Filter"] = string.Empty;
            PageIndex = 0;
            RequiresDataBinding = true;
            OnFiltered(EventArgs.Empty);
        }

        /// <summary>
        /// Does nothing unless the bound data source is an AllavanSqlDataSource. Otherwise it
        /// passes that source a WHERE clause, parameters, sort columns and the page window, and
        /// keeps the total row count it returns.
        /// </summary>
        private void PrepareServerQuery()
        {
            AllavanSqlDataSource dataSource = GetDataSource() as AllavanSqlDataSource;

            if (dataSource == null)
            {
                return;
            }

            HashSet<string> allowedColumns = GetAllowedColumns();
            List<QueryParameterValue> parameters = new List<QueryParameterValue>();
            string whereClause = BuildWhereClause(allowedColumns, parameters);

            // The grid's sort expression wins. Without one, the record-ID column orders the rows.
            string orderColumn = SortExpression;

            if (string.IsNullOrEmpty(orderColumn))
            {
                orderColumn = GetRecordIdColumn();
            }

            // A sort column outside the allowed set is not quoted into SQL; the primary sort is
            // left empty instead.
            string sortPrimaryColumnName = allowedColumns.Contains(orderColumn ?? string.Empty)
                ? QuoteIdentifier(orderColumn)
                : string.Empty;

            string recordIdColumn = GetRecordIdColumn();
            // The record-ID column is passed as a second sort column only when it exists, is
            // allowed and differs from the primary column.
            string sortTiebreakerColumnName =
                !string.IsNullOrEmpty(recordIdColumn) &&
                !string.Equals(orderColumn, recordIdColumn, StringComparison.OrdinalIgnoreCase) &&
                allowedColumns.Contains(recordIdColumn)
                    ? QuoteIdentifier(recordIdColumn)
                    : string.Empty;

            // Without paging, the one page holds every row.
            int firstRecordIndex = AllowPaging ? PageIndex * PageSize : 0;
            // With paging off, int.MaxValue is passed as the page size, so the window covers every
            // row.
            _totalRowCount = dataSource.PrepareServerSelect(
                whereClause,
                parameters,
                sortPrimaryColumnName,
                SortDirection == SortDirection.Descending,
                sortTiebreakerColumnName,
                firstRecordIndex,
                AllowPaging ? PageSize : int.MaxValue);

            // A page past the end is pulled back to the last page and queried again. For example,
            // 25 rows, PageSize 10 and PageIndex 5 give start 50 >= 25, so PageIndex becomes 24 /
            // 10 = 2 and the window starts at row 20. Without paging the start is 0, so this
            // branch is reached only with paging on.
            if (_totalRowCount > 0 && firstRecordIndex >= _totalRowCount)
            {
                PageIndex = (_totalRowCount - 1) / PageSize;
                _totalRowCount = dataSource.PrepareServerSelect(
                    whereClause,
                    parameters,
                    sortPrimaryColumnName,
                    SortDirection == SortDirection.Descending,
                    sortTiebreakerColumnName,
                    PageIndex * PageSize,
                    PageSize);
            }
        }

        /// <summary>
        /// Turns the criteria into one parenthesized SQL condition and appends a parameter for each
        /// value. Criteria are folded left to right: A, then OR B, then AND C give (((A) OR (B))
        /// AND (C)). A criterion with no allowed target column is skipped, and an empty list yields
        /// an empty string.
        /// </summary>
        private string BuildWhereClause(HashSet<string> allowedColumns, IList<QueryParameterValue> parameters)
        {
            string result = string.Empty;
            List<SearchableColumn> searchableColumns = GetSearchableColumns();

            foreach (FilterCriterion criterion in Criteria)
            {
                List<string> targetColumns = new List<string>();

                // The * choice expands to every text column in the allowed set. These columns are
                // ORed together and share one parameter.
                if (criterion.Column == "*")
                {
                    foreach (SearchableColumn searchableColumn in searchableColumns)
                    {
                        if (searchableColumn.Kind == FilterFieldKind.Text &&
                            allowedColumns.Contains(searchableColumn.Name))
                        {
                            targetColumns.Add(searchableColumn.Name);
                        }
                    }
                }
                else if (allowedColumns.Contains(criterion.Column))
                {
                    targetColumns.Add(criterion.Column);
                }

                if (targetColumns.Count == 0)
                {
                    continue;
                }

                StringBuilder condition = new StringBuilder();
                condition.Append("(");

                // Date ranges use only the first target column. A blank From or To leaves that
                // side open.
                if (criterion.Match == FilterMatch.DateRange)
                {
                    string quotedDataColumn = QuoteIdentifier(targetColumns[0]);
                    bool hasLowerBound = false;

                    // Parameter names derive from the current parameter count, so each value gets
                    // a distinct name in the order it was added.
                    if (!string.IsNullOrEmpty(criterion.Value))
                    {
                        string lowerParameter =
                            AllavanSqlDataSource.CreateParameterName(parameters.Count);
                        parameters.Add(new QueryParameterValue(lowerParameter, criterion.Value));
                        condition.Append(quotedDataColumn);
                        condition.Append(" >= @");
                        condition.Append(lowerParameter);
                        hasLowerBound = true;
                    }

                    if (!string.IsNullOrEmpty(criterion.SecondaryValue))
                    {
                        if (hasLowerBound)
                        {
                            condition.Append(" AND ");
                        }

                        string upperParameter =
                            AllavanSqlDataSource.CreateParameterName(parameters.Count);
                        parameters.Add(new QueryParameterValue(
                            upperParameter,
                            criterion.SecondaryValue));
                        condition.Append(quotedDataColumn);
                        // The upper bound is normally an exclusive next-day bound. It is inclusive
                        // only for the last representable date, which SearchClick could not
                        // advance.
                        condition.Append(criterion.SecondaryInclusive ? " <= @" : " < @");
                        condition.Append(upperParameter);
                    }
                }
                else
                {
                    // One parameter is shared by every target column of this criterion.
                    string parameterName = AllavanSqlDataSource.CreateParameterName(parameters.Count);
                    parameters.Add(new QueryParameterValue(parameterName, GetParameterValue(criterion)));

                    for (int index = 0; index < targetColumns.Count; index++)
                    {
                        if (index > 0)
                        {
                            condition.Append(" OR ");
                        }

                        condition.Append(QuoteIdentifier(targetColumns[index]));

                        if (criterion.Match == FilterMatch.Exact)
                        {
                            condition.Append(" = @");
                            condition.Append(parameterName);
                        }
                        else
                        {
                            // Non-exact matches use LIKE with backslash as the escape character,
                            // which matches the escaping done in GetParameterValue.
                            condition.Append(" LIKE @");
                            condition.Append(parameterName);
                            condition.Append(" ESCAPE '\\'");
                        }
                    }
                }

                condition.Append(")");

                if (result.Length == 0)
                {
                    result = condition.ToString();
                }
                else
                {
                    // Each later condition wraps the accumulated result with its own connector.
                    // This gives strict left-to-right grouping rather than AND-before-OR
                    // precedence.
                    result = "(" + result + " " + NormalizeConnector(criterion.Connector) + " " + condition + ")";
                }
            }

            return result;
        }

        /// <summary>
        /// Exact values pass through unchanged. Other values escape backslash first, so the escapes
        /// added next are not doubled, then escape % and _, and finally add wildcards. Contains on
        /// 5%_a gives %5\%\_a%, and StartsWith gives 5\%\_a%.
        /// </summary>
        private static string GetParameterValue(FilterCriterion criterion)
        {
            if (criterion.Match == FilterMatch.Exact)
            {
                return criterion.Value;
            }

            string escaped = (criterion.Value ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("%", "\\%")
                .Replace("_", "\\_");

            if (criterion.Match == FilterMatch.StartsWith)
            {
                return escaped + "%";
            }

            return "%" + escaped + "%";
        }

        /// <summary>
        /// Collects, case-insensitively, every column name that may be written into SQL text:
        /// searchable columns, simple data key names, simple sort expressions of declared fields,
        /// and the record-ID column. BuildWhereClause and PrepareServerQuery check names against
        /// this set before quoting them.
        /// </summary>
        private HashSet<string> GetAllowedColumns()
        {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (SearchableColumn searchableColumn in GetSearchableColumns())
            {
                result.Add(searchableColumn.Name);
            }

            foreach (string dataKeyName in DataKeyNames)
            {
                if (IsSimpleIdentifier(dataKeyName))
                {
                    result.Add(dataKeyName);
                }
            }

            foreach (DataControlField field in Columns)
            {
                if (IsSimpleIdentifier(field.SortExpression))
                {
                    result.Add(field.SortExpression);
                }
            }

            if (GetRecordIdColumn().Length > 0)
            {
                result.Add(GetRecordIdColumn());
            }

            return result;
        }

        /// <summary>
        /// Lists the visible declared fields that can be filtered, in column order. A field's name
        /// is its sort expression, or its DataField for a bound field without one. The name must be
        /// a simple identifier and not the record-ID column, and a name already seen in any case is
        /// skipped, so the first field wins. Header text, when present, becomes the display name.
        /// </summary>
        private List<SearchableColumn> GetSearchableColumns()
        {
            List<SearchableColumn> result = new List<SearchableColumn>();
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string recordIdColumn = GetRecordIdColumn();

            foreach (DataControlField field in Columns)
            {
                if (!field.Visible)
                {
                    continue;
                }

                string name = field.SortExpression;
                BoundField bound = field as BoundField;

                if (string.IsNullOrEmpty(name) && bound != null)
                {
                    name = bound.DataField;
                }

                if (IsSimpleIdentifier(name) &&
                    !string.Equals(name, recordIdColumn, StringComparison.OrdinalIgnoreCase) &&
                    used.Add(name))
                {
                    string displayName = string.IsNullOrWhiteSpace(field.HeaderText) ? name : field.HeaderText;
                    FilterFieldKind kind = GetFilterFieldKind(field, name);
                    result.Add(new SearchableColumn
                    {
                        Name = name,
                        DisplayName = displayName,
                        Kind = kind
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Resolves the record-ID column: RecordIdField when set, otherwise the first data key name
        /// if it is a simple identifier, otherwise empty. Empty turns off the record-ID choice, the
        /// default sort column and the sort tiebreaker.
        /// </summary>
        private string GetRecordIdColumn()
        {
            if (!string.IsNullOrEmpty(RecordIdField))
            {
                return RecordIdField;
            }

            if (DataKeyNames == null || DataKeyNames.Length == 0)
            {
                return string.Empty;
            }

            string candidate = DataKeyNames[0];

            if (!IsSimpleIdentifier(candidate))
            {
                return string.Empty;
            }

            return candidate;
        }

        /// <summary>
        /// The checks run in this order because CheckBoxField derives from BoundField. Check boxes
        /// are boolean. Bound fields with a d or D date format, or with a name containing "date",
        /// are dates. Everything else is text.
        /// </summary>
        private static FilterFieldKind GetFilterFieldKind(DataControlField field, string name)
        {
            if (field is CheckBoxField)
            {
                return FilterFieldKind.Boolean;
            }

            BoundField bound = field as BoundField;

            if (bound != null)
            {
                string format = bound.DataFormatString ?? string.Empty;

                if (format.IndexOf("{0:d", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    format.IndexOf("{0:D", StringComparison.Ordinal) >= 0 ||
                    (name ?? string.Empty).IndexOf("date", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return FilterFieldKind.Date;
                }
            }

            return FilterFieldKind.Text;
        }

        /// <summary>
        /// Maps the selected option's data-filter-kind attribute back to a kind. Text is returned
        /// before the list exists, when nothing is selected, or for an unrecognized attribute.
        /// </summary>
        private FilterFieldKind GetSelectedFilterKind()
        {
            if (_columnsList == null || _columnsList.SelectedItem == null)
            {
                return FilterFieldKind.Text;
            }

            string kind = _columnsList.SelectedItem.Attributes["data-filter-kind"];

            if (string.Equals(kind, "boolean", StringComparison.OrdinalIgnoreCase))
            {
                return FilterFieldKind.Boolean;
            }

            if (string.Equals(kind, "date", StringComparison.OrdinalIgnoreCase))
            {
                return FilterFieldKind.Date;
            }

            if (string.Equals(kind, "record", StringComparison.OrdinalIgnoreCase))
            {
                return FilterFieldKind.RecordId;
            }

            return FilterFieldKind.Text;
        }

        /// <summary>
        /// Inverse of GetSelectedFilterKind. These strings are also the values the client-side
        /// change script compares against.
        /// </summary>
        private static string GetFilterKindClientValue(FilterFieldKind kind)
        {
            switch (kind)
            {
                case FilterFieldKind.Boolean:
                    return "boolean";

                case FilterFieldKind.Date:
                    return "date";

                case FilterFieldKind.RecordId:
                    return "record";

                default:
                    return "text";
            }
        }

        /// <summary>
        /// Wraps one input with its label in a div that carries the shared group class plus a class
        /// the client script uses to find the group.
        /// </summary>
        private static Panel CreateFilterGroup(
            string labelText,
            WebControl input,
            string additionalCssClass)
        {
            Panel group = new Panel();
            group.CssClass = "allavan-filter-group " + (additionalCssClass ?? string.Empty);
            group.Controls.Add(CreateAssociatedLabel(labelText, input));
            group.Controls.Add(input);
            return group;
        }

        /// <summary>
        /// AssociatedControlID makes the label point at the input, so the input's ID must already
        /// be set when this is called.
        /// </summary>
        private static Label CreateAssociatedLabel(string text, WebControl input)
        {
            Label result = new Label();
            result.Text = text;
            result.AssociatedControlID = input.ID;
            result.CssClass = "allavan-filter-label";
            return result;
        }

        /// <summary>
        /// Uses the HTML hidden attribute rather than Visible, so the group is still rendered and
        /// the client script can reveal it.
        /// </summary>
        private static void SetHidden(WebControl control, bool hidden)
        {
            if (hidden)
            {
                control.Attributes["hidden"] = "hidden";
            }
            else
            {
                control.Attributes.Remove("hidden");
            }
        }

        /// <summary>
        /// Client-side copy of the visibility rules in CreateFilterRow, run on the field list's
        /// change event. It finds the toolbar with closest when available, or two parent levels up
        /// otherwise, then toggles each group's hidden property. The match list is set to Exact for
        /// record IDs and is enabled only for text.
        /// </summary>
        private static string BuildFilterKindChangeScript()
        {
            return
                "var option=this.options[this.selectedIndex];" +
                "var kind=option?option.getAttribute('data-filter-kind')||'text':'text';" +
                "var bar=this.closest?this.closest('.allavan-filter-toolbar'):this.parentNode.parentNode;" +
                "var text=bar?bar.querySelector('.allavan-filter-text-group'):null;" +
                "var boolValue=bar?bar.querySelector('.allavan-filter-boolean-group'):null;" +
                "var dateValue=bar?bar.querySelector('.allavan-filter-date-group'):null;" +
                "var matchGroup=bar?bar.querySelector('.allavan-filter-match-group'):null;" +
                "var match=matchGroup?matchGroup.querySelector('select'):null;" +
                "if(text){text.hidden=kind!=='text'&&kind!=='record';}" +
                "if(boolValue){boolValue.hidden=kind!=='boolean';}" +
                "if(dateValue){dateValue.hidden=kind!=='date';}" +
                "if(matchGroup){matchGroup.hidden=kind!=='text'&&kind!=='record';}" +
                "if(match){if(kind==='record'){match.value='" + FilterMatch.Exact.ToString() + "';}match.disabled=kind!=='text';}";
        }

        /// <summary>
        /// Builds the chip text for a range: both ends joined by a dash, or a "from" or "through"
        /// phrase when one end is blank. SearchClick never calls it with both ends blank.
        /// </summary>
        private static string BuildDateRangeDisplay(string fromValue, string toValue)
        {
            string display;
            string from = FormatIsoDate(fromValue);
            string to = FormatIsoDate(toValue);

            if (from.Length > 0 && to.Length > 0)
            {
                display = from + " – " + to;
            }
            else if (from.Length > 0)
            {
                display = "from " + from;
            }
            else
            {
                display = "through " + to;
            }

            return display;
        }

        /// <summary>
        /// Re-parses an ISO date for display as the current culture's short date. Unparseable or
        /// empty input yields an empty string.
        /// </summary>
        private static string FormatIsoDate(string value)
        {
            DateTime parsed;

            if (!DateTime.TryParseExact(
                value ?? string.Empty,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out parsed))
            {
                return string.Empty;
            }

            return parsed.ToString("d", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// DisplayValue wins when present; otherwise the raw Value is used, or an empty string for
        /// null.
        /// </summary>
        private static string GetDisplayValue(FilterCriterion criterion)
        {
            if (!string.IsNullOrEmpty(criterion.DisplayValue))
            {
                return criterion.DisplayValue;
            }

            return criterion.Value ?? string.Empty;
        }

        /// <summary>
        /// Runs after binding. Header cells are walked alongside the visible fields, starting after
        /// the command column, on the assumption of one cell per visible field. Each cell gets
        /// scope col; sortable cells also get aria-sort when active and a spoken label on their
        /// sort link. Both pager rows are then labeled.
        /// </summary>
        private void ApplyAccessibilityMetadata()
        {
            if (HeaderRow != null)
            {
                HeaderRow.TableSection = TableRowSection.TableHeader;
                int cellIndex = CommandColumnCount;

                foreach (DataControlField field in Columns)
                {
                    if (!field.Visible)
                    {
                        continue;
                    }

                    // Stops when there are fewer header cells than visible fields, rather than
                    // indexing past the end.
                    if (cellIndex >= HeaderRow.Cells.Count)
                    {
                        break;
                    }

                    TableCell headerCell = HeaderRow.Cells[cellIndex++];
                    headerCell.Attributes["scope"] = "col";

                    if (string.IsNullOrEmpty(field.SortExpression))
                    {
                        continue;
                    }

                    bool isActiveSort = string.Equals(
                        field.SortExpression,
                        SortExpression,
                        StringComparison.OrdinalIgnoreCase);

                    if (isActiveSort)
                    {
                        headerCell.Attributes["aria-sort"] =
                            SortDirection == SortDirection.Descending ? "descending" : "ascending";
                    }

                    LinkButton sortButton = FindLinkButton(headerCell);

                    if (sortButton != null)
                    {
                        string displayName = string.IsNullOrWhiteSpace(field.HeaderText)
                            ? field.SortExpression
                            : field.HeaderText;

                        // Example: a Name column sorted ascending is announced as "Name, sorted
                        // ascending. Activate to sort descending."
                        if (isActiveSort)
                        {
                            string currentDirection = SortDirection == SortDirection.Descending
                                ? "descending"
                                : "ascending";
                            string nextDirection = SortDirection == SortDirection.Descending
                                ? "ascending"
                                : "descending";
                            sortButton.Attributes["aria-label"] = displayName +
                                ", sorted " + currentDirection +
                                ". Activate to sort " + nextDirection + ".";
                        }
                        else
                        {
                            sortButton.Attributes["aria-label"] =
                                "Sort by " + displayName + ".";
                        }
                    }
                }
            }

            ApplyPagerRowAccessibility(TopPagerRow);
            ApplyPagerRowAccessibility(BottomPagerRow);
        }

        private void ConfigureEditRowEnterAction()
        {
            // Only an edit row inside the current page gets the Enter shortcut. EditIndex -1 means
            // no row is being edited.
            if (EditIndex < 0 || EditIndex >= Rows.Count)
            {
                return;
            }

            GridViewRow editRow = Rows[EditIndex];
            // The first control, found depth-first, whose command name is Update in any case is
            // taken as the update button.
            WebControl updateButton = FindCommandControl(editRow, "Update");

            if (updateButton == null || string.IsNullOrEmpty(updateButton.ClientID))
            {
                return;
            }

            updateButton.Attributes["aria-keyshortcuts"] = "Enter";
            editRow.Attributes["onkeydown"] = BuildEditRowEnterScript(updateButton.ClientID);
        }

        /// <summary>
        /// Depth-first search, checking the root before its children. It returns the first control
        /// that is both a web control and a button control with the given command name, or null
        /// when none matches.
        /// </summary>
        private static WebControl FindCommandControl(Control root, string commandName)
        {
            if (root == null)
            {
                return null;
            }

            IButtonControl button = root as IButtonControl;
            WebControl webControl = root as WebControl;

            if (button != null && webControl != null &&
                string.Equals(button.CommandName, commandName, StringComparison.OrdinalIgnoreCase))
            {
                return webControl;
            }

            foreach (Control child in root.Controls)
            {
                WebControl match = FindCommandControl(child, commandName);

                if (match != null)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the onkeydown handler. Only a plain Enter, without modifier keys or IME
        /// composition, in a text-like input is handled, and inputs marked
        /// data-no-row-update-on-enter true are left alone. The default action is cancelled so the
        /// form's default button does not fire, and the update button is clicked if it exists and
        /// is enabled.
        /// </summary>
        private static string BuildEditRowEnterScript(string updateButtonClientId)
        {
            // The client ID is JavaScript-string-encoded because it is placed inside a
            // single-quoted script literal.
            string encodedUpdateButtonId = HttpUtility.JavaScriptStringEncode(
                updateButtonClientId ?? string.Empty);

            return
                "var e=arguments[0]||window.event;" +
                "if(!e||e.defaultPrevented||e.isComposing||e.altKey||e.ctrlKey||e.metaKey||e.shiftKey||e.key!=='Enter'){return true;}" +
                "var t=e.target||e.srcElement;" +
                "if(!t){return true;}" +
                "var tag=(t.tagName||'').toLowerCase();" +
                "var type=(t.type||'text').toLowerCase();" +
                "var editor=tag==='input'&&(type==='text'||type==='date'||type==='datetime-local'||type==='email'||type==='month'||type==='number'||type==='password'||type==='search'||type==='tel'||type==='time'||type==='url'||type==='week');" +
                "if(!editor||t.getAttribute('data-no-row-update-on-enter')==='true'){return true;}" +
                "if(e.preventDefault){e.preventDefault();}else{e.returnValue=false;}" +
                "var b=document.getElementById('" + encodedUpdateButtonId + "');" +
                "if(b&&!b.disabled){b.click();}" +
                "return false;";
        }

        /// <summary>
        /// Adds classes and a navigation landmark to the pager row's first cell, then labels the
        /// links and current page inside it. A null row, as when that pager position is not
        /// rendered, is skipped.
        /// </summary>
        private static void ApplyPagerRowAccessibility(GridViewRow pagerRow)
        {
            if (pagerRow == null)
            {
                return;
            }

            pagerRow.CssClass = AppendCssClass(pagerRow.CssClass, "allavan-pager-row");

            if (pagerRow.Cells.Count > 0)
            {
                TableCell pagerCell = pagerRow.Cells[0];
                pagerCell.CssClass = AppendCssClass(pagerCell.CssClass, "allavan-pager-cell");
                pagerCell.Attributes["role"] = "navigation";
                pagerCell.Attributes["aria-label"] = "Table pages";
                ApplyPagerControlAccessibility(pagerCell);
            }
        }

        /// <summary>
        /// Recursively labels pager controls. Links are named by their command argument (First,
        /// Last, Next, Prev or Previous) or else by their text, with "..." meaning more pages. A
        /// label whose text is a plain number is marked as the current page. For example, a link
        /// with text 4 becomes "Go to page 4".
        /// </summary>
        private static void ApplyPagerControlAccessibility(Control control)
        {
            foreach (Control child in control.Controls)
            {
                LinkButton link = child as LinkButton;

                if (link != null)
                {
                    string commandArgument = link.CommandArgument ?? string.Empty;
                    string displayText = NormalizeControlText(link.Text);
                    string accessibleName;

                    if (string.Equals(commandArgument, "First", StringComparison.OrdinalIgnoreCase))
                    {
                        accessibleName = "Go to first page";
                    }
                    else if (string.Equals(commandArgument, "Last", StringComparison.OrdinalIgnoreCase))
                    {
                        accessibleName = "Go to last page";
                    }
                    else if (string.Equals(commandArgument, "Next", StringComparison.OrdinalIgnoreCase))
                    {
                        accessibleName = "Go to next page";
                    }
                    else if (string.Equals(commandArgument, "Prev", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(commandArgument, "Previous", StringComparison.OrdinalIgnoreCase))
                    {
                        accessibleName = "Go to previous page";
                    }
                    else if (displayText == "...")
                    {
                        accessibleName = "Show more pages";
                    }
                    else
                    {
                        accessibleName = "Go to page " + displayText;
                    }

                    link.Attributes["aria-label"] = accessibleName;
                    link.ToolTip = accessibleName;
                }
                else
                {
                    Label label = child as Label;

                    if (label != null)
                    {
                        string displayText = NormalizeControlText(label.Text);
                        int pageNumber;

                        if (int.TryParse(
                            displayText,
                            NumberStyles.None,
                            CultureInfo.InvariantCulture,
                            out pageNumber))
                        {
                            label.Attributes["aria-current"] = "page";
                            label.Attributes["aria-label"] = "Current page " + displayText;
                        }
                    }
                }

                if (child.HasControls())
                {
                    ApplyPagerControlAccessibility(child);
                }
            }
        }

        /// <summary>
        /// Returns the first LinkButton found depth-first under the control, or null. It is used to
        /// locate a header cell's sort link.
        /// </summary>
        private static LinkButton FindLinkButton(Control control)
        {
            foreach (Control child in control.Controls)
            {
                LinkButton link = child as LinkButton;

                if (link != null)
                {
                    return link;
                }

                if (child.HasControls())
                {
                    link = FindLinkButton(child);

                    if (link != null)
                    {
                        return link;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Decodes entities, strips tags, then trims, so a link whose text is markup such as
        /// &lt;b&gt;3&lt;/b&gt; yields 3.
        /// </summary>
        private static string NormalizeControlText(string value)
        {
            return Regex.Replace(
                HttpUtility.HtmlDecode(value ?? string.Empty),
                "<[^>]+>",
                string.Empty).Trim();
        }

        /// <summary>
        /// Appends the new class after a single space, or returns it alone when no class is set
        /// yet.
        /// </summary>
        private static string AppendCssClass(string existing, string cssClass)
        {
            if (!string.IsNullOrWhiteSpace(existing))
            {
                return existing + " " + cssClass;
            }

            return cssClass;
        }

        /// <summary>
        /// Produces the same left-nested grouping as BuildWhereClause, but from display names and
        /// values, and includes every criterion. Two rules joined by OR, then a third joined by
        /// AND, give ((Name: a OR City: b) AND Active: Yes).
        /// </summary>
        private string BuildFilterDescription()
        {
            string result = string.Empty;

            foreach (FilterCriterion criterion in Criteria)
            {
                string term = criterion.DisplayName + ": " + GetDisplayValue(criterion);
                result = result.Length == 0
                    ? term
                    : "(" + result + " " + NormalizeConnector(criterion.Connector) + " " + term + ")";
            }

            return result;
        }

        /// <summary>
        /// Accepts a letter or underscore followed by letters, digits or underscores; null and
        /// empty are rejected. Char.IsLetter admits non-ASCII letters, which the Filter setter's
        /// expression does not.
        /// </summary>
        private static bool IsSimpleIdentifier(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            if (!(Char.IsLetter(value[0]) || value[0] == '_'))
            {
                return false;
            }

            for (int index = 1; index < value.Length; index++)
            {
                if (!(Char.IsLetterOrDigit(value[index]) || value[index] == '_'))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Bracket-quotes a name for SQL text. Since only simple identifiers pass, no closing
        /// bracket can appear inside; anything else throws.
        /// </summary>
        private static string QuoteIdentifier(string value)
        {
            if (!IsSimpleIdentifier(value))
            {
                throw new ArgumentException("Invalid column identifier.", "value");
            }

            return "[" + value + "]";
        }

        /// <summary>
        /// Anything other than OR in any case, including null, becomes AND.
        /// </summary>
        private static string NormalizeConnector(string value)
        {
            return string.Equals(value, "OR", StringComparison.OrdinalIgnoreCase) ? "OR" : "AND";
        }

        /// <summary>
        /// A missing entry reads as false. A stored value is converted, so a string such as True
        /// also works.
        /// </summary>
        private bool GetViewStateBoolean(string key)
        {
            object value = ViewState[key];
            return value != null && Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }

        private int GetViewStateInt32(string key, int defaultValue)
        {
            // Returns the default when nothing is stored. Otherwise the stored value is converted
            // with the invariant culture.
            object value = ViewState[key];

            if (value == null)
            {
                return defaultValue;
            }

            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Also requests a rebind, so the child controls, and with them the error panel, are
        /// rebuilt for this response.
        /// </summary>
        private void SetFilterError(string message)
        {
            ViewState[FilterErrorViewStateKey] = message ?? string.Empty;
            RequiresDataBinding = true;
        }

        /// <summary>
        /// Unlike SetFilterError, this does not request a rebind; each caller does that itself.
        /// </summary>
        private void ClearFilterError()
        {
            ViewState[FilterErrorViewStateKey] = string.Empty;
        }

        /// <summary>
        /// Raises Filtered to any subscribers. Derived controls can override this to act on each
        /// criteria change.
        /// </summary>
        protected virtual void OnFiltered(EventArgs e)
        {
            if (Filtered != null)
            {
                Filtered(this, e);
            }
        }
    }
}
