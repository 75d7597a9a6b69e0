/*
 * Maps request paths of the form services/{route key}/{handler file} to licensing service profiles
 * stored in SQLite. Where no routed context is attached to the current request, it falls back to a
 * per-kind legacy binding, or else to the installation project. EnsureSchema creates the profile
 * and legacy-binding tables once per process, until InvalidateSchema resets it, and seeds bindings
 * with the default project; most public members call it first. Profile writes validate their
 * input, then require a project row whose .ilproj file resolves inside App_Data.
 * ServiceWsdlAddressFilter buffers a response body and, when disposed, swaps one address for
 * another before writing the body to the wrapped stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using CaldeRix;
using Microsoft.Data.Sqlite;

public static class ServiceEndpointManager
{
    /// <summary>
    /// ResolveCurrent looks for a LicensingServiceContext stored under this key in
    /// HttpContext.Items and prefers it over any legacy binding.
    /// </summary>
    public const string RequestContextItemKey = "__IntelliLockLicensingServiceContext";
    public const string ProfileTableName = "LicensingServiceProfile";
    public const string LegacyBindingTableName = "LicensingServiceLegacyBinding";

    private static readonly object SchemaSync = new object();
    /// <summary>
    /// The first character must be a lowercase letter or digit, followed by up to 63 lowercase
    /// letters, digits or hyphens, so 1 to 64 characters in all. "acme-prod" matches, while "-acme"
    /// and "Acme" do not, which is why callers run NormalizeRouteKey first.
    /// </summary>
    private static readonly Regex RouteKeyPattern = new Regex("^[a-z0-9][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Set only after every table, index and seed statement has succeeded; the fast path in
    /// EnsureSchema reads it without taking the lock.
    /// </summary>
    private static bool _schemaReady;

    public static void EnsureSchema()
    {
        // The unlocked check skips the lock on every call after the first success.
        if (_schemaReady)
        {
            return;
        }

        lock (SchemaSync)
        {
            // This second check stops two threads that both saw false from running the DDL and the
            // seeding twice.
            if (_schemaReady)
            {
                return;
            }

            // If any statement throws, the flag stays false and the next call retries; the IF NOT
            // EXISTS clauses make a rerun harmless.
            using (DataBase db = DBHelper.GetDataBase())
            {
                db.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS [LicensingServiceProfile] ([ServiceProfileID] TEXT PRIMARY KEY, [Name] TEXT NOT NULL, [RouteKey] TEXT NOT NULL, [ProjectID] TEXT NOT NULL, [ValidationEnabled] BOOLEAN NOT NULL, [FloatingEnabled] BOOLEAN NOT NULL, [Enabled] BOOLEAN NOT NULL, [CreatedUtc] DATETIME NOT NULL, [UpdatedUtc] DATETIME NOT NULL)");
                // Route keys are unique regardless of case, matching the COLLATE NOCASE lookup in
                // GetProfileByRouteKey, so a second profile with "ACME" after "acme" is rejected
                // by the database.
                db.ExecuteNonQuery("CREATE UNIQUE INDEX IF NOT EXISTS [IX_LicensingServiceProfile_RouteKey] ON [LicensingServiceProfile] ([RouteKey] COLLATE NOCASE)");
                db.ExecuteNonQuery("CREATE INDEX IF NOT EXISTS [IX_LicensingServiceProfile_Project] ON [LicensingServiceProfile] ([ProjectID])");
                // There is one row per service kind name from GetKindName; the primary key is what
                // makes INSERT OR IGNORE and INSERT OR REPLACE act per kind.
                db.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS [LicensingServiceLegacyBinding] ([ServiceKind] TEXT PRIMARY KEY, [ProjectID] TEXT NOT NULL)");
                SeedLegacyBindings(db);
            }

            _schemaReady = true;
        }
    }

    /// <summary>
    /// The next EnsureSchema call reruns the DDL and the seeding, but existing bindings survive
    /// because seeding uses INSERT OR IGNORE.
    /// </summary>
    public static void InvalidateSchema()
    {
        lock (SchemaSync)
        {
            _schemaReady = false;
        }
    }

    /// <summary>
    /// Parses the path without touching the database; whether a profile exists is left to
    /// TryResolveVirtual. For example, "~/services/Acme-Prod/ValidationService.asmx" gives the key
    /// "acme-prod", the kind Validation and the handler path "~/ValidationService.asmx".
    /// </summary>
    public static bool TryMatchVirtualPath(string appRelativePath, out string routeKey, out LicensingServiceKind serviceKind, out string physicalHandlerPath)
    {
        routeKey = null;
        // serviceKind has to hold some value even on failure, so callers must check the return
        // value before using any of the outputs.
        serviceKind = LicensingServiceKind.Validation;
        physicalHandlerPath = null;

        // Backslashes become slashes so that both separators split the same way, and a null path
        // becomes empty and fails the part count.
        string path = (appRelativePath ?? string.Empty).Replace('\\', '/');
        if (path.StartsWith("~/", StringComparison.Ordinal))
        {
            path = path.Substring(2);
        }

        // Empty entries are dropped, so "services//acme/x.ashx" still yields three parts. Deeper
        // or shallower paths fail the exact count of three.
        string[] parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3 || !string.Equals(parts[0], "services", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The segment is normalized before it is checked, so an uppercase or padded key in the URL
        // is accepted and lowered.
        string key = NormalizeRouteKey(parts[1]);
        if (!IsValidRouteKey(key))
        {
            return false;
        }

        // The handler file is compared without case, and the returned physical path keeps the
        // casing the caller sent.
        string file = parts[2];
        if (file.Equals("ValidationService.ashx", StringComparison.OrdinalIgnoreCase) ||
            file.Equals("ValidationService.asmx", StringComparison.OrdinalIgnoreCase))
        {
            serviceKind = LicensingServiceKind.Validation;
        }
        else if (file.Equals("FloatingLicenseService.ashx", StringComparison.OrdinalIgnoreCase) ||
                 file.Equals("FloatingLicenseService.asmx", StringComparison.OrdinalIgnoreCase))
        {
            serviceKind = LicensingServiceKind.Floating;
        }
        else
        {
            return false;
        }

        routeKey = key;
        physicalHandlerPath = "~/" + file;
        return true;
    }

    /// <summary>
    /// Returns false for an invalid key, an unknown or disabled profile, a kind the profile has
    /// switched off, or a project row that no longer exists. A project whose file fails the checks
    /// in ResolveProjectFilePath throws from BuildProjectContext instead of returning false.
    /// </summary>
    public static bool TryResolveVirtual(string routeKey, LicensingServiceKind serviceKind, out LicensingServiceContext context)
    {
        EnsureSchema();
        context = null;

        // The key is normalized again here because callers may pass one that did not come through
        // TryMatchVirtualPath.
        routeKey = NormalizeRouteKey(routeKey);
        if (!IsValidRouteKey(routeKey))
        {
            return false;
        }

        LicensingServiceProfile profile = GetProfileByRouteKey(routeKey);
        if (profile == null || !profile.Enabled)
        {
            return false;
        }

        if (serviceKind == LicensingServiceKind.Validation && !profile.ValidationEnabled) return false;
        if (serviceKind == LicensingServiceKind.Floating && !profile.FloatingEnabled) return false;

        context = BuildProjectContext(profile.ProjectId, profile.ServiceProfileId, profile.RouteKey, serviceKind, false);
        return context != null;
    }

    /// <summary>
    /// A context stored on the request wins. A stored context of the other kind throws instead of
    /// falling back to a legacy binding. With no HttpContext at all, or nothing stored under the
    /// key, the legacy resolution is used.
    /// </summary>
    public static LicensingServiceContext ResolveCurrent(LicensingServiceKind serviceKind)
    {
        HttpContext current = HttpContext.Current;
        LicensingServiceContext requestContext = current == null ? null : current.Items[RequestContextItemKey] as LicensingServiceContext;
        if (requestContext != null)
        {
            if (requestContext.ServiceKind != serviceKind)
            {
                throw new InvalidOperationException("The licensing service route does not match the requested operation.");
            }

            return requestContext;
        }

        return ResolveLegacy(serviceKind);
    }

    /// <summary>
    /// Tries the binding for the kind first. An empty binding, or one whose project row is gone,
    /// falls through to the installation settings. Errors from the bound project's file checks
    /// propagate and do not fall through.
    /// </summary>
    public static LicensingServiceContext ResolveLegacy(LicensingServiceKind serviceKind)
    {
        EnsureSchema();
        string projectId = GetLegacyProjectId(serviceKind);
        LicensingServiceContext context = string.IsNullOrEmpty(projectId) ? null : BuildProjectContext(projectId, null, null, serviceKind, true);
        if (context != null)
        {
            return context;
        }

        InstallationSettings settings;
        string error;
        // The final fallback needs the installation settings; if they cannot be loaded, the call
        // fails.
        if (!InstallationSettings.TryLoad(out settings, out error) || settings == null)
        {
            throw new InvalidOperationException("The installation project is unavailable.");
        }

        string path = ResolveProjectFilePath(settings.ProjectFileName);
        // ProjectId is left empty here, and ProductBelongsToProject treats an empty projectId as
        // owning every product.
        return new LicensingServiceContext
        {
            ProjectId = string.Empty,
            ProjectName = "Installation project",
            ProjectFilePath = path,
            ServiceKind = serviceKind,
            IsLegacyEndpoint = true
        };
    }

    /// <summary>
    /// Reads only the Project table, so it does not need EnsureSchema. Rows whose path does not end
    /// in .ilproj are skipped. Rows with a missing or out-of-bounds file are still listed, with
    /// ProjectFileExists set to false.
    /// </summary>
    public static IList<LicensingProjectOption> GetProjects()
    {
        List<LicensingProjectOption> projects = new List<LicensingProjectOption>();

        using (DataBase db = DBHelper.GetDataBase())
        {
            db.ExecuteReader("SELECT [ProjectID], [Name], [ProjectFilePath] FROM [Project] ORDER BY [Name] COLLATE NOCASE, [ProjectID]", delegate (SqliteDataReader reader)
            {
                while (reader.Read())
                {
                    string relativePath = Convert.ToString(reader["ProjectFilePath"], CultureInfo.CurrentCulture);
                    if (!string.Equals(Path.GetExtension(relativePath), ".ilproj", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    projects.Add(new LicensingProjectOption
                    {
                        ProjectId = Convert.ToString(reader["ProjectID"], CultureInfo.InvariantCulture),
                        Name = Convert.ToString(reader["Name"], CultureInfo.CurrentCulture),
                        ProjectFilePath = relativePath,
                        ProjectFileExists = IsProjectFileAvailable(relativePath)
                    });
                }
            });
        }

        return projects;
    }

    public static IList<LicensingServiceProfile> GetProfiles()
    {
        EnsureSchema();
        List<LicensingServiceProfile> profiles = new List<LicensingServiceProfile>();

        using (DataBase db = DBHelper.GetDataBase())
        {
            // The LEFT JOIN keeps profiles whose project row has been deleted; ReadProfile then
            // labels them "(missing project)".
            db.ExecuteReader("SELECT s.[ServiceProfileID], s.[Name], s.[RouteKey], s.[ProjectID], s.[ValidationEnabled], s.[FloatingEnabled], s.[Enabled], p.[Name] AS [ProjectName] FROM [LicensingServiceProfile] s LEFT JOIN [Project] p ON p.[ProjectID] = s.[ProjectID] ORDER BY s.[Name] COLLATE NOCASE, s.[RouteKey]", delegate (SqliteDataReader reader)
            {
                while (reader.Read())
                {
                    profiles.Add(ReadProfile(reader));
                }
            });
        }

        return profiles;
    }

    /// <summary>
    /// Returns null when no row matches; a null id is sent as an empty string and so matches
    /// nothing.
    /// </summary>
    public static LicensingServiceProfile GetProfile(string profileId)
    {
        EnsureSchema();
        LicensingServiceProfile profile = null;

        using (DataBase db = DBHelper.GetDataBase())
        {
            db.ExecuteReader("SELECT s.[ServiceProfileID], s.[Name], s.[RouteKey], s.[ProjectID], s.[ValidationEnabled], s.[FloatingEnabled], s.[Enabled], p.[Name] AS [ProjectName] FROM [LicensingServiceProfile] s LEFT JOIN [Project] p ON p.[ProjectID] = s.[ProjectID] WHERE s.[ServiceProfileID] = @id LIMIT 1", delegate (SqliteDataReader reader)
            {
                if (reader.Read())
                {
                    profile = ReadProfile(reader);
                }
            }, new SqliteParameter("@id", profileId ?? string.Empty));
        }

        return profile;
    }

    /// <summary>
    /// Checks run in this order: input format, then schema, then an existing project with a usable
    /// file. All of them come before the insert, so a failure writes nothing. The name is stored
    /// trimmed and the route key normalized. A key that duplicates another regardless of case fails
    /// on the unique index. Returns the new GUID as a string.
    /// </summary>
    public static string CreateProfile(string name, string routeKey, string projectId, bool validationEnabled, bool floatingEnabled, bool enabled)
    {
        ValidateProfileInput(name, routeKey, projectId, validationEnabled, floatingEnabled);
        EnsureSchema();
        RequireUsableProject(projectId);

        string id = Guid.NewGuid().ToString();
        DateTime now = DateTime.UtcNow;

        using (DataBase db = DBHelper.GetDataBase())
        {
            db.ExecuteNonQuery("INSERT INTO [LicensingServiceProfile] ([ServiceProfileID], [Name], [RouteKey], [ProjectID], [ValidationEnabled], [FloatingEnabled], [Enabled], [CreatedUtc], [UpdatedUtc]) VALUES (@id, @name, @route, @project, @validation, @floating, @enabled, @created, @updated)",
                new SqliteParameter("@id", id),
                new SqliteParameter("@name", name.Trim()),
                new SqliteParameter("@route", NormalizeRouteKey(routeKey)),
                new SqliteParameter("@project", projectId),
                new SqliteParameter("@validation", validationEnabled),
                new SqliteParameter("@floating", floatingEnabled),
                new SqliteParameter("@enabled", enabled),
                new SqliteParameter("@created", now),
                new SqliteParameter("@updated", now));
        }

        return id;
    }

    /// <summary>
    /// Applies the same checks as CreateProfile and leaves CreatedUtc untouched. An id that matches
    /// no row throws after the statement runs, so the caller learns that the profile is gone.
    /// </summary>
    public static void UpdateProfile(string profileId, string name, string routeKey, string projectId, bool validationEnabled, bool floatingEnabled, bool enabled)
    {
        if (string.IsNullOrEmpty(profileId))
        {
            throw new ArgumentException("The service profile is missing.");
        }

        ValidateProfileInput(name, routeKey, projectId, validationEnabled, floatingEnabled);
        EnsureSchema();
        RequireUsableProject(projectId);

        using (DataBase db = DBHelper.GetDataBase())
        {
            int affected = db.ExecuteNonQuery("UPDATE [LicensingServiceProfile] SET [Name] = @name, [RouteKey] = @route, [ProjectID] = @project, [ValidationEnabled] = @validation, [FloatingEnabled] = @floating, [Enabled] = @enabled, [UpdatedUtc] = @updated WHERE [ServiceProfileID] = @id",
                new SqliteParameter("@name", name.Trim()),
                new SqliteParameter("@route", NormalizeRouteKey(routeKey)),
                new SqliteParameter("@project", projectId),
                new SqliteParameter("@validation", validationEnabled),
                new SqliteParameter("@floating", floatingEnabled),
                new SqliteParameter("@enabled", enabled),
                new SqliteParameter("@updated", DateTime.UtcNow),
                new SqliteParameter("@id", profileId));
            if (affected != 1)
            {
                throw new InvalidOperationException("The service profile no longer exists.");
            }
        }
    }

    /// <summary>
    /// Deleting an unknown or null id does nothing. Legacy bindings are not touched.
    /// </summary>
    public static void DeleteProfile(string profileId)
    {
        EnsureSchema();
        using (DataBase db = DBHelper.GetDataBase())
        {
            db.ExecuteNonQuery("DELETE FROM [LicensingServiceProfile] WHERE [ServiceProfileID] = @id", new SqliteParameter("@id", profileId ?? string.Empty));
        }
    }

    /// <summary>
    /// Returns an empty string when the kind has no binding row.
    /// </summary>
    public static string GetLegacyProjectId(LicensingServiceKind serviceKind)
    {
        EnsureSchema();
        using (DataBase db = DBHelper.GetDataBase())
        {
            object value = db.ExecuteScalar("SELECT [ProjectID] FROM [LicensingServiceLegacyBinding] WHERE [ServiceKind] = @kind LIMIT 1", new SqliteParameter("@kind", GetKindName(serviceKind)));
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The project must exist and its file must resolve, or this throws before any write. INSERT OR
    /// REPLACE then overwrites whatever binding the kind already had.
    /// </summary>
    public static void SetLegacyProject(LicensingServiceKind serviceKind, string projectId)
    {
        EnsureSchema();
        RequireUsableProject(projectId);
        using (DataBase db = DBHelper.GetDataBase())
        {
            db.ExecuteNonQuery("INSERT OR REPLACE INTO [LicensingServiceLegacyBinding] ([ServiceKind], [ProjectID]) VALUES (@kind, @project)",
                new SqliteParameter("@kind", GetKindName(serviceKind)), new SqliteParameter("@project", projectId));
        }
    }

    /// <summary>
    /// Adds the profile rows and the legacy-binding rows that name the project; for example, 2
    /// profiles plus 1 binding gives 3, which returns true. An empty id returns false without
    /// opening the database.
    /// </summary>
    public static bool IsProjectReferenced(string projectId)
    {
        if (string.IsNullOrEmpty(projectId))
        {
            return false;
        }

        EnsureSchema();
        using (DataBase db = DBHelper.GetDataBase())
        {
            object value = db.ExecuteScalar("SELECT ((SELECT COUNT(*) FROM [LicensingServiceProfile] WHERE [ProjectID] = @project) + (SELECT COUNT(*) FROM [LicensingServiceLegacyBinding] WHERE [ProjectID] = @project))", new SqliteParameter("@project", projectId));
            return Convert.ToInt32(value, CultureInfo.InvariantCulture) > 0;
        }
    }

    /// <summary>
    /// Uses the caller's open connection. An empty projectId, as in the installation-project
    /// fallback, accepts any product. An empty productId is checked against the default project. An
    /// unknown product, or one whose ProjectID is NULL, returns false. An empty-string ProjectID
    /// counts as belonging to the default project. The final comparison is ordinal and
    /// case-sensitive.
    /// </summary>
    public static bool ProductBelongsToProject(DataBase db, string productId, string projectId)
    {
        if (db == null)
        {
            throw new ArgumentNullException("db");
        }

        if (string.IsNullOrEmpty(projectId))
        {
            return true;
        }

        string owningProjectId;
        if (string.IsNullOrEmpty(productId))
        {
            owningProjectId = FindDefaultProjectId(db);
        }
        else
        {
            object value = db.ExecuteScalar("SELECT [ProjectID] FROM [Product] WHERE [ProductID] = @product LIMIT 1", new SqliteParameter("@product", productId));
            if (value == null || value == DBNull.Value)
            {
                return false;
            }

            owningProjectId = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(owningProjectId))
            {
                owningProjectId = FindDefaultProjectId(db);
            }
        }

        return string.Equals(owningProjectId, projectId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Callers pass a key that is already normalized; COLLATE NOCASE matches the unique index in
    /// any case.
    /// </summary>
    private static LicensingServiceProfile GetProfileByRouteKey(string routeKey)
    {
        LicensingServiceProfile profile = null;
        using (DataBase db = DBHelper.GetDataBase())
        {
            db.ExecuteReader("SELECT s.[ServiceProfileID], s.[Name], s.[RouteKey], s.[ProjectID], s.[ValidationEnabled], s.[FloatingEnabled], s.[Enabled], p.[Name] AS [ProjectName] FROM [LicensingServiceProfile] s LEFT JOIN [Project] p ON p.[ProjectID] = s.[ProjectID] WHERE s.[RouteKey] = @route COLLATE NOCASE LIMIT 1", delegate (SqliteDataReader reader)
            {
                if (reader.Read())
                {
                    profile = ReadProfile(reader);
                }
            }, new SqliteParameter("@route", routeKey));
        }
        return profile;
    }

    /// <summary>
    /// Expects the ProjectName column from the LEFT JOIN used by every profile query; NULL there
    /// means the project row is gone.
    /// </summary>
    private static LicensingServiceProfile ReadProfile(SqliteDataReader reader)
    {
        return new LicensingServiceProfile
        {
            ServiceProfileId = Convert.ToString(reader["ServiceProfileID"], CultureInfo.InvariantCulture),
            Name = Convert.ToString(reader["Name"], CultureInfo.CurrentCulture),
            RouteKey = Convert.ToString(reader["RouteKey"], CultureInfo.InvariantCulture),
            ProjectId = Convert.ToString(reader["ProjectID"], CultureInfo.InvariantCulture),
            ProjectName = reader["ProjectName"] == DBNull.Value ? "(missing project)" : Convert.ToString(reader["ProjectName"], CultureInfo.CurrentCulture),
            ValidationEnabled = Convert.ToBoolean(reader["ValidationEnabled"], CultureInfo.InvariantCulture),
            FloatingEnabled = Convert.ToBoolean(reader["FloatingEnabled"], CultureInfo.InvariantCulture),
            Enabled = Convert.ToBoolean(reader["Enabled"], CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Returns null only when the project row is missing. A bad or absent project file throws from
    /// ResolveProjectFilePath. ProjectFilePath on the result is the absolute path, not the stored
    /// relative one.
    /// </summary>
    private static LicensingServiceContext BuildProjectContext(string projectId, string profileId, string routeKey, LicensingServiceKind serviceKind, bool legacy)
    {
        LicensingProjectOption project = GetProject(projectId);
        if (project == null)
        {
            return null;
        }

        return new LicensingServiceContext
        {
            ProfileId = profileId,
            RouteKey = routeKey,
            ProjectId = project.ProjectId,
            ProjectName = project.Name,
            ProjectFilePath = ResolveProjectFilePath(project.ProjectFilePath),
            ServiceKind = serviceKind,
            IsLegacyEndpoint = legacy
        };
    }

    /// <summary>
    /// Unlike GetProjects, this does not filter on the .ilproj extension; ResolveProjectFilePath
    /// enforces that later for callers that build a context.
    /// </summary>
    private static LicensingProjectOption GetProject(string projectId)
    {
        LicensingProjectOption project = null;
        using (DataBase db = DBHelper.GetDataBase())
        {
            db.ExecuteReader("SELECT [ProjectID], [Name], [ProjectFilePath] FROM [Project] WHERE [ProjectID] = @project LIMIT 1", delegate (SqliteDataReader reader)
            {
                if (reader.Read())
                {
                    string relativePath = Convert.ToString(reader["ProjectFilePath"], CultureInfo.CurrentCulture);
                    project = new LicensingProjectOption
                    {
                        ProjectId = Convert.ToString(reader["ProjectID"], CultureInfo.InvariantCulture),
                        Name = Convert.ToString(reader["Name"], CultureInfo.CurrentCulture),
                        ProjectFilePath = relativePath,
                        ProjectFileExists = IsProjectFileAvailable(relativePath)
                    };
                }
            }, new SqliteParameter("@project", projectId ?? string.Empty));
        }
        return project;
    }

    /// <summary>
    /// Throws for a missing row. It also lets the file-check exceptions from ResolveProjectFilePath
    /// propagate. The resolved path is discarded because only the checks matter here.
    /// </summary>
    private static void RequireUsableProject(string projectId)
    {
        LicensingProjectOption project = GetProject(projectId);
        if (project == null)
        {
            throw new InvalidOperationException("Please select an existing project.");
        }

        ResolveProjectFilePath(project.ProjectFilePath);
    }

    /// <summary>
    /// Turns every failure ResolveProjectFilePath can raise into false. FileNotFoundException is
    /// caught by the IOException branch.
    /// </summary>
    internal static bool IsProjectFileAvailable(string relativePath)
    {
        try
        {
            ResolveProjectFilePath(relativePath);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The path must be non-blank and relative, end in .ilproj, resolve inside App_Data, and name
    /// an existing file. With App_Data at C:\site\App_Data, "projects\a.ilproj" becomes
    /// C:\site\App_Data\projects\a.ilproj and passes, while "..\web.ilproj" resolves to
    /// C:\site\web.ilproj and fails the prefix check.
    /// </summary>
    private static string ResolveProjectFilePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
        {
            throw new InvalidOperationException("The selected project's ProjectFilePath is invalid.");
        }

        if (!string.Equals(Path.GetExtension(relativePath), ".ilproj", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The selected project must reference an .ilproj file.");
        }

        string appData = Path.GetFullPath(InstallationSettings.GetAppDataDirectory());
        // GetFullPath collapses ".." segments, so the containment check sees the real target.
        string fullPath = Path.GetFullPath(Path.Combine(appData, relativePath));
        // A trailing separator on the root stops a sibling folder such as App_Data2 from passing
        // as being inside App_Data.
        string normalizedRoot = appData.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The selected project's file must be inside App_Data.");
        }

        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("The selected project's .ilproj file does not exist.");
        }

        return fullPath;
    }

    private static void SeedLegacyBindings(DataBase db)
    {
        // With an empty Project table there is no default, so nothing is seeded and ResolveLegacy
        // falls through to the installation settings.
        string defaultProjectId = FindDefaultProjectId(db);
        if (string.IsNullOrEmpty(defaultProjectId))
        {
            return;
        }

        foreach (LicensingServiceKind serviceKind in new[] { LicensingServiceKind.Validation, LicensingServiceKind.Floating })
        {
            // Binds both kinds to the default project unless a binding already exists, so an
            // administrator's choice set through SetLegacyProject is kept.
            db.ExecuteNonQuery("INSERT OR IGNORE INTO [LicensingServiceLegacyBinding] ([ServiceKind], [ProjectID]) VALUES (@kind, @project)", new SqliteParameter("@kind", GetKindName(serviceKind)), new SqliteParameter("@project", defaultProjectId));
        }
    }

    /// <summary>
    /// Ranks rows whose ProjectFilePath equals the installation's ProjectFileName first, then rows
    /// with IsDefault = 1, then the rest, breaking ties by ProjectID. Any non-empty Project table
    /// therefore yields an id. When the settings fail to load, the comparison uses an empty name.
    /// An empty Project table returns an empty string.
    /// </summary>
    private static string FindDefaultProjectId(DataBase db)
    {
        InstallationSettings settings;
        string error;
        string expectedFile = InstallationSettings.TryLoad(out settings, out error) && settings != null ? settings.ProjectFileName : string.Empty;
        object value = db.ExecuteScalar("SELECT [ProjectID] FROM [Project] ORDER BY CASE WHEN [ProjectFilePath] = @file THEN 0 WHEN [IsDefault] = 1 THEN 1 ELSE 2 END, [ProjectID] LIMIT 1", new SqliteParameter("@file", expectedFile));
        return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Checks format only; whether the project exists is left to RequireUsableProject. The trimmed
    /// name must have 1 to 128 characters and no control characters. The normalized route key must
    /// match the pattern, projectId must be non-empty, and at least one service kind must be
    /// enabled.
    /// </summary>
    private static void ValidateProfileInput(string name, string routeKey, string projectId, bool validationEnabled, bool floatingEnabled)
    {
        name = (name ?? string.Empty).Trim();
        if (name.Length == 0 || name.Length > 128)
        {
            throw new ArgumentException("The profile name must contain 1 to 128 characters.");
        }
        foreach (char c in name)
        {
            if (char.IsControl(c))
            {
                throw new ArgumentException("The profile name cannot contain control characters.");
            }
        }
        routeKey = NormalizeRouteKey(routeKey);
        if (!IsValidRouteKey(routeKey))
        {
            throw new ArgumentException("The URL name must contain 1 to 64 lowercase letters, digits or hyphens and must start with a letter or digit.");
        }
        if (string.IsNullOrEmpty(projectId))
        {
            throw new ArgumentException("Please select a project.");
        }
        if (!validationEnabled && !floatingEnabled)
        {
            throw new ArgumentException("Enable Validation, Floating License, or both.");
        }
    }

    private static bool IsValidRouteKey(string value)
    {
        return !string.IsNullOrEmpty(value) && RouteKeyPattern.IsMatch(value);
    }

    /// <summary>
    /// Null becomes empty, then the value is trimmed and lowercased without regard to culture: "
    /// Acme " becomes "acme". An empty result then fails IsValidRouteKey.
    /// </summary>
    public static string NormalizeRouteKey(string value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Every kind other than Floating is stored as "Validation".
    /// </summary>
    private static string GetKindName(LicensingServiceKind serviceKind)
    {
        return serviceKind == LicensingServiceKind.Floating ? "Floating" : "Validation";
    }
}

/// <summary>
/// A write-only stream that keeps every byte in memory. Nothing reaches the sink until Dispose,
/// which is why Flush does nothing and Length and Position report only the buffered data.
/// </summary>
public sealed class ServiceWsdlAddressFilter : Stream
{
    private readonly Stream _sink;
    private readonly MemoryStream _buffer = new MemoryStream();
    private readonly string _physicalAddress;
    private readonly string _virtualAddress;
    private readonly Encoding _encoding;
    /// <summary>
    /// Makes sure the rewritten body goes to the sink only once, even if Dispose is called
    /// repeatedly.
    /// </summary>
    private bool _completed;

    public ServiceWsdlAddressFilter(Stream sink, string physicalAddress, string virtualAddress, Encoding encoding)
    {
        if (sink == null)
        {
            throw new ArgumentNullException("sink");
        }
        _sink = sink;
        _physicalAddress = physicalAddress ?? string.Empty;
        _virtualAddress = virtualAddress ?? string.Empty;
        // The same encoding both decodes the buffered bytes and encodes the rewritten text; it is
        // UTF-8 when none is given.
        _encoding = encoding ?? Encoding.UTF8;
    }

    public override bool CanRead { get { return false; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanWrite { get { return true; } }
    public override long Length { get { return _buffer.Length; } }
    public override long Position { get { return _buffer.Position; } set { throw new NotSupportedException(); } }

    public override void Write(byte[] buffer, int offset, int count)
    {
        _buffer.Write(buffer, offset, count);
    }

    public override void Flush()
    {
    }

    /// <summary>
    /// Decodes the whole buffer, swaps the addresses, re-encodes, then writes and flushes the sink
    /// without disposing it. On the finalizer path, when disposing is false, nothing is written.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !_completed)
        {
            _completed = true;
            string content = _encoding.GetString(_buffer.ToArray());
            content = ReplaceOrdinalIgnoreCase(content, _physicalAddress, _virtualAddress);
            byte[] output = _encoding.GetBytes(content);
            _sink.Write(output, 0, output.Length);
            _sink.Flush();
            _buffer.Dispose();
        }
        base.Dispose(disposing);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException();
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    private static string ReplaceOrdinalIgnoreCase(string value, string oldValue, string newValue)
    {
        if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(oldValue))
        {
            return value;
        }

        StringBuilder builder = new StringBuilder(value.Length);
        int start = 0;
        while (start < value.Length)
        {
            int index = value.IndexOf(oldValue, start, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                builder.Append(value, start, value.Length - start);
                break;
            }

            builder.Append(value, start, index - start);
            builder.Append(newValue);
            start = index + oldValue.Length;
        }
        return builder.ToString();
    }
}
