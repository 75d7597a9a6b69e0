/*
 * Exercises the floating-license server's main window by reading its private controls through
 * reflection and clicking them in code, while the test thread pumps the message loop by hand.
 * WithForm shows a MainForm, pumps briefly, runs the test body and closes the form afterwards.
 * Answering runs a click while a WinForms timer closes message boxes and records their text, or
 * hands other modal dialogs to a callback. The tests cover the labels of an unlicensed server,
 * installing and uninstalling the service, the clipboard items, the current-users dialog, tray
 * minimize and restore, starting minimized, and starting and stopping an installed service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FloatingLicenseService;
using IntelliLock.Licensing;
using Xunit;

namespace LicenseServer.Tests
{
    /// <summary>
    /// Drives the floating-license server's window under Xvfb; installed services are kept in a
    /// temporary folder.
    /// </summary>
    public class FloatingLicenseServiceTests
    {
        /// <summary>
        /// A static constructor runs once, before the class is first used, so the variable is
        /// already set when any test body runs. The "N" format gives 32 hex digits without dashes,
        /// so each run gets a new folder name.
        /// </summary>
        static FloatingLicenseServiceTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME",
                Path.Combine(Path.GetTempPath(), "ls-tests-services-" + Guid.NewGuid().ToString("N")));
        }

        /// <summary>
        /// Reads a private instance field by name through reflection and casts it to T. If GetField
        /// finds no field with that name, it returns null and the chained GetValue throws
        /// NullReferenceException. A wrong T throws InvalidCastException.
        /// </summary>
        static T Get<T>(object owner, string field)
        {
            return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// Returns the Label's Text at the moment of the call, so an assertion sees what the window
        /// shows after the last pump.
        /// </summary>
        static string Label(MainForm form, string field)
        {
            return Get<Label>(form, field).Text;
        }

        /// <summary>
        /// Keeps the message loop turning for at least the given time. DoEvents delivers timer
        /// ticks and queued messages that this thread would otherwise never process. The 20 ms
        /// sleep stops the loop from spinning, so Pump(100) makes about five passes and may overrun
        /// by up to one sleep.
        /// </summary>
        static void Pump(int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Runs the action while a timer answers each dialog that opens; returns what each said.
        /// </summary>
        static List<string> Answering(Action action, Action<Form> onDialog = null)
        {
            List<string> said = new List<string>();
            // This is the System.Windows.Forms Timer, since System.Threading is not imported. Its
            // Tick runs on this thread whenever the action runs a message loop of its own, such as
            // a modal dialog or message box, so each dialog stays open for up to about 100 ms.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                // The open forms are copied with ToList first, because Close removes a form from
                // Application.OpenForms while the loop is still walking it.
                foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Message boxes are recognized by their runtime type name and their text is
                    // read from a private field. Each closed box appends one entry, so the
                    // returned list keeps the order in which the boxes appeared.
                    if (open.GetType().Name == "MessageBoxForm")
                    {
                        said.Add(Get<string>(open, "msgbox_text"));
                        open.Close();
                    }
                    else if (open.Modal && onDialog != null)
                    {
                        // Any other modal form is handed to the callback on every tick while it
                        // stays open, so the callback has to close it or it will be called again.
                        onDialog(open);
                    }
                }
            };
            timer.Start();
            // The timer is stopped and disposed even if the action throws, so it cannot close
            // dialogs that a later test opens.
            try { action(); } finally { timer.Stop(); timer.Dispose(); }
            return said;
        }

        /// <summary>
        /// Shows the form instead of calling Application.Run, so the test body runs on the same
        /// thread and the loop advances only through Pump or a modal dialog. The 100 ms pump lets
        /// queued messages be handled before the labels are read.
        /// </summary>
        static void WithForm(bool runMinimized, Action<MainForm> test)
        {
            MainForm form = new MainForm(runMinimized);
            try
            {
                form.Show();
                Pump(100);
                test(form);
            }
            finally
            {
                // A test may already have disposed the form, for example through the tray Exit
                // item, so Close is called only on a live form.
                if (!form.IsDisposed) form.Close();
            }
        }

        [Fact]
        public void WindowFillsItsLabelsAndRefusesToRunWhileUnlicensed()
        {
            WithForm(false, form =>
            {
                Assert.Equal("Uri: " + FloatingLicenseManager.GetLocalUri(), Label(form, "uriLabel"));
                Assert.Equal("Windows Service: Not Installed", Label(form, "windowsserviceLabel"));
                Assert.Equal("License Status: Not Licensed", Label(form, "licensestatusLabel"));
                Assert.Equal("Max Users: 0", Label(form, "maxuserLabel"));
                Assert.Equal("Current Users: 0", Label(form, "currentusersLabel"));

                Button startStop = Get<Button>(form, "startstopButton");
                // Passing PerformClick as the action lets Answering's timer close the box that the
                // click raises. Without a license, exactly that one message must appear, the
                // button must keep its Run Service text and the service must stay stopped.
                List<string> said = Answering(startStop.PerformClick);
                Assert.Equal(new[] { "A valid license file is required to run the floating license service." }, said);
                Assert.Equal("Run Service", startStop.Text);
                Assert.False(FloatingLicenseManager.FloatingLicenseServiceRunning);
            });
        }

        [Fact]
        public void InstallAndUninstallSwitchTheMenuAndTheLabelOnTheNextRefresh()
        {
            WithForm(false, form =>
            {
                ToolStripMenuItem install = Get<ToolStripMenuItem>(form, "installAsWindowsServiceToolStripMenuItem");
                ToolStripMenuItem uninstall = Get<ToolStripMenuItem>(form, "uninstallWindowsServiceToolStripMenuItem");

                // The installer's status is checked at once, but the label and menu items are read
                // only after 2300 ms of pumping, because they are expected to change on the form's
                // next refresh. Available is used instead of Visible because Visible reads false
                // for items of a menu that is not open.
                install.PerformClick();
                Assert.Equal(ServiceState.Stopped, WindowsServiceInstaller.GetServiceStatus(FloatingLicenseManager.FloatingLicenseServiceName));
                Pump(2300);
                Assert.Equal("Windows Service: Installed", Label(form, "windowsserviceLabel"));
                Assert.True(uninstall.Available);
                Assert.False(install.Available);

                // The uninstall is confirmed both on the form and through the installer itself.
                uninstall.PerformClick();
                Pump(2300);
                Assert.Equal("Windows Service: Not Installed", Label(form, "windowsserviceLabel"));
                Assert.False(uninstall.Available);
                Assert.True(install.Available);
                Assert.False(WindowsServiceInstaller.ServiceIsInstalled(FloatingLicenseManager.FloatingLicenseServiceName));
            });
        }

        [Fact]
        public void CopyMenuItemsPutTheUriAndTheHardwareIdOnTheClipboard()
        {
            WithForm(false, form =>
            {
                // Each copy item raises a confirmation box that Answering closes. Both lists are
                // joined, so the last assertion checks the two messages in order.
                List<string> said = Answering(Get<ToolStripMenuItem>(form, "copyUriToClipbardToolStripMenuItem").PerformClick);
                Assert.Equal(FloatingLicenseManager.GetLocalUri(), Clipboard.GetText());

                said.AddRange(Answering(Get<ToolStripMenuItem>(form, "copyHardwareIDToClipboardToolStripMenuItem").PerformClick));
                string id = Clipboard.GetText();
                // The id must equal the one computed with all six flags set and have six groups of
                // four uppercase hex digits joined by dashes, such as
                // 0A1B-2C3D-4E5F-6071-8293-A4B5.
                Assert.Equal(HardwareID.GetHardwareID(true, true, true, true, true, true), id);
                Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){5}$", id);
                Assert.Equal(new[] { "Uri copied to clipboard.", "Hardware ID copied to clipboard." }, said);
            });
        }

        [Fact]
        public void CurrentUsersListOpensEmptyAndCloses()
        {
            WithForm(false, form =>
            {
                ListBox shown = null;
                // The list dialog is modal, so it reaches the callback, which keeps its list box
                // and then clicks Close. The box is checked after the dialog has returned, and it
                // must be empty because nothing has taken a seat in this test.
                Answering(Get<ToolStripMenuItem>(form, "showCurrentFloatingUsersToolStripMenuItem").PerformClick, dialog =>
                {
                    shown = Get<ListBox>(dialog, "listProcessesWithPort");
                    Get<Button>(dialog, "btnClose").PerformClick();
                });
                Assert.NotNull(shown);
                Assert.Empty(shown.Items);
            });
        }

        [Fact]
        public void MinimizeToTrayHidesTheWindowTheTrayMenuBringsItBackAndExitCloses()
        {
            WithForm(false, form =>
            {
                // Minimizing must hide the form and show the tray icon. The tray menu's show item
                // must make the form visible again in the Normal window state.
                Get<Button>(form, "minimizeButton").PerformClick();
                Assert.False(form.Visible);
                Assert.True(Get<NotifyIcon>(form, "mynotifyicon").Visible);

                Get<ToolStripMenuItem>(form, "showStatusWindowToolStripMenuItem").PerformClick();
                Assert.True(form.Visible);
                Assert.Equal(FormWindowState.Normal, form.WindowState);

                // Exit is clicked while the form sits in the tray. Afterwards the form must be
                // disposed, which makes WithForm skip its Close, and the icon must be hidden.
                Get<Button>(form, "minimizeButton").PerformClick();
                Get<ToolStripMenuItem>(form, "exitStopServerToolStripMenuItem").PerformClick();
                Assert.True(form.IsDisposed);
                Assert.False(Get<NotifyIcon>(form, "mynotifyicon").Visible);
            });
        }

        [Fact]
        public void RunMinimizedStartsHidden()
        {
            // Unlike the other tests, this one runs a real message loop. The first tick, after
            // about 500 ms, records Visible and closes the form, which ends Application.Run. The
            // flag starts as true, so only the value read inside the tick can make the assertion
            // pass.
            MainForm form = new MainForm(true);
            bool visibleWhileRunning = true;
            Timer check = new Timer { Interval = 500 };
            check.Tick += delegate
            {
                check.Stop();
                visibleWhileRunning = form.Visible;
                form.Close();
            };
            check.Start();
            Application.Run(form);
            Assert.False(visibleWhileRunning);
        }

        [Fact]
        public void InstalledServiceRunsUnderMonoServiceAndStops()
        {
            // Uses its own service name, so it does not touch the floating license service that
            // the other tests install. The command line is the server assembly's path followed by
            // the run_as_service argument.
            const string name = "FloatingLicenseServiceTest";
            WindowsServiceInstaller.Install(name, "Test", typeof(MainForm).Assembly.Location + " run_as_service");
            try
            {
                WindowsServiceInstaller.StartService(name);
                Assert.Equal(ServiceState.Running, WindowsServiceInstaller.GetServiceStatus(name));
                WindowsServiceInstaller.StopService(name);
                Assert.Equal(ServiceState.Stopped, WindowsServiceInstaller.GetServiceStatus(name));
            }
            finally
            {
                // Uninstall runs even when a status assertion fails, so the test service is not
                // left installed for the following tests.
                WindowsServiceInstaller.Uninstall(name);
            }
        }
    }
}
