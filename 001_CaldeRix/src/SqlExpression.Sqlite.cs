/// <summary>
/// Builds SQLite fragments: Literal single-quotes a value, doubling inner quotes, or yields NULL;
/// Trim wraps an expression.
/// </summary>
public static class SqlExpression
{
    public static string Literal(string value)
    {
        if (value == null)
        {
            return "NULL";
        }

        return "'" + value.Replace("'", "''") + "'";
    }

    public static string Trim(string expression)
    {
        return "TRIM(" + expression + ")";
    }
}
