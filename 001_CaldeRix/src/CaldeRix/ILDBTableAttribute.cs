using System;

namespace CaldeRix
{
    /// <summary>
    /// Names the database table that a row class maps to.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ILDBTableAttribute : Attribute
    {
        public ILDBTableAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// Names the database column and type that a row property maps to.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = false)]
    public sealed class ILDBColumnAttribute : Attribute
    {
        public ILDBColumnAttribute(string name, ColumnType columnType)
        {
            Name = name;
            ColumnType = columnType;
        }

        public string Name { get; private set; }
        public ColumnType ColumnType { get; private set; }
        public bool IsPrimary { get; set; }
    }
}
