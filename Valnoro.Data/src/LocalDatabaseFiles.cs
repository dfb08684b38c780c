/*
 * Picks which database file in a folder is active: a marker text file can name one, and otherwise
 * the default local.db is used. Callers can also write that marker, build a new name stamped with
 * the time, and move an incompatible database aside. When it is moved aside, the database and its
 * -wal, -shm and -journal companions are each renamed with one shared suffix.
 */
namespace Valnoro.Data;

internal static class LocalDatabaseFiles
{
    private const string MarkerName = "active-db.txt";

    public static string ResolvePath(string folder)
    {
        var marker = Path.Combine(folder, MarkerName);
        if (File.Exists(marker))
        {
            // A marker value is used only if, after trimming, it is non-empty and ends in .db in
            // any case, so "Main.DB" is accepted and a blank marker falls back.
            var name = File.ReadAllText(marker).Trim();
            if (name.Length > 0 && name.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                return Path.Combine(folder, name);
        }

        return Path.Combine(folder, "local.db");
    }

    public static void SetActivePath(string folder, string dbFileName)
        => File.WriteAllText(Path.Combine(folder, MarkerName), dbFileName);

    public static string CreateFreshPath(string folder)
        => Path.Combine(folder, $"local-{DateTime.UtcNow:yyyyMMddHHmmss}.db");

    /// <summary>
    /// Moves an incompatible database file and its companion files aside.
    /// </summary>
    public static void TryArchiveIncompatibleDatabase(string dbPath)
    {
        // One tick value serves every companion, so the archived files can be matched up later.
        var stamp = DateTime.UtcNow.Ticks;
        foreach (var suffix in new[] { "", "-wal", "-shm", "-journal" })
        {
            var file = dbPath + suffix;
            if (!File.Exists(file)) continue;
            var archived = file + ".legacy-" + stamp;
            TryMoveOrCopyDelete(file, archived);
        }
    }

    private static void TryMoveOrCopyDelete(string source, string destination)
    {
        // Six move attempts are made, sleeping 150, 300 … 900 ms after each IOException, which is
        // 3150 ms in all.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            try
            {
                // File.Move with no overwrite flag throws if the destination exists.
                if (File.Exists(destination))
                    File.Delete(destination);
                File.Move(source, destination);
                return;
            }
            catch (IOException)
            {
                Thread.Sleep(150 * (attempt + 1));
            }
        }
        // If the copy works but the delete fails, both files remain.
        try
        {
            File.Copy(source, destination, overwrite: true);
            File.Delete(source);
        }
        catch (IOException)
        {
            // Leave the file in place.
        }
    }
}
