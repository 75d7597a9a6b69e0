/// <summary>Describes a join of a virtual view (SQL JOIN clause).</summary>
public class DbViewJoin
{

    /// <summary>Joined table name.</summary>
    public string TableName { get; set; }

    /// <summary>SQL alias of the joined table.</summary>
    public string TableAlias { get; set; }

    /// <summary>Join condition, e.g. "p.[ProfileID] = c.[ProfileID]".</summary>
    public string OnCondition { get; set; }

    /// <summary>True for a LEFT JOIN (the default).</summary>
    public bool IsLeftJoin { get; set; }

    public DbViewJoin() { IsLeftJoin = true; }

    /// <summary>
    /// New join description.
    /// </summary>
    public DbViewJoin(string tableName, string tableAlias, string onCondition, bool isLeftJoin)
    {
        TableName = tableName;
        TableAlias = tableAlias;
        OnCondition = onCondition;
        IsLeftJoin = isLeftJoin;
    }
}
