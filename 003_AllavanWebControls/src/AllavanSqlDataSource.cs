/*
 * Extends SqlDataSource so that filtering and paging run in the database. PrepareServerSelect
 * wraps the original select command in a subquery with an optional WHERE clause and counts the
 * matching rows with a separate command. It then rewrites SelectCommand to fetch one page with
 * ORDER BY, LIMIT and OFFSET. The filter values are held in a field and attached to the command by
 * the Selecting handler, and the custom view reads the stored total to report paging. Other
 * handlers replace null parameter values, set string parameter sizes and convert text values to
 * their declared types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Allavan.WebControls
{
    public class AllavanSqlDataSource : SqlDataSource
    {
        /// <summary>
        /// Marks select parameters as generated, so RemoveGeneratedSelectParameters can find them;
        /// CreateParameterName builds names with it.
        /// </summary>
        private const string ParameterPrefix = "__ezwc_";
        /// <summary>
        /// The select command as first seen, with trailing semicolons removed; it is captured once
        /// so that later PrepareServerSelect calls wrap the original query and not the previously
        /// paged one.
        /// </summary>
        private string _baseSelectCommand;
        /// <summary>
        /// Filter values from the last PrepareServerSelect call, which AddGeneratedSelectParameters
        /// attaches to the page query.
        /// </summary>
        private IList<QueryParameterValue> _generatedParameters;
        /// <summary>
        /// -1 means no page has been prepared; ServerPagedView enables paging for any value of 0 or
        /// more.
        /// </summary>
        private int _totalRowCount = -1;

        public AllavanSqlDataSource()
        {
            // Delegates run in subscription order, so the generated parameters are added before
            // the size normalization and are covered by it.
            Selecting += AddGeneratedSelectParameters;
            Selecting += NormalizeSelectingStringParameterSizes;
            Inserting += NormalizeCommandStringParameterSizes;
            Updating += NormalizeCommandStringParameterSizes;
            Deleting += NormalizeCommandStringParameterSizes;
            // Subscribed after the size normalization, so for converted values the Size of -1 set
            // here replaces the size set just before.
            Inserting += (sender, e) => ConvertToDeclaredTypes(e.Command, InsertParameters);
            Updating += (sender, e) => ConvertToDeclaredTypes(e.Command, UpdateParameters);
        }

        /// <summary>
        /// Returns the captured original query once paging has been prepared, and the current
        /// SelectCommand before that.
        /// </summary>
        [Browsable(false)]
        public string BaseSelectCommand { get { return _baseSelectCommand ?? SelectCommand; } }

        /// <summary>
        /// Returns the matching row count. For example, startRowIndex 20, maximumRows 10, order
        /// column [Name] descending and tie-breaker [Id] give "... ORDER BY [Name] DESC, [Id] ASC
        /// LIMIT 10 OFFSET 20"; a negative start index becomes OFFSET 0.
        /// </summary>
        internal int PrepareServerSelect(string whereClause, IList<QueryParameterValue> parameters,
            string quotedOrderColumn, bool descending, string quotedTieBreakerColumn,
            int startRowIndex, int maximumRows)
        {
            if (maximumRows <= 0) throw new ArgumentOutOfRangeException("maximumRows");
            if (string.IsNullOrWhiteSpace(_baseSelectCommand))
                _baseSelectCommand = NormalizeSelectCommand(SelectCommand);
            if (string.IsNullOrWhiteSpace(_baseSelectCommand))
                throw new InvalidOperationException("A SelectCommand is required for server-side paging.");

            // Earlier generated parameters are dropped before the values are read, so that the
            // count query gets no stale filter values.
            RemoveGeneratedSelectParameters();

            // Evaluates the declared select parameters against the current request; these values
            // and the filter values both go to the count query.
            var baseParameterValues = SelectParameters.GetValues(HttpContext.Current, this);
            string filteredSource = BuildFilteredSource(_baseSelectCommand, whereClause);
            // The count runs at once on its own connection, so the total reflects the filter as it
            // stands when this method is called.
            _totalRowCount = ExecuteCount(filteredSource, baseParameterValues, parameters);
            string orderBy = BuildOrderBy(quotedOrderColumn, descending, quotedTieBreakerColumn);

            SelectCommand = filteredSource + orderBy + " LIMIT " +
                maximumRows.ToString(CultureInfo.InvariantCulture) + " OFFSET " +
                Math.Max(0, startRowIndex).ToString(CultureInfo.InvariantCulture);
            // The page query receives these values only later, in the Selecting handler.
            _generatedParameters = parameters;
            // Filtering now happens in the SQL, so any in-memory filter expression is cleared.
            FilterExpression = string.Empty;
            return _totalRowCount;
        }

        /// <summary>
        /// With no order column, the result is empty and the page query has no ORDER BY. The
        /// tie-breaker is always ascending and is skipped when it matches the order column
        /// (ignoring case), which keeps row order stable from page to page.
        /// </summary>
        private static string BuildOrderBy(string quotedOrderColumn, bool descending,
            string quotedTieBreakerColumn)
        {
            if (string.IsNullOrEmpty(quotedOrderColumn)) return string.Empty;
            string orderBy = " ORDER BY " + quotedOrderColumn + (descending ? " DESC" : " ASC");
            if (!string.IsNullOrEmpty(quotedTieBreakerColumn) &&
                !string.Equals(quotedOrderColumn, quotedTieBreakerColumn, StringComparison.OrdinalIgnoreCase))
                orderBy += ", " + quotedTieBreakerColumn + " ASC";
            return orderBy;
        }

        /// <summary>
        /// For example, " SELECT * FROM t ; ; " becomes "SELECT * FROM t"; a trailing semicolon
        /// would break the query once it is wrapped in parentheses.
        /// </summary>
        private static string NormalizeSelectCommand(string command)
        {
            string normalized = (command ?? string.Empty).Trim();
            while (normalized.EndsWith(";", StringComparison.Ordinal))
                normalized = normalized.Substring(0, normalized.Length - 1).TrimEnd();
            return normalized;
        }

        /// <summary>
        /// The WHERE clause is applied to the wrapped result, so it refers to the columns the base
        /// query returns.
        /// </summary>
        private static string BuildFilteredSource(string baseCommand, string whereClause)
        {
            var source = "SELECT * FROM (" + baseCommand + ") AS [ez_data]";
            if (!string.IsNullOrWhiteSpace(whereClause)) source += " WHERE " + whereClause;
            return source;
        }

        private int ExecuteCount(string filteredSource, IOrderedDictionary baseParameterValues,
            IList<QueryParameterValue> parameters)
        {
            // Creates a connection from the factory named by ProviderName, using the data source's
            // connection string; the using blocks dispose it when the count returns or throws.
            using (var connection = DbProviderFactories.GetFactory(ProviderName).CreateConnection())
            {
                if (connection == null)
                    throw new InvalidOperationException("The configured database provider could not create a connection.");
                connection.ConnectionString = ConnectionString;
                using (var command = connection.CreateCommand())
                {
                    // The filtered source is itself a full SELECT, so it is wrapped again to be
                    // counted.
                    command.CommandText = "SELECT COUNT(*) FROM (" + filteredSource + ") AS [ez_count]";
                    AddCommandParameters(command, baseParameterValues, parameters);
                    connection.Open();
                    // Convert.ToInt32 accepts providers that return COUNT(*) as a 64-bit value; a
                    // count above Int32.MaxValue throws OverflowException.
                    return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Adds the declared parameter values first and then the generated filter values; either
        /// list may be null.
        /// </summary>
        private static void AddCommandParameters(DbCommand command, IOrderedDictionary baseParameterValues,
            IList<QueryParameterValue> parameters)
        {
            if (baseParameterValues != null)
                foreach (DictionaryEntry entry in baseParameterValues)
                    AddCommandParameter(command, Convert.ToString(entry.Key, CultureInfo.InvariantCulture), entry.Value);
            if (parameters != null)
                foreach (QueryParameterValue parameter in parameters)
                    AddCommandParameter(command, parameter.Name, parameter.Value);
        }

        private static void AddCommandParameter(DbCommand command, string name, object value)
        {
            // Leading '@', ':' and '$' are stripped and '@' is added, so ":city", "$city" and
            // "city" all become "@city". A null value is sent as DBNull.
            string normalized = (name ?? string.Empty).TrimStart('@', ':', '$');
            if (normalized.Length == 0) throw new InvalidOperationException("A query parameter has no name.");
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = "@" + normalized;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// The generated WHERE values go to the command alone, not to the tracked SelectParameters.
        /// </summary>
        private void AddGeneratedSelectParameters(object sender, SqlDataSourceSelectingEventArgs e)
        {
            // When the event carries no command, nothing is added.
            if (e.Command != null) AddCommandParameters(e.Command, null, _generatedParameters);
        }

        /// <summary>
        /// Replaces the default view so that paging support follows the state set by
        /// PrepareServerSelect.
        /// </summary>
        protected override SqlDataSourceView CreateDataSourceView(string viewName)
        {
            return new ServerPagedView(this, viewName, Context);
        }

        /// <summary>
        /// Once PrepareServerSelect has limited the command to one page, the view reports that it
        /// pages and gives the total row count, so the grid pages on the server.
        /// </summary>
        private sealed class ServerPagedView : SqlDataSourceView
        {
            private readonly AllavanSqlDataSource _owner;

            public ServerPagedView(AllavanSqlDataSource owner, string name, HttpContext context)
                : base(owner, name, context)
            {
                _owner = owner;
            }

            /// <summary>
            /// True only after PrepareServerSelect has stored a count of 0 or more.
            /// </summary>
            public override bool CanPage { get { return _owner._totalRowCount >= 0; } }
            public override bool CanRetrieveTotalRowCount { get { return CanPage; } }

            protected override IEnumerable ExecuteSelect(DataSourceSelectArguments arguments)
            {
                if (!CanPage) return base.ExecuteSelect(arguments);
                // The command already holds one page; the base view itself refuses paging arguments.
                arguments.TotalRowCount = _owner._totalRowCount;
                return base.ExecuteSelect(new DataSourceSelectArguments(arguments.SortExpression));
            }
        }

        /// <summary>
        /// Matches are collected first and removed afterwards, because removing items during the
        /// foreach would invalidate the enumerator.
        /// </summary>
        private void RemoveGeneratedSelectParameters()
        {
            var generated = new List<Parameter>();
            foreach (Parameter parameter in SelectParameters)
                if (parameter.Name.StartsWith(ParameterPrefix, StringComparison.Ordinal)) generated.Add(parameter);
            foreach (Parameter parameter in generated) SelectParameters.Remove(parameter);
        }

        /// <summary>
        /// For example, index 3 gives the prefix followed by "3".
        /// </summary>
        internal static string CreateParameterName(int index)
        {
            return ParameterPrefix + index.ToString(CultureInfo.InvariantCulture);
        }

        private static void NormalizeSelectingStringParameterSizes(object sender, SqlDataSourceSelectingEventArgs e)
        {
            NormalizeStringParameterSizes(e == null ? null : e.Command);
        }

        private static void NormalizeCommandStringParameterSizes(object sender, SqlDataSourceCommandEventArgs e)
        {
            NormalizeStringParameterSizes(e == null ? null : e.Command);
        }

        /// <summary>
        /// Applies only to string parameters whose Size is not already positive. For example, value
        /// "abc" gives Size 3, and DBNull or "" gives Size 1, the minimum.
        /// </summary>
        private static void NormalizeStringParameterSizes(DbCommand command)
        {
            if (command == null) return;
            foreach (DbParameter parameter in command.Parameters)
            {
                // Mono's SqlDataSourceView passes an empty value on as null, which the provider refuses.
                if (parameter.Value == null) parameter.Value = DBNull.Value;
                if (parameter.Size <= 0 && IsStringParameter(parameter.DbType))
                {
                    string text = parameter.Value is DBNull ? string.Empty :
                        Convert.ToString(parameter.Value, CultureInfo.InvariantCulture);
                    parameter.Size = Math.Max(1, text == null ? 0 : text.Length);
                }
            }
        }

        /// <summary>
        /// Mono passes an edit box's text on untyped; as .NET does, a text value whose declared parameter
        /// has another DbType is converted to that type (current culture). Its size limit is lifted, as the
        /// engine would cut the converted value's text to the size that was given for the edit box's text.
        /// </summary>
        private static void ConvertToDeclaredTypes(DbCommand command, ParameterCollection declared)
        {
            if (command == null) return;
            foreach (DbParameter parameter in command.Parameters)
            {
                // The declared parameter is looked up by the command parameter's name without its
                // leading '@'. Parameters with no declaration, and values that are not strings,
                // are left as they are.
                Parameter declaration = declared[parameter.ParameterName.TrimStart('@')];
                if (declaration == null || !(parameter.Value is string)) continue;
                TypeCode type = Parameter.ConvertDbTypeToTypeCode(declaration.DbType);
                // Declared types of Object or String need no conversion.
                if (type == TypeCode.Object || type == TypeCode.String) continue;
                parameter.DbType = declaration.DbType;
                parameter.Size = -1;
                // Convert.ChangeType throws FormatException for text that does not parse, such as
                // "abc" for Int32. Under a culture that uses a decimal comma, "1,5" converts to
                // 1.5.
                parameter.Value = Convert.ChangeType(parameter.Value, type, CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Covers both Unicode and ANSI strings, of fixed and variable length.
        /// </summary>
        private static bool IsStringParameter(DbType type)
        {
            return type == DbType.String || type == DbType.StringFixedLength ||
                type == DbType.AnsiString || type == DbType.AnsiStringFixedLength;
        }
    }
}
