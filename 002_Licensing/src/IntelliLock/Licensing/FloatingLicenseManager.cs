/*
 * Static control of the floating license server that this process runs when the current license is
 * a floating-server license. LoadSettings replaces the default Port, ServerName and UserName with
 * any values found in the license information. GetLocalUri calls LoadSettings and builds the
 * server address. RunFloatingLicenseService reads limits and flags from the license and creates
 * the server at that address, then sets remoteServerCreated so repeated calls do nothing until
 * StopFloatingLicenseService closes it. When the license is not a floating-server license, both
 * calls do nothing.
 */
using System;
using System.Net;

namespace IntelliLock.Licensing
{
    internal class FloatingLicenseManager
    {
        internal const string FloatingLicenseServiceName = "FloatingLicenseService";
        internal const string FloatingLicenseServiceDisplayName = "Floating License Service";
        /// <summary>
        /// These defaults apply when the license has no "port", "server" or "user" entry. They are
        /// static, so a value loaded once stays even if a later load finds no entry.
        /// </summary>
        internal static int Port = 2202;
        internal static string ServerName = "";
        internal static string UserName = "FloatingLicense";
        static bool remoteServerCreated;

        internal static string GetLocalUri()
        {
            LoadSettings();
            // With the default port and no server name, the address is "IPv4:" plus the host name
            // plus ":2202:", ending in a colon.
            return "IPv4:" + Dns.GetHostEntry("localhost").HostName + ":"
                + Port + ":" + ServerName;
        }

        internal static void LoadSettings()
        {
            if (CurrentLicense.License.IsFloatingLicenseServer)
            {
                if (CurrentLicense.License.LicenseInformation["port"] != null)
                {
                    // Text that is not a number, such as "abc", makes this throw a
                    // FormatException.
                    Port = Convert.ToInt32(CurrentLicense.License.LicenseInformation["port"]);
                }
                object serverObj = CurrentLicense.License.LicenseInformation["server"];
                if (serverObj != null)
                {
                    ServerName = serverObj.ToString();
                }
                object userObj = CurrentLicense.License.LicenseInformation["user"];
                if (userObj != null)
                {
                    UserName = userObj.ToString();
                }
            }
        }

        internal static void RunFloatingLicenseService()
        {
            if (!remoteServerCreated && CurrentLicense.License.IsFloatingLicenseServer)
            {
                bool canDevLic = false;
                bool canRuntimeLic = false;
                // A missing key gives null from the Hashtable, and Convert.ToInt32(null) gives 0,
                // so absent limits are passed as 0.
                int maxReserved = Convert.ToInt32(CurrentLicense.License.LicenseInformation["MaxReserved"]);
                int expired = Convert.ToInt32(CurrentLicense.License.LicenseInformation["Expired"]);
                int period = Convert.ToInt32(CurrentLicense.License.LicenseInformation["ReservedExpiredPeriod"]);
                // A flag is set only when its value's text is exactly "1". "true", "01" or a
                // missing entry leaves it false.
                if (string.Equals(CurrentLicense.License.LicenseInformation["Dev"]?.ToString(), "1", StringComparison.OrdinalIgnoreCase))
                {
                    canDevLic = true;
                }
                if (string.Equals(CurrentLicense.License.LicenseInformation["Runtime"]?.ToString(), "1", StringComparison.OrdinalIgnoreCase))
                {
                    canRuntimeLic = true;
                }
                FloatingLicenseServer.Instance.CreateServer(GetLocalUri(), maxReserved, canDevLic, canRuntimeLic, expired, period);
                // The flag is set only after CreateServer returns, so if creation throws, a later
                // call tries again.
                remoteServerCreated = true;
            }
        }

        internal static void StopFloatingLicenseService()
        {
            // Closing also requires the license to still be a floating-server license. Otherwise
            // the server stays open and the flag stays set.
            if (remoteServerCreated && CurrentLicense.License.IsFloatingLicenseServer)
            {
                FloatingLicenseServer.Instance.CloseServer();
                remoteServerCreated = false;
            }
        }

        internal static bool FloatingLicenseServiceRunning
        {
            get { return remoteServerCreated; }
        }
    }
}
