using System;
using System.Collections.Generic;

/// <summary>
/// Describes a read-only virtual view: the rows of an existing database table,
/// optionally joined with other tables and extended by computed columns.
/// </summary>
public class DbViewDefinition
{
    /// <summary>
    /// Name of the base table.
    /// </summary>
    public string BaseTableName { get; set; }

    /// <summary>
    /// SQL alias of the base table.
    /// </summary>
    public string BaseTableAlias { get; set; }

    /// <summary>
    /// Base table columns that are hidden.
    /// </summary>
    public IList<string> HiddenColumns { get; private set; }

    /// <summary>
    /// Join clauses added after the base table.
    /// </summary>
    public IList<DbViewJoin> Joins { get; private set; }

    /// Computed columns (new virtual columns)
    public IList<DbViewComputedColumn> ComputedColumns { get; private set; }

    public DbViewDefinition()
    {
        HiddenColumns = new List<string>();
        Joins = new List<DbViewJoin>();
        ComputedColumns = new List<DbViewComputedColumn>();
    }

    public DbViewDefinition(string baseTableName, string baseTableAlias)
        : this()
    {
        BaseTableName = baseTableName;
        BaseTableAlias = baseTableAlias;
    }

    /// <summary>
    /// Returns whether the column is listed in HiddenColumns (case-insensitive).
    /// </summary>
    public bool IsHidden(string columnName)
    {
        foreach (string hiddenColumn in HiddenColumns)
        {
            if (string.Equals(hiddenColumn, columnName, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
