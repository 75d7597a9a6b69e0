using Licensing2;

namespace Licensing.Access
{
	internal static class LicenseAccessor
	{
		public static LicenseData GetLicenseData()
		{
			return LicenseHost.HostRuntime.GetCurrentLicense();
		}

		public static ProtectionActions.ActionKind GetCurrentStatus()
		{
			return LicenseHost.HostRuntime.GetCurrentLicense().GetEffectiveStatus();
		}
	}
}
