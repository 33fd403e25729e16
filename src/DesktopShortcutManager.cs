using System.IO;

namespace PrireNex;

/// <summary>
/// Keeps a desktop shortcut to the launcher: a plain-text Internet shortcut (.url), which needs no COM.
/// </summary>
internal static class DesktopShortcutManager
{
    public static void EnsureShortcutFor(string executablePath)
    {
        var fullPath = Path.GetFullPath(executablePath);
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        File.WriteAllText(
            Path.Combine(desktop, Path.GetFileNameWithoutExtension(fullPath) + ".url"),
            "[InternetShortcut]\r\nURL=" + new Uri(fullPath).AbsoluteUri + "\r\nIconIndex=0\r\nIconFile=" + fullPath + "\r\n");
    }
}
