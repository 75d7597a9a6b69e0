/// <summary>A computed column of a virtual view.</summary>
public class DbViewComputedColumn
{

    /// <summary>Column alias in query.</summary>
    public string Name { get; set; }

    /// <summary>Column header text.</summary>
    public string HeaderText { get; set; }

    /// <summary>Full SQL expression that computes the value column.</summary>
    public string Expression { get; set; }

    /// <summary>Sort expression for the column (optional).</summary>
    public string SortExpression { get; set; }

    /// Show this computed column in the GridView
    public bool VisibleInGrid { get; set; }

    /// Whether the column is read-only
    public bool ReadOnly { get; set; }

    public int DisplayIndex { get; set; }
    public string ButtonCommandName { get; set; }
    public bool AllowClear { get; set; }

    public DbViewComputedColumn() { VisibleInGrid = true; DisplayIndex = -1; ReadOnly = true; ButtonCommandName = "ButtonCommandName"; AllowClear = true;  }

    /// <summary>
    /// New computed column.
    /// </summary>
    public DbViewComputedColumn(string name, string headerText, string expression)
        : this()
    {
        Name = name;
        HeaderText = headerText;
        Expression = expression;
        SortExpression = name;
    }
}
