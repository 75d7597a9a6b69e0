using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

/// <summary>
/// Identifies an uploaded database before it is attached to the live data layer.
/// </summary>
public enum IntelliLockDatabaseKind
{
    Unsupported = 1,
    Current = 0,
    ClassicLegacy = 2
}

/// <summary>
/// Immutable result of inspecting an uploaded SQLite database.
/// </summary>
public sealed class IntelliLockDatabaseInspection
{
    public IntelliLockDatabaseInspection(
        IntelliLockDatabaseKind kind,
        int schemaVersion,
        bool hasVersionMetadata,
        string pepperFingerprint,
        string problem)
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
