/*
 * Copies the running launcher into a resolved install root, creates a desktop shortcut to the copy
 * and starts it, so that the caller can exit. The install root comes from the client path saved in
 * the launcher settings, if that path is usable. Otherwise it is a canonical folder on the system
 * drive, or a suggested target. A folder counts as an install home when it has a "system" or
 * "Client" subfolder. That check decides whether the launcher already runs from an installed
 * location.
 */
using System.Diagnostics;
using System.IO;

namespace PrireNex;

/// <summary>
/// Copies the launcher into the install folder when it runs from somewhere else.
/// Skipped when started with <c>--self-update</c>.
/// </summary>
internal static class SelfInstallService
{
    /// <summary>
    /// Copies this binary into the install root, creates a desktop shortcut to it and starts the copy.
    /// Returns true when the copy was started so the caller can exit.
    /// </summary>
    public static bool TryInstall(string[] args)
    {
        // Any exception here gives false, so startup simply continues from the current location.
        try
        {
            foreach (string arg in args)
            {
                // This is a prefix match, so any argument beginning with "--self-update" (in any
                // case) skips installing.
                if (arg.StartsWith("--self-update", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            string? processPath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(processPath) || !File.Exists(processPath))
            {
                return false;
            }

            string? processDir = Path.GetDirectoryName(processPath);
            if (string.IsNullOrWhiteSpace(processDir))
            {
                return false;
            }

            // A folder that already holds "system" or "Client" is treated as installed, and the
            // copy is not made.
            if (IsInstallHome(processDir))
            {
                return false;
            }

            string installRoot = ResolveInstallRoot();
            if (PathsEqual(installRoot, processDir))
            {
                return false;
            }

            // The trailing separator is trimmed so that "C:\Games\VexLauncher\" yields the parent
            // "C:\Games". The parent is the folder whose write access is checked.
            string parent = Path.GetDirectoryName(installRoot.TrimEnd(Path.DirectorySeparatorChar)) ?? installRoot;
            // An existing root is used even when its parent is not writable. The install is given
            // up only when the root is missing and cannot be created.
            if (!InstallRelocationService.CanWriteToDirectory(parent) && !Directory.Exists(installRoot))
            {
                return false;
            }

            Directory.CreateDirectory(installRoot);
            // Adding "Client" makes the new root pass IsInstallHome. The started copy then returns
            // false at the earlier check instead of installing again.
            if (!IsInstallHome(installRoot))
            {
                Directory.CreateDirectory(Path.Combine(installRoot, "Client"));
            }

            string destination = Path.Combine(installRoot, SelfRenameService.TargetExecutableName);
            // Guards against copying the executable onto itself.
            if (PathsEqual(destination, processPath))
            {
                return false;
            }

            File.Copy(processPath, destination, overwrite: true);

            DesktopShortcutManager.EnsureShortcutFor(destination);

            ProcessStartInfo startInfo = new()
            {
                FileName = destination,
                WorkingDirectory = installRoot,
                UseShellExecute = false,
            };

            // Only the process handle is disposed; the started copy keeps running, and true tells
            // the caller to exit.
            Process? process = Process.Start(startInfo);
            process?.Dispose();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool IsInstallHome(string directory)
    {
        try
        {
            return Directory.Exists(Path.Combine(directory, "system"))
                || Directory.Exists(Path.Combine(directory, "Client"));
        }
        catch
        {
            return false;
        }
    }

    private static string ResolveInstallRoot()
    {
        KnownClientLocation location = LauncherSettingsFile.Read();
        if (LauncherSettingsFile.IsUsableClientRoot(location.ClientRootPath))
        {
            // A saved root of "D:\Games\VexLauncher\Client" is normalised here. Because its last
            // segment is "Client", the parent "D:\Games\VexLauncher" is returned.
            string clientRoot = Path.GetFullPath(location.ClientRootPath).TrimEnd(Path.DirectorySeparatorChar);
            bool clientSelected = string.Equals(
                Path.GetFileName(clientRoot),
                "Client",
                StringComparison.OrdinalIgnoreCase);
            return clientSelected ? Directory.GetParent(clientRoot)?.FullName ?? clientRoot : clientRoot;
        }

        string canonical = GetCanonicalInstallRoot();
        return Directory.Exists(canonical)
            ? canonical
            : InstallRelocationService.SuggestTargetDirectory(0);
    }

    private static string GetCanonicalInstallRoot()
    {
        // If the system folder is "C:\Windows\System32", its root is "C:\", which gives
        // "C:\Games\VexLauncher".
        string windowsRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System))
            ?? "C:\\";
        return Path.Combine(windowsRoot, "Games", "VexLauncher");
    }

    private static bool PathsEqual(string left, string right)
    {
        try
        {
            // Both paths are made absolute, stripped of a trailing separator and compared without
            // case. Any path error counts as not equal.
            return string.Equals(
                Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
