/// <summary>
/// Two severity levels for system health findings: warning and error.
/// </summary>
public enum SystemHealthSeverity
{
    Warning,
    Error
}
