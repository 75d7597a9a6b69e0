/*
 * Maps a FloatingLicense table row onto typed properties and supplies a table class that builds
 * new rows with default settings. A row links a license, a customer and a product by their text
 * IDs. It also carries a block flag, two flags for how users are counted, a concurrent-user limit
 * and two time spans in seconds. FloatingLicenseUser and LicenseTrack rows refer back to it
 * through their FloatingLicenseID column.
 */
using System;

namespace CaldeRix
{
    [ILDBTable("FloatingLicense")]
    public class FloatingLicense : DynamicRow
    {
        [ILDBColumn(nameof(FloatingLicenseID), ColumnType.TEXT, IsPrimary = true)]
        public string FloatingLicenseID { get { return GetString(nameof(FloatingLicenseID)); } set { SetString(nameof(FloatingLicenseID), value); } }

        /// <summary>
        /// Holds a License key as text. AddFloatingLicense does not set it, so the caller must fill
        /// it along with CustomerID and ProductID.
        /// </summary>
        [ILDBColumn(nameof(LicenseID), ColumnType.TEXT)]
        public string LicenseID { get { return GetString(nameof(LicenseID)); } set { SetString(nameof(LicenseID), value); } }

        [ILDBColumn(nameof(Blocked), ColumnType.BOOLEAN)]
        public bool Blocked { get { return GetBool(nameof(Blocked)); } set { SetBool(nameof(Blocked), value); } }

        /// <summary>
        /// This flag and the next are independent columns. New rows turn on the per-app-instance
        /// flag and leave this one off.
        /// </summary>
        [ILDBColumn(nameof(CountUserPerMachine), ColumnType.BOOLEAN)]
        public bool CountUserPerMachine { get { return GetBool(nameof(CountUserPerMachine)); } set { SetBool(nameof(CountUserPerMachine), value); } }

        [ILDBColumn(nameof(CountUserPerAppInstance), ColumnType.BOOLEAN)]
        public bool CountUserPerAppInstance { get { return GetBool(nameof(CountUserPerAppInstance)); } set { SetBool(nameof(CountUserPerAppInstance), value); } }

        [ILDBColumn(nameof(CustomerID), ColumnType.TEXT)]
        public string CustomerID { get { return GetString(nameof(CustomerID)); } set { SetString(nameof(CustomerID), value); } }

        [ILDBColumn(nameof(ProductID), ColumnType.TEXT)]
        public string ProductID { get { return GetString(nameof(ProductID)); } set { SetString(nameof(ProductID), value); } }

        [ILDBColumn(nameof(Comments), ColumnType.TEXT)]
        public string Comments { get { return GetString(nameof(Comments)); } set { SetString(nameof(Comments), value); } }

        [ILDBColumn(nameof(ConcurrentMaxUser), ColumnType.INTEGER)]
        public int ConcurrentMaxUser { get { return GetInt(nameof(ConcurrentMaxUser)); } set { SetInt(nameof(ConcurrentMaxUser), value); } }

        /// <summary>
        /// Stored in whole seconds as an integer column.
        /// </summary>
        [ILDBColumn(nameof(UserRefreshTimeSeconds), ColumnType.INTEGER)]
        public int UserRefreshTimeSeconds { get { return GetInt(nameof(UserRefreshTimeSeconds)); } set { SetInt(nameof(UserRefreshTimeSeconds), value); } }

        /// <summary>
        /// With the defaults of 20 and 120, the refresh interval fits six times into the timeout.
        /// </summary>
        [ILDBColumn(nameof(UserTimeoutSeconds), ColumnType.INTEGER)]
        public int UserTimeoutSeconds { get { return GetInt(nameof(UserTimeoutSeconds)); } set { SetInt(nameof(UserTimeoutSeconds), value); } }
    }

    public class FloatingLicenses : Table<FloatingLicense>
    {
        public FloatingLicenses(DataBase ildb)
            : base(ildb, "FloatingLicense")
        { 
        }
        public FloatingLicenses()
            : base(DBHelper.GetDataBase(), "FloatingLicense")
        { }

        /// <summary>
        /// Builds a row with a new GUID key and fixed defaults for the flags, the limit and the
        /// time spans. It calls no Save.
        /// </summary>
        public FloatingLicense AddFloatingLicense()
        {
            FloatingLicense r = New();
            r.FloatingLicenseID = Guid.NewGuid().ToString();
            r.Blocked = false;
            // Ten is the starting limit for ConcurrentMaxUser on every new row.
            r.ConcurrentMaxUser = 10;
            r.CountUserPerAppInstance = true;
            r.CountUserPerMachine = false;
            r.UserTimeoutSeconds = 120;
            r.UserRefreshTimeSeconds = 20;
            return r;
        } 
    }
}
