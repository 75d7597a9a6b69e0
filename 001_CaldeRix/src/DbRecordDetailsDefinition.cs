/*
 * Plain data holders for a record's detail view. DbRecordDetails keeps identifier values by name
 * and a list of sections, and each section has a title, path, summary and labelled fields.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Read model of a record's details: identifying values and labelled fields grouped into sections.
/// </summary>
public sealed class DbRecordDetailField
{
    public string Label { get; set; }
    public string Value { get; set; }
}

public sealed class DbRecordDetailSection
{
    public string Title { get; set; }
    public string Path { get; set; }
    public string Summary { get; set; }
    public IList<DbRecordDetailField> Fields { get; set; }

    public DbRecordDetailSection()
    {
        // Fields starts as an empty list rather than null.
        Fields = new List<DbRecordDetailField>();
    }
}

public sealed class DbRecordDetails
{
    public IDictionary<string, string> Identifiers { get; set; }
    public IList<DbRecordDetailSection> Sections { get; set; }

    public DbRecordDetails()
    {
        // Identifier keys are looked up ignoring case.
        Identifiers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Sections = new List<DbRecordDetailSection>();
    }
}
