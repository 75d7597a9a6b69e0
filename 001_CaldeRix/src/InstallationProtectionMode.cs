/// <summary>
/// Defines how the database encryption key is derived.
/// </summary>
public enum InstallationProtectionMode
{
    /// <summary>
    /// Uses the ASP.NET Data Protection API (DPAPI-style).
    /// The database can only be opened on the same Windows user + machine.
    /// </summary>
    ServerBound,

    /// <summary>
    /// Uses an explicit secret key provided by the caller.
    /// The database can be moved between machines as long as the same key is supplied.
    /// </summary>
    Portable
}
