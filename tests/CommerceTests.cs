/*
 * Runs one long scenario over CommerceManager on a newly installed site. It creates, renames and
 * deletes provider profiles, maps an external product ID to a product, and saves e-mail settings.
 * A product, an event and an outbox message are inserted with raw SQL so the listing methods, and
 * the refusal to delete a profile that has history, can be checked. Each step builds on the rows
 * left by the step before, so the assertions depend on their order.
 */
using System;
using System.Linq;
using CaldeRix;
using Microsoft.Data.Sqlite;
using Xunit;

namespace LicenseServer.Tests
{
    public class CommerceTests
    {
        [Fact]
        public void ProfilesMapsAndEmailSettingsWorkOnANewDatabase()
        {
            using (var site = new TestSite().Install())
            {
                // A FastSpring profile with an empty secret must be refused, with this exact
                // message.
                Assert.Equal("This provider requires a signing or encryption secret.",
                    Assert.Throws<ArgumentException>(() => CommerceManager.CreateProfile("Shop", CommerceProviders.FastSpring, "", null, true, false, true, true, true, false)).Message);
                string id = CommerceManager.CreateProfile("Shop", CommerceProviders.FastSpring, "hook-secret", null, true, false, true, true, true, false);
                CommerceProfile profile = CommerceManager.GetProfile(id, true);
                // Asking GetProfile to include the secret returns it in plain text, while the
                // column itself must hold a different value.
                Assert.Equal("hook-secret", profile.Secret);
                Assert.True(profile.HasSecret);
                using (DataBase db = DBHelper.GetDataBase())
                {
                    Assert.NotEqual("hook-secret", db.ExecuteScalar("SELECT [Secret] FROM [CommerceProfile]"));
                    // Inserted directly so that the product list and the product map have a
                    // product to refer to.
                    db.ExecuteNonQuery("INSERT INTO [Product] ([ProductID], [ProductName], [ProductVersion]) VALUES ('p1', 'Tool', '2')");
                }

                // The secret argument is null here, and the reads after the update still find the
                // old secret, so a null secret leaves it unchanged.
                CommerceManager.UpdateProfile(id, "Store", CommerceProviders.FastSpring, null, null, true, true, true, true, true, true);
                profile = CommerceManager.GetProfile(id, true);
                Assert.Equal("Store", profile.Name);
                Assert.Equal("hook-secret", profile.Secret);
                // A product's display name is its name and version joined by a space.
                Assert.Equal("Tool 2", CommerceManager.GetProducts().Single().DisplayName);

                CommerceManager.AddProductMap(id, "SKU-1", "p1", "Full", 365, true);
                CommerceProductMap map = CommerceManager.GetProductMaps().Single();
                Assert.Equal("SKU-1", map.ExternalProductId);
                // The map reports the profile's current name, taken after the rename.
                Assert.Equal("Store", map.ProfileName);
                CommerceManager.DeleteProductMap(map.ProductMapId);
                Assert.Empty(CommerceManager.GetProductMaps());

                CommerceEmailSettings mail = CommerceManager.GetEmailSettings(false);
                mail.Enabled = true;
                mail.SmtpHost = "mail.example.test";
                mail.FromAddress = "shop@example.test";
                CommerceManager.SaveEmailSettings(mail, "smtp-password");
                Assert.Equal("mail.example.test", CommerceManager.GetEmailSettings(false).SmtpHost);
                // Without the reveal flag, the password reads as empty, but HasPassword still
                // reports that one is stored. With the flag, the saved value comes back.
                Assert.Equal(string.Empty, CommerceManager.GetEmailSettings(false).Password);
                Assert.True(CommerceManager.GetEmailSettings(false).HasPassword);
                Assert.Equal("smtp-password", CommerceManager.GetEmailSettings(true).Password);

                using (DataBase db = DBHelper.GetDataBase())
                {
                    // Adds a processed event for the profile, plus a pending e-mail tied to that
                    // event. This gives the profile history and gives the two recent lists one row
                    // each.
                    db.ExecuteNonQuery("INSERT INTO [CommerceEvent] ([EventID], [ProfileID], [ProviderEventID], [EventType], [IsLive], [ReceivedUtc], [Status]) VALUES ('e1', @id, 'pe1', 'order', 1, @now, 'Processed');" +
                        "INSERT INTO [CommerceEmailOutbox] ([EmailID], [EventID], [FulfillmentID], [Recipient], [Subject], [HtmlBody], [Status], [Attempts], [CreatedUtc]) VALUES ('m1', 'e1', 'f1', 'a@example.test', 'Your license', '', 'Pending', 0, @now)",
                        new SqliteParameter("@id", id), new SqliteParameter("@now", DateTime.UtcNow));
                }
                Assert.Equal("Store", CommerceManager.GetRecentEvents(10).Single().ProfileName);
                Assert.Equal("a@example.test", CommerceManager.GetRecentOutbox(10).Single().Recipient);
                // A profile with events cannot be deleted; the message tells the user to disable
                // it instead.
                Assert.Equal("This profile already has event history. Disable it instead of deleting it.",
                    Assert.Throws<InvalidOperationException>(() => CommerceManager.DeleteProfile(id)).Message);

                // This PayPal IPN profile is created with no secret but with a seller address. It
                // is accepted, and since it has no history it can be deleted.
                string other = CommerceManager.CreateProfile("Pay", CommerceProviders.PayPalIpn, null, "seller@example.test", true, false, false, false, false, false);
                CommerceManager.DeleteProfile(other);
                // After deletion, GetProfile returns null instead of throwing.
                Assert.Null(CommerceManager.GetProfile(other, false));
            }
        }
    }
}
