/*
 * Tests for first-time installation, relocation of a client folder and the stored client location.
 * Each test works in a fresh folder from TestEnvironment and goes through the settings file that
 * TryWriteClientLocation writes and Read parses.
 */
namespace PrireNex;

public class InstallTests
{
    [Fact]
    public void TryInstallCopiesTheLauncherIntoTheInstallRootWithAShortcut()
    {
        var installRoot = TestEnvironment.NewFolder();
        // Recording installRoot as the client location is what makes TryInstall treat this folder
        // as the install root.
        Assert.True(LauncherSettingsFile.TryWriteClientLocation(installRoot, null, "test"));

        // The dotnet host is what gets copied and started here; it prints its usage and exits.
        Assert.True(SelfInstallService.TryInstall(Array.Empty<string>()));

        var copy = Path.Combine(installRoot, SelfRenameService.TargetExecutableName);
        Assert.Equal(File.ReadAllBytes(Environment.ProcessPath!), File.ReadAllBytes(copy));
        Assert.True(Directory.Exists(Path.Combine(installRoot, "Client")));
        var shortcut = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BrivoLor.url"));
        // The desktop shortcut is an internet-shortcut file whose URL line points at the copied
        // executable and ends in CRLF.
        Assert.Contains("URL=" + new Uri(copy).AbsoluteUri + "\r\n", shortcut);
    }

    [Fact]
    public void SelfUpdateStartsNeitherInstallNorRename()
    {
        var installRoot = TestEnvironment.NewFolder();
        Assert.True(LauncherSettingsFile.TryWriteClientLocation(installRoot, null, "test"));

        // A self-update argument makes both services step aside, with or without a value and in
        // any letter case, and nothing is written.
        Assert.False(SelfInstallService.TryInstall(new[] { "--self-update=42" }));
        Assert.False(SelfRenameService.TryMigrate(new[] { "--SELF-UPDATE" }));
        Assert.Empty(Directory.EnumerateFileSystemEntries(installRoot));
    }

    [Fact]
    public void AnInstallHomeHasASystemOrClientFolder()
    {
        var folder = TestEnvironment.NewFolder();
        // The folder counts as an install home once it has a "system" subfolder.
        Assert.False(SelfInstallService.IsInstallHome(folder));
        Directory.CreateDirectory(Path.Combine(folder, "system"));
        Assert.True(SelfInstallService.IsInstallHome(folder));
    }

    [Fact]
    public void RelocationCopiesTheClientButTheOldLauncher()
    {
        var source = TestEnvironment.NewFolder();
        WriteFile(source, "system/l2.exe", 3);
        WriteFile(source, "data/a.pak", 5);
        WriteFile(source, "Launcher.exe", 7);
        var installRoot = Path.Combine(TestEnvironment.NewFolder(), "VexLauncher");

        // The old launcher is named in upper case yet is still left out, so the match ignores
        // case. Only the 3-byte and 5-byte files are counted, giving 8 bytes.
        var plan = InstallRelocationService.BuildPlan(source, installRoot, Path.Combine(source, "LAUNCHER.EXE"));
        var seen = new List<(long Copied, string Path)>();
        // The callback gets the running byte total and the path, so its last call carries the full
        // 8.
        InstallRelocationService.Copy(plan, (copied, path) => seen.Add((copied, path)), CancellationToken.None);

        Assert.Equal(Path.Combine(installRoot, "Client"), plan.TargetDirectory);
        Assert.Equal(8, plan.TotalBytes);
        Assert.Equal(
            new[] { Path.Combine("data", "a.pak"), Path.Combine("system", "l2.exe") },
            Directory.GetFiles(plan.TargetDirectory, "*", SearchOption.AllDirectories).Select(path => Path.GetRelativePath(plan.TargetDirectory, path)).Order());
        Assert.Equal(new byte[3], File.ReadAllBytes(Path.Combine(plan.TargetDirectory, "system", "l2.exe")));
        Assert.Equal(8, seen[^1].Copied);
        Assert.Equal("8 B", InstallRelocationService.DescribeBytes(plan.TotalBytes));
        // These show 1024-based units with one decimal: 1536 × 1024 bytes is 1.5 MB, and
        // 13,207,024,435 / 1024³ ≈ 12.30 is written as 12.3 GB.
        Assert.Equal("1.5 MB", InstallRelocationService.DescribeBytes(1536 * 1024));
        Assert.Equal("12.3 GB", InstallRelocationService.DescribeBytes(13_207_024_435));
    }

    [Fact]
    public void ACancelledCopyStopsAndIsCleanedUp()
    {
        var source = TestEnvironment.NewFolder();
        WriteFile(source, "a.pak", 5);
        WriteFile(source, "b.pak", 5);
        var plan = InstallRelocationService.BuildPlan(source, Path.Combine(TestEnvironment.NewFolder(), "VexLauncher"), Path.Combine(source, "Launcher.exe"));
        using var cancellation = new CancellationTokenSource();

        Assert.Throws<OperationCanceledException>(() => InstallRelocationService.Copy(
            plan,
            (copied, _) =>
            {
                // The callback cancels after the first file has been reported, so the copy stops
                // before the second file.
                if (copied > 0)
                {
                    cancellation.Cancel();
                }
            },
            cancellation.Token));
        // Both source files sit at the top level, so exactly one copied file shows that the copy
        // stopped after the first.
        Assert.Single(Directory.GetFiles(plan.TargetDirectory));

        // The cleanup removes the whole install root, not just the Client folder.
        InstallRelocationService.TryCleanUpPartialCopy(plan.InstallRootDirectory);
        Assert.False(Directory.Exists(plan.InstallRootDirectory));
    }

    [Fact]
    public void ClientLocationIsWrittenAndReadBack()
    {
        var clientRoot = TestEnvironment.NewFolder();
        Assert.True(LauncherSettingsFile.TryWriteClientLocation(clientRoot, Path.Combine(clientRoot, "system", "l2.exe"), "relocated-install"));

        Assert.Equal(new KnownClientLocation(clientRoot, Path.Combine(clientRoot, "system", "l2.exe")), LauncherSettingsFile.Read());
        Assert.Contains("\"source\": \"relocated-install\"", File.ReadAllText(LauncherSettingsFile.FilePath));
        Assert.True(LauncherSettingsFile.IsUsableClientRoot(clientRoot));
        Assert.False(LauncherSettingsFile.IsUsableClientRoot(Path.Combine(clientRoot, "gone")));

        File.WriteAllText(LauncherSettingsFile.FilePath, "{ not json");
        // Unparseable JSON does not throw; it reads as no client root and an empty executable
        // path.
        Assert.Equal(new KnownClientLocation(null, string.Empty), LauncherSettingsFile.Read());
    }

    /// <summary>
    /// This writes a file of the given length filled with zero bytes, creating its folders first.
    /// </summary>
    private static void WriteFile(string root, string relativePath, int length)
    {
        var path = Path.Combine(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[length]);
    }
}
