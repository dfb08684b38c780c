/*
 * Measures free disk space, deletes regenerable files and recognises disk-full errors, so that
 * sync and compaction can stop early with a readable message. CleanupLabTempFiles runs three
 * passes and returns their combined count: prefixed files in the system temp folder, oversized
 * logs under the app folder, and old database archives. Each pass returns 0 when its folder is
 * missing and skips any file it cannot touch. AppSession uses IsCriticallyLowSpace and
 * IsDiskFullError around compaction and sync.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace Valnoro.Desktop.Services;

/// <summary>
/// Keeps Valnoro away from low-disk failures during a live clinical shift.
/// Cleanup only touches app temp/preview files, oversized logs and old database archives — never the live database or config.
/// </summary>
internal static class DiskMaintenance
{
    /// <summary>
    /// Files in the temp folder are deleted only when their names start with one of these prefixes,
    /// compared case-insensitively.
    /// </summary>
    private static readonly string[] TempPrefixes =
    [
        "lab-preview-",
        "lab-editor-",
        "lab-print-",
    ];

    /// <summary>
    /// Returns -1 for "unknown": when the path has no root or DriveInfo fails. Callers treat -1 as
    /// not low.
    /// </summary>
    public static long GetAvailableBytes(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root))
                return -1;
            return new DriveInfo(root).AvailableFreeSpace;
        }
        catch
        {
            return -1;
        }
    }

    public static string FormatBytes(long bytes)
    {
        if (bytes < 0) return "unknown";
        // Uses binary units: 1,073,741,824 bytes or more shows GB with up to two decimals,
        // otherwise whole MB. For example, 157,286,400 gives "150 MB free".
        if (bytes >= 1_073_741_824)
            return $"{bytes / 1_073_741_824.0:0.##} GB free";
        return $"{bytes / 1_048_576.0:0} MB free";
    }

    /// <summary>Remove generated preview/temp files, oversized logs and week-old database archives. Never deletes the live lab database or API config.</summary>
    public static int CleanupLabTempFiles()
    {
        var removed = PurgeFolder(Path.GetTempPath());
        var labRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Valnoro");
        removed += TruncateLargeLogs(labRoot);
        removed += PurgeArchivedDatabases(labRoot);
        return removed;
    }

    private static int PurgeFolder(string folder)
    {
        var removed = 0;
        if (!Directory.Exists(folder))
            return 0;

        try
        {
            // Only the top level of the temp folder is scanned; subfolders are not searched.
            foreach (var path in Directory.EnumerateFiles(folder))
            {
                var name = Path.GetFileName(path);
                if (!TempPrefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                    continue;

                try
                {
                    File.Delete(path);
                    removed++;
                }
                catch
                {
                    // In use or permission; skip.
                }
            }
        }
        catch
        {
            // Temp enumeration failed.
        }

        return removed;
    }

    private static int TruncateLargeLogs(string labRoot)
    {
        var logDir = Path.Combine(labRoot, "logs");
        if (!Directory.Exists(logDir))
            return 0;

        var n = 0;
        try
        {
            foreach (var path in Directory.EnumerateFiles(logDir, "*.log"))
            {
                try
                {
                    // Logs over 512,000 bytes are emptied in place rather than deleted, so the
                    // file itself remains.
                    if (new FileInfo(path).Length <= 512_000)
                        continue;
                    File.WriteAllText(path, "");
                    n++;
                }
                catch
                {
                    // skip
                }
            }
        }
        catch
        {
            // skip
        }

        return n;
    }

    private static int PurgeArchivedDatabases(string labRoot)
    {
        var labsDir = Path.Combine(labRoot, "labs");
        if (!Directory.Exists(labsDir))
            return 0;

        var n = 0;
        // Archives named local.db….legacy-{ticks} in any subfolder of "labs" are removed once last
        // written more than 7 days ago. The live local.db never matches.
        var cutoff = DateTime.UtcNow.AddDays(-7);
        try
        {
            // The pattern requires ".legacy-" after "local.db", so the live database file never
            // matches; the search covers every subfolder of "labs".
            foreach (var file in Directory.EnumerateFiles(labsDir, "local.db*.legacy-*", SearchOption.AllDirectories))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(file) >= cutoff)
                        continue;
                    File.Delete(file);
                    n++;
                }
                catch
                {
                    // skip
                }
            }
        }
        catch
        {
            // skip
        }

        return n;
    }

    /// <summary>
    /// True only when free space is known and below 150,000,000 bytes (about 143 MB); -1 from
    /// GetAvailableBytes gives false.
    /// </summary>
    public static bool IsCriticallyLowSpace() =>
        GetAvailableBytes(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)) is >= 0
        and < 150_000_000;

    public static bool IsDiskFullError(Exception ex)
    {
        // Walks the InnerException chain, so a disk-full SQLite error wrapped by other layers is
        // still found. A match is either the message text or the SQLITE_FULL code.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e.Message.Contains("disk is full", StringComparison.OrdinalIgnoreCase) ||
                e.Message.Contains("database or disk is full", StringComparison.OrdinalIgnoreCase))
                return true;

            if (e is SqliteException { SqliteErrorCode: SQLitePCL.raw.SQLITE_FULL })
                return true;
        }

        return false;
    }

    public static string DiskFullHelpMessage()
    {
        var available = GetAvailableBytes(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Valnoro"));
        var freeLabel = FormatBytes(available);
        // The drive named in the message is the root of the app data folder; the C:\ text is used
        // only if GetPathRoot returns null.
        var drive = Path.GetPathRoot(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valnoro"))
            ?? @"C:\";

        return
            "Not enough space on " + drive + " (" + freeLabel + ").\n\n"
            + "Your C: drive is full. Sync needs ~200 MB for the local database.\n\n"
            + "1. Settings → Free space cleanup\n"
            + "2. Delete old Valnoro.Desktop-v*.exe copies in desktop\\dist\n"
            + "3. Empty Recycle Bin and run Disk Cleanup\n\n"
            + "Then try Sync again.";
    }
}
