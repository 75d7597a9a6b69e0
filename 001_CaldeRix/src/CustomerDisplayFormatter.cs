/*
 * Builds one customer display name from company, first name and last name, either in memory
 * (Format, FormatOrDefault) or as a SQL CASE expression over a table's columns. Both paths trim
 * each part, join the names with one space, and put " - " between company and person when both are
 * present. When every part is blank, FormatOrDefault and the SQL ELSE branch use a text the caller
 * supplies.
 */
using System;

/// <summary>
/// Customer display naming rules.
/// </summary>
public static class CustomerDisplayFormatter
{
    public static string Format(string company, string firstName, string lastName)
    {
        string trimmedCompany = (company ?? string.Empty).Trim();
        string person = JoinNonEmpty(firstName, lastName);
        // Example: " Acme ", "Ann", null gives "Acme - Ann"; an empty company with "", "Lee" gives
        // "Lee".
        if (trimmedCompany.Length > 0 && person.Length > 0)
            return trimmedCompany + " - " + person;
        return trimmedCompany.Length > 0 ? trimmedCompany : person;
    }

    public static string FormatOrDefault(string company, string firstName, string lastName, string emptyDisplayText)
    {
        string value = Format(company, firstName, lastName);
        // A null fallback becomes an empty string, so the result is never null.
        return value.Length > 0 ? value : (emptyDisplayText ?? string.Empty);
    }

    /// <summary>
    /// Builds a SQL expression that yields the same display name as Format for the given table alias.
    /// The alias must be a simple identifier.
    /// </summary>
    public static string BuildSqlExpression(string tableAlias, string emptyDisplayText)
    {
        // The alias is concatenated straight into the SQL text, so only identifier characters get
        // through.
        ValidateSqlAlias(tableAlias);
        string prefix = tableAlias + ".";
        string company = "TRIM(COALESCE(" + prefix + "[Company], ''))";
        // The outer TRIM removes the joining space when either name is empty, giving the same
        // result JoinNonEmpty gives.
        string person = "TRIM(TRIM(COALESCE(" + prefix + "[FirstName], '')) || ' ' || TRIM(COALESCE(" + prefix + "[LastName], '')))";
        return "CASE WHEN " + company + " <> '' AND " + person + " <> '' THEN " + company + " || ' - ' || " + person +
               " WHEN " + company + " <> '' THEN " + company +
               " WHEN " + person + " <> '' THEN " + person +
               " ELSE " + SqlExpression.Literal(emptyDisplayText ?? string.Empty) +
               " END";
    }

    private static string JoinNonEmpty(string firstName, string lastName)
    {
        string first = (firstName ?? string.Empty).Trim();
        string last = (lastName ?? string.Empty).Trim();
        if (first.Length == 0)
            return last;
        return last.Length == 0 ? first : first + ' ' + last;
    }

    private static void ValidateSqlAlias(string tableAlias)
    {
        // Example: "c" and "_t1" pass; "1c", "c.x", "" and null throw.
        if (string.IsNullOrEmpty(tableAlias) || (!char.IsLetter(tableAlias[0]) && tableAlias[0] != '_'))
            throw new ArgumentException("A simple SQL table alias is required.", "tableAlias");
        for (int index = 1; index < tableAlias.Length; index++)
        {
            if (!char.IsLetterOrDigit(tableAlias[index]) && tableAlias[index] != '_')
                throw new ArgumentException("A simple SQL table alias is required.", "tableAlias");
        }
    }
}
