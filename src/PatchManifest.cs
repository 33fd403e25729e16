/*
 * These types model the signed file manifest that the patch engine plans and applies. The files
 * list pairs each client-relative path with its expected length and SHA-256. The optional launcher
 * branding names a background and a logo asset, each with its own URL, size and hash. The file
 * entry type is also reused by migration steps.
 */
namespace PrireNex;

/// <summary>
/// Signed list of client files, read from camelCase JSON. A missing schemaVersion means 1.
/// </summary>
internal sealed class PatchManifest
{
    /// <summary>
    /// The tests show that null and 1 sign the first payload format and 2 the second, while 3 is
    /// refused. Launcher branding is allowed only with 2.
    /// </summary>
    public int? SchemaVersion { get; set; }
    public string Version { get; set; } = string.Empty;
    public string? BaseUrl { get; set; }
    /// <summary>
    /// When this is set, it and both of its assets are signed. An absent asset is signed as "none",
    /// and an asset's Size must be from 1 byte to 16 MiB.
    /// </summary>
    public LauncherBranding? Launcher { get; set; }
    public List<PatchManifestFile> Files { get; set; } = new();
    public string? SignatureAlgorithm { get; set; }
    public string? Signature { get; set; }
}

internal sealed class PatchManifestFile
{
    public string Path { get; set; } = string.Empty;
    /// <summary>
    /// The planner compares this with the length on disk, and the downloader compares it with the
    /// downloaded length. It is also what DownloadBytes adds up.
    /// </summary>
    public long Size { get; set; }
    /// <summary>
    /// Hex is compared without regard to case when files are checked. The signed payload writes it
    /// trimmed and in lower case.
    /// </summary>
    public string Sha256 { get; set; } = string.Empty;
}

internal sealed class LauncherBranding
{
    public LauncherAsset? Background { get; set; }
    public LauncherAsset? Logo { get; set; }
}

internal sealed class LauncherAsset
{
    public string Url { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}
