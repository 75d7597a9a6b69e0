/// <summary>
/// Classifies a database as current, classic legacy, or unsupported.
/// </summary>
public enum IntelliLockDatabaseKind
{
    Current,
    ClassicLegacy,
    Unsupported
}
