using System;
using System.Net;
using Licensing.Access;

namespace HostReport
{
    internal class HostReporter
    {
        internal static int Port = 2202;
        internal static string ReportTitle = "";
        internal static string ReportNote = "FloatingLicense";
        static bool remoteServerCreated;

        internal static string BuildReportText()
        {
            LoadSettings();
            return "IPv4:" + Dns.GetHostEntry("localhost").HostName + ":"
                + Port + ":" + ReportTitle;
        }

        internal static void LoadSettings()
        {
            if (LicenseAccessor.GetLicenseData().GetProviderType() == ProtectionActions.ActionKind.Remote)
            {
                if (LicenseAccessor.GetLicenseData().GetValues()["port"] != null)
                {
                    Port = Convert.ToInt32(LicenseAccessor.GetLicenseData().GetValues()["port"]);
                }
                object serverObj = LicenseAccessor.GetLicenseData().GetValues()["server"];
                if (serverObj != null)
                {
                    ReportTitle = serverObj.ToString();
                }
                object userObj = LicenseAccessor.GetLicenseData().GetValues()["user"];
                if (userObj != null)
                {
                    ReportNote = userObj.ToString();
                }
            }
        }

        internal static void TryCreateRemoteServer()
        {
            if (!remoteServerCreated && LicenseAccessor.GetLicenseData().GetProviderType() == ProtectionActions.ActionKind.Remote)
            {
                bool canDevLic = false;
                bool canRuntimeLic = false;
                int maxReserved = Convert.ToInt32(LicenseAccessor.GetLicenseData().GetValues()["MaxReserved"]);
                int expired = Convert.ToInt32(LicenseAccessor.GetLicenseData().GetValues()["Expired"]);
                int period = Convert.ToInt32(LicenseAccessor.GetLicenseData().GetValues()["ReservedExpiredPeriod"]);
                if (string.Equals(LicenseAccessor.GetLicenseData().GetValues()["Dev"]?.ToString(), "1", StringComparison.OrdinalIgnoreCase))
                {
                    canDevLic = true;
                }
                if (string.Equals(LicenseAccessor.GetLicenseData().GetValues()["Runtime"]?.ToString(), "1", StringComparison.OrdinalIgnoreCase))
                {
                    canRuntimeLic = true;
                }
                HistoryStore.Instance.CreateServer(BuildReportText(), maxReserved, canDevLic, canRuntimeLic, expired, period);
                remoteServerCreated = true;
            }
        }

        internal static void StopReport()
        {
            if (remoteServerCreated && LicenseAccessor.GetLicenseData().GetProviderType() == ProtectionActions.ActionKind.Remote)
            {
                HistoryStore.Instance.CloseServer();
                remoteServerCreated = false;
            }
        }

        internal static bool IsReported
        {
            get { return remoteServerCreated; }
        }
    }
}
