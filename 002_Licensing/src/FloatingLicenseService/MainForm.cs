/*
 * Shows and controls a floating license server that runs inside this process, and manages the
 * Windows service entry for the same program. At construction it stops the installed service if
 * that service is running, then starts the server here. When the form closes, it stops the server
 * here and starts the installed service again if it is installed, stopped and was not uninstalled
 * in this session. A 2000 ms timer and every start or stop call UpdateStatus, which rebuilds all
 * labels and menu items from the service state, the license and the server. The
 * _service_uninstalled flag links the install and uninstall handlers, UpdateStatus and the close
 * handler.
 */
using IntelliLock.Licensing;
using System.Security.Principal;
using System.ServiceProcess;

namespace FloatingLicenseService {
    public partial class MainForm : Form {
        /// <summary>
        /// Set only when Uninstall returns without throwing, and cleared by the install handler.
        /// While it is true, a service that still reports Stopped is shown as not installed and is
        /// not restarted on close.
        /// </summary>
        bool _service_uninstalled = false;
        public MainForm(bool runminimized) {
            InitializeComponent();

            // The tray icon is made visible here because hiding the window leaves it as the only
            // way back to the form.
            if (runminimized) {
                WindowState = FormWindowState.Minimized;
                mynotifyicon.Visible = true;
                Hide();
                // Application.Run shows its form, so it is hidden again once shown.
                Shown += delegate { Hide(); };
            }

            uriLabel.Text = "Uri: " + FloatingLicenseManager.GetLocalUri();
            Text = FloatingLicenseManager.FloatingLicenseServiceName;

            // The installed service is stopped first, so the server started below runs in this
            // process instead of in the service.
            if (WindowsServiceInstaller.GetServiceStatus(FloatingLicenseManager.FloatingLicenseServiceName) == ServiceState.Running) {
                WindowsServiceInstaller.StopService(FloatingLicenseManager.FloatingLicenseServiceName);
            }

            // Calls UpdateStatus as well, so the labels are filled before the first timer tick.
            RunFloatingLicenseService();
        }

        private void minimizeButton_Click(object sender, EventArgs e) {
            WindowState = FormWindowState.Minimized;
            mynotifyicon.Visible = true;
            Hide();
        }

        /// <summary>
        /// Closing raises MainForm_FormClosed, which may hand the server back to the installed
        /// service.
        /// </summary>
        private void exitStopServerToolStripMenuItem_Click(object sender, EventArgs e) {
            StopFloatingLicenseService();
            Close();
        }

        private void showStatusWindowToolStripMenuItem_Click(object sender, EventArgs e) {
            Visible = true;
            mynotifyicon.Visible = false;
            WindowState = FormWindowState.Normal;
        }

        private void mynotifyicon_DoubleClick(object sender, EventArgs e) {
            Visible = true;
            mynotifyicon.Visible = false;
            WindowState = FormWindowState.Normal;
        }

        internal void UpdateStatus() {
            ServiceState sstate = WindowsServiceInstaller.GetServiceStatus(FloatingLicenseManager.FloatingLicenseServiceName);
            // For example, right after an uninstall the status can be Stopped with the flag set,
            // and this branch still reports Not Installed and offers Install again.
            if (sstate == ServiceState.NotInstalled || (sstate == ServiceState.Stopped && _service_uninstalled)) {
                uninstallWindowsServiceToolStripMenuItem.Visible = false;
                installAsWindowsServiceToolStripMenuItem.Visible = true;
                windowsserviceLabel.Text = "Windows Service: Not Installed";
            } else {
                uninstallWindowsServiceToolStripMenuItem.Visible = true;
                installAsWindowsServiceToolStripMenuItem.Visible = false;
                windowsserviceLabel.Text = "Windows Service: Installed";
            }

            if (CurrentLicense.License.LicenseStatus == IntelliLock.Licensing.LicenseStatus.Licensed) {
                licensestatusLabel.Text = "License Status: Licensed";
                // The value comes from the license's ConcurrentMaxUser entry. A null entry shows
                // "0", and a stored 25 shows "Max Users: 25".
                maxuserLabel.Text = "Max Users: " + (CurrentLicense.License.LicenseInformation["ConcurrentMaxUser"]?.ToString() ?? "0");
            } else {
                maxuserLabel.Text = "Max Users: 0";
                switch(CurrentLicense.License.LicenseStatus) {
                    case IntelliLock.Licensing.LicenseStatus.LockedToDifferentHardware:
                        licensestatusLabel.Text = "License Status: Invalid Hardware ID";
                        break;
                    case IntelliLock.Licensing.LicenseStatus.EvaluationExpired:
                        licensestatusLabel.Text = "License Status: Evaluation Expired";
                        break;
                    case IntelliLock.Licensing.LicenseStatus.LicenseExpired:
                        licensestatusLabel.Text = "License Status: Expired";
                        break;
                    case IntelliLock.Licensing.LicenseStatus.SoftwareNotProtectedYet:
                        licensestatusLabel.Text = "License Status: Software Not Protected Yet";
                        break;
                    default:
                        licensestatusLabel.Text = "License Status: Not Licensed";
                        break;
                }
            }

            // The button and tray text follow the in-process server's flag, not the Windows
            // service status shown above.
            if (!FloatingLicenseManager.FloatingLicenseServiceRunning) {
                startstopButton.Text = "Run Service";
                mynotifyicon.Text = "Service Stopped";
            } else {
                startstopButton.Text = "Stop Service";
                mynotifyicon.Text = "Service Running";
            }

            currentusersLabel.Text = "Current Users: " + FloatingLicenseServer.CurrentUserCount.ToString();
        }

        internal void RunFloatingLicenseService() {
            FloatingLicenseManager.RunFloatingLicenseService();
            UpdateStatus();
        }

        internal void StopFloatingLicenseService() {
            FloatingLicenseManager.StopFloatingLicenseService();
            UpdateStatus();
        }

        private void startstopButton_Click(object sender, EventArgs e) {
            // An unlicensed state blocks both directions, so a server that is already running
            // cannot be stopped with this button either.
            if(CurrentLicense.License.LicenseStatus != IntelliLock.Licensing.LicenseStatus.Licensed) {
                MessageBox.Show("A valid license file is required to run the floating license service.");
                return;
            }
            if (!FloatingLicenseManager.FloatingLicenseServiceRunning) {
                RunFloatingLicenseService();
            } else {
                StopFloatingLicenseService();
            }
        }

        private void installAsWindowsServiceToolStripMenuItem_Click(object sender, EventArgs e) {
            // Installing or removing a Windows service needs administrator rights, so the handler
            // stops early without them.
            if(!IsUserAdministrator()) {
                MessageBox.Show("Please run this application as administrator.");
                return;
            }
            try {
                if (WindowsServiceInstaller.GetServiceStatus(FloatingLicenseManager.FloatingLicenseServiceName) == ServiceState.NotInstalled) {
                    // The registered command line is this executable followed by run_as_service,
                    // which Program.Main sends to ServiceBase.Run. An existing service is left as
                    // it is, but the flag is still cleared.
                    WindowsServiceInstaller.Install(FloatingLicenseManager.FloatingLicenseServiceName, FloatingLicenseManager.FloatingLicenseServiceDisplayName, Application.ExecutablePath + " run_as_service");
                }
                _service_uninstalled = false;
            } catch (Exception ex) {
                MessageBox.Show("The Windows service could not be installed: " + ex.Message);
            }
        }

        private void uninstallWindowsServiceToolStripMenuItem_Click(object sender, EventArgs e) {
            if (!IsUserAdministrator()) {
                MessageBox.Show("Please run this application as administrator.");
                return;
            }

            try {
                WindowsServiceInstaller.Uninstall(FloatingLicenseManager.FloatingLicenseServiceName);
                // If Uninstall throws, this line is skipped, so the flag stays false.
                _service_uninstalled = true;
            } catch (Exception ex) {
                MessageBox.Show("The Windows service could not be uninstalled: " + ex.Message);
            }
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e) {
            // The tray icon is taken down with the window, before the display connection closes.
            mynotifyicon.Visible = false;
            // The in-process server is stopped before the service is started, so both never run at
            // once from this handler.
            if(FloatingLicenseManager.FloatingLicenseServiceRunning) {
                FloatingLicenseManager.StopFloatingLicenseService();
            }
            try {
                // The installed service is started only when it exists, reports Stopped, and was
                // not uninstalled in this session.
                if (WindowsServiceInstaller.ServiceIsInstalled(FloatingLicenseManager.FloatingLicenseServiceName) &&
                    WindowsServiceInstaller.GetServiceStatus(FloatingLicenseManager.FloatingLicenseServiceName) == ServiceState.Stopped && !_service_uninstalled) {
                    WindowsServiceInstaller.StartService(FloatingLicenseManager.FloatingLicenseServiceName);
                }
            } catch { }
        }

        private void timer1_Tick(object sender, EventArgs e) {
            UpdateStatus();
        }

        private void copyUriToClipbardToolStripMenuItem_Click(object sender, EventArgs e) {
            Clipboard.SetText(FloatingLicenseManager.GetLocalUri());
            MessageBox.Show("Uri copied to clipboard.");
        }

        private void copyHardwareIDToClipboardToolStripMenuItem_Click(object sender, EventArgs e) {
            // The six flags are passed to the library's hardware ID call unchanged. The result is
            // the ID copied for the user.
            Clipboard.SetText(HardwareID.GetHardwareID(true, true, true, true, true, true));
            MessageBox.Show("Hardware ID copied to clipboard.");
        }


        private void showCurrentFloatingUsersToolStripMenuItem_Click(object sender, EventArgs e) {
            using (CurrentUsersForm f = new CurrentUsersForm()) {
                f.ShowDialog();
            }
        }
        /// <summary>
        /// Any failure while reading the current identity counts as not an administrator.
        /// </summary>
        static bool IsUserAdministrator() {
            try {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            } catch {
                return false;
            }
        }
    }
}
