/*
 * Stand-in for the licensing library's current license, which cannot be had here. It reads no
 * license file and makes no key: the license is never Licensed, carries no information and is
 * not a floating-server license.
 */
using System.Collections;

namespace IntelliLock.Licensing {
    public enum LicenseStatus {
        NotLicensed,
        Licensed,
        LockedToDifferentHardware,
        EvaluationExpired,
        LicenseExpired,
        SoftwareNotProtectedYet
    }

    public sealed class CurrentLicense {
        public static readonly CurrentLicense License = new CurrentLicense();

        readonly Hashtable _licenseInformation = new Hashtable();

        public LicenseStatus LicenseStatus {
            get { return LicenseStatus.NotLicensed; }
        }

        public Hashtable LicenseInformation {
            get { return _licenseInformation; }
        }

        public bool IsFloatingLicenseServer {
            get { return false; }
        }
    }
}
