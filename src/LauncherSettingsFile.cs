using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;

namespace PrireNex;

/// <summary>
/// The launcher's JSON settings at <c>%APPDATA%\VexUpdater\launcher-settings.json</c>.
/// </summary>
internal static class LauncherSettingsFile
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "VexUpdater",
        "launcher-settings.json");

    /// <summary>
    /// A missing or unreadable file gives no client root and an empty executable path.
    /// </summary>
    public static KnownClientLocation Read()
    {
        try
        {
            var location = JsonSerializer.Deserialize<KnownClientLocation>(File.ReadAllBytes(FilePath), JsonOptions);
            if (location is not null)
            {
                return location with { ExecutablePath = location.ExecutablePath ?? string.Empty };
            }
        }
        catch
        {
            // A missing or unreadable file falls through to the empty location.
        }

        return new KnownClientLocation(null, string.Empty);
    }

    /// <summary>
    /// Stores the client location; source says who wrote it, such as "relocated-install".
    /// </summary>
    public static bool TryWriteClientLocation(string clientRootPath, string? executablePath, string source)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllBytes(
                FilePath,
                JsonSerializer.SerializeToUtf8Bytes(new { clientRootPath, executablePath = executablePath ?? string.Empty, source }, JsonOptions));
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool IsUsableClientRoot([NotNullWhen(true)] string? path)
    {
        return !string.IsNullOrWhiteSpace(path) && Directory.Exists(path);
    }
}
