/*
 * Maps a Product row onto typed text properties. Its table class's AddProduct builds a row with a
 * GUID key, a sample name and version 1.0.0.0. ProjectID holds a Project key as text and is left
 * for the caller, and AddProduct calls no Save.
 */
using System;

namespace CaldeRix
{
    [ILDBTable("Product")]
    public class Product : DynamicRow
    {
        [ILDBColumn(nameof(ProductID), ColumnType.TEXT, IsPrimary = true)]
        public string ProductID { get { return GetString(nameof(ProductID)); } set { SetString(nameof(ProductID), value); } }

        [ILDBColumn(nameof(ProductName), ColumnType.TEXT)]
        public string ProductName { get { return GetString(nameof(ProductName)); } set { SetString(nameof(ProductName), value); } }

        [ILDBColumn(nameof(ProductInformation), ColumnType.TEXT)]
        public string ProductInformation { get { return GetString(nameof(ProductInformation)); } set { SetString(nameof(ProductInformation), value); } }

        [ILDBColumn(nameof(ProductVersion), ColumnType.TEXT)]
        public string ProductVersion { get { return GetString(nameof(ProductVersion)); } set { SetString(nameof(ProductVersion), value); } }

        /// <summary>
        /// Holds a Project key as plain text, with no link enforced by this class.
        /// </summary>
        [ILDBColumn(nameof(ProjectID), ColumnType.TEXT)]
        public string ProjectID { get { return GetString(nameof(ProjectID)); } set { SetString(nameof(ProjectID), value); } }

        [ILDBColumn(nameof(Comments), ColumnType.TEXT)]
        public string Comments { get { return GetString(nameof(Comments)); } set { SetString(nameof(Comments), value); } }
    }

    public class Products : Table<Product>
    {
        public Products(DataBase ildb)
            : base(ildb, "Product")
        { 
        }
        public Products()
            : base(DBHelper.GetDataBase(), "Product")
        { }

        /// <summary>
        /// Gets a new row object with a new ProductID and default values.
        /// </summary>
        public Product AddProduct()
        {
            Product r = New();
            r.ProductID = Guid.NewGuid().ToString();
            // These are sample values that stay until the caller replaces them.
            r.ProductName = "Product X";
            r.ProductVersion = "1.0.0.0";
            return r;
        } 
    }
}
