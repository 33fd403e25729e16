using System.Runtime.CompilerServices;

// The settings, migration state and desktop are one per user, so tests that write them take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrireNex;

internal static class TestEnvironment
{
    private static readonly string Root = Directory.CreateTempSubdirectory("prirenex-tests-").FullName;

    /// <summary>
    /// Points HOME and XDG_CONFIG_HOME (and so the settings, the migration state and the desktop) at
    /// a temporary folder before any test runs, so the user's own folders stay untouched.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryHome()
    {
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, recursive: true);
        var home = NewFolder();
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, ".config")).FullName);
        // Folders that GetFolderPath finds only where they exist, as they always do on Windows.
        Directory.CreateDirectory(Path.Combine(home, "Desktop"));
    }

    public static string NewFolder()
    {
        return Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
    }
}
