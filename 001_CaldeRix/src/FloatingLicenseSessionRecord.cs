using System;
using System.Collections.Generic;

/// <summary>
/// One active seat stored by the local Floating service.
/// </summary>
public sealed class FloatingLicenseSessionRecord
{
    public string UniqueInstanceID { get; internal set; }
    public string HardwareID { get; internal set; }
    public string FloatingLicenseID { get; internal set; }
    public DateTime LatestPingUtc { get; internal set; }
    public string IPAddress { get; internal set; }
    public string ComputerName { get; internal set; }
    public string UserName { get; internal set; }
}

/// <summary>
/// Read-only view of the local Floating database.
/// </summary>
public sealed class FloatingLicenseSessionSnapshot
{
    internal FloatingLicenseSessionSnapshot()
    {
        Sessions = new List<FloatingLicenseSessionRecord>();
    }

    public bool DatabaseExists { get; internal set; }
    public int RemovedExpiredCount { get; internal set; }
    public IList<FloatingLicenseSessionRecord> Sessions { get; private set; }
}

/// <summary>
/// Result of a seat request against the active roster.
/// </summary>
public sealed class FloatingLicenseAcquireResult
{
    public bool Granted { get; internal set; }
    public bool LimitReached { get; internal set; }
}
