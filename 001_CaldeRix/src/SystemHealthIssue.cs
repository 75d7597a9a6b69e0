/*
 * Holds one health-check finding that cannot change once built, and derives display text from it:
 * a severity label, CSS classes and a phrase for the affected count with the right singular or
 * plural.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

public sealed class SystemHealthIssue
{
    internal SystemHealthIssue(string code, SystemHealthSeverity severity, string title, string description,
        long affectedCount, string managementUrl, IList<string> examples)
    {
        Code = code;
        Severity = severity;
        Title = title;
        Description = description;
        AffectedCount = affectedCount;
        ManagementUrl = managementUrl;
        // The examples are copied into a new read-only list, so later changes to the caller's list
        // do not show here; null becomes an empty list.
        Examples = new ReadOnlyCollection<string>(new List<string>(examples ?? new string[0]));
    }

    public string Code { get; private set; }
    public SystemHealthSeverity Severity { get; private set; }
    public string Title { get; private set; }
    public string Description { get; private set; }
    public long AffectedCount { get; private set; }
    public string ManagementUrl { get; private set; }
    public IList<string> Examples { get; private set; }

    public string SeverityText
    {
        // Any severity other than Error is shown as a warning.
        get { return Severity == SystemHealthSeverity.Error ? "Error" : "Warning"; }
    }

    public string SeverityCssClass
    {
        get { return Severity == SystemHealthSeverity.Error ? "health-severity health-severity-error" : "health-severity health-severity-warning"; }
    }

    public string AffectedText
    {
        // Only exactly 1 uses the singular. Other counts, 0 included, are formatted as N0 in the
        // current culture, so 1234 reads "1,234 affected records" under en-US.
        get { return AffectedCount == 1 ? "1 affected record" : AffectedCount.ToString("N0", CultureInfo.CurrentCulture) + " affected records"; }
    }
}
