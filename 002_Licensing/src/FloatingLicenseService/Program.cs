/*
 * Chooses the start mode from the first argument. run_as_service runs as a Windows service,
 * run_minimized opens the window hidden in the tray, and anything else opens it normally.
 */
namespace FloatingLicenseService {
    static class Program {
        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            // This is the argument added to the service command line by the main window's install
            // handler.
            if(args.Length > 0 && args[0] == "run_as_service") {
                System.ServiceProcess.ServiceBase.Run(new FloatingLicenseWindowsService());
                return;
            }
            bool runminimized = false;
            if(args.Length > 0 && args[0] == "run_minimized") {
                runminimized = true;
            }
            // To customize application configuration such as set high DPI settings or default font,
            // see https://aka.ms/applicationconfiguration.
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm(runminimized));
        }
    }
}
