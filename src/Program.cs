/*
 * The entry point first lets the rename and install services take over the run. It then reads the
 * saved client folder and either opens the relocation window, when that folder can't be written,
 * or runs one migration check and shows its outcome. The migration runs synchronously, and every
 * exception ends as a message box.
 */
using System.Net.Http;
using System.Windows;

namespace PrireNex;

internal static class Program
{
    /// <summary>
    /// The URL must pass the manifest URL check, which requires HTTPS on a trusted host. Otherwise
    /// every run ends with the untrusted-URL message.
    /// </summary>
    private static readonly Uri MigrationManifestUri = new("https://patch.brivolor.example/client/migration-manifest.json");

    /// <summary>
    /// WPF windows and message boxes need a single-threaded apartment thread.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // The copy that either of these started takes over.
        if (SelfRenameService.TryMigrate(args) || SelfInstallService.TryInstall(args))
        {
            return;
        }

        // The path is null when the settings file is missing or unreadable. The usability check
        // also rejects a folder that doesn't exist.
        var clientRoot = LauncherSettingsFile.Read().ClientRootPath;
        if (!LauncherSettingsFile.IsUsableClientRoot(clientRoot))
        {
            MessageBox.Show("No client folder is set. Put its path as clientRootPath into " + LauncherSettingsFile.FilePath + ".", "BrivoLor");
            return;
        }

        // The window moves the installation and starts the moved launcher itself.
        if (!InstallRelocationService.CanWriteToDirectory(clientRoot))
        {
            new Application().Run(new RelocationWindow(clientRoot, Environment.ProcessPath!, Environment.ProcessPath!));
            return;
        }

        try
        {
            // Main blocks here until the whole check and apply has finished. No progress sink is
            // passed, and forceVerifyAll is off.
            var result = new MigrationService(new PatchEngine(new HttpClient()))
                .CheckAndApplyAsync(clientRoot, MigrationManifestUri, forceVerifyAll: false, null, CancellationToken.None)
                .GetAwaiter()
                .GetResult();
            MessageBox.Show(
                result.UpToDate
                    ? "The client is up to date."
                    : $"Updated from sequence {result.PreviousSequence} to {result.CurrentSequence}: {result.VerifiedFileCount:N0} files checked, "
                      + $"{result.RemovedFileCount:N0} removed, {InstallRelocationService.DescribeBytes(result.DownloadBytes)} downloaded.",
                "BrivoLor");
        }
        catch (Exception exception)
        {
            // Untrusted URLs, bad signatures, mismatched downloads and network errors all end
            // here, shown as their plain message.
            MessageBox.Show(exception.Message, "BrivoLor");
        }
    }
}
