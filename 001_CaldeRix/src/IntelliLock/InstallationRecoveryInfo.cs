/*
 * Holds file names, a UTC creation time and a previous protection mode; the setters are internal,
 * so only this assembly fills them.
 */
namespace IntelliLock
{
    using System;

    public sealed class InstallationRecoveryInfo
    {
        public string DatabaseFileName { get; internal set; }
        public string ProjectFileName { get; internal set; }
        public string PepperFileName { get; internal set; }
        public DateTime CreatedUtc { get; internal set; }
        public InstallationProtectionMode PreviousProtectionMode { get; internal set; }
    }
}
