/*
 * Describes one database column: its name, SQL type text, ordinal, ColumnType, and its key,
 * auto-increment, not-null and default settings. The constructors fill these fields. Any
 * constructor given autoIncrement true forces an INTEGER primary key and ignores whatever type,
 * key, not-null or default arguments it also takes. ToString joins Name and SqlType with a space.
 */
using System;

namespace CaldeRix;

//ILDbColumn class used to store extra data for columns
public class ILDBColumn
{
    //Constructors
    public ILDBColumn()
    {
    }

    //Constructor 1
    public ILDBColumn(string colName)
    {
        // Without a type argument the column is a non-key TEXT column.
        Name = colName;
        IsPrimaryKey = false;
        ColumnType = ColumnType.TEXT;
        IsAutoIncrement = false;
    }

    //Constructor 2
    public ILDBColumn(string colName, ColumnType columntype)
    {
        Name = colName;
        IsPrimaryKey = false;
        ColumnType = columntype;
        IsAutoIncrement = false;
    }

    //Constructor 3
    private ILDBColumn(string colName, bool autoIncrement)
    {
        Name = colName;
        // Auto-increment implies an INTEGER primary key; otherwise this private constructor yields
        // a plain TEXT column.
        if (autoIncrement == true)
        {
            IsPrimaryKey = true;
            ColumnType = ColumnType.INTEGER;
            IsAutoIncrement = true;
        }
        else
        {
            IsPrimaryKey = false;
            ColumnType = ColumnType.TEXT;
            IsAutoIncrement = false;
        }
    }

    //Constructor 4
    public ILDBColumn(string colName, ColumnType columntype, bool primaryKey, bool autoIncrement, bool notNull)
    {
        Name = colName;
        // When autoIncrement is true, columntype, primaryKey and notNull are discarded, and
        // NotNull keeps its default of false.
        if (autoIncrement == true)
        {
            IsPrimaryKey = true;
            ColumnType = ColumnType.INTEGER;
            IsAutoIncrement = true;
        }
        else
        {
            IsPrimaryKey = primaryKey;
            ColumnType = columntype;
            IsAutoIncrement = false;
            NotNull = notNull;
        }
    }


    internal ILDBColumn(string colName, ColumnType columntype, bool primaryKey, bool autoIncrement, bool notNull, string defaultValue)
    {
        Name = colName;
        if (autoIncrement == true)
        {
            IsPrimaryKey = true;
            ColumnType = ColumnType.INTEGER;
            IsAutoIncrement = true;
        }
        else
        {
            IsPrimaryKey = primaryKey;
            ColumnType = columntype;
            IsAutoIncrement = false;
            NotNull = notNull;
            // DefaultValue stays an empty string in the auto-increment branch and in every
            // constructor that takes no default.
            DefaultValue = defaultValue;
        }
    }

    public String Name = "";
    /// <summary>
    /// No constructor sets SqlType, so it stays empty unless it is assigned after construction.
    /// </summary>
    public String SqlType = "";  //SQL Type string
    public int Ordinal;        //Ordinal ColumnNumber

    public ColumnType ColumnType;       //ColumnType   (e.g. TEXT,INTEGER)
    public bool IsPrimaryKey;  //Primary Key
    public bool IsAutoIncrement;//Identity Column AutoIncement or not

    internal String DefaultValue = "";//Internal Default value
    public bool NotNull;       //Not null check

    //Output Column name and SQL Type
    public override String ToString()
    {
        // While SqlType is empty, the result ends in a trailing space, e.g. "Id ".
        return Name + " " + SqlType;
    }
}
