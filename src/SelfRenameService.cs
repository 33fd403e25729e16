using System.Diagnostics;
using System.IO;

namespace PrireNex;

/// <summary>
/// Renames the running launcher to <c>BrivoLor.exe</c> inside the install folder and relaunches it.
/// </summary>
internal static class SelfRenameService
{
    public const string TargetExecutableName = "BrivoLor.exe";

    /// <summary>
    /// When running from the install folder under another file name, moves the executable to
    /// <c>BrivoLor.exe</c> in the same folder and starts it. Existing <c>BrivoLor.exe</c> is deleted first.
    /// </summary>
    /// <returns>True when a replacement process was started; the caller should exit.</returns>
    public static bool TryMigrate(string[] args)
    {
        try
        {
            // Same --self-update prefix check as SelfInstallService.TryInstall.
            foreach (string arg in args)
            {
                if (arg.StartsWith("--self-update", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            string? processPath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(processPath))
            {
                return false;
            }

            string processName = Path.GetFileName(processPath);
            if (processName.Equals(TargetExecutableName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string? directory = Path.GetDirectoryName(processPath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                return false;
            }

            // Renames only inside an install home, never in a download folder or elsewhere.
            if (!SelfInstallService.IsInstallHome(directory))
            {
                return false;
            }

            string destination = Path.Combine(directory, TargetExecutableName);
            if (File.Exists(destination))
            {
                try
                {
                    // File.Move without overwrite throws when the target exists, so the old file
                    // is removed first. If it cannot be deleted, the migration is abandoned and
                    // the current name is kept.
                    File.Delete(destination);
                }
                catch
                {
                    return false;
                }
            }

            // Source and destination share a folder, so this renames the running file.
            File.Move(processPath, destination);

            ProcessStartInfo startInfo = new()
            {
                FileName = destination,
                WorkingDirectory = directory,
                UseShellExecute = false,
            };

            Process.Start(startInfo);
            return true;
        }
        catch
        {
            // On any failure the current process keeps running under its present name.
            return false;
        }
    }
}
