/*
 * Exposes a table's names, columns and column lookup, plus per-row save and delete, without its
 * generic row type.
 */
using System.Data.Common;

namespace CaldeRix
{
    internal interface ITableInternal
    {
        string TableName { get; }
        string PrimaryKeyColumn { get; }

        void Save(DynamicRow row);
        void Delete(DynamicRow row);

        int GetColumnCount();
        int GetColumnIndex(string columnName);
        string GetColumnName(int index);

        System.Collections.Generic.List<ILDBColumn> Columns { get; }
    }
}
