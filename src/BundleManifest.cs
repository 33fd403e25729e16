namespace PrireNex;

/// <summary>
/// Signed list of bundles, read from camelCase JSON.
/// </summary>
internal sealed class BundleManifest
{
    public string Version { get; set; } = string.Empty;
    public string? BaseUrl { get; set; }
    public List<PatchManifestFile> Bundles { get; set; } = new();
    public string? SignatureAlgorithm { get; set; }
    public string? Signature { get; set; }
}
