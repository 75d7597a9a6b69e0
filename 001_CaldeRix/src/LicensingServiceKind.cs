/// <summary>
/// Classifies how a database is being used by the shared web layer.
/// </summary>
public enum LicensingServiceKind
{
    /// <summary>
    /// The database is serving classic license activation / validation.
    /// </summary>
    Validation,

    /// <summary>
    /// The database is serving floating-license handling.
    /// </summary>
    Floating
}
