/*
 * Maps a Customer table row onto typed text properties, each read and written by column name
 * through the base row's helpers. It also supplies a table class whose AddCustomer builds a new
 * row. CustomerID is the key and gets a fresh GUID string. The name and company fields get fixed
 * sample values, which stay in the row unless the caller overwrites them. AddCustomer calls no
 * Save.
 */
using System;

namespace CaldeRix
{
    [ILDBTable("Customer")]
    public class Customer : DynamicRow
    {
        [ILDBColumn(nameof(Company), ColumnType.TEXT)]
        public string Company { get { return GetString(nameof(Company)); } set { SetString(nameof(Company), value); } }

        [ILDBColumn(nameof(Title), ColumnType.TEXT)]
        public string Title { get { return GetString(nameof(Title)); } set { SetString(nameof(Title), value); } }

        [ILDBColumn(nameof(FirstName), ColumnType.TEXT)]
        public string FirstName { get { return GetString(nameof(FirstName)); } set { SetString(nameof(FirstName), value); } }

        [ILDBColumn(nameof(LastName), ColumnType.TEXT)]
        public string LastName { get { return GetString(nameof(LastName)); } set { SetString(nameof(LastName), value); } }

        /// <summary>
        /// The IsPrimary flag, not this property's place after the name fields, is what marks it as
        /// the key. License, FloatingLicense and Sale each hold a CustomerID text column of their
        /// own.
        /// </summary>
        [ILDBColumn(nameof(CustomerID), ColumnType.TEXT, IsPrimary = true)]
        public string CustomerID { get { return GetString(nameof(CustomerID)); } set { SetString(nameof(CustomerID), value); } }

        [ILDBColumn(nameof(EMail), ColumnType.TEXT)]
        public string EMail { get { return GetString(nameof(EMail)); } set { SetString(nameof(EMail), value); } }

        [ILDBColumn(nameof(Address), ColumnType.TEXT)]
        public string Address { get { return GetString(nameof(Address)); } set { SetString(nameof(Address), value); } }

        [ILDBColumn(nameof(City), ColumnType.TEXT)]
        public string City { get { return GetString(nameof(City)); } set { SetString(nameof(City), value); } }

        [ILDBColumn(nameof(ZipCode), ColumnType.TEXT)]
        public string ZipCode { get { return GetString(nameof(ZipCode)); } set { SetString(nameof(ZipCode), value); } }

        [ILDBColumn(nameof(Country), ColumnType.TEXT)]
        public string Country { get { return GetString(nameof(Country)); } set { SetString(nameof(Country), value); } }

        [ILDBColumn(nameof(State), ColumnType.TEXT)]
        public string State { get { return GetString(nameof(State)); } set { SetString(nameof(State), value); } }

        [ILDBColumn(nameof(Phone), ColumnType.TEXT)]
        public string Phone { get { return GetString(nameof(Phone)); } set { SetString(nameof(Phone), value); } }

        [ILDBColumn(nameof(Comments), ColumnType.TEXT)]
        public string Comments { get { return GetString(nameof(Comments)); } set { SetString(nameof(Comments), value); } }
    }

    public class Customers : Table<Customer>
    {
        /// <summary>
        /// The table name is the singular "Customer" even though this class is named Customers, and
        /// the row attribute uses the same string.
        /// </summary>
        public Customers(DataBase ildb)
            : base(ildb, "Customer")
        { 
        }
        /// <summary>
        /// Takes its database from DBHelper.GetDataBase() instead of from the caller.
        /// </summary>
        public Customers()
            : base(DBHelper.GetDataBase(), "Customer")
        { }

        /// <summary>
        /// Gets a new row object with a new CustomerID and placeholder values.
        /// </summary>
        public Customer AddCustomer()
        {
            Customer r = New();
            // The GUID is stored in its default 36-character hyphenated form.
            r.CustomerID = Guid.NewGuid().ToString();
            // These three fields get sample text. Every other text column is left as New() created
            // it.
            r.FirstName = "John";
            r.LastName = "Doe";
            r.Company = "ACME";
            return r;
        } 
    }
}
