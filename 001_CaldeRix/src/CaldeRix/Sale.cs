/*
 * Maps a Sale row that ties a customer and a product, by text IDs, to a date, a quantity, a unit
 * price, a total and comments. Its table class's AddSale builds a row with a GUID key, the local
 * date, a quantity of 1 and zero prices. It calls no Save.
 */
using System;

namespace CaldeRix
{
    [ILDBTable("Sale")]
    public class Sale : DynamicRow
    {
        [ILDBColumn(nameof(SaleID), ColumnType.TEXT, IsPrimary = true)]
        public string SaleID { get { return GetString(nameof(SaleID)); } set { SetString(nameof(SaleID), value); } }

        [ILDBColumn(nameof(CustomerID), ColumnType.TEXT)]
        public string CustomerID { get { return GetString(nameof(CustomerID)); } set { SetString(nameof(CustomerID), value); } }

        [ILDBColumn(nameof(ProductID), ColumnType.TEXT)]
        public string ProductID { get { return GetString(nameof(ProductID)); } set { SetString(nameof(ProductID), value); } }

        [ILDBColumn(nameof(SaleDate), ColumnType.DATETIME)]
        public DateTime SaleDate { get { return GetDateTime(nameof(SaleDate)); } set { SetDateTime(nameof(SaleDate), value); } }

        [ILDBColumn(nameof(Quantity), ColumnType.INTEGER)]
        public int Quantity { get { return GetInt(nameof(Quantity)); } set { SetInt(nameof(Quantity), value); } }

        /// <summary>
        /// Decimal keeps amounts such as 4.50 exact, where float or double could round them.
        /// </summary>
        [ILDBColumn(nameof(UnitPrice), ColumnType.DECIMAL)]
        public decimal UnitPrice { get { return GetDecimal(nameof(UnitPrice)); } set { SetDecimal(nameof(UnitPrice), value); } }

        /// <summary>
        /// The total is a separate stored column, and neither property computes it. For 3 units at
        /// 4.50, TotalPrice must be set to 13.50 explicitly.
        /// </summary>
        [ILDBColumn(nameof(TotalPrice), ColumnType.DECIMAL)]
        public decimal TotalPrice { get { return GetDecimal(nameof(TotalPrice)); } set { SetDecimal(nameof(TotalPrice), value); } }

        [ILDBColumn(nameof(Comments), ColumnType.TEXT)]
        public string Comments { get { return GetString(nameof(Comments)); } set { SetString(nameof(Comments), value); } }
    }

    public class Sales : Table<Sale>
    {
        public Sales(DataBase ildb)
            : base(ildb, "Sale")
        { 
        }
        public Sales()
            : base(DBHelper.GetDataBase(), "Sale")
        { }

        /// <summary>
        /// Gets a new row object with a new SaleID and default values.
        /// </summary>
        public Sale AddSale()
        {
            Sale r = New();
            r.SaleID = Guid.NewGuid().ToString();
            // This is local time, like the other tables here apart from LoginThrottle.
            r.SaleDate = DateTime.Now;
            r.Quantity = 1;
            // Both prices start at zero, so the default row stays consistent: 1 × 0 = 0.
            r.UnitPrice = 0;
            r.TotalPrice = 0;
            return r;
        }
    }
}
