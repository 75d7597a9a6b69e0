/*
 * Holds results of inspecting and upgrading the database. The inspection object cannot be changed
 * from outside once built and stores null fingerprint or problem text as empty strings. The
 * upgrade result counts linked and unresolved floating licenses and removed tracking rows, and
 * only unresolved licenses count as warnings.
 */
using System.Globalization;
using CaldeRix;
using Microsoft.Data.Sqlite;

public sealed class IntelliLockDatabaseInspection
{
	/// <summary>
	/// Internal, so only code in the same assembly creates these objects.
	/// </summary>
	internal IntelliLockDatabaseInspection(IntelliLockDatabaseKind kind, int schemaVersion, bool hasVersionMetadata, string pepperFingerprint, string problem)
	{
		Kind = kind;
		SchemaVersion = schemaVersion;
		HasVersionMetadata = hasVersionMetadata;
		PepperFingerprint = pepperFingerprint ?? string.Empty;
		Problem = problem ?? string.Empty;
	}

	public IntelliLockDatabaseKind Kind { get; private set; }
	public int SchemaVersion { get; private set; }
	public bool HasVersionMetadata { get; private set; }
	public string PepperFingerprint { get; private set; }
	public string Problem { get; private set; }
}

public sealed class DatabaseSchemaUpgradeResult
{
	public int LinkedFloatingLicenses { get; internal set; }
	public int UnresolvedFloatingLicenses { get; internal set; }
	public int RemovedLegacyTrackingRows { get; internal set; }

	public bool HasWarnings
	{
		get { return UnresolvedFloatingLicenses > 0; }
	}

	public string GetWarningSummary()
	{
		if (!HasWarnings)
		{
			return string.Empty;
		}
		// With 1 unresolved license the singular sentence is used; with 3 the text reads "3
		// floating licenses could not be linked to unique licenses." followed by the review hint.
		return UnresolvedFloatingLicenses.ToString(CultureInfo.InvariantCulture) + (UnresolvedFloatingLicenses == 1
			? " floating license could not be linked to a unique license."
			: " floating licenses could not be linked to unique licenses.") +
			" Review Floating Licenses and System Health.";
	}
}
