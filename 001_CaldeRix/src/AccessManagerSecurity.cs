/*
 * Keeps the AccessManager table and its account rows in step with the security features. On first
 * use it adds any missing columns, fills default step and stamp values, adds a case-insensitive
 * unique index on user names and encrypts any clear authenticator secrets. Every public entry
 * point that touches the database calls EnsureSchema first, so this upgrade runs before the first
 * read, and InvalidateSchema makes it run again. Passwords are stored either as a prefixed hash or
 * as legacy plain text, and VerifyPassword picks its path from the prefix. A one-time code is
 * consumed by moving LastAuthenticatorStep forward with a conditional UPDATE, and a purge limited
 * to one run a minute resets old steps to -1.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using CaldeRix;
using Microsoft.Data.Sqlite;

/// <summary>
/// Manages AccessManager schema evolution and password migration.
/// </summary>
public static class AccessManagerSecurity
{
	#region "Constants & Fields"

	/// <summary>
	/// Marks stored passwords that hold an EncryptionHelper hash; any value without this exact,
	/// case-sensitive prefix is treated as legacy plain text.
	/// </summary>
	public const string StoredPasswordHashPrefix = "securehash:";

	private const string PasswordChangeColumn = "MustChangePassword";
	private const string AuthenticatorColumn = "Authenticator";
	private const string AuthenticatorKeyColumn = "AuthenticatorKey";
	private const string LastAuthenticatorStepColumn = "LastAuthenticatorStep";
	private const string SecurityStampColumn = "SecurityStamp";

	/// <summary>
	/// Guards the one-time schema upgrade; _schemaReady is read outside the lock as a fast path and
	/// checked again inside, so concurrent first callers run the upgrade only once.
	/// </summary>
	private static readonly object SchemaSync = new object();

	private static bool _schemaReady;
	/// <summary>
	/// UTC tick count of the last purge that ran; zero means none has run yet, and it is only read
	/// and written through Interlocked.
	/// </summary>
	private static long _lastAuthenticatorPurgeTicks;

	#endregion

	#region "Public Methods and Subroutines"
	
	/// <summary>
	/// Runs the upgrade once per process until InvalidateSchema is called; if an exception escapes,
	/// _schemaReady stays false and the next call retries the whole sequence.
	/// </summary>
	public static void EnsureSchema()
	{
		if (_schemaReady)
		{
			return;
		}

		lock (SchemaSync)
		{
			if (_schemaReady)
			{
				return;
			}

			using (var db = DBHelper.GetDataBase())
			{
				bool hasPasswordChange = false;
				bool hasAuthenticator = false;
				bool hasAuthenticatorKey = false;
				bool hasLastAuthenticatorStep = false;
				bool hasSecurityStamp = false;

				// Names are matched ignoring case, so a column that differs only in letter case
				// counts as present and is not added again.
				foreach (var column in db.GetColumns("AccessManager"))
				{
					if (string.Equals(column.Name, PasswordChangeColumn, StringComparison.OrdinalIgnoreCase))
					{
						hasPasswordChange = true;
					}
					else if (string.Equals(column.Name, AuthenticatorColumn, StringComparison.OrdinalIgnoreCase))
					{
						hasAuthenticator = true;
					}
					else if (string.Equals(column.Name, AuthenticatorKeyColumn, StringComparison.OrdinalIgnoreCase))
					{
						hasAuthenticatorKey = true;
					}
					else if (string.Equals(column.Name, LastAuthenticatorStepColumn, StringComparison.OrdinalIgnoreCase))
					{
						hasLastAuthenticatorStep = true;
					}
					else if (string.Equals(column.Name, SecurityStampColumn, StringComparison.OrdinalIgnoreCase))
					{
						hasSecurityStamp = true;
					}
				}

				if (!hasAuthenticator)
				{
					db.AddColumnToTable("AccessManager", new ILDBColumn(AuthenticatorColumn, ColumnType.BOOLEAN));
				}

				if (!hasAuthenticatorKey)
				{
					db.AddColumnToTable("AccessManager", new ILDBColumn(AuthenticatorKeyColumn, ColumnType.TEXT));
				}

				if (!hasPasswordChange)
				{
					db.AddColumnToTable("AccessManager", new ILDBColumn(PasswordChangeColumn, ColumnType.BOOLEAN));
				}
				if (!hasLastAuthenticatorStep)
				{
					db.AddColumnToTable("AccessManager", new ILDBColumn(LastAuthenticatorStepColumn, ColumnType.INTEGER));
				}
				// Runs on every upgrade, not only when the column was just added, so rows with a
				// NULL step get -1, which is below any real time step and lets
				// TryConsumeAuthenticatorCode accept their first code.
				db.ExecuteNonQuery("UPDATE [AccessManager] SET [LastAuthenticatorStep]=-1 WHERE [LastAuthenticatorStep] IS NULL");
				if (!hasSecurityStamp)
				{
					db.AddColumnToTable("AccessManager", new ILDBColumn(SecurityStampColumn, ColumnType.TEXT));
				}
				// Gives every row with a missing or blank stamp its own 64-character lowercase hex
				// value from 32 random bytes, the same format CreateSecurityStamp produces.
				db.ExecuteNonQuery("UPDATE [AccessManager] SET [SecurityStamp]=lower(hex(randomblob(32))) WHERE TRIM(COALESCE([SecurityStamp], ''))='' ");

				try
				{
					// NOCASE makes the index enforce the same case-insensitive uniqueness that
					// ValidateUserName checks.
					db.ExecuteNonQuery("CREATE UNIQUE INDEX IF NOT EXISTS [IX_AccessManager_UserName] ON [AccessManager] ([UserName] COLLATE NOCASE)");
				}
				catch (SqliteException)
				{
					// An existing database may already contain duplicate users.
				}

				DatabaseSchemaManager.EnsureCurrentVersion(db);

				var accessManager = new CaldeRix.AccessManager(db);
				// Clear secrets are gathered first and encrypted afterwards; Save is skipped when
				// nothing needed encryption, so a table holding only protected or empty keys is
				// not rewritten.
				var authenticatorAccountsToProtect = new List<AccessManagerItem>();
				foreach (var item in accessManager)
				{
					if (!string.IsNullOrEmpty(item.AuthenticatorKey) && !AuthenticatorSecretProtector.IsProtected(item.AuthenticatorKey))
					{
						authenticatorAccountsToProtect.Add(item);
					}
				}
				foreach (var item in authenticatorAccountsToProtect)
				{
					item.AuthenticatorKey = AuthenticatorSecretProtector.Protect(item.AuthenticatorKey);
				}
				if (authenticatorAccountsToProtect.Count > 0)
				{
					accessManager.Save();
				}
			}

			// Set only after every step above succeeded and while the lock is held, so later
			// callers leave at the first check.
			_schemaReady = true;
		}
	}

	/// <summary>
	/// Takes the same lock so it cannot interleave with an upgrade in progress; the next
	/// EnsureSchema call repeats the checks, each of which only acts on what is missing.
	/// </summary>
	public static void InvalidateSchema()
	{
		lock (SchemaSync)
		{
			_schemaReady = false;
		}
	}

	/// <summary>
	/// Returns null when the name is acceptable, otherwise a message for the user. The name is
	/// trimmed before every check, so "  alice " is measured as 5 characters and compared as
	/// "alice".
	/// </summary>
	public static string ValidateUserName(string userName, string excludedAccessId)
	{
		EnsureSchema();

		userName = (userName ?? string.Empty).Trim();
		if (userName.Length == 0)
		{
			return "Enter a username.";
		}
		if (userName.Length > 128)
		{
			return "The username cannot contain more than 128 characters.";
		}

		foreach (char character in userName)
		{
			if (char.IsControl(character))
			{
				return "The username cannot contain control characters.";
			}
		}

		using (var db = DBHelper.GetDataBase())
		{
			// Counts other accounts with the same name, ignoring case; excluding excludedAccessId
			// lets an edited account keep its own name, and a null id is compared as an empty
			// string.
			int duplicateCount = Convert.ToInt32(db.ExecuteScalar(
				"SELECT COUNT(*) FROM [AccessManager] WHERE [UserName] = @userName COLLATE NOCASE AND [AccessID] <> @accessId",
				new SqliteParameter("@userName", userName),
				new SqliteParameter("@accessId", excludedAccessId ?? string.Empty)));
			if (duplicateCount > 0)
			{
				return "This username is already in use.";
			}
		}

		return null;
	}

	/// <summary>
	/// True only when all six permission flags are set; a null item never counts as an
	/// administrator.
	/// </summary>
	public static bool IsFullAdministrator(AccessManagerItem item)
	{
		return item != null &&
			item.AddRecords && item.EditRecords && item.DeleteRecords &&
			item.AccessToAccessManager && item.AccessToDatabaseManager && item.AccessToTableEditor;
	}

	/// <summary>
	/// Loads every account and counts those that IsFullAdministrator accepts; the result is 0 for
	/// an empty table.
	/// </summary>
	public static int CountFullAdministrators()
	{
		EnsureSchema();
		int count = 0;
		using (var db = DBHelper.GetDataBase())
		{
			foreach (var item in new CaldeRix.AccessManager(db))
			{
				if (IsFullAdministrator(item))
				{
					count++;
				}
			}
		}
		return count;
	}

	/// <summary>
	/// Returns false when either value is null. A prefixed value is checked by EncryptionHelper
	/// against the hash after the prefix; any other value is compared as UTF-8 plain text.
	/// </summary>
	public static bool VerifyPassword(string storedPassword, string providedPassword)
	{
		if (storedPassword == null || providedPassword == null)
		{
			return false;
		}

		if (IsStoredPasswordHash(storedPassword))
		{
			return EncryptionHelper.VerifyPassword(
				providedPassword,
				storedPassword.Substring(StoredPasswordHashPrefix.Length));
		}

		// Legacy plaintext records are compared in constant time.
		byte[] expected = Encoding.UTF8.GetBytes(storedPassword);
		byte[] provided = Encoding.UTF8.GetBytes(providedPassword);
		try
		{
			// A length mismatch makes the difference nonzero from the start, and the loop runs to
			// the longer length with zero padding, so the running time does not depend on where
			// the first mismatch falls. Example: stored "ab" against "ab" plus a zero character
			// matches at every position, but 2 XOR 3 is 1, so the result is false.
			int difference = expected.Length ^ provided.Length;
			int maxLength = Math.Max(expected.Length, provided.Length);
			for (int i = 0; i < maxLength; i++)
			{
				byte lhs = i < expected.Length ? expected[i] : (byte)0;
				byte rhs = i < provided.Length ? provided[i] : (byte)0;
				difference |= lhs ^ rhs;
			}
			return difference == 0;
		}
		finally
		{
			// The UTF-8 copies of both passwords are wiped whether the comparison returns or
			// throws.
			Array.Clear(expected, 0, expected.Length);
			Array.Clear(provided, 0, provided.Length);
		}
	}

	/// <summary>
	/// Adds the prefix to EncryptionHelper's hash so that VerifyPassword and
	/// StoredPasswordNeedsRehash recognize the value later.
	/// </summary>
	public static string CreateStoredPasswordHash(string password)
	{
		return StoredPasswordHashPrefix + EncryptionHelper.HashPassword(password);
	}

	/// <summary>
	/// Same as the overload above but passes the pepper to EncryptionHelper; the stored prefix is
	/// identical for both overloads.
	/// </summary>
	public static string CreateStoredPasswordHash(string password, byte[] pepper)
	{
		return StoredPasswordHashPrefix + EncryptionHelper.HashPassword(password, pepper);
	}

	public static bool IsStoredPasswordHash(string storedPassword)
	{
		return !string.IsNullOrEmpty(storedPassword) &&
			storedPassword.StartsWith(StoredPasswordHashPrefix, StringComparison.Ordinal);
	}

	/// <summary>
	/// Legacy plain text always needs rehashing; for a prefixed value EncryptionHelper decides from
	/// the part after the prefix. The short-circuit means Substring never runs on a null or
	/// unprefixed value.
	/// </summary>
	public static bool StoredPasswordNeedsRehash(string storedPassword)
	{
		return !IsStoredPasswordHash(storedPassword)
			|| EncryptionHelper.NeedsRehash(storedPassword.Substring(StoredPasswordHashPrefix.Length));
	}

	/// <summary>
	/// Returns 64 lowercase hex characters built from 32 random bytes; the byte buffer is cleared
	/// before returning, but the returned string is not.
	/// </summary>
	public static string CreateSecurityStamp()
	{
		byte[] bytes = new byte[32];
		try
		{
			using (var generator = RandomNumberGenerator.Create())
			{
				generator.GetBytes(bytes);
			}
			return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
		}
		finally
		{
			Array.Clear(bytes, 0, bytes.Length);
		}
	}

	/// <summary>
	/// Only changes the in-memory item; the caller must save it for the new stamp to be stored.
	/// </summary>
	public static void RotateSecurityStamp(AccessManagerItem item)
	{
		if (item == null)
		{
			throw new ArgumentNullException("item");
		}
		item.SecurityStamp = CreateSecurityStamp();
	}

	/// <summary>
	/// Opens the database given by the arguments rather than the installation default, and gives
	/// every row a fresh random stamp whatever its current value.
	/// </summary>
	public static void RotateAllSecurityStamps(string databasePath, string password)
	{
		using (var db = new DataBase(databasePath, password))
		{
			db.ExecuteNonQuery("UPDATE [AccessManager] SET [SecurityStamp]=lower(hex(randomblob(32)))");
		}
	}

	/// <summary>
	/// Returns true only when the code matches a time step later than the account's last accepted
	/// step and this call is the one that records it. The secret and step are read on one
	/// connection, the code is checked with no connection open, and the step is then written
	/// through a separate connection.
	/// </summary>
	public static bool TryConsumeAuthenticatorCode(string accessId, string suppliedCode)
	{
		EnsureSchema();
		if (string.IsNullOrEmpty(accessId))
		{
			return false;
		}

		string secret;
		long lastStep;
		using (var db = DBHelper.GetDataBase())
		{
			var accessManager = new CaldeRix.AccessManager(db);
			var item = accessManager.GetById(accessId);
			if (item == null || !item.Authenticator || string.IsNullOrEmpty(item.AuthenticatorKey))
			{
				return false;
			}
			secret = item.AuthenticatorKey;
			lastStep = item.LastAuthenticatorStep;
		}

		long matchedStep;
		// A step equal to or below lastStep is treated as reuse: with lastStep 1000, a code for
		// step 1000 is refused and one for step 1001 is accepted.
		if (!AuthenticatorSecurity.TryVerifyCode(secret, suppliedCode, out matchedStep) || matchedStep <= lastStep)
		{
			return false;
		}

		var settings = InstallationSettings.Current;
		using (var connection = new SqliteConnection(DBHelper.GenerateConnectionString(settings.DatabaseFileName, settings.DatabasePassword)))
		{
			connection.Open();
			using (var command = connection.CreateCommand())
			{
				// The WHERE clause repeats the step, enabled-flag and secret checks inside the
				// database. If two requests race with the same code, or the account's key or flag
				// changed after it was read, at most one UPDATE affects the row and only that
				// caller gets true.
				command.CommandText = "UPDATE [AccessManager] SET [LastAuthenticatorStep]=@step WHERE [AccessID]=@accessId AND [Authenticator]=1 AND COALESCE([LastAuthenticatorStep], -1) < @step AND [AuthenticatorKey]=@secret";
				command.Parameters.AddWithValue("@step", matchedStep);
				command.Parameters.AddWithValue("@accessId", accessId);
				command.Parameters.AddWithValue("@secret", secret);
				return command.ExecuteNonQuery() == 1;
			}
		}
	}

	/// <summary>
	/// Runs at most once a minute per process: the first call, with ticks at 0, always runs, and
	/// later calls return early until a minute has passed.
	/// </summary>
	public static void PurgeExpiredAuthenticatorSteps()
	{
		EnsureSchema();
		long now = DateTime.UtcNow.Ticks;
		long previous = System.Threading.Interlocked.Read(ref _lastAuthenticatorPurgeTicks);
		if (previous != 0 && now - previous < TimeSpan.FromMinutes(1).Ticks)
		{
			return;
		}
		// CompareExchange claims the run; if another thread changed the value after it was read,
		// this call returns and leaves the purge to that thread.
		if (System.Threading.Interlocked.CompareExchange(ref _lastAuthenticatorPurgeTicks, now, previous) != previous)
		{
			return;
		}

		// Steps at least two 30-second intervals old are no longer accepted by any generated code.
		long oldestRelevantStep = AuthenticatorSecurity.GetCurrentTimeStep() - 2L;
		using (var db = DBHelper.GetDataBase())
		{
			// Rows already at -1 are left alone, and only steps below the current step minus two
			// are reset; at step 5000, steps 0 to 4997 become -1.
			db.ExecuteNonQuery(
				"UPDATE [AccessManager] SET [LastAuthenticatorStep]=-1 WHERE [LastAuthenticatorStep] >= 0 AND [LastAuthenticatorStep] < @oldestRelevantStep",
				new SqliteParameter("@oldestRelevantStep", oldestRelevantStep));
		}
	}
	#endregion
}
