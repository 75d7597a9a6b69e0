/*
 * Saves installation settings in each protection mode, then checks that they load back with the
 * same mode and password and fill the app setting for the database file name. It also checks that
 * recovery information is available once the named files exist.
 */
using System.IO;
using IntelliLock;
using Xunit;

namespace LicenseServer.Tests
{
    public class InstallationSettingsTests
    {
        [Theory]
        [InlineData(InstallationProtectionMode.ServerBound)]
        [InlineData(InstallationProtectionMode.Portable)]
        public void SavedSettingsAreReadBackInEachProtectionMode(InstallationProtectionMode mode)
        {
            using (var site = new TestSite())
            {
                Assert.False(InstallationSettings.IsInstalled);
                InstallationSettings.Save(InstallationSettings.Create("IntelliLockDB_1.ildb", "pw", "IntelliLockProject_1.ilproj", "hash_1.pepper"), mode);
                // The load below is checked only after the test site's ForgetLoadedSettings has
                // run, so the result comes from TryLoad and not from the call to Save.
                TestSite.ForgetLoadedSettings();

                InstallationSettings settings;
                string error;
                Assert.True(InstallationSettings.TryLoad(out settings, out error));
                Assert.Equal(mode, settings.ProtectionMode);
                Assert.Equal("pw", settings.DatabasePassword);
                Assert.True(InstallationSettings.IsInstalled);
                Assert.Equal("IntelliLockProject_1.ilproj", InstallationSettings.Current.ProjectFileName);
                Assert.Equal("IntelliLockDB_1.ildb", ConfigurationHelper.GetAppSetting("il_db_filename"));

                // Recovery information is requested only after the three file names given to
                // Create exist in App_Data, each with placeholder content.
                foreach (string name in new[] { "IntelliLockDB_1.ildb", "IntelliLockProject_1.ilproj", "hash_1.pepper" })
                    File.WriteAllText(Path.Combine(site.AppData, name), "x");
                InstallationRecoveryInfo recovery;
                Assert.True(InstallationSettings.TryGetRecoveryInfo(out recovery, out error), error);
                Assert.Equal("hash_1.pepper", recovery.PepperFileName);
                Assert.Equal(mode, recovery.PreviousProtectionMode);

                // Only in Portable mode, deleting every *.portable.key file in App_Data must make
                // a fresh load fail and report an error.
                if (mode == InstallationProtectionMode.Portable)
                {
                    foreach (string key in Directory.GetFiles(site.AppData, "*.portable.key")) File.Delete(key);
                    TestSite.ForgetLoadedSettings();
                    Assert.False(InstallationSettings.TryLoad(out settings, out error));
                    Assert.NotNull(error);
                }
            }
        }
    }
}
