/*
 * Stores commerce webhook configuration in SQLite. It keeps profiles reached through random route
 * keys, maps from a provider's product IDs to local products, one 'default' email settings row,
 * and read views of the event log and email outbox. Most public methods call EnsureSchema first,
 * which creates tables and indexes idempotently and seeds the settings row. Each method opens and
 * disposes its own connection through OpenConnection, except FindProductMap, which works inside a
 * connection and transaction supplied by its caller. Profile secrets and the SMTP password go
 * through CommerceSecretProtector.Protect before storage and are unprotected on read only when the
 * caller asks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Microsoft.Data.Sqlite;

public static class CommerceManager {
    public const string RequestContextItemKey =
        "IntelliLock.Commerce.Profile";
    /// <summary>
    /// Serializes EnsureSchema within this process so concurrent callers do not run the create
    /// batch and seed at the same time; being a static monitor, it does not coordinate separate
    /// processes sharing the database file.
    /// </summary>
    private static readonly object SchemaLock = new object();

    /// <summary>
    /// Runs at the start of most calls, so it must stay cheap and repeatable: every statement uses
    /// IF NOT EXISTS or INSERT OR IGNORE, and the single transaction means a failure partway
    /// through commits none of this batch. DatabaseSchemaManager.EnsureReady is called before the
    /// lock is taken.
    /// </summary>
    public static void EnsureSchema()
    {
        DatabaseSchemaManager.EnsureReady();
        lock (SchemaLock) {
            using (SqliteConnection connection = OpenConnection()) {
                using (SqliteTransaction transaction =
                    connection.BeginTransaction()
                ) {
                    // The unique indexes carry the data rules: route keys are unique ignoring
                    // case, a profile can map each external product ID once ignoring case, a
                    // provider event ID with a given event type is stored once per profile, an
                    // event holds each external item once, and the outbox holds at most one email
                    // per fulfillment. Inserts that break these raise a SQLite constraint error
                    // rather than creating duplicates.
                    string[] commands = new string[] {
                        "CREATE TABLE IF NOT EXISTS [CommerceProfile] " +
                        "([ProfileID] TEXT PRIMARY KEY, " +
                        "[Name] TEXT NOT NULL, " +
                        "[Provider] TEXT NOT NULL, " +
                        "[RouteKey] TEXT NOT NULL, " +
                        "[Secret] TEXT, " +
                        "[AccountIdentifier] TEXT, " +
                        "[Enabled] BOOLEAN NOT NULL, " +
                        "[ProcessTestEvents] BOOLEAN NOT NULL, " +
                        "[AddCustomer] BOOLEAN NOT NULL, " +
                        "[CreateSale] BOOLEAN NOT NULL, " +
                        "[CreateLicense] BOOLEAN NOT NULL, " +
                        "[SendEmail] BOOLEAN NOT NULL, " +
                        "[CreatedUtc] DATETIME NOT NULL, " +
                        "[UpdatedUtc] DATETIME NOT NULL)",
                        "CREATE TABLE IF NOT EXISTS [CommerceProductMap] " +
                        "([ProductMapID] TEXT PRIMARY KEY, " +
                        "[ProfileID] TEXT NOT NULL, " +
                        "[ExternalProductID] TEXT NOT NULL, " +
                        "[ProductID] TEXT NOT NULL, " +
                        "[LicenseType] TEXT, " +
                        "[ExpirationDays] INTEGER NOT NULL, " +
                        "[Enabled] BOOLEAN NOT NULL)",
                        "CREATE TABLE IF NOT EXISTS [CommerceEvent] " +
                        "([EventID] TEXT PRIMARY KEY, " +
                        "[ProfileID] TEXT NOT NULL, " +
                        "[ProviderEventID] TEXT NOT NULL, " +
                        "[ExternalOrderID] TEXT, " +
                        "[EventType] TEXT NOT NULL, " +
                        "[IsLive] BOOLEAN NOT NULL, " +
                        "[ReceivedUtc] DATETIME NOT NULL, " +
                        "[ProcessedUtc] DATETIME, " +
                        "[Status] TEXT NOT NULL, " +
                        "[ErrorMessage] TEXT, " +
                        "[CustomerEmail] TEXT, " +
                        "[PayloadHash] TEXT)",
                        "CREATE TABLE IF NOT EXISTS [CommerceFulfillment] " +
                        "([FulfillmentID] TEXT PRIMARY KEY, " +
                        "[EventID] TEXT NOT NULL, " +
                        "[ExternalItemID] TEXT NOT NULL, " +
                        "[ProductID] TEXT, " +
                        "[CustomerID] TEXT, " +
                        "[SaleID] TEXT, " +
                        "[LicenseID] TEXT, " +
                        "[Status] TEXT NOT NULL, " +
                        "[CreatedUtc] DATETIME NOT NULL, " +
                        "[ErrorMessage] TEXT)",
                        "CREATE TABLE IF NOT EXISTS [CommerceEmailSettings] " +
                        "([SettingsID] TEXT PRIMARY KEY, " +
                        "[Enabled] BOOLEAN NOT NULL, " +
                        "[SmtpHost] TEXT, " +
                        "[SmtpPort] INTEGER NOT NULL, " +
                        "[EnableTls] BOOLEAN NOT NULL, " +
                        "[UserName] TEXT, " +
                        "[Password] TEXT, " +
                        "[FromAddress] TEXT, " +
                        "[FromDisplayName] TEXT, " +
                        "[SubjectTemplate] TEXT, " +
                        "[BodyTemplate] TEXT, " +
                        "[AttachmentFileName] TEXT)",
                        "CREATE TABLE IF NOT EXISTS [CommerceEmailOutbox] " +
                        "([EmailID] TEXT PRIMARY KEY, " +
                        "[EventID] TEXT, " +
                        "[FulfillmentID] TEXT NOT NULL, " +
                        "[Recipient] TEXT NOT NULL, " +
                        "[Subject] TEXT NOT NULL, " +
                        "[HtmlBody] TEXT NOT NULL, " +
                        "[AttachmentFileName] TEXT, " +
                        "[Attachment] BLOB, " +
                        "[Status] TEXT NOT NULL, " +
                        "[Attempts] INTEGER NOT NULL, " +
                        "[NextAttemptUtc] DATETIME, " +
                        "[LastAttemptUtc] DATETIME, " +
                        "[ErrorMessage] TEXT, " +
                        "[CreatedUtc] DATETIME NOT NULL, " +
                        "[SentUtc] DATETIME)",
                        "CREATE UNIQUE INDEX IF NOT EXISTS " +
                        "[IX_CommerceProfile_RouteKey] ON " +
                        "[CommerceProfile] ([RouteKey] COLLATE NOCASE)",
                        "CREATE UNIQUE INDEX IF NOT EXISTS " +
                        "[IX_CommerceProductMap_External] ON " +
                        "[CommerceProductMap] " +
                        "([ProfileID], [ExternalProductID] COLLATE NOCASE)",
                        "CREATE INDEX IF NOT EXISTS " +
                        "[IX_CommerceProductMap_Product] ON " +
                        "[CommerceProductMap] ([ProductID])",
                        "CREATE UNIQUE INDEX IF NOT EXISTS " +
                        "[IX_CommerceEvent_Provider] ON [CommerceEvent] " +
                        "([ProfileID], [ProviderEventID], [EventType])",
                        "CREATE INDEX IF NOT EXISTS " +
                        "[IX_CommerceEvent_Order] ON [CommerceEvent] " +
                        "([ProfileID], [ExternalOrderID], [Status])",
                        "CREATE UNIQUE INDEX IF NOT EXISTS " +
                        "[IX_CommerceFulfillment_Item] ON " +
                        "[CommerceFulfillment] " +
                        "([EventID], [ExternalItemID])",
                        "CREATE INDEX IF NOT EXISTS " +
                        "[IX_CommerceOutbox_Status] ON " +
                        "[CommerceEmailOutbox] " +
                        "([Status], [NextAttemptUtc], [CreatedUtc])",
                        "CREATE UNIQUE INDEX IF NOT EXISTS " +
                        "[IX_CommerceOutbox_Fulfillment] ON " +
                        "[CommerceEmailOutbox] ([FulfillmentID])"
                    };
                    foreach (string commandText in commands) {
                        using (SqliteCommand command =
                            connection.CreateCommand()
                        ) {
                            // With a transaction open on the connection, Microsoft.Data.Sqlite
                            // rejects commands not enlisted in it, so every command here must
                            // carry it.
                            command.Transaction = transaction;
                            command.CommandText = commandText;
                            command.ExecuteNonQuery();
                        }
                    }
                    using (SqliteCommand seed =
                        connection.CreateCommand()
                    ) {
                        seed.Transaction = transaction;
                        // Seeds the single 'default' settings row, disabled, on port 587 with TLS
                        // on and templates using {ProductName}, {CustomerName} and {OrderId}.
                        // INSERT OR IGNORE leaves an edited row untouched on later runs;
                        // GetEmailSettings and SaveEmailSettings depend on this row existing.
                        seed.CommandText =
                            "INSERT OR IGNORE INTO " +
                            "[CommerceEmailSettings] " +
                            "([SettingsID], [Enabled], [SmtpHost], " +
                            "[SmtpPort], [EnableTls], [UserName], " +
                            "[Password], [FromAddress], " +
                            "[FromDisplayName], [SubjectTemplate], " +
                            "[BodyTemplate], [AttachmentFileName]) VALUES " +
                            "('default', 0, '', 587, 1, '', '', '', " +
                            "'IntelliLock', 'Your {ProductName} license', " +
                            "'Hello {CustomerName},\n\nYour license for " +
                            "{ProductName} is attached.\n\nOrder: " +
                            "{OrderId}', '{ProductName}.license')";
                        seed.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
            }
        }
    }

    /// <summary>
    /// Accepts only paths of the form commerce/{key}/webhook, with an optional leading "~/". For
    /// example "~/commerce/Ab12Cd34Ef56Gh78/webhook" yields the key "Ab12Cd34Ef56Gh78". The two
    /// fixed segments compare ignoring case; the key keeps its case.
    /// </summary>
    public static bool TryMatchVirtualPath(
        string appRelativePath,
        out string routeKey
    )
    {
        // Set first so every false return leaves routeKey null.
        routeKey = null;
        if (string.IsNullOrEmpty(appRelativePath)) {
            return false;
        }
        string value = appRelativePath;
        if (value.StartsWith("~/", StringComparison.Ordinal)) {
            value = value.Substring(2);
        }
        // Dropping empty entries means doubled or trailing slashes, as in
        // "/commerce//key/webhook/", still give three segments.
        string[] parts = value.Split(
            new char[] { '/' },
            StringSplitOptions.RemoveEmptyEntries
        );
        if (parts.Length != 3 ||
            !string.Equals(parts[0], "commerce", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(parts[2], "webhook", StringComparison.OrdinalIgnoreCase)
        ) {
            return false;
        }
        // The key is checked for length and characters here, before any caller uses it in a
        // database lookup.
        if (!IsSafeRouteKey(parts[1])) {
            return false;
        }
        routeKey = parts[1];
        return true;
    }

    /// <summary>
    /// Returns only enabled profiles, matching the key ignoring case as the unique index does;
    /// returns null when nothing matches. includeSecret decides whether the stored secret is
    /// unprotected into Secret.
    /// </summary>
    public static CommerceProfile GetProfileByRoute(
        string routeKey,
        bool includeSecret
    )
    {
        EnsureSchema();
        using (SqliteConnection connection = OpenConnection()) {
            using (SqliteCommand command = connection.CreateCommand()) {
                command.CommandText =
                    "SELECT * FROM [CommerceProfile] WHERE " +
                    "[RouteKey] = @route COLLATE NOCASE AND [Enabled] = 1 " +
                    "LIMIT 1";
                // A null key is bound as an empty string rather than as a null parameter.
                command.Parameters.AddWithValue(
                    "@route",
                    routeKey ?? string.Empty
                );
                using (SqliteDataReader reader = command.ExecuteReader()) {
                    return reader.Read()
                        ? ReadProfile(reader, includeSecret)
                        : null;
                }
            }
        }
    }

    /// <summary>
    /// Looks up by ID whether or not the profile is enabled, unlike GetProfileByRoute; null when
    /// the ID is unknown.
    /// </summary>
    public static CommerceProfile GetProfile(
        string profileId,
        bool includeSecret
    )
    {
        EnsureSchema();
        using (SqliteConnection connection = OpenConnection()) {
            using (SqliteCommand command = connection.CreateCommand()) {
                command.CommandText =
                    "SELECT * FROM [CommerceProfile] WHERE " +
                    "[ProfileID] = @id LIMIT 1";
                command.Parameters.AddWithValue("@id", profileId ?? string.Empty);
                using (SqliteDataReader reader = command.ExecuteReader()) {
                    return reader.Read()
                        ? ReadProfile(reader, includeSecret)
                        : null;
                }
            }
        }
    }

    /// <summary>
    /// Lists every profile sorted by name ignoring case; secrets are never unprotected here, though
    /// HasSecret still shows whether one is stored.
    /// </summary>
    public static IList<CommerceProfile> GetProfiles()
    {
        EnsureSchema();
        List<CommerceProfile> profiles = new List<CommerceProfile>();
        using (SqliteConnection connection = OpenConnection()) {
            using (SqliteCommand command = connection.CreateCommand()) {
                command.CommandText =
                    "SELECT * FROM [CommerceProfile] ORDER BY " +
                    "[Name] COLLATE NOCASE";
                using (SqliteDataReader reader = command.ExecuteReader()) {
                    while (reader.Read()) {
                        profiles.Add(ReadProfile(reader, false));
                    }
                }
            }
        }
        return profiles;
    }

    /// <summary>
    /// Validation runs before EnsureSchema and before any write, so bad input throws without
    /// touching the database. The route key is generated here, not supplied by the caller, and the
    /// new profile ID is returned.
    /// </summary>
    public static string CreateProfile(
        string name,
        string provider,
        string secret,
        string accountIdentifier,
        bool enabled,
        bool processTestEvents,
        bool addCustomer,
        bool createSale,
        bool createLicense,
        bool sendEmail
    )
    {
        // existingSecret is false because a new profile has nothing stored, so providers that need
        // a secret must receive one in this call.
        ValidateProfile(
            name,
            provider,
            secret,
            accountIdentifier,
            false
        );
        EnsureSchema();
        string id = Guid.NewGuid().ToString();
        string routeKey = GenerateRouteKey();
        // Only the protected form is stored; an empty or null secret is stored as an empty string,
        // which later reads as HasSecret false.
        string stored = string.IsNullOrEmpty(secret)
            ? string.Empty
            : CommerceSecretProtector.Protect(secret);
        DateTime now = DateTime.UtcNow;
        using (SqliteConnection connection = OpenConnection()) {
            using (SqliteCommand command = connection.CreateCommand()) {
                command.CommandText =
                    "INSERT INTO [CommerceProfile] " +
                    "([ProfileID], [Name], [Provider], [RouteKey], " +
                    "[Secret], [AccountIdentifier], [Enabled], " +
                    "[ProcessTestEvents], [AddCustomer], [CreateSale], " +
                    "[CreateLicense], [SendEmail], [CreatedUtc], " +
                    "[UpdatedUtc]) VALUES (@id, @name, @provider, " +
                    "@route, @secret, @account, @enabled, @tests, " +
                    "@customer, @sale, @license, @email, @created, " +
                    "@updated)";
                AddProfileParameters(
                    command,
                    id,
                    name,
                    provider,
                    routeKey,
                    stored,
                    accountIdentifier,
                    enabled,
                    processTestEvents,
                    addCustomer,
                    createSale,
                    createLicense,
                    sendEmail,
                    now,
                    now
                );
                command.ExecuteNonQuery();
            }
        }
        return id;
    }

    /// <summary>
    /// Rewrites every editable column but never the route key or CreatedUtc. An empty newSecret
    /// keeps the stored secret; a non-empty one replaces it after protection.
    /// </summary>
    public static void UpdateProfile(
        string profileId,
        string name,
        string provider,
        string newSecret,
        string accountIdentifier,
        bool enabled,
        bool processTestEvents,
        bool addCustomer,
        bool createSale,
        bool createLicense,
        bool sendEmail
    )
    {
        // Loaded without the secret only to confirm the profile exists and to learn HasSecret;
        // GetProfile also runs EnsureSchema.
        CommerceProfile profile = GetProfile(profileId, false);
        if (profile == null) {
            throw new InvalidOperationException(
                "The commerce profile no longer exists."
            );
        }
        // Example: a profile with a stored secret is saved with the secret field blank;
        // effectiveSecret becomes "configured" for validation only, and because newSecret is empty
        // the SQL leaves [Secret] out, so the stored value is unchanged.
        string effectiveSecret = newSecret;
        if (string.IsNullOrEmpty(effectiveSecret) && profile.HasSecret) {
            effectiveSecret = "configured";
        }
        ValidateProfile(
            name,
            provider,
            effectiveSecret,
            accountIdentifier,
            profile.HasSecret
        );
        using (SqliteConnection connection = OpenConnection()) {
            using (SqliteCommand command = connection.CreateCommand()) {
                // The [Secret] assignment and the @secret parameter are added under the same
                // condition; if the two checks drifted apart the command would carry an unbound or
                // unused parameter and fail.
                StringBuilder sql = new StringBuilder();
                sql.Append("UPDATE [CommerceProfile] SET [Name]=@name, ");
                sql.Append("[Provider]=@provider, ");
                sql.Append("[AccountIdentifier]=@account, [Enabled]=@enabled, ");
                sql.Append("[ProcessTestEvents]=@tests, [AddCustomer]=@customer, ");
                sql.Append("[CreateSale]=@sale, [CreateLicense]=@license, ");
                sql.Append("[SendEmail]=@email, [UpdatedUtc]=@updated");
                if (!string.IsNullOrEmpty(newSecret)) {
                    sql.Append(", [Secret]=@secret");
                }
                sql.Append(" WHERE [ProfileID]=@id");
                command.CommandText = sql.ToString();
                command.Parameters.AddWithValue("@id", profileId);
                command.Parameters.AddWithValue("@name", Normalize(name, 128));
                // The provider is stored as given; ValidateProfile has already required
                // CommerceProviders.IsSupported to accept it.
                command.Parameters.AddWithValue("@provider", provider);
                command.Parameters.AddWithValue(
                    "@account",
                    Normalize(accountIdentifier, 256)
                );
                command.Parameters.AddWithValue("@enabled", enabled);
                command.Parameters.AddWithValue("@tests", processTestEvents);
                command.Parameters.AddWithValue("@customer", addCustomer);
                command.Parameters.AddWithValue("@sale", createSale);
                command.Parameters.AddWithValue("@license", createLicense);
                command.Parameters.AddWithValue("@email", sendEmail);
                command.Parameters.AddWithValue("@updated", DateTime.UtcNow);
                if (!string.IsNullOrEmpty(newSecret)) {
                    command.Parameters.AddWithValue(
                        "@secret",
                        CommerceSecretProtector.Protect(newSecret)
                    );
                }
                // Zero affected rows means the profile vanished between the lookup above and this
                // update, so the caller gets an error instead of a silent no-op.
                if (command.ExecuteNonQuery() != 1) {
                    throw new InvalidOperationException(
                        "The commerce profile could not be updated."
                    );
                }
            }
        }
    }

    /// <summary>
    /// Profiles with any event history cannot be deleted. Otherwise the product maps and then the
    /// profile are removed in one transaction, so both go or neither does; an unknown ID deletes
    /// nothing and does not throw.
    /// </summary>
    public static void DeleteProfile(string profileId)
    {
        EnsureSchema();
        using (SqliteConnection connection = OpenConnection()) {
            using (SqliteTransaction transaction = connection.BeginTransaction()) {
                using (SqliteCommand checkEvents = connection.CreateCommand()) {
                    checkEvents.Transaction = transaction;
                    checkEvents.CommandText =
                        "SELECT COUNT(*) FROM [CommerceEvent] " +
                        "WHERE [ProfileID]=@id";
                    checkEvents.Parameters.AddWithValue(
                        "@id",
                        profileId ?? string.Empty
                    );
                    int eventCount = Convert.ToInt32(
                        checkEvents.ExecuteScalar(),
                        CultureInfo.InvariantCulture
                    );
                    // Throwing here disposes the transaction without a commit, which rolls it
                    // back, so nothing has been deleted.
                    if (eventCount > 0) {
                        throw new InvalidOperationException(
                            "This profile already has event history. " +
                            "Disable it instead of deleting it."
                        );
                    }
                }
                using (SqliteCommand maps = connection.CreateCommand()) {
                    maps.Transaction = transaction;
                    maps.CommandText =
                        "DELETE FROM [CommerceProductMap] WHERE " +
                        "[ProfileID]=@id";
                    maps.Parameters.AddWithValue("@id", profileId ?? string.Empty);
                    maps.ExecuteNonQuery();
                }
                using (SqliteCommand profile = connection.CreateCommand()) {
                    profile.Transaction = transaction;
                    profile.CommandText =
                        "DELETE FROM [CommerceProfile] WHERE [ProfileID]=@id";
                    profile.Parameters.AddWithValue("@id", profileId ?? string.Empty);
                    profile.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }
    }

    /// <summary>
    /// Reads the Product table, which this class does not create, and does not call EnsureSchema.
    /// Display names join name and version, so "Widget" with "2.0" becomes "Widget 2.0", and an
    /// empty version gives the name alone.
    /// </summary>
    public static IList<CommerceProductOption> GetProducts()
    {
        List<CommerceProductOption> products =
            new List<CommerceProductOption>();
        using (SqliteConnection connection = OpenConnection()) {
            using (SqliteCommand command = connection.CreateCommand()) {
                command.CommandText =
                    "SELECT [ProductID], [ProductName], " +
                    "[ProductVersion] FROM [Product] ORDER BY " +
                    "[ProductName] COLLATE NOCASE, " +
                    "[ProductVersion] COLLATE NOCASE";
                using (SqliteDataReader reader = command.ExecuteReader()) {
                    while (reader.Read()) {
                        string id = DbString(reader, "ProductID");
                        string name = DbString(reader, "ProductName");
                        string version = DbString(reader, "ProductVersion");
                        products.Add(new CommerceProductOption {
                            ProductId = id,
                            DisplayName = string.IsNullOrEmpty(version)
                                ? name
                                : name + " " + version
                        });
                    }
                }
            }
        }
        return products;
    }

    /// <summary>
    /// Checks run in order: the profile must exist (GetProfile also ensures the schema), the
    /// external ID is trimmed and capped at 256 characters and must not end up empty, a product
    /// must be chosen and exist, and expiration days must be within range. A second map for the
    /// same profile and external ID, ignoring case, fails on the unique index.
    /// </summary>
    public static void AddProductMap(
        string profileId,
        string externalProductId,
        string productId,
        string licenseType,
        int expirationDays,
        bool enabled
    )
    {
        if (GetProfile(profileId, false) == null) {
            throw new ArgumentException("Select a commerce profile.");
        }
        externalProductId = Normalize(externalProductId, 256);
        if (string.IsNullOrEmpty(externalProductId)) {
            throw new ArgumentException("Enter the provider's external product ID or SKU.");
        }
        if (string.IsNullOrEmpty(productId)) {
            throw new ArgumentException("Select an IntelliLock product.");
        }
        // Bounds are inclusive, so both 0 and 36500 are accepted.
        if (expirationDays < 0 || expirationDays > 36500) {
            throw new ArgumentException(
                "Expiration days must be between 0 and 36500."
            );
        }
        using (SqliteConnection connection = OpenConnection()) {
            using (SqliteCommand product = connection.CreateCommand()) {
                product.CommandText =
                    "SELECT COUNT(*) FROM [Product] WHERE [ProductID]=@id";
                product.Parameters.AddWithValue("@id", productId);
                int matched = Convert.ToInt32(
                    product.ExecuteScalar(),
                    CultureInfo.InvariantCulture
                );
                // The existence check and the insert below are separate commands with no shared
                // transaction.
                if (matched != 1) {
                    throw new ArgumentException(
                        "The selected IntelliLock product no longer exists."
                    );
                }
            }
            using (SqliteCommand command = connection.CreateCommand()) {
                command.CommandText =
                    "INSERT INTO [CommerceProductMap] " +
                    "([ProductMapID], [ProfileID], [ExternalProductID], " +
                    "[ProductID], [LicenseType], [ExpirationDays], " +
                    "[Enabled]) VALUES (@id, @profile, @external, " +
                    "@product, @type, @days, @enabled)";
                command.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
                command.Parameters.AddWithValue("@profile", profileId);
                command.Parameters.AddWithValue("@external", externalProductId);
                command.Parameters.AddWithValue("@product", productId);
                // A null license type is stored as an empty string; longer values are cut to 128
                // characters.
                command.Parameters.AddWithValue("@type", Normalize(licenseType, 128));
                command.Parameters.AddWithValue("@days", expirationDays);
                command.Parameters.AddWithValue("@enabled", enabled);
                command.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Deletes one map by ID; an unknown or null ID changes nothing. Fulfillment rows keep their
    /// own ProductID column and are not touched.
    /// </summary>
    public static void DeleteProductMap(string productMapId)
    {
        EnsureSchema();
        using (SqliteConnection connection = OpenConnection()) {
            using (SqliteCommand command = connection.CreateCommand()) {
                command.CommandText =
                    "DELETE FROM [CommerceProductMap] WHERE [ProductMapID]=@id";
                command.Parameters.AddWithValue("@id", productMapId ?? string.Empty);
                command.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Lists enabled and disabled maps. The LEFT JOINs keep maps whose product or profile row is
    /// gone; DbString then turns the missing names into empty strings, so ProductName may be empty
    /// or just a trailing version-less name.
    /// </summary>
    public static IList<CommerceProductMap> GetProductMaps()
    {
        EnsureSchema();
        List<CommerceProductMap> maps =
            new List<CommerceProductMap>();
        using (SqliteConnection connection = OpenConnection()) {
            using (SqliteCommand command = connection.CreateCommand()) {
                command.CommandText =
                    "SELECT m.*, p.[ProductName], p.[ProductVersion], " +
                    "c.[Name] AS [ProfileName] FROM [CommerceProductMap] m " +
                    "LEFT JOIN [Product] p ON p.[ProductID]=m.[ProductID] " +
                    "LEFT JOIN [CommerceProfile] c ON " +
                    "c.[ProfileID]=m.[ProfileID] ORDER BY " +
                    "c.[Name] COLLATE NOCASE, " +
                    "m.[ExternalProductID] COLLATE NOCASE";
                using (SqliteDataReader reader = command.ExecuteReader()) {
                    while (reader.Read()) {
                        string name = DbString(reader, "ProductName");
                        string version = DbString(reader, "ProductVersion");
                        maps.Add(new CommerceProductMap {
                            ProductMapId = DbString(reader, "ProductMapID"),
                            ProfileId = DbString(reader, "ProfileID"),
                            ProfileName = DbString(reader, "ProfileName"),
                            ExternalProductId = DbString(reader, "ExternalProductID"),
                            ProductId = DbString(reader, "ProductID"),
                            ProductName = string.IsNullOrEmpty(version)
                                ? name
                                : name + " " + version,
                            LicenseType = DbString(reader, "LicenseType"),
                            ExpirationDays = DbInt(reader, "ExpirationDays"),
                            Enabled = DbBool(reader, "Enabled")
                        });
                    }
                }
            }
        }
        return maps;
    }

    /// <summary>
    /// Finds the enabled map for one profile and external product ID, ignoring case, or returns
    /// null. It runs on the caller's connection and transaction, so it sees that transaction's
    /// uncommitted writes, and it does not call EnsureSchema. ProfileName is not set here because
    /// the profile table is not joined.
    /// </summary>
    public static CommerceProductMap FindProductMap(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string profileId,
        string externalProductId
    )
    {
        using (SqliteCommand command = connection.CreateCommand()) {
            // A null transaction is allowed when the caller has none open; when one is open it
            // must be passed or the command is rejected.
            command.Transaction = transaction;
            command.CommandText =
                "SELECT m.*, p.[ProductName], p.[ProductVersion] FROM " +
                "[CommerceProductMap] m LEFT JOIN [Product] p ON " +
                "p.[ProductID]=m.[ProductID] WHERE " +
                "m.[ProfileID]=@profile AND " +
                "m.[ExternalProductID]=@external COLLATE NOCASE AND " +
                "m.[Enabled]=1 LIMIT 1";
            command.Parameters.AddWithValue(
                "@profile",
                profileId ?? string.Empty
            );
            command.Parameters.AddWithValue(
                "@external",
                externalProductId ?? string.Empty
            );
            using (SqliteDataReader reader = command.ExecuteReader()) {
                if (!reader.Read()) {
                    return null;
                }
                string name = DbString(reader, "ProductName");
                string version = DbString(reader, "ProductVersion");
                return new CommerceProductMap {
                    ProductMapId = DbString(reader, "ProductMapID"),
                    ProfileId = DbString(reader, "ProfileID"),
                    ExternalProductId = DbString(reader, "ExternalProductID"),
                    ProductId = DbString(reader, "ProductID"),
                    ProductName = string.IsNullOrEmpty(version)
                        ? name
                        : name + " " + version,
                    LicenseType = DbString(reader, "LicenseType"),
                    ExpirationDays = DbInt(reader, "ExpirationDays"),
                    Enabled = DbBool(reader, "Enabled")
                };
            }
        }
    }

    /// <summary>
    /// Reads the seeded 'default' row; the exception can only occur if that row has been removed.
    /// The password is unprotected only when includePassword is true, while HasPassword always
    /// reports whether one is stored.
    /// </summary>
    public static CommerceEmailSettings GetEmailSettings(bool includePassword)
    {
        EnsureSchema();
        using (SqliteConnection connection = OpenConnection()) {
            using (SqliteCommand command = connection.CreateCommand()) {
                command.CommandText =
                    "SELECT * FROM [CommerceEmailSettings] WHERE " +
                    "[SettingsID]='default'";
                using (SqliteDataReader reader = command.ExecuteReader()) {
                    if (!reader.Read()) {
                        throw new InvalidOperationException("Email settings are missing.");
                    }
                    string stored = DbString(reader, "Password");
                    return new CommerceEmailSettings {
                        Enabled = DbBool(reader, "Enabled"),
                        SmtpHost = DbString(reader, "SmtpHost"),
                        SmtpPort = DbInt(reader, "SmtpPort"),
                        EnableTls = DbBool(reader, "EnableTls"),
                        UserName = DbString(reader, "UserName"),
                        Password = includePassword && !string.IsNullOrEmpty(stored)
                            ? CommerceSecretProtector.Unprotect(stored)
                            : string.Empty,
                        HasPassword = !string.IsNullOrEmpty(stored),
                        FromAddress = DbString(reader, "FromAddress"),
                        FromDisplayName = DbString(reader, "FromDisplayName"),
                        SubjectTemplate = DbString(reader, "SubjectTemplate"),
                        BodyTemplate = DbString(reader, "BodyTemplate"),
                        AttachmentFileName = DbString(reader, "AttachmentFileName")
                    };
                }
            }
        }
    }

    /// <summary>
    /// Host, port and sender are validated only when sending is enabled, so disabled settings can
    /// be saved incomplete. The Password and HasPassword fields of settings are ignored; only
    /// newPassword can change the stored password, and an empty value keeps the current one.
    /// </summary>
    public static void SaveEmailSettings(
        CommerceEmailSettings settings,
        string newPassword
    )
    {
        if (settings == null) {
            throw new ArgumentNullException("settings");
        }
        if (settings.Enabled) {
            if (string.IsNullOrWhiteSpace(settings.SmtpHost)) {
                throw new ArgumentException("Enter an SMTP host.");
            }
            if (settings.SmtpPort < 1 || settings.SmtpPort > 65535) {
                throw new ArgumentException("The SMTP port must be between 1 and 65535.");
            }
            if (string.IsNullOrWhiteSpace(settings.FromAddress)) {
                throw new ArgumentException("Enter a sender email address.");
            }
        }
        EnsureSchema();
        using (SqliteConnection connection = OpenConnection()) {
            using (SqliteCommand command = connection.CreateCommand()) {
                StringBuilder sql = new StringBuilder();
                sql.Append("UPDATE [CommerceEmailSettings] SET ");
                sql.Append("[Enabled]=@enabled, [SmtpHost]=@host, ");
                sql.Append("[SmtpPort]=@port, [EnableTls]=@tls, ");
                sql.Append("[UserName]=@user, [FromAddress]=@from, ");
                sql.Append("[FromDisplayName]=@display, ");
                sql.Append("[SubjectTemplate]=@subject, ");
                sql.Append("[BodyTemplate]=@body, ");
                sql.Append("[AttachmentFileName]=@file");
                // Paired with the @password parameter added below under the same condition.
                if (!string.IsNullOrEmpty(newPassword)) {
                    sql.Append(", [Password]=@password");
                }
                sql.Append(" WHERE [SettingsID]='default'");
                command.CommandText = sql.ToString();
                command.Parameters.AddWithValue("@enabled", settings.Enabled);
                // Text fields are trimmed and silently truncated, for example the sender address
                // at 320 characters and the body template at 8000.
                command.Parameters.AddWithValue("@host", Normalize(settings.SmtpHost, 256));
                command.Parameters.AddWithValue("@port", settings.SmtpPort);
                command.Parameters.AddWithValue("@tls", settings.EnableTls);
                command.Parameters.AddWithValue("@user", Normalize(settings.UserName, 256));
                command.Parameters.AddWithValue("@from", Normalize(settings.FromAddress, 320));
                command.Parameters.AddWithValue(
                    "@display",
                    Normalize(settings.FromDisplayName, 256)
                );
                command.Parameters.AddWithValue(
                    "@subject",
                    Normalize(settings.SubjectTemplate, 512)
                );
                command.Parameters.AddWithValue(
                    "@body",
                    Normalize(settings.BodyTemplate, 8000)
                );
                command.Parameters.AddWithValue(
                    "@file",
                    Normalize(settings.AttachmentFileName, 256)
                );
                if (!string.IsNullOrEmpty(newPassword)) {
                    command.Parameters.AddWithValue(
                        "@password",
                        CommerceSecretProtector.Protect(newPassword)
                    );
                }
                // Updates the row seeded by EnsureSchema; the affected row count is not checked.
                command.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Clamps the count to 1 through 200, so 0 becomes 1 and 500 becomes 200, then returns events
    /// newest first. The clamped integer is formatted with the invariant culture and appended into
    /// LIMIT directly. ProfileName is empty when no profile row matches.
    /// </summary>
    public static IList<CommerceEventLogItem> GetRecentEvents(int maximum)
    {
        EnsureSchema();
        if (maximum < 1) maximum = 1;
        if (maximum > 200) maximum = 200;
        List<CommerceEventLogItem> events = new List<CommerceEventLogItem>();
        using (SqliteConnection connection = OpenConnection()) {
            using (SqliteCommand command = connection.CreateCommand()) {
                command.CommandText =
                    "SELECT e.*, p.[Name] AS [ProfileName] FROM " +
                    "[CommerceEvent] e LEFT JOIN [CommerceProfile] p ON " +
                    "p.[ProfileID]=e.[ProfileID] ORDER BY e.[ReceivedUtc] " +
                    "DESC LIMIT " + maximum.ToString(CultureInfo.InvariantCulture);
                using (SqliteDataReader reader = command.ExecuteReader()) {
                    while (reader.Read()) {
                        events.Add(new CommerceEventLogItem {
                            EventId = DbString(reader, "EventID"),
                            ProfileName = DbString(reader, "ProfileName"),
                            ProviderEventId = DbString(reader, "ProviderEventID"),
                            ExternalOrderId = DbString(reader, "ExternalOrderID"),
                            EventType = DbString(reader, "EventType"),
                            IsLive = DbBool(reader, "IsLive"),
                            ReceivedUtc = DbDate(reader, "ReceivedUtc"),
                            Status = DbString(reader, "Status"),
                            ErrorMessage = DbString(reader, "ErrorMessage")
                        });
                    }
                }
            }
        }
        return events;
    }

    /// <summary>
    /// Same clamping as GetRecentEvents, newest first by creation time. Only summary columns are
    /// selected, so message bodies and attachment blobs are never loaded here.
    /// </summary>
    public static IList<CommerceOutboxItem> GetRecentOutbox(int maximum)
    {
        EnsureSchema();
        if (maximum < 1) maximum = 1;
        if (maximum > 200) maximum = 200;
        List<CommerceOutboxItem> emails = new List<CommerceOutboxItem>();
        using (SqliteConnection connection = OpenConnection()) {
            using (SqliteCommand command = connection.CreateCommand()) {
                command.CommandText =
                    "SELECT [EmailID], [Recipient], [Subject], [Status], " +
                    "[Attempts], [CreatedUtc], [ErrorMessage] FROM " +
                    "[CommerceEmailOutbox] ORDER BY [CreatedUtc] DESC LIMIT " +
                    maximum.ToString(CultureInfo.InvariantCulture);
                using (SqliteDataReader reader = command.ExecuteReader()) {
                    while (reader.Read()) {
                        emails.Add(new CommerceOutboxItem {
                            EmailId = DbString(reader, "EmailID"),
                            Recipient = DbString(reader, "Recipient"),
                            Subject = DbString(reader, "Subject"),
                            Status = DbString(reader, "Status"),
                            Attempts = DbInt(reader, "Attempts"),
                            CreatedUtc = DbDate(reader, "CreatedUtc"),
                            ErrorMessage = DbString(reader, "ErrorMessage")
                        });
                    }
                }
            }
        }
        return emails;
    }

    /// <summary>
    /// Builds the connection string from the current installation settings on every call and
    /// returns an already opened connection that the caller owns and must dispose.
    /// </summary>
    public static SqliteConnection OpenConnection()
    {
        InstallationSettings settings = InstallationSettings.Current;
        SqliteConnection connection = new SqliteConnection(
            DBHelper.GenerateConnectionString(
                settings.DatabaseFileName,
                settings.DatabasePassword
            )
        );
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Expects the reader on a row selected with every CommerceProfile column. Secret is
    /// unprotected only when requested and a value is stored; otherwise it is empty, and HasSecret
    /// reflects the stored value either way.
    /// </summary>
    private static CommerceProfile ReadProfile(
        SqliteDataReader reader,
        bool includeSecret
    )
    {
        string stored = DbString(reader, "Secret");
        return new CommerceProfile {
            ProfileId = DbString(reader, "ProfileID"),
            Name = DbString(reader, "Name"),
            Provider = DbString(reader, "Provider"),
            RouteKey = DbString(reader, "RouteKey"),
            Secret = includeSecret && !string.IsNullOrEmpty(stored)
                ? CommerceSecretProtector.Unprotect(stored)
                : string.Empty,
            HasSecret = !string.IsNullOrEmpty(stored),
            AccountIdentifier = DbString(reader, "AccountIdentifier"),
            Enabled = DbBool(reader, "Enabled"),
            ProcessTestEvents = DbBool(reader, "ProcessTestEvents"),
            AddCustomer = DbBool(reader, "AddCustomer"),
            CreateSale = DbBool(reader, "CreateSale"),
            CreateLicense = DbBool(reader, "CreateLicense"),
            SendEmail = DbBool(reader, "SendEmail"),
            CreatedUtc = DbDate(reader, "CreatedUtc"),
            UpdatedUtc = DbDate(reader, "UpdatedUtc")
        };
    }

    /// <summary>
    /// Throws ArgumentException with a user-facing message for the first rule broken. Name must be
    /// non-blank and at most 128 characters after trimming. The provider must be supported. A
    /// provider needing a shared secret needs a new one unless existingSecret is true. PayPalIpn
    /// requires an account identifier. Any secret may be at most 2048 characters.
    /// </summary>
    private static void ValidateProfile(
        string name,
        string provider,
        string secret,
        string accountIdentifier,
        bool existingSecret
    )
    {
        if (string.IsNullOrWhiteSpace(name)) {
            throw new ArgumentException("Enter a profile name.");
        }
        if (name.Trim().Length > 128) {
            throw new ArgumentException("The profile name is too long.");
        }
        if (!CommerceProviders.IsSupported(provider)) {
            throw new ArgumentException("Select a supported provider.");
        }
        if (CommerceProviders.RequiresSharedSecret(provider) &&
            string.IsNullOrEmpty(secret) && !existingSecret
        ) {
            throw new ArgumentException(
                "This provider requires a signing or encryption secret."
            );
        }
        if (string.Equals(provider, "PayPalIpn", StringComparison.OrdinalIgnoreCase) &&
            string.IsNullOrWhiteSpace(accountIdentifier)
        ) {
            throw new ArgumentException(
                "Enter the PayPal receiver email or receiver ID."
            );
        }
        if (secret != null && secret.Length > 2048) {
            throw new ArgumentException("The provider secret is too long.");
        }
    }

    /// <summary>
    /// Binds all fourteen parameters of the insert in CreateProfile. The secret arrives already
    /// protected; name and account are trimmed and capped the same way UpdateProfile does.
    /// </summary>
    private static void AddProfileParameters(
        SqliteCommand command,
        string id,
        string name,
        string provider,
        string route,
        string secret,
        string account,
        bool enabled,
        bool tests,
        bool customer,
        bool sale,
        bool license,
        bool email,
        DateTime created,
        DateTime updated
    )
    {
        command.Parameters.AddWithValue("@id", id);
        command.Parameters.AddWithValue("@name", Normalize(name, 128));
        command.Parameters.AddWithValue("@provider", provider);
        command.Parameters.AddWithValue("@route", route);
        command.Parameters.AddWithValue("@secret", secret ?? string.Empty);
        command.Parameters.AddWithValue("@account", Normalize(account, 256));
        command.Parameters.AddWithValue("@enabled", enabled);
        command.Parameters.AddWithValue("@tests", tests);
        command.Parameters.AddWithValue("@customer", customer);
        command.Parameters.AddWithValue("@sale", sale);
        command.Parameters.AddWithValue("@license", license);
        command.Parameters.AddWithValue("@email", email);
        command.Parameters.AddWithValue("@created", created);
        command.Parameters.AddWithValue("@updated", updated);
    }

    /// <summary>
    /// 24 random bytes encode to exactly 32 Base64 characters with no '=' padding; swapping '+' and
    /// '/' for '-' and '_' leaves only letters, digits, '-' and '_', so every generated key passes
    /// IsSafeRouteKey and fits in a URL path segment.
    /// </summary>
    private static string GenerateRouteKey()
    {
        byte[] bytes = new byte[24];
        try {
            using (RandomNumberGenerator random =
                RandomNumberGenerator.Create()
            ) {
                random.GetBytes(bytes);
            }
            return Convert.ToBase64String(bytes)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        } finally {
            // The random bytes are cleared once the string has been built, including when
            // generation throws.
            Array.Clear(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// Allows 16 to 96 characters of letters, digits, '-' and '_'. char.IsLetterOrDigit also
    /// accepts non-ASCII letters and digits.
    /// </summary>
    private static bool IsSafeRouteKey(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length < 16 || value.Length > 96) {
            return false;
        }
        foreach (char c in value) {
            if (!char.IsLetterOrDigit(c) && c != '-' && c != '_') {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Null becomes empty, then the value is trimmed and cut to the limit: "  abcdef  " with a
    /// limit of 3 gives "abc".
    /// </summary>
    private static string Normalize(string value, int maximumLength)
    {
        value = (value ?? string.Empty).Trim();
        return value.Length <= maximumLength
            ? value
            : value.Substring(0, maximumLength);
    }

    /// <summary>
    /// A missing value or SQL NULL becomes an empty string, so callers never receive null from it.
    /// </summary>
    public static string DbString(SqliteDataReader reader, string name)
    {
        object value = reader[name];
        if (value == null || value is DBNull) {
            return string.Empty;
        }
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// SQL NULL becomes 0. SQLite returns integers as 64-bit values, and Convert.ToInt32 throws
    /// OverflowException for anything outside the int range.
    /// </summary>
    internal static int DbInt(SqliteDataReader reader, string name)
    {
        object value = reader[name];
        return value == null || value is DBNull
            ? 0
            : Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// SQL NULL becomes false. BOOLEAN columns come back as integers, and Convert.ToBoolean treats
    /// any non-zero number as true.
    /// </summary>
    internal static bool DbBool(SqliteDataReader reader, string name)
    {
        object value = reader[name];
        return value != null && !(value is DBNull) &&
            Convert.ToBoolean(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// SQL NULL becomes DateTime.MinValue. Stored text without zone information parses as
    /// Unspecified and is labelled UTC without shifting, matching values written from
    /// DateTime.UtcNow; text carrying an offset is converted to UTC.
    /// </summary>
    internal static DateTime DbDate(SqliteDataReader reader, string name)
    {
        object value = reader[name];
        if (value == null || value is DBNull) {
            return DateTime.MinValue;
        }
        DateTime parsed = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
        return parsed.Kind != DateTimeKind.Unspecified
            ? parsed.ToUniversalTime()
            : DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
    }
}
