using System;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>
/// Conservatively removes stranded maintenance artefacts from the logical data boundary.
/// The method never searches outside the supplied App_Data folder and never removes SQLite's
/// production/database protection files.
/// </summary>
public static class DatabaseTemporaryFileCleanup
{
    private static readonly Regex TemporaryName = new Regex(
        @"^.+\.(download|import|legacy-import|merge-upload|merge-working|rebuild|crypto-migration)\.[0-9a-f]{32}\.tmp$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Deletes only recognized application temporary `.tmp` files at least <paramref name="minimumAge"/>
    /// old (never less than 10 minutes), plus any matching `.tmp-wal` or `.tmp-shm` file.
    /// </summary>
    public static int DeleteStaleFiles(string appDataDirectory, TimeSpan minimumAge)
    {
        if (string.IsNullOrWhiteSpace(appDataDirectory))
        {
            throw new ArgumentException("The App_Data directory is empty.", "appDataDirectory");
        }
        if (minimumAge < TimeSpan.FromMinutes(10d))
        {
            throw new ArgumentOutOfRangeException("minimumAge");
        }

        var fullDirectory = Path.GetFullPath(appDataDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!Directory.Exists(fullDirectory))
        {
            return 0;
        }

        int deletedCount = 0;
        var cutoffUtc = DateTime.UtcNow.Subtract(minimumAge);
        foreach (var path in Directory.GetFiles(fullDirectory, "*.tmp", SearchOption.TopDirectoryOnly))
        {
            var fullPath = Path.GetFullPath(path);
            if (!string.Equals(Path.GetDirectoryName(fullPath), fullDirectory, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var fileName = Path.GetFileName(fullPath);
            if (!TemporaryName.IsMatch(fileName))
            {
                continue;
            }

            // A recent artefact may belong to an active transaction. The retention window is an
            // intentional guardrail against removing a file that is still open elsewhere.
            if (File.GetLastWriteTimeUtc(fullPath) > cutoffUtc)
            {
                continue;
            }

            if (TryDelete(fullPath))
            {
                deletedCount++;
            }

            TryDelete(fullPath + "-wal");
            TryDelete(fullPath + "-shm");
        }

        return deletedCount;
    }

    private static bool TryDelete(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }
            File.Delete(path);
            return true;
        }
        catch
        {
            // SQLite, an antivirus process or a concurrent backup may still own the file. A
            // skipped cleanup is preferable to making a destructive service call fail.
            return false;
        }
    }
}
