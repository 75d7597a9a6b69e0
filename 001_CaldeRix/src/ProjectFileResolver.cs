using System;
using System.IO;

/// <summary>
/// Tells whether a project's file can be used for license generation.
/// </summary>
public static class ProjectFileResolver
{
    /// <summary>
    /// True when the path is relative, names an .ilproj or .nrproj file, stays inside App_Data
    /// and the file exists.
    /// </summary>
    public static bool IsAvailableForLicenseGeneration(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
        {
            return false;
        }

        string extension = Path.GetExtension(relativePath);
        if (!string.Equals(extension, ".ilproj", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(extension, ".nrproj", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string dataDirectory = Path.GetFullPath(InstallationSettings.GetAppDataDirectory())
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string fullPath = Path.GetFullPath(Path.Combine(dataDirectory, relativePath));
        return fullPath.StartsWith(dataDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
            File.Exists(fullPath);
    }
}
