/*
 * Plain data types for filtering: a named filter value with a keyword, a serializable criterion
 * that pairs a column with one or two values and a match kind, a searchable column with its field
 * kind, and a name-value pair that AllavanSqlDataSource adds to commands as a parameter.
 */
using System;

namespace Allavan.WebControls
{
    [Serializable]
    public sealed class Filter
    {
        public Filter(string name, string value)
        {
            Name = name;
            Value = value;
            // Keyword starts as an empty string, not null.
            Keyword = String.Empty;
        }

        public string Name { get; set; }
        public string Value { get; set; }
        public string Keyword { get; set; }
    }

    [Serializable]
    internal sealed class FilterCriterion
    {
        internal string Column { get; set; }
        internal string DisplayName { get; set; }
        internal string Value { get; set; }
        internal string SecondaryValue { get; set; }
        internal string DisplayValue { get; set; }
        internal bool SecondaryInclusive { get; set; }
        internal FilterMatch Match { get; set; }
        internal string Connector { get; set; }
    }

    internal sealed class SearchableColumn
    {
        internal string Name { get; set; }
        internal string DisplayName { get; set; }
        internal FilterFieldKind Kind { get; set; }
    }

    internal sealed class QueryParameterValue
    {
        /// <summary>
        /// Name may start with '@', ':' or '$'; AddCommandParameter strips these prefixes before
        /// adding '@'.
        /// </summary>
        internal QueryParameterValue(string name, object value)
        {
            Name = name;
            Value = value;
        }

        internal string Name { get; private set; }
        internal object Value { get; private set; }
    }

    internal enum FilterFieldKind
    {
        Text,
        Boolean,
        Date,
        RecordId
    }

    internal enum FilterMatch
    {
        Exact,
        StartsWith,
        Contains,
        DateRange
    }
}
