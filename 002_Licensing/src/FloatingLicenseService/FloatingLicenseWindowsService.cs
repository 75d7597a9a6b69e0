/*
 * Runs the license server without a window under the service control manager, passing OnStart and
 * OnStop to the same FloatingLicenseManager calls the main window uses.
 */
using IntelliLock.Licensing;
using System.ServiceProcess;

namespace FloatingLicenseService {
    class FloatingLicenseWindowsService : ServiceBase {
        public FloatingLicenseWindowsService() { }

        protected override void OnStart(string[] args) {
            FloatingLicenseManager.RunFloatingLicenseService();
        }

        protected override void OnStop() {
            FloatingLicenseManager.StopFloatingLicenseService();
        }
    }
}
