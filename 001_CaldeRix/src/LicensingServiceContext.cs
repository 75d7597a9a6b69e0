/// <summary>
/// The project and service kind that one licensing service request runs for.
/// </summary>
public sealed class LicensingServiceContext
{
    public string ProfileId { get; set; }
    public string RouteKey { get; set; }
    public string ProjectId { get; set; }
    public string ProjectName { get; set; }
    public string ProjectFilePath { get; set; }
    public LicensingServiceKind ServiceKind { get; set; }
    public bool IsLegacyEndpoint { get; set; }
}

/// <summary>
/// A stored service endpoint profile that routes a key to one project.
/// </summary>
public sealed class LicensingServiceProfile
{
    public string ServiceProfileId { get; set; }
    public string Name { get; set; }
    public string RouteKey { get; set; }
    public string ProjectId { get; set; }
    public string ProjectName { get; set; }
    public bool ValidationEnabled { get; set; }
    public bool FloatingEnabled { get; set; }
    public bool Enabled { get; set; }
}

/// <summary>
/// A project that a service endpoint profile can be bound to.
/// </summary>
public sealed class LicensingProjectOption
{
    public string ProjectId { get; set; }
    public string Name { get; set; }
    public string ProjectFilePath { get; set; }
    public bool ProjectFileExists { get; set; }
}
