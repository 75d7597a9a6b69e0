/*
 * Maps a License table row onto typed properties and supplies a table class that builds new rows.
 * A row links a customer and a product by text IDs. It also holds a type string, creation and
 * expiration dates, a block flag, a never-expires flag and comments. AddLicenseRow sets a GUID key
 * and an expiry one year after creation, and leaves the links for the caller. It calls no Save.
 */
using System;

namespace CaldeRix
{
    [ILDBTable("License")]
    public class License : DynamicRow
    {
        [ILDBColumn(nameof(LicenseID), ColumnType.TEXT, IsPrimary = true)]
        public string LicenseID { get { return GetString(nameof(LicenseID)); } set { SetString(nameof(LicenseID), value); } }

        [ILDBColumn(nameof(CustomerID), ColumnType.TEXT)]
        public string CustomerID { get { return GetString(nameof(CustomerID)); } set { SetString(nameof(CustomerID), value); } }

        [ILDBColumn(nameof(ProductID), ColumnType.TEXT)]
        public string ProductID { get { return GetString(nameof(ProductID)); } set { SetString(nameof(ProductID), value); } }

        /// <summary>
        /// LicenseType is free text; nothing here limits its values.
        /// </summary>
        [ILDBColumn(nameof(LicenseType), ColumnType.TEXT)]
        public string LicenseType { get { return GetString(nameof(LicenseType)); } set { SetString(nameof(LicenseType), value); } }

        [ILDBColumn(nameof(CreationDate), ColumnType.DATETIME)]
        public DateTime CreationDate { get { return GetDateTime(nameof(CreationDate)); } set { SetDateTime(nameof(CreationDate), value); } }

        [ILDBColumn(nameof(ExpirationDate), ColumnType.DATETIME)]
        public DateTime ExpirationDate { get { return GetDateTime(nameof(ExpirationDate)); } set { SetDateTime(nameof(ExpirationDate), value); } }

        [ILDBColumn(nameof(IsBlocked), ColumnType.BOOLEAN)]
        public bool IsBlocked { get { return GetBool(nameof(IsBlocked)); } set { SetBool(nameof(IsBlocked), value); } }

        [ILDBColumn(nameof(Comments), ColumnType.TEXT)]
        public string Comments { get { return GetString(nameof(Comments)); } set { SetString(nameof(Comments), value); } }

        /// <summary>
        /// This flag is stored separately from ExpirationDate, so a row keeps its date whichever
        /// way the flag is set.
        /// </summary>
        [ILDBColumn(nameof(NeverExpires), ColumnType.BOOLEAN)]
        public bool NeverExpires { get { return GetBool(nameof(NeverExpires)); } set { SetBool(nameof(NeverExpires), value); } }
    }

    public class Licenses : Table<License>
    {
        public Licenses(DataBase ildb)
            : base(ildb, "License")
        { 
        }
        public Licenses()
            : base(DBHelper.GetDataBase(), "License")
        { }

        public License AddLicenseRow()
        {
            License r = New();
            // The key uses the default 36-character hyphenated GUID format.
            r.LicenseID = Guid.NewGuid().ToString();
            r.CreationDate = DateTime.Now;
            // DateTime.Now is read a second time here, so the expiry can trail CreationDate plus
            // one year by a few ticks. AddYears moves a leap day to the last day of February.
            r.ExpirationDate = DateTime.Now.AddYears(1);
            // New rows keep this flag off, alongside the one-year date.
            r.NeverExpires = false;
            return r;
        }
    }
}
