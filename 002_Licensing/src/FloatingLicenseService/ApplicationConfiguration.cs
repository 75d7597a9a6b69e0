namespace FloatingLicenseService {
    /// <summary>
    /// The application's start-up settings, as newer .NET generates them.
    /// </summary>
    internal static class ApplicationConfiguration {
        public static void Initialize() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
