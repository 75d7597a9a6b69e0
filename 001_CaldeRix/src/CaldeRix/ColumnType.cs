/*
 * Names the storage types a column attribute can declare for a property.
 */
namespace CaldeRix
{
    public enum ColumnType
    {
        TEXT,
        DATETIME,
        INTEGER,
        DECIMAL,
        BLOB,
        FLOAT,
        DOUBLE,
        BOOLEAN
    }
}
