/*
 * Maps a LicenseTrack row, which holds a date, license, hardware and floating-license IDs, an
 * event type, a success flag, two enabled flags and comments. The table class's AddLicenseTrack
 * sets only a GUID key and the current local time. Every other column is left for the caller to
 * fill before saving.
 */
using System;

namespace CaldeRix
{
    [ILDBTable("LicenseTrack")]
    public class LicenseTrack : DynamicRow
    {
        [ILDBColumn(nameof(LicenseTrackID), ColumnType.TEXT, IsPrimary = true)]
        public string LicenseTrackID { get { return GetString(nameof(LicenseTrackID)); } set { SetString(nameof(LicenseTrackID), value); } }

        /// <summary>
        /// AddLicenseTrack writes DateTime.Now here, so values are local time.
        /// </summary>
        [ILDBColumn(nameof(Date), ColumnType.DATETIME)]
        public DateTime Date { get { return GetDateTime(nameof(Date)); } set { SetDateTime(nameof(Date), value); } }

        [ILDBColumn(nameof(LicenseID), ColumnType.TEXT)]
        public string LicenseID { get { return GetString(nameof(LicenseID)); } set { SetString(nameof(LicenseID), value); } }

        [ILDBColumn(nameof(HardwareID), ColumnType.TEXT)]
        public string HardwareID { get { return GetString(nameof(HardwareID)); } set { SetString(nameof(HardwareID), value); } }

        [ILDBColumn(nameof(FloatingLicenseID), ColumnType.TEXT)]
        public string FloatingLicenseID { get { return GetString(nameof(FloatingLicenseID)); } set { SetString(nameof(FloatingLicenseID), value); } }

        /// <summary>
        /// EventType is plain text, and nothing in this class restricts which strings are written.
        /// </summary>
        [ILDBColumn(nameof(EventType), ColumnType.TEXT)]
        public string EventType { get { return GetString(nameof(EventType)); } set { SetString(nameof(EventType), value); } }

        [ILDBColumn(nameof(Successful), ColumnType.BOOLEAN)]
        public bool Successful { get { return GetBool(nameof(Successful)); } set { SetBool(nameof(Successful), value); } }

        /// <summary>
        /// The underscore is part of the property name, and through nameof it is also part of the
        /// column name.
        /// </summary>
        [ILDBColumn(nameof(Floating_Enabled), ColumnType.BOOLEAN)]
        public bool Floating_Enabled { get { return GetBool(nameof(Floating_Enabled)); } set { SetBool(nameof(Floating_Enabled), value); } }

        /// <summary>
        /// Like Floating_Enabled, this is a separate boolean column with no default set by
        /// AddLicenseTrack.
        /// </summary>
        [ILDBColumn(nameof(HardwareID_Enabled), ColumnType.BOOLEAN)]
        public bool HardwareID_Enabled { get { return GetBool(nameof(HardwareID_Enabled)); } set { SetBool(nameof(HardwareID_Enabled), value); } }

        [ILDBColumn(nameof(Comments), ColumnType.TEXT)]
        public string Comments { get { return GetString(nameof(Comments)); } set { SetString(nameof(Comments), value); } }
    }

    public class LicenseTracker : Table<LicenseTrack>
    {
        public LicenseTracker(DataBase ildb)
            : base(ildb, "LicenseTrack")
        { 
        }
        public LicenseTracker()
            : base(DBHelper.GetDataBase(), "LicenseTrack")
        { }

        /// <summary>
        /// Builds a row with only a key and a date set, and calls no Save.
        /// </summary>
        public LicenseTrack AddLicenseTrack()
        {
            LicenseTrack r = New();
            r.LicenseTrackID = Guid.NewGuid().ToString();
            r.Date = DateTime.Now;
            return r;
        } 
    }
}
