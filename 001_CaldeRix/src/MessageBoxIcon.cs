/// <summary>
/// Icon choices for a message box: none, info, success, warning, error.
/// </summary>
public enum MessageBoxIcon
{
    None,
    Info,
    Success,
    Warning,
    Error
}
