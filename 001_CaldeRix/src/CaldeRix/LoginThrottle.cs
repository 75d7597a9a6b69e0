/*
 * Maps a LoginThrottle row that holds a user name, an IP address and a UTC time. Its table class's
 * AddLoginThrottleItem builds a row with a GUID key and the current UTC time, and leaves the name
 * and address for the caller.
 */
using System;
using System.Web;

namespace CaldeRix
{
    [ILDBTable("LoginThrottle")]
    public class LoginThrottleItem : DynamicRow
    {
        [ILDBColumn(nameof(LoginThrottleID), ColumnType.TEXT, IsPrimary = true)]
        public string LoginThrottleID { get { return GetString(nameof(LoginThrottleID)); } set { SetString(nameof(LoginThrottleID), value); } }

        [ILDBColumn(nameof(Username), ColumnType.TEXT)]
        public string Username { get { return GetString(nameof(Username)); } set { SetString(nameof(Username), value); } }

        [ILDBColumn(nameof(IPAddress), ColumnType.TEXT)]
        public string IPAddress { get { return GetString(nameof(IPAddress)); } set { SetString(nameof(IPAddress), value); } }

        /// <summary>
        /// Unlike the other tables' date columns, this one is written in UTC, so compare it against
        /// DateTime.UtcNow, not DateTime.Now.
        /// </summary>
        [ILDBColumn(nameof(UtcDate), ColumnType.DATETIME)]
        public DateTime UtcDate { get { return GetDateTime(nameof(UtcDate)); } set { SetDateTime(nameof(UtcDate), value); } }
    }

    public class LoginThrottle : Table<LoginThrottleItem>
    {
        public LoginThrottle(DataBase ildb)
            : base(ildb, "LoginThrottle")
        { 
        }

        public LoginThrottle()
            : base(DBHelper.GetDataBase(), "LoginThrottle")
        { }

        public LoginThrottleItem AddLoginThrottleItem()
        {
            LoginThrottleItem loginThrottleItem = New();
            loginThrottleItem.LoginThrottleID = Guid.NewGuid().ToString();
            // UtcNow is used so that stored times do not shift with the server's time zone.
            loginThrottleItem.UtcDate = DateTime.UtcNow;
            return loginThrottleItem;
        }
    }
}
