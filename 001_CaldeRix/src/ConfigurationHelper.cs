/*
 * Looks up an app setting by key. Once InstallationSettings reports an installation, the keys
 * il_db_filename, dbpassword and il_project_filename, matched in any case, are answered from
 * InstallationSettings.Current.
 */
using System;
using System.Configuration;
using System.Web.Configuration;

public class ConfigurationHelper
{
    public static String GetAppSetting(String key)
    {
        if (String.IsNullOrEmpty(key))
        {
            return null;
        }

        // Every other key, and every key before installation, is read from
        // ConfigurationManager.AppSettings; a null or empty key returns null first.
        if (InstallationSettings.IsInstalled)
        {
            InstallationSettings installationSettings = InstallationSettings.Current;
            if (String.Equals(key, "il_db_filename", StringComparison.OrdinalIgnoreCase))
            {
                return installationSettings.DatabaseFileName;
            }
            else if (String.Equals(key, "dbpassword", StringComparison.OrdinalIgnoreCase))
            {
                return installationSettings.DatabasePassword;
            }
            else if (String.Equals(key, "il_project_filename", StringComparison.OrdinalIgnoreCase))
            {
                return installationSettings.ProjectFileName;
            }
        }

        return ConfigurationManager.AppSettings[key];
    }
}
