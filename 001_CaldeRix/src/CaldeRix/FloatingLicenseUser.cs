/*
 * Maps a FloatingLicenseUser row. The row is keyed by an instance ID the caller supplies and ties
 * one instance to a floating license. It holds hardware, computer, user and address text plus the
 * time of the latest ping. AddFloatingLicenseUser fills the text links with empty strings and
 * stamps LatestPing with local time; it calls no Save.
 */
using System;

namespace CaldeRix
{
    [ILDBTable("FloatingLicenseUser")]
    public class FloatingLicenseUser : DynamicRow
    {
        /// <summary>
        /// Unlike most tables here, the key is not a new GUID but whatever the caller passes to
        /// AddFloatingLicenseUser. Two calls with the same ID therefore build rows with the same
        /// key.
        /// </summary>
        [ILDBColumn(nameof(UniqueInstanceID), ColumnType.TEXT, IsPrimary = true)]
        public string UniqueInstanceID { get { return GetString(nameof(UniqueInstanceID)); } set { SetString(nameof(UniqueInstanceID), value); } }

        [ILDBColumn(nameof(HardwareID), ColumnType.TEXT)]
        public string HardwareID { get { return GetString(nameof(HardwareID)); } set { SetString(nameof(HardwareID), value); } }

        [ILDBColumn(nameof(FloatingLicenseID), ColumnType.TEXT)]
        public string FloatingLicenseID { get { return GetString(nameof(FloatingLicenseID)); } set { SetString(nameof(FloatingLicenseID), value); } }

        /// <summary>
        /// New rows set this with DateTime.Now, which is local time, not UTC.
        /// </summary>
        [ILDBColumn(nameof(LatestPing), ColumnType.DATETIME)]
        public DateTime LatestPing { get { return GetDateTime(nameof(LatestPing)); } set { SetDateTime(nameof(LatestPing), value); } }

        [ILDBColumn(nameof(IPAddress), ColumnType.TEXT)]
        public string IPAddress { get { return GetString(nameof(IPAddress)); } set { SetString(nameof(IPAddress), value); } }

        [ILDBColumn(nameof(ComputerName), ColumnType.TEXT)]
        public string ComputerName { get { return GetString(nameof(ComputerName)); } set { SetString(nameof(ComputerName), value); } }

        [ILDBColumn(nameof(UserName), ColumnType.TEXT)]
        public string UserName { get { return GetString(nameof(UserName)); } set { SetString(nameof(UserName), value); } }
    }

    public class FloatingLicenseUsers : Table<FloatingLicenseUser>
    {
        public FloatingLicenseUsers(DataBase ildb)
            : base(ildb, "FloatingLicenseUser")
        { 
        }
        public FloatingLicenseUsers()
            : base(DBHelper.GetDataBase(), "FloatingLicenseUser")
        { }

        /// <summary>
        /// The instanceid is stored unchanged as the key, with no check on it here.
        /// </summary>
        public FloatingLicenseUser AddFloatingLicenseUser(string instanceid)
        {
            FloatingLicenseUser r = New();
            r.UniqueInstanceID = instanceid;
            // Empty strings are written explicitly, so the new row holds a value in each of these
            // columns instead of none. IPAddress is not among them and is left as New() created
            // it.
            r.FloatingLicenseID = "";
            r.HardwareID = "";
            r.ComputerName = "";
            r.UserName = "";
            r.LatestPing = DateTime.Now;
            return r;
        } 
    }
}
