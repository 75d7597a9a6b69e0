/*
 * Maps each row of the AccessManager table onto typed properties, and supplies a table class that
 * builds new rows for it. Each property reads and writes its column through the base row's typed
 * helpers, keyed by the property's own name via nameof. The attribute on each property declares
 * the column's type and whether it is the key. AddAccessManagerItem takes a row from New() and
 * fills every column. It calls no Save, so storing the row is left to the caller.
 */
using System;

namespace CaldeRix
{
    /// <summary>
    /// The table name here and the one passed by both AccessManager constructors are the same
    /// string, so keep them in step.
    /// </summary>
    [ILDBTable("AccessManager")]
    public class AccessManagerItem : DynamicRow
    {
        /// <summary>
        /// Since both the attribute and the accessors use nameof, renaming this or any other
        /// property also renames the column it maps to.
        /// </summary>
        [ILDBColumn(nameof(AccessID), ColumnType.TEXT, IsPrimary = true)]
        public string AccessID { get { return GetString(nameof(AccessID)); } set { SetString(nameof(AccessID), value); } }

        [ILDBColumn(nameof(UserName), ColumnType.TEXT)]
        public string UserName { get { return GetString(nameof(UserName)); } set { SetString(nameof(UserName), value); } }

        [ILDBColumn(nameof(Password), ColumnType.TEXT)]
        public string Password { get { return GetString(nameof(Password)); } set { SetString(nameof(Password), value); } }

        [ILDBColumn(nameof(Authenticator), ColumnType.BOOLEAN)]
        public bool Authenticator { get { return GetBool(nameof(Authenticator)); } set { SetBool(nameof(Authenticator), value); } }

        [ILDBColumn(nameof(AuthenticatorKey), ColumnType.TEXT)]
        public string AuthenticatorKey { get { return GetString(nameof(AuthenticatorKey)); } set { SetString(nameof(AuthenticatorKey), value); } }

        [ILDBColumn(nameof(MustChangePassword), ColumnType.BOOLEAN)]
        public bool MustChangePassword { get { return GetBool(nameof(MustChangePassword)); } set { SetBool(nameof(MustChangePassword), value); } }

        /// <summary>
        /// New rows get their stamp from AccessManagerSecurity.CreateSecurityStamp rather than a
        /// fixed value.
        /// </summary>
        [ILDBColumn(nameof(SecurityStamp), ColumnType.TEXT)]
        public string SecurityStamp { get { return GetString(nameof(SecurityStamp)); } set { SetString(nameof(SecurityStamp), value); } }

        [ILDBColumn(nameof(LastAuthenticatorStep), ColumnType.INTEGER)]
        public long LastAuthenticatorStep
        {
            get
            {
                // This reads the raw value through the indexer instead of a typed getter, so an
                // empty column can be told apart from a stored number.
                var value = this[nameof(LastAuthenticatorStep)];
                // Both a null value and DBNull.Value count as empty. DBNull is what an unset
                // database column gives back.
                if (value != null && value != DBNull.Value) 
                { 
                    // Convert.ToInt64 widens whatever numeric type the store returned, so a stored
                    // int 7 reads as 7L. A non-numeric string would throw a FormatException.
                    return Convert.ToInt64(value); 
                }
                // -1 is the same value AddAccessManagerItem writes, so a new row and a row with an
                // empty column read alike.
                return -1;
            }
            set { SetInt64(nameof(LastAuthenticatorStep), value); }
        }

        [ILDBColumn(nameof(EditRecords), ColumnType.BOOLEAN)]
        public bool EditRecords { get { return GetBool(nameof(EditRecords)); } set { SetBool(nameof(EditRecords), value); } }

        [ILDBColumn(nameof(MaxEditsPerDay), ColumnType.INTEGER)]
        public int MaxEditsPerDay { get { return GetInt(nameof(MaxEditsPerDay)); } set { SetInt(nameof(MaxEditsPerDay), value); } }

        [ILDBColumn(nameof(AddRecords), ColumnType.BOOLEAN)]
        public bool AddRecords { get { return GetBool(nameof(AddRecords)); } set { SetBool(nameof(AddRecords), value); } }

        [ILDBColumn(nameof(DeleteRecords), ColumnType.BOOLEAN)]
        public bool DeleteRecords { get { return GetBool(nameof(DeleteRecords)); } set { SetBool(nameof(DeleteRecords), value); } }

        [ILDBColumn(nameof(AccessToTableEditor), ColumnType.BOOLEAN)]
        public bool AccessToTableEditor { get { return GetBool(nameof(AccessToTableEditor)); } set { SetBool(nameof(AccessToTableEditor), value); } }

        [ILDBColumn(nameof(AccessToDatabaseManager), ColumnType.BOOLEAN)]
        public bool AccessToDatabaseManager { get { return GetBool(nameof(AccessToDatabaseManager)); } set { SetBool(nameof(AccessToDatabaseManager), value); } }

        [ILDBColumn(nameof(AccessToAccessManager), ColumnType.BOOLEAN)]
        public bool AccessToAccessManager { get { return GetBool(nameof(AccessToAccessManager)); } set { SetBool(nameof(AccessToAccessManager), value); } }

        [ILDBColumn(nameof(LastEdit), ColumnType.DATETIME)]
        public DateTime LastEdit { get { return GetDateTime(nameof(LastEdit)); } set { SetDateTime(nameof(LastEdit), value); } }

        [ILDBColumn(nameof(CurrentDayEditCounter), ColumnType.INTEGER)]
        public int CurrentDayEditCounter { get { return GetInt(nameof(CurrentDayEditCounter)); } set { SetInt(nameof(CurrentDayEditCounter), value); } }
    }

    /// <summary>
    /// The clas for managing the access to the members area of the web site
    /// </summary>
    public class AccessManager : Table<AccessManagerItem>
    {
        /// <summary>
        /// Works on the database given by the caller; the parameterless constructor below takes it
        /// from DBHelper.GetDataBase().
        /// </summary>
        public AccessManager(DataBase ildb)
            : base(ildb, "AccessManager")
        { 
        }
        public AccessManager()
            : base(DBHelper.GetDataBase(), "AccessManager")
        { }

        /// <summary>
        /// Gets a new row object with a new AccessID and default permissions.
        /// </summary>
        public AccessManagerItem AddAccessManagerItem()
        {
            AccessManagerItem r = New();
            // The default GUID format is 36 characters with hyphens, unlike the hyphen-free "N"
            // format used for the user name.
            r.AccessID = Guid.NewGuid().ToString();

            r.AccessToAccessManager = true;
            r.AccessToDatabaseManager = true;
            r.AccessToTableEditor = true;
            r.AddRecords = true;
            r.CurrentDayEditCounter = 0;
            r.DeleteRecords = true;
            r.EditRecords = true;
            // This is local time, whereas LoginThrottle stamps its rows in UTC.
            r.LastEdit = DateTime.Now;
            r.MaxEditsPerDay = -1;
            // The "N" format gives 32 hex digits without hyphens, and Substring keeps the first 8.
            // This yields a 13-character name such as "user-3f2a9c1b".
            r.UserName = "user-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            r.Password = string.Empty;
            r.Authenticator = false;
            r.AuthenticatorKey = string.Empty;
            r.MustChangePassword = false;
            // Each new row gets its own stamp instead of sharing one.
            r.SecurityStamp = AccessManagerSecurity.CreateSecurityStamp();
            r.LastAuthenticatorStep = -1;

            return r;
        } 
    }
}
