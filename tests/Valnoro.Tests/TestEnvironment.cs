using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Valnoro.Tests;

internal static class TestEnvironment
{
    private static int _nextLab = 900_000;

    /// <summary>
    /// Keeps LocalApplicationData (databases, keys, vaults, settings) in a fresh temporary folder.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData()
    {
        var dir = Path.Combine(Path.GetTempPath(), "valnoro-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
    }

    public static string LabFolder(int laboratoryId) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valnoro", "labs", laboratoryId.ToString());

    /// <summary>A laboratory id no other test uses, for tests that work on local files only.</summary>
    public static int NewLocalLabId() => Interlocked.Increment(ref _nextLab);
}
