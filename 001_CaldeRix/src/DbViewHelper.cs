/*
 * Generates the SQL and grid layout for a database-backed view, and builds the record-information
 * popup data for a row. BuildCommands reads the base table's columns from DataBase and fills a
 * SqlDataSource. It writes DELETE, INSERT and UPDATE statements keyed on the primary key, plus a
 * SELECT that adds computed expressions and joins, and hooks parameter handlers onto the Updating,
 * Inserting and Deleting events. BuildGridColumns adds bound, checkbox and computed button columns
 * to a grid, and RefreshStyles then runs per data row to tag command buttons with CSS classes and
 * add relation clear buttons. BuildRecordDetails walks a record and its related records through
 * "<Relation>ID" columns into titled sections, which CreateRecordActionsButton serializes into
 * data attributes on a button.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Allavan.WebControls;
using CaldeRix;

public static class DbViewHelper
{
    /// <summary>
    /// Cap, in characters, on a trimmed text value shown in the details popup; FormatDetailValue
    /// cuts longer text to this length and appends a notice.
    /// </summary>
    private const int MaximumRecordDetailValueLength = 16384;

    public static void BuildCommands(SqlDataSource dataSource, CompleteGridView gridView, DataBase db, DbViewDefinition viewDefinition)
    {
        if (dataSource == null) throw new ArgumentNullException("dataSource");
        if (gridView == null) throw new ArgumentNullException("gridView");
        if (db == null) throw new ArgumentNullException("db");
        if (viewDefinition == null) throw new ArgumentNullException("viewDefinition");

        // The CRUD step runs first, so a base table without a primary key throws
        // InvalidOperationException before any SelectCommand is assigned.
        BuildCrudCommands(dataSource, db, viewDefinition.BaseTableName);
        BuildSelectCommand(dataSource, db, viewDefinition);
    }

    /// <summary>
    /// Only the first column flagged IsPrimaryKey becomes the key used by DELETE and UPDATE, even
    /// if more columns are flagged; a table with none throws.
    /// </summary>
    private static void BuildCrudCommands(SqlDataSource dataSource, DataBase db, string tableName)
    {
        List<ILDBColumn> columns = db.GetColumns(tableName);
        ILDBColumn primaryKey = null;
        foreach (var column in columns)
        {
            if (column.IsPrimaryKey)
            {
                primaryKey = column;
                break;
            }
        }

        if (primaryKey == null)
            throw new InvalidOperationException("No primary key defined for table '" + tableName + "'.");

        // One builder serves all three statements and is cleared with Length = 0 between them.
        var sb = new StringBuilder();

        sb.Append("DELETE FROM [" + tableName + "] WHERE [" + primaryKey.Name + "] = " + DBHelper.GetParameterName(primaryKey.Name));
        dataSource.DeleteCommand = sb.ToString();

        sb.Length = 0;
        // INSERT lists every column, the primary key included, in GetColumns order; the VALUES
        // loop walks the same list, so column names and parameter placeholders line up position by
        // position.
        sb.Append("INSERT INTO [" + tableName + "] (");
        int index = 0;
        foreach (var column in columns)
        {
            if (index > 0)
                sb.Append(", ");
            sb.Append("[" + column.Name + "]");
            index++;
        }
        sb.Append(") VALUES (");
        index = 0;
        foreach (var column in columns)
        {
            if (index > 0)
                sb.Append(", ");
            sb.Append(DBHelper.GetParameterName(column.Name));
            index++;
        }
        sb.Append(")");
        dataSource.InsertCommand = sb.ToString();

        sb.Length = 0;
        // UPDATE assigns every column, the key itself included, from its parameter and filters on
        // the key's parameter.
        sb.Append("UPDATE [" + tableName + "] SET ");
        index = 0;
        foreach (var column in columns)
        {
            if (index > 0)
                sb.Append(", ");

            sb.Append("[" + column.Name);
            // Trace for a blank date: NormalizeUpdateParameterValues turns "" into DBNull, CAST of
            // NULL stays NULL, NULLIF yields NULL and COALESCE falls back to the stored column
            // value; whitespace-only text reaching SQL would TRIM to '' and keep the stored value
            // too.
            if (column.ColumnType == ColumnType.DATETIME)
            {
                // Blank DATETIME edit textboxes bind the empty string; keep the
                // persisted value rather than writing NULL into a required column.
                sb.Append("] = COALESCE(NULLIF(TRIM(CAST(" + DBHelper.GetParameterName(column.Name) + " AS TEXT)), ''), [" + column.Name + "])");
            }
            else
            {
                sb.Append("] = " + DBHelper.GetParameterName(column.Name));
            }
            index++;
        }
        sb.Append(" WHERE [" + primaryKey.Name + "] = " + DBHelper.GetParameterName(primaryKey.Name));
        dataSource.UpdateCommand = sb.ToString();

        // The collections are cleared before refilling so repeated calls don't stack duplicates.
        // Each parameter gets the DbType mapped from its column type and an empty-string default,
        // and Deleting receives only the column that is reference-equal to primaryKey.
        dataSource.DeleteParameters.Clear();
        dataSource.InsertParameters.Clear();
        dataSource.UpdateParameters.Clear();
        foreach (var column in columns)
        {
            if (object.ReferenceEquals(column, primaryKey))
                dataSource.DeleteParameters.Add(column.Name, GetDbType(column.ColumnType), String.Empty);
            dataSource.InsertParameters.Add(column.Name, GetDbType(column.ColumnType), String.Empty);
            dataSource.UpdateParameters.Add(column.Name, GetDbType(column.ColumnType), String.Empty);
        }

        // Each handler is removed before being added, so calling this again on the same data
        // source leaves one subscription per handler, because removing an absent handler does
        // nothing. NormalizeUpdateParameterValues is attached to Updating ahead of
        // RenameCommandParameters.
        dataSource.Updating -= NormalizeUpdateParameterValues;
        dataSource.Updating += NormalizeUpdateParameterValues;
        dataSource.Inserting -= DBHelper.RenameCommandParameters;
        dataSource.Inserting += DBHelper.RenameCommandParameters;
        dataSource.Updating -= DBHelper.RenameCommandParameters;
        dataSource.Updating += DBHelper.RenameCommandParameters;
        dataSource.Deleting -= DBHelper.RenameCommandParameters;
        dataSource.Deleting += DBHelper.RenameCommandParameters;
    }

    /// <summary>
    /// Rewrites only DateTime-typed parameters that hold a value. DateTime values lose their time
    /// part, blank strings become DBNull (which the UPDATE's COALESCE turns into "keep the stored
    /// date"), and other strings are parsed and cut to the date.
    /// </summary>
    private static void NormalizeUpdateParameterValues(object sender, SqlDataSourceCommandEventArgs e)
    {
        if (e == null || e.Command == null)
            return;

        foreach (IDataParameter parameter in e.Command.Parameters)
        {
            // Null and DBNull values are left as they are, and parameters of any other type are
            // untouched.
            if (parameter.DbType != DbType.DateTime || parameter.Value == null || parameter.Value is DBNull)
                continue;

            DateTime parsed;
            if (parameter.Value is DateTime)
            {
                parsed = ((DateTime)parameter.Value).Date;
            }
            else
            {
                string text = Convert.ToString(parameter.Value, CultureInfo.InvariantCulture);
                if (String.IsNullOrWhiteSpace(text))
                {
                    parameter.Value = DBNull.Value;
                    continue;
                }

                // Parsing tries exact yyyy-MM-dd first, the format the grid's date columns use in
                // edit mode. It then tries the current culture, then the invariant culture with
                // round-trip kind, and the first success wins. Text none of them accept aborts the
                // update with a FormatException carrying the user-facing message.
                if (!DateTime.TryParseExact(text.Trim(), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)
                    && !DateTime.TryParse(text, CultureInfo.CurrentCulture,
                    DateTimeStyles.AllowWhiteSpaces, out parsed)
                    && !DateTime.TryParse(text, CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.RoundtripKind, out parsed))
                {
                    throw new FormatException("Enter dates in the yyyy-MM-dd format.");
                }
                // Whichever parse succeeded, the time part is dropped, so text carrying a time
                // such as 14:30 is stored as midnight of that day.
                parsed = parsed.Date;
            }

            parameter.Value = parsed;
        }
    }

    /// <summary>
    /// Writes every base column, bracketed and alias-prefixed when an alias is set, then each
    /// computed column as "Expression AS Name", then FROM the bracketed base table and each join.
    /// Expressions, names, aliases and ON conditions are inserted verbatim.
    /// </summary>
    private static void BuildSelectCommand(SqlDataSource dataSource, DataBase db, DbViewDefinition viewDefinition)
    {
        List<ILDBColumn> baseColumns = db.GetColumns(viewDefinition.BaseTableName);
        var sb = new StringBuilder();

        sb.Append("SELECT ");
        int selectColumnCount = 0;
        // A null alias becomes empty, which switches off both the column prefix and the alias
        // after FROM; alias "p" gives "SELECT p.[ID], p.[Name] ... FROM [Product] p".
        string baseAlias = viewDefinition.BaseTableAlias ?? string.Empty;

        foreach (var column in baseColumns)
        {
            if (selectColumnCount > 0)
                sb.Append(", ");

            if (baseAlias.Length > 0)
            {
                sb.Append(baseAlias);
                sb.Append(".");
            }
            sb.Append("[");
            sb.Append(column.Name);
            sb.Append("]");
            selectColumnCount++;
        }

        // Computed columns lacking a name or expression are skipped entirely, so selectColumnCount
        // counts only fragments actually written and the comma placement stays correct.
        foreach (var computed in viewDefinition.ComputedColumns)
        {
            if (computed == null || string.IsNullOrEmpty(computed.Name) || string.IsNullOrEmpty(computed.Expression))
                continue;

            if (selectColumnCount > 0)
                sb.Append(", ");

            sb.Append(computed.Expression);
            sb.Append(" AS ");
            sb.Append(computed.Name);
            selectColumnCount++;
        }

        sb.Append(" FROM [" + viewDefinition.BaseTableName + "]");
        if (baseAlias.Length > 0)
        {
            sb.Append(" ");
            sb.Append(baseAlias);
        }

        // Joins without a table name or ON condition are skipped; the rest are appended in
        // definition order as LEFT or INNER JOIN with an optional alias.
        foreach (var join in viewDefinition.Joins)
        {
            if (join == null || string.IsNullOrEmpty(join.TableName) || string.IsNullOrEmpty(join.OnCondition))
                continue;

            if (join.IsLeftJoin)
                sb.Append(" LEFT JOIN [");
            else
                sb.Append(" INNER JOIN [");

            sb.Append(join.TableName);
            sb.Append("]");
            if (!string.IsNullOrEmpty(join.TableAlias))
            {
                sb.Append(" ");
                sb.Append(join.TableAlias);
            }
            sb.Append(" ON ");
            sb.Append(join.OnCondition);
        }

        dataSource.SelectCommand = sb.ToString();
    }

    /// <summary>
    /// Appends fields after any columns the grid already has; pickerMode only changes the CSS class
    /// given to computed buttons.
    /// </summary>
    public static void BuildGridColumns(CompleteGridView gridView, DataBase db, DbViewDefinition viewDefinition,
        bool pickerMode = false)
    {
        List<ILDBColumn> baseColumns = db.GetColumns(viewDefinition.BaseTableName);
        // Columns already in the grid, such as command fields added earlier, stay in front, and
        // computed DisplayIndex values are counted from this position.
        int dataColumnStartIndex = gridView.Columns.Count;

        foreach (var column in baseColumns)
        {
                // Hidden columns get no field at all, so they don't count toward DisplayIndex
                // positions either.
                if (viewDefinition.IsHidden(column.Name))
                    continue;

                DataControlField dataControlField;
                // Booleans render as centered checkboxes; every other type becomes a BoundField
                // with HTML encoding on.
                if (column.ColumnType == ColumnType.BOOLEAN)
                {
                    dataControlField = new CheckBoxField()
                    {
                        DataField = column.Name,
                        HeaderText = column.Name,
                        SortExpression = column.Name,
                        ItemStyle = {HorizontalAlign = HorizontalAlign.Center},
                        HeaderStyle = {HorizontalAlign = HorizontalAlign.Center},
                    };
                }
                else
                {
                    var boundField = new BoundField();
                    boundField.DataField = column.Name;
                    boundField.HeaderText = column.Name;
                    boundField.SortExpression = column.Name;
                    // Dates show and edit as yyyy-MM-dd, matching the first format
                    // NormalizeUpdateParameterValues tries on postback; HtmlEncodeFormatString
                    // encodes the text after formatting.
                    if (column.ColumnType == ColumnType.DATETIME)
                    {
                        boundField.DataFormatString = "{0:yyyy-MM-dd}";
                        boundField.HtmlEncode = true;
                        boundField.HtmlEncodeFormatString = true;
                        boundField.ApplyFormatInEditMode = true;
                    }
                    else
                    {
                        boundField.HtmlEncode = true;
                    }
                    dataControlField = boundField;
                }
                gridView.Columns.Add(dataControlField);
        }

        // Computed columns with DisplayIndex 0 or more are sorted ascending, and those with a
        // negative index follow in definition order. Sorting first lets each later insert index
        // account for computed buttons already placed.
        var orderedComputedColumns = new List<DbViewComputedColumn>();
        foreach (var computedColumn in viewDefinition.ComputedColumns)
        {
            if (computedColumn.DisplayIndex >= 0)
                orderedComputedColumns.Add(computedColumn);
        }
        orderedComputedColumns.Sort(delegate(DbViewComputedColumn a, DbViewComputedColumn b)
        {
            return a.DisplayIndex.CompareTo(b.DisplayIndex);
        });
        foreach (var computedColumn in viewDefinition.ComputedColumns)
        {
            if (computedColumn.DisplayIndex < 0)
                orderedComputedColumns.Add(computedColumn);
        }

        // Example: two existing columns plus four data fields give Count 6. DisplayIndex 1 inserts
        // at 3, right after the first data field, and a following DisplayIndex 3 lands at 5 in the
        // now seven-column grid.
        foreach (var computedColumn in orderedComputedColumns)
        {
            // Null or grid-invisible computed columns produce no button.
            if (computedColumn == null || !computedColumn.VisibleInGrid)
                continue;

                var buttonField = new ButtonField();
                buttonField.DataTextField = computedColumn.Name;
                buttonField.ButtonType = ButtonType.Button;
                buttonField.ControlStyle.CssClass = pickerMode ? "btn-computed-picker" : "btn-computed";
                // The license command's button always gets btn-command, overriding the picker or
                // computed class; CommandName is set only when the column defines one.
                if (computedColumn.ButtonCommandName == "createLicense" ||
                    computedColumn.Name == "CreateLicenseButton")
                    buttonField.ControlStyle.CssClass = "btn-command";
                if (!string.IsNullOrEmpty(computedColumn.ButtonCommandName))
                    buttonField.CommandName = computedColumn.ButtonCommandName;
                buttonField.ItemStyle.HorizontalAlign = HorizontalAlign.Center;
                buttonField.HeaderStyle.HorizontalAlign = HorizontalAlign.Center;
                // Header text and sort expression fall back to the computed column's name when
                // blank.
                buttonField.HeaderText = String.IsNullOrEmpty(computedColumn.HeaderText) ? computedColumn.Name : computedColumn.HeaderText;
                buttonField.SortExpression = String.IsNullOrEmpty(computedColumn.SortExpression) ? computedColumn.Name : computedColumn.SortExpression;

                int insertIndex;
                if (computedColumn.DisplayIndex < 0)
                {
                    insertIndex = gridView.Columns.Count;
                }
                else
                {
                    insertIndex = dataColumnStartIndex + computedColumn.DisplayIndex;
                    // Clamping keeps the button after the pre-existing columns and no further than
                    // the end, and negative indexes simply append.
                    if (insertIndex < dataColumnStartIndex)
                        insertIndex = dataColumnStartIndex;
                    if (insertIndex > gridView.Columns.Count)
                        insertIndex = gridView.Columns.Count;
                }
                gridView.Columns.Insert(insertIndex, buttonField);
        }
    }

    /// <summary>
    /// Works on one row's already-created controls; header, footer and pager rows are ignored.
    /// </summary>
    public static void RefreshStyles(GridViewRow row, DbViewDefinition viewDefinition, bool pickerMode)
    {
        if (row == null)
            throw new ArgumentNullException("row");
        if (viewDefinition == null)
            throw new ArgumentNullException("viewDefinition");
        if (row.RowType != DataControlRowType.DataRow)
            return;

        string defaultComputedButtonCssClass = pickerMode ? "btn-computed-picker" : "btn-computed";

        // Gathers every computed button command. Those beginning with "select" in any case are
        // relation pickers, and those whose column allows clearing also get a clear button.
        var knownComputedButtonCommands = new List<string>();
        var relationReferenceCommands = new List<string>();
        var relationClearCommands = new List<string>();
        foreach (var computedColumn in viewDefinition.ComputedColumns)
        {
            if (computedColumn == null || String.IsNullOrEmpty(computedColumn.ButtonCommandName))
                continue;

            knownComputedButtonCommands.Add(computedColumn.ButtonCommandName);
            if (computedColumn.ButtonCommandName.StartsWith("select", StringComparison.OrdinalIgnoreCase))
            {
                relationReferenceCommands.Add(computedColumn.ButtonCommandName);
                if (computedColumn.AllowClear)
                {
                    relationClearCommands.Add(computedColumn.ButtonCommandName);
                }
            }
        }

        for (int cellIndex = 0; cellIndex < row.Cells.Count; cellIndex++)
        {
            TableCell cell = row.Cells[cellIndex];
            // Count is re-read on every pass, so controls appended below are visited too. An added
            // clear button is then skipped because its "clear..." command isn't among the
            // recognized names unless a computed column declares it.
            for (int controlIndex = 0; controlIndex < cell.Controls.Count; controlIndex++)
            {
                Control ctl = cell.Controls[controlIndex];
                // Only controls that are both button-like and WebControls can be styled, so
                // literals and plain HTML controls are passed over.
                var button = ctl as IButtonControl;
                var webControl = ctl as WebControl;
                if (button == null || webControl == null)
                    continue;

                string commandName = button.CommandName;
                bool isKnownComputedButton = !String.IsNullOrEmpty(commandName) && ContainsIgnoreCase(knownComputedButtonCommands, commandName);
                bool isEdit = String.Equals(commandName, "Edit", StringComparison.OrdinalIgnoreCase);
                bool isDelete = String.Equals(commandName, "Delete", StringComparison.OrdinalIgnoreCase);
                bool isSelect = String.Equals(commandName, "Select", StringComparison.OrdinalIgnoreCase);
                bool isUpdate = String.Equals(commandName, "Update", StringComparison.OrdinalIgnoreCase);
                bool isCreateLicense = String.Equals(commandName, "createLicense", StringComparison.OrdinalIgnoreCase);
                bool isCancel = String.Equals(commandName, "Cancel", StringComparison.OrdinalIgnoreCase);
                // Buttons with any other command name keep their classes untouched.
                if (!isKnownComputedButton && !isEdit && !isDelete && !isSelect && !isUpdate && !isCancel && !isCreateLicense)
                    continue;

                // In picker mode, a bound row's relation button whose trimmed text starts with
                // "select " and ends with a period is hidden and left unstyled. GetButtonText
                // reads only Button and LinkButton text, so other button types never match.
                if (pickerMode && row.DataItem != null && isKnownComputedButton && !String.IsNullOrEmpty(commandName) &&
                    ContainsIgnoreCase(relationReferenceCommands, commandName))
                {
                    string buttonText = GetButtonText(ctl).Trim();
                    if (buttonText.StartsWith("select ", StringComparison.OrdinalIgnoreCase) &&
                        buttonText.EndsWith(".", StringComparison.OrdinalIgnoreCase))
                    {
                        webControl.Visible = false;
                        continue;
                    }
                }

                if (!pickerMode && isKnownComputedButton && !String.IsNullOrEmpty(commandName) &&
                    ContainsIgnoreCase(relationReferenceCommands, commandName))
                {
                    // Example: command "selectCustomer" gives relation "Customer", tooltip "Select
                    // or change customer" and clear button ID "RelationClearButton_Customer".
                    string relationName = commandName.Substring("select".Length);
                    string relationLabel = relationName.ToLowerInvariant();
                    webControl.ToolTip = "Select or change " + relationLabel;

                    Button clearButton = null;
                    if (ContainsIgnoreCase(relationClearCommands, commandName))
                    {
                        string clearId = "RelationClearButton_" + relationName;
                        // The clear button is found by ID first, so a second pass over the same
                        // row reuses it instead of adding another; it is reset to hidden on every
                        // pass.
                        clearButton = cell.FindControl(clearId) as Button;
                        if (clearButton == null)
                        {
                            clearButton = CreateRelationClearButton(relationName, relationLabel, row.RowIndex);
                            cell.Controls.Add(new LiteralControl(" "));
                            cell.Controls.Add(clearButton);
                        }
                        clearButton.Visible = false;
                    }

                    // It becomes visible only when a data item is bound and its "<Relation>ID"
                    // field, such as CustomerID, is non-empty; on a pass without a data item it
                    // stays hidden.
                    if (row.DataItem != null && clearButton != null)
                    {
                        string currentRelatedId = GetDataItemText(row.DataItem, relationName + "ID");
                        clearButton.Visible = !String.IsNullOrEmpty(currentRelatedId);
                    }
                }

                // Computed buttons get the picker or normal computed class, while Edit, Delete,
                // Update, Cancel and the license command get btn-command. Select gets btn-select
                // last, overriding both. AppendCssClass skips classes already present, so repeated
                // passes don't duplicate them.
                string cssClass = isKnownComputedButton ? defaultComputedButtonCssClass : null;
                if (isEdit || isDelete || isUpdate || isCancel || isCreateLicense)
                    cssClass = "btn-command";
                if (isSelect)
                    cssClass = "btn-select";
                AppendCssClass(webControl, cssClass);
            }
        }
    }

    /// <summary>
    /// Returns Text for LinkButton and Button, never null; any other control gives an empty string.
    /// </summary>
    private static string GetButtonText(Control control)
    {
        var linkButton = control as LinkButton;
        if (linkButton != null)
            return linkButton.Text ?? string.Empty;

        var button = control as Button;
        if (button != null)
            return button.Text ?? string.Empty;

        return string.Empty;
    }

    /// <summary>
    /// Linear ordinal case-insensitive membership test; a null list or null value counts as not
    /// found.
    /// </summary>
    private static bool ContainsIgnoreCase(IList<string> list, string value)
    {
        if (list == null || value == null)
            return false;

        for (int i = 0; i < list.Count; i++)
        {
            if (String.Equals(list[i], value, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The ID matches the lookup in RefreshStyles, and CommandName "clear" plus the relation and
    /// the row index as argument carry which relation and row a click refers to. CausesValidation
    /// false lets it post without running page validators.
    /// </summary>
    private static Button CreateRelationClearButton(string relationName, string relationLabel, int rowIndex)
    {
        string tooltip = "Clear " + relationLabel + " selection";
        return new Button()
        {
            ID = "RelationClearButton_" + relationName,
            Text = "×",
            CommandName = "clear" + relationName,
            CommandArgument = rowIndex.ToString(),
            CausesValidation = false,
            UseSubmitBehavior = true,
            CssClass = "btn-computed btn-computed-clear",
            ToolTip = tooltip,
            Attributes =
            {
                ["aria-label"] = tooltip,
                ["data-relation-clear"] = "true",
                ["data-relation-clear-name"] = relationName,
            },
        };
    }

    public static HtmlGenericControl CreateRecordActionsButton(IDictionary<string, string> identifiers,
        DbRecordDetails details)
    {
        // Entries with a blank key or value are dropped and keys are trimmed; the case-insensitive
        // dictionary collapses keys differing only in case, with the later entry winning.
        var safeIdentifiers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (identifiers != null)
        {
            foreach (KeyValuePair<string, string> item in identifiers)
            {
                if (!String.IsNullOrWhiteSpace(item.Key) && !String.IsNullOrWhiteSpace(item.Value))
                    safeIdentifiers[item.Key.Trim()] = item.Value;
            }
        }

        var button = new HtmlGenericControl("button");
        button.Attributes["type"] = "button";
        button.Attributes["class"] = "btn-id record-actions-trigger";
        button.Attributes["data-record-actions-trigger"] = "true";

        // JSON output is limited to 1,048,576 characters. If the sections exceed it, Serialize
        // throws InvalidOperationException and the attribute falls back to "[]" so the button
        // still renders. The identifier map has no such fallback.
        var serializer = new JavaScriptSerializer();
        serializer.MaxJsonLength = 1024 * 1024;
        serializer.RecursionLimit = 16;
        button.Attributes["data-id-map"] = serializer.Serialize(safeIdentifiers);
        string serializedDetails;
        try
        {
            // Null details serialize as an empty list.
            serializedDetails = serializer.Serialize(details == null ? new List<DbRecordDetailSection>() : details.Sections);
        }
        catch (InvalidOperationException)
        {
            serializedDetails = "[]";
        }
        button.Attributes["data-detail-sections"] = serializedDetails;
        button.Attributes["aria-label"] = "Open record information menu";
        button.Attributes["aria-haspopup"] = "menu";
        button.Attributes["aria-expanded"] = "false";
        button.Attributes["title"] = "Record information";
        // The only visible content is an HTML character entity; the accessible name comes from
        // aria-label and title.
        button.InnerHtml = "&#9660;";
        return button;
    }

    /// <summary>
    /// Returns an empty DbRecordDetails when any input is missing. Otherwise it starts the
    /// recursive walk at depth 0 with path "Current record", using the view's select commands to
    /// pick which relations the top record follows.
    /// </summary>
    public static DbRecordDetails BuildRecordDetails(DataBase db, DbViewDefinition viewDefinition, string recordId)
    {
        var details = new DbRecordDetails();
        if (db == null || viewDefinition == null || String.IsNullOrWhiteSpace(viewDefinition.BaseTableName) ||
            String.IsNullOrWhiteSpace(recordId))
            return details;

        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        IList<string> relationNames = GetSelectableRelationNames(viewDefinition);
        AddRecordDetailSection(db, viewDefinition.BaseTableName, recordId, "Current record", relationNames, 0,
            visited, details);
        return details;
    }

    /// <summary>
    /// Loads one row by ID and summarizes it. A missing row, blank input or an
    /// InvalidOperationException while loading all give an empty string; other exception types
    /// propagate.
    /// </summary>
    public static string GetRecordSummary(DataBase db, string tableName, string recordId)
    {
        if (db == null || String.IsNullOrWhiteSpace(tableName) || String.IsNullOrWhiteSpace(recordId))
            return string.Empty;

        try
        {
            DynamicRow row = db.GetTable(tableName).GetById(recordId);
            return row == null ? string.Empty : BuildRecordSummary(db, tableName, row, recordId);
        }
        catch (InvalidOperationException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Adds one section for the record, then recurses into its related records. Depth 0 is the
    /// current record and anything deeper than 6 is ignored, so at most seven levels appear.
    /// </summary>
    private static void AddRecordDetailSection(DataBase db, string tableName, string recordId, string path,
        IList<string> relationNames, int depth, ISet<string> visited, DbRecordDetails details)
    {
        if (depth > 6 || String.IsNullOrWhiteSpace(tableName) || String.IsNullOrWhiteSpace(recordId))
            return;

        // Visiting each table/record pair once prevents recursion and keeps the
        // popup focused on the currently selected record rather than the entire
        // reachable graph when a relationship is declared from either direction.
        string visitKey = tableName + "\n" + recordId;
        // The visited set is case-insensitive and is marked before loading, so a record that fails
        // to load is not retried along another path.
        if (!visited.Add(visitKey))
            return;

        DynamicRow row;
        IList<ILDBColumn> columns;
        // A lookup failing with InvalidOperationException, or a missing row, simply omits the
        // section and its relations.
        try
        {
            row = db.GetTable(tableName).GetById(recordId);
            columns = db.GetColumns(tableName);
        }
        catch (InvalidOperationException)
        {
            return;
        }
        if (row == null)
            return;

        var section = new DbRecordDetailSection();
        section.Title = HumanizeIdentifier(tableName);
        section.Path = path;
        section.Summary = BuildRecordSummary(db, tableName, row, recordId);
        // Each shown column becomes a humanized label with its formatted value; blank values and
        // the hidden AccessManager columns are left out, and primary key values are also recorded
        // as identifiers.
        foreach (ILDBColumn column in columns)
        {
            if (column == null || ShouldHideDetailField(tableName, column.Name))
                continue;

            string formattedValue = FormatDetailValue(row.GetObject(column.Name), column.ColumnType);
            if (String.IsNullOrWhiteSpace(formattedValue))
                continue;

            var field = new DbRecordDetailField();
            field.Label = HumanizeIdentifier(column.Name);
            field.Value = formattedValue;
            section.Fields.Add(field);
            if (column.IsPrimaryKey)
                AddIdentifier(details.Identifiers, column.Name, formattedValue, tableName);
        }
        details.Sections.Add(section);

        // Only the top level passes explicit names; nested calls pass null and fall back to the
        // fixed per-table list. An empty list from the view is used as is, so the top record then
        // follows no relations. The relation name is both the table name and the key-column
        // prefix: "Customer" reads CustomerID and loads table Customer.
        foreach (string relationName in relationNames ?? GetKnownSelectableRelationNames(tableName))
        {
            string relatedColumn = relationName + "ID";
            object relatedObject = row.GetObject(relatedColumn);
            string relatedId = relatedObject == null || relatedObject == DBNull.Value ? string.Empty :
                Convert.ToString(relatedObject, CultureInfo.InvariantCulture).Trim();
            if (relatedId.Length == 0)
                continue;

            // The foreign key is recorded as an identifier before recursing, even if the related
            // row later fails to load.
            AddIdentifier(details.Identifiers, relatedColumn, relatedId, tableName);
            // Paths read "Customer" directly under the current record and "License > Customer" one
            // level deeper.
            string relatedPath = String.Equals(path, "Current record", StringComparison.Ordinal) ?
                relationName : path + " > " + relationName;
            AddRecordDetailSection(db, relationName, relatedId, relatedPath, null, depth + 1, visited, details);
        }
    }

    /// <summary>
    /// Collects relation names from computed commands shaped "select&lt;Relation&gt;". They are
    /// deduplicated case-insensitively, keeping the first spelling, and a bare "select" is ignored.
    /// </summary>
    private static IList<string> GetSelectableRelationNames(DbViewDefinition viewDefinition)
    {
        var names = new List<string>();
        if (viewDefinition == null)
            return names;

        foreach (var computedColumn in viewDefinition.ComputedColumns)
        {
            string commandName = computedColumn != null ? computedColumn.ButtonCommandName ?? string.Empty : string.Empty;
            if (!commandName.StartsWith("select", StringComparison.OrdinalIgnoreCase) ||
                commandName.Length <= "select".Length)
                continue;

            string relationName = commandName.Substring("select".Length);
            if (!ContainsIgnoreCase(names, relationName))
                names.Add(relationName);
        }

        return names;
    }

    /// <summary>
    /// Fixed relations followed below the top level: Product to Project, License and Sale to
    /// Customer and Product, FloatingLicense to License. Any other table follows none, which ends
    /// the walk there.
    /// </summary>
    private static IList<string> GetKnownSelectableRelationNames(string tableName)
    {
        var names = new List<string>();
        if (String.Equals(tableName, "Product", StringComparison.OrdinalIgnoreCase))
        {
            names.Add("Project");
        }
        else if (String.Equals(tableName, "License", StringComparison.OrdinalIgnoreCase) ||
            String.Equals(tableName, "Sale", StringComparison.OrdinalIgnoreCase))
        {
            names.Add("Customer");
            names.Add("Product");
        }
        else if (String.Equals(tableName, "FloatingLicense", StringComparison.OrdinalIgnoreCase))
        {
            names.Add("License");
        }
        return names;
    }

    /// <summary>
    /// Customer, Product and Project return their result even when empty, while License falls
    /// through when neither related summary is available. Other tables use the first non-empty
    /// candidate column, then the record ID.
    /// </summary>
    private static string BuildRecordSummary(DataBase db, string tableName, DynamicRow row, string recordId)
    {
        if (String.Equals(tableName, "Customer", StringComparison.OrdinalIgnoreCase))
            return CustomerDisplayFormatter.Format(ReadText(row, "Company"), ReadText(row, "FirstName"),
                ReadText(row, "LastName"));
        if (String.Equals(tableName, "Product", StringComparison.OrdinalIgnoreCase))
            return JoinNonEmpty(ReadText(row, "ProductName"), ReadText(row, "ProductVersion"));
        if (String.Equals(tableName, "Project", StringComparison.OrdinalIgnoreCase))
            return ReadText(row, "Name");
        if (String.Equals(tableName, "License", StringComparison.OrdinalIgnoreCase))
        {
            // Customer and Product summaries don't load further rows, so this lookup goes exactly
            // one level deep and yields "customer summary - product summary".
            string customer = GetRelatedRecordSummary(db, "Customer", ReadText(row, "CustomerID"));
            string product = GetRelatedRecordSummary(db, "Product", ReadText(row, "ProductID"));
            string combined = JoinNonEmpty(customer, product, " - ");
            if (combined.Length > 0)
                return combined;
        }

        foreach (string candidate in new[] { "DisplayName", "Name", "Title", "OrderID", "LicenseType" })
        {
            string value = ReadText(row, candidate);
            if (value.Length > 0)
                return value;
        }

        return recordId ?? string.Empty;
    }

    /// <summary>
    /// For a related ID, a blank ID, missing row or InvalidOperationException gives an empty
    /// string.
    /// </summary>
    private static string GetRelatedRecordSummary(DataBase db, string tableName, string recordId)
    {
        if (String.IsNullOrWhiteSpace(recordId))
            return string.Empty;
        try
        {
            DynamicRow row = db.GetTable(tableName).GetById(recordId);
            return row == null ? string.Empty : BuildRecordSummary(db, tableName, row, recordId);
        }
        catch (InvalidOperationException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Null, DBNull or a blank column name read as empty; other values are converted with the
    /// invariant culture and trimmed.
    /// </summary>
    private static string ReadText(DynamicRow row, string columnName)
    {
        if (row == null || String.IsNullOrWhiteSpace(columnName))
            return string.Empty;
        object value = row.GetObject(columnName);
        return value == null || value == DBNull.Value ? string.Empty :
            Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
    }

    private static string JoinNonEmpty(string left, string right)
    {
        return JoinNonEmpty(left, right, " ");
    }

    /// <summary>
    /// Trims both sides and adds the separator only when both are non-empty: (" A ", null) gives
    /// "A", and ("Pro", "2") with the default gives "Pro 2".
    /// </summary>
    private static string JoinNonEmpty(string left, string right, string separator)
    {
        left = (left ?? string.Empty).Trim();
        right = (right ?? string.Empty).Trim();
        if (left.Length == 0)
            return right;
        if (right.Length == 0)
            return left;
        return left + separator + right;
    }

    /// <summary>
    /// An empty result makes the caller drop the field from the section.
    /// </summary>
    private static string FormatDetailValue(object value, ColumnType columnType)
    {
        if (value == null || value == DBNull.Value)
            return string.Empty;

        byte[] bytes = value as byte[];
        if (bytes != null)
            return "Binary data (" + bytes.Length.ToString(CultureInfo.InvariantCulture) + " bytes)";

        // Accepts a bool, "true"/"false" text in any case, or an integer where nonzero means yes:
        // "1" gives Yes, "0" gives No. Text that is neither leaves flag false and gives No.
        if (columnType == ColumnType.BOOLEAN)
        {
            bool flag;
            if (value is bool)
            {
                flag = (bool)value;
            }
            else
            {
                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                long numericValue;
                if (!Boolean.TryParse(text, out flag) &&
                    Int64.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out numericValue))
                    flag = numericValue != 0L;
            }
            return flag ? "Yes" : "No";
        }

        // Dates print as yyyy-MM-dd; text that won't parse under the invariant culture is shown
        // unchanged rather than dropped.
        if (columnType == ColumnType.DATETIME)
        {
            DateTime date;
            if (value is DateTime)
            {
                date = (DateTime)value;
            }
            else if (!DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.RoundtripKind, out date))
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            }
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        // Everything else is trimmed and capped: a 20,000-character value keeps its first 16,384
        // characters followed by a notice line.
        string formatted = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        if (formatted.Length > MaximumRecordDetailValueLength)
            return formatted.Substring(0, MaximumRecordDetailValueLength) +
                "\n[Value truncated in this dialog; the database value is unchanged.]";
        return formatted;
    }

    private static bool ShouldHideDetailField(string tableName, string columnName)
    {
        // Login credential material is intentionally absent from the generic
        // record view.
        if (!String.Equals(tableName, "AccessManager", StringComparison.OrdinalIgnoreCase))
            return false;
        // Table and column names both compare case-insensitively, so "password" on "accessmanager"
        // is hidden too.
        return String.Equals(columnName, "Password", StringComparison.OrdinalIgnoreCase) ||
            String.Equals(columnName, "AuthenticatorKey", StringComparison.OrdinalIgnoreCase) ||
            String.Equals(columnName, "SecurityStamp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The first value for a label takes the plain key. An equal value, ignoring case, is ignored,
    /// and a different one is stored under "Table.Label": "ID" 7 from License stays "ID", so
    /// Customer's ID 3 goes in as "Customer.ID".
    /// </summary>
    private static void AddIdentifier(IDictionary<string, string> identifiers, string label, string value,
        string tableName)
    {
        if (identifiers == null || String.IsNullOrWhiteSpace(label) || String.IsNullOrWhiteSpace(value))
            return;

        string existing;
        if (!identifiers.TryGetValue(label, out existing))
        {
            identifiers[label] = value;
            return;
        }
        if (String.Equals(existing, value, StringComparison.OrdinalIgnoreCase))
            return;
        identifiers[tableName + "." + label] = value;
    }

    /// <summary>
    /// Inserts a space before an uppercase letter that follows a lowercase one or precedes one:
    /// "CustomerID" becomes "Customer ID" and "HTMLParser" becomes "HTML Parser".
    /// </summary>
    private static string HumanizeIdentifier(string value)
    {
        if (String.IsNullOrWhiteSpace(value))
            return string.Empty;

        var builder = new StringBuilder(value.Length + 8);
        for (int i = 0; i < value.Length; i++)
        {
            char character = value[i];
            if (i > 0 && Char.IsUpper(character) &&
                (Char.IsLower(value[i - 1]) || (i + 1 < value.Length && Char.IsLower(value[i + 1]))))
                builder.Append(' ');
            builder.Append(character);
        }
        return builder.ToString();
    }

    /// <summary>
    /// A DataRowView containing the column is read directly; anything else goes through
    /// DataBinder.Eval. Its HttpException for an unknown field yields an empty string, as do null
    /// and DBNull.
    /// </summary>
    private static string GetDataItemText(object dataItem, string fieldName)
    {
        if (dataItem == null || String.IsNullOrEmpty(fieldName))
            return string.Empty;

        DataRowView rowView = dataItem as DataRowView;
        if (rowView != null && rowView.DataView.Table.Columns.Contains(fieldName))
        {
            object rawValue = rowView[fieldName];
            if (rawValue != null && rawValue != DBNull.Value)
                return Convert.ToString(rawValue, CultureInfo.InvariantCulture);
            return string.Empty;
        }

        try
        {
            object value = DataBinder.Eval(dataItem, fieldName);
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        catch (HttpException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Adds a class only if it is not already among the space-separated tokens, comparing
    /// case-sensitively: "a b" plus "b" stays "a b", plus "c" becomes "a b c".
    /// </summary>
    private static void AppendCssClass(WebControl control, string cssClass)
    {
        if (control == null || String.IsNullOrEmpty(cssClass))
            return;

        string current = control.CssClass ?? string.Empty;
        if (current.Length == 0)
        {
            control.CssClass = cssClass;
            return;
        }

        foreach (string tokenValue in current.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (String.Equals(tokenValue, cssClass, StringComparison.Ordinal))
                return;
        }

        control.CssClass = current + " " + cssClass;
    }

    /// <summary>
    /// FLOAT maps to single precision, BLOB to Object, and any unlisted type to String.
    /// </summary>
    private static DbType GetDbType(ColumnType columnType)
    {
        switch (columnType)
        {
            case ColumnType.BLOB: return DbType.Object;
            case ColumnType.BOOLEAN: return DbType.Boolean;
            case ColumnType.DATETIME: return DbType.DateTime;
            case ColumnType.DECIMAL: return DbType.Decimal;
            case ColumnType.DOUBLE: return DbType.Double;
            case ColumnType.FLOAT: return DbType.Single;
            case ColumnType.INTEGER: return DbType.Int32;
            case ColumnType.TEXT: return DbType.String;
            default: return DbType.String;
        }
    }
}
