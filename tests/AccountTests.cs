/*
 * Checks the account security helpers against a throwaway site made by TestSite: upgrading an
 * older account table, hashing passwords and deciding when to rehash them, rules for usernames and
 * administrators, security stamps, and authenticator codes with their protected secrets. Most
 * tests open the site database through DBHelper.GetDataBase and change rows through AccessManager
 * and Save. They then read the result back through a new connection or an AccessManagerSecurity
 * call. The first test calls Install itself so it can damage the schema before the upgrade runs;
 * the last two install the site when they create it.
 */
using System;
using System.Linq;
using CaldeRix;
using OtpNet;
using Xunit;

namespace LicenseServer.Tests
{
    public class AccountTests
    {
        [Fact]
        public void EnsureSchemaUpgradesTheAccountTable()
        {
            using (var site = new TestSite())
            {
                site.Install();
                using (DataBase db = DBHelper.GetDataBase())
                {
                    // Makes the table look like an older schema. It drops the username index and
                    // the MustChangePassword column, and adds a row with an unprotected
                    // authenticator key and an empty security stamp. EnsureSchema must then repair
                    // all of these.
                    db.ExecuteNonQuery("DROP INDEX [IX_AccessManager_UserName]; ALTER TABLE [AccessManager] DROP COLUMN [MustChangePassword];" +
                        "INSERT INTO [AccessManager] ([AccessID], [UserName], [Password], [AuthenticatorKey], [LastAuthenticatorStep], [SecurityStamp]) VALUES ('a1', 'ann', 'x', 'JBFHX9CSUMMI2IFV', -1, '')");
                }
                AccessManagerSecurity.EnsureSchema();

                using (DataBase db = DBHelper.GetDataBase())
                {
                    Assert.Contains(db.GetColumns("AccessManager"), c => c.Name == "MustChangePassword");
                    // The username index must exist again, exactly once.
                    Assert.Equal(1L, db.ExecuteScalar("SELECT COUNT(*) FROM [sqlite_master] WHERE [name]='IX_AccessManager_UserName'"));
                    // The empty stamp must be replaced with a full 64-character stamp, the same
                    // length a rotated stamp has.
                    Assert.Equal(64, ((string)db.ExecuteScalar("SELECT [SecurityStamp] FROM [AccessManager] WHERE [AccessID]='a1'")).Length);
                    string key = (string)db.ExecuteScalar("SELECT [AuthenticatorKey] FROM [AccessManager] WHERE [AccessID]='a1'");
                    // The plain key must have been wrapped by the protector, and unwrapping it
                    // must still give back the original text.
                    Assert.True(AuthenticatorSecretProtector.IsProtected(key));
                    Assert.Equal("JBFHX9CSUMMI2IFV", AuthenticatorSecretProtector.UnprotectOrReadLegacy(key));
                    // The test expects the upgrade to leave the database at schema version 6.
                    Assert.Equal(6L, db.ExecuteScalar("PRAGMA user_version"));
                    // This name differs from the existing 'ann' only in case, and the test expects
                    // the insert to be refused.
                    Assert.ThrowsAny<Exception>(() => db.ExecuteNonQuery("INSERT INTO [AccessManager] ([AccessID], [UserName]) VALUES ('a2', 'ANN')"));
                }
            }
        }

        [Fact]
        public void PasswordsVerifyAndTellWhenTheyNeedRehashing()
        {
            using (var site = new TestSite())
            {
                // The result must carry the hash prefix, verify only for the exact password, and
                // need no rehash.
                string stored = AccessManagerSecurity.CreateStoredPasswordHash("s3cret");
                Assert.StartsWith(AccessManagerSecurity.StoredPasswordHashPrefix, stored);
                Assert.True(AccessManagerSecurity.VerifyPassword(stored, "s3cret"));
                Assert.False(AccessManagerSecurity.VerifyPassword(stored, "S3cret"));
                Assert.False(AccessManagerSecurity.StoredPasswordNeedsRehash(stored));

                // A stored value without the prefix is compared as plain text. The match must be
                // exact, so a trailing NUL character fails, and every such value is flagged for
                // rehashing.
                Assert.True(AccessManagerSecurity.VerifyPassword("plain", "plain"));
                Assert.False(AccessManagerSecurity.VerifyPassword("plain", "plain\0"));
                Assert.True(AccessManagerSecurity.StoredPasswordNeedsRehash("plain"));
                // Having the prefix is not enough: this pbkdf2-sha256 value with a count of 1000
                // must still be flagged for rehashing.
                Assert.True(AccessManagerSecurity.StoredPasswordNeedsRehash(AccessManagerSecurity.StoredPasswordHashPrefix + "pbkdf2-sha256$1000$AAAA$AAAA"));

                // A hash made with a different pepper from the site's must not verify, even with
                // the right password.
                byte[] otherPepper = new byte[32];
                Assert.False(AccessManagerSecurity.VerifyPassword(AccessManagerSecurity.CreateStoredPasswordHash("s3cret", otherPepper), "s3cret"));
            }
        }

        [Fact]
        public void UserNamesAdministratorsAndSecurityStamps()
        {
            using (var site = new TestSite().Install())
            {
                // Install leaves one account named admin. " ADMIN " is refused as taken, so the
                // test expects names to be trimmed and compared without regard to case.
                Assert.Equal("This username is already in use.", AccessManagerSecurity.ValidateUserName(" ADMIN ", null));
                Assert.Equal("Enter a username.", AccessManagerSecurity.ValidateUserName("  ", null));
                Assert.Null(AccessManagerSecurity.ValidateUserName("clerk", null));
                // The installed admin is the single account with every right, so the count is 1.
                Assert.Equal(1, AccessManagerSecurity.CountFullAdministrators());

                string before;
                using (DataBase db = DBHelper.GetDataBase())
                {
                    var users = new AccessManager(db);
                    AccessManagerItem admin = users.Single();
                    // Passing the account's own ID leaves that account out of the duplicate check,
                    // so it may keep its name.
                    Assert.Null(AccessManagerSecurity.ValidateUserName("admin", admin.AccessID));
                    Assert.True(AccessManagerSecurity.IsFullAdministrator(admin));
                    // Losing table editor access alone is enough to stop the account from being a
                    // full administrator.
                    admin.AccessToTableEditor = false;
                    Assert.False(AccessManagerSecurity.IsFullAdministrator(admin));
                    before = admin.SecurityStamp;
                    // Rotating must replace the stamp in memory with 64 lowercase hexadecimal
                    // characters.
                    AccessManagerSecurity.RotateSecurityStamp(admin);
                    Assert.NotEqual(before, admin.SecurityStamp);
                    Assert.Matches("^[0-9a-f]{64}$", admin.SecurityStamp);
                    // Saving writes both the stamp and the removed right. The stamp is captured
                    // again afterwards so the next comparison starts from the saved value.
                    users.Save();
                    before = admin.SecurityStamp;
                }
                // The count is read from the database, so it sees the saved change and drops to 0.
                Assert.Equal(0, AccessManagerSecurity.CountFullAdministrators());

                // This rotation works from the file path and password, not from an open DataBase,
                // and the new stamp must reach the stored row.
                AccessManagerSecurity.RotateAllSecurityStamps(site.DatabasePath, TestSite.Password);
                using (DataBase db = DBHelper.GetDataBase())
                {
                    Assert.NotEqual(before, new AccessManager(db).Single().SecurityStamp);
                }
            }
        }

        [Fact]
        public void AuthenticatorCodesVerifyOnceAndSecretsAreProtected()
        {
            using (var site = new TestSite().Install())
            {
                string secret = AuthenticatorSecurity.GenerateSecretKey();
                // The URI labels the account as issuer:account with spaces encoded as %20. It also
                // states SHA-256, 6 digits and a 30-second period, which the code computation
                // further down must match.
                Assert.Equal("otpauth://totp/My%20Site:admin?secret=" + secret + "&issuer=My%20Site&algorithm=SHA256&digits=6&period=30",
                    AuthenticatorSecurity.GenerateOtpAuthUri("My Site", "admin", secret));

                // The protected form must differ from the secret and read back to it.
                string stored = AuthenticatorSecretProtector.Protect(secret);
                Assert.NotEqual(secret, stored);
                Assert.Equal(secret, AuthenticatorSecretProtector.UnprotectOrReadLegacy(stored));
                char[] changed = stored.ToCharArray();
                int index = changed.Length - 5;
                // Changes one character five from the end to another letter. The test expects
                // reading to throw instead of returning a wrong secret.
                changed[index] = changed[index] == 'A' ? 'B' : 'A';
                Assert.ThrowsAny<Exception>(() => AuthenticatorSecretProtector.UnprotectOrReadLegacy(new string(changed)));

                string accessId;
                using (DataBase db = DBHelper.GetDataBase())
                {
                    var users = new AccessManager(db);
                    AccessManagerItem admin = users.Single();
                    admin.Authenticator = true;
                    admin.AuthenticatorKey = stored;
                    users.Save();
                    accessId = admin.AccessID;
                }

                // Computes the current code the way an authenticator app would, from the same
                // secret, period, hash and digit count as the URI.
                string code = new Totp(Base32Encoding.ToBytes(secret), 30, OtpHashMode.Sha256, 6).ComputeTotp();
                Assert.True(AuthenticatorSecurity.VerifyCode(stored, code));
                // A five-digit string must never verify.
                Assert.False(AuthenticatorSecurity.VerifyCode(stored, "12345"));
                // The first use of a valid code succeeds. Reusing the same code on the same
                // account is refused.
                Assert.True(AccessManagerSecurity.TryConsumeAuthenticatorCode(accessId, code));
                Assert.False(AccessManagerSecurity.TryConsumeAuthenticatorCode(accessId, code));
            }
        }
    }
}
