/*
 * A signed record of one launcher release: where to get the build, how large it is, and its hash.
 * The tests show that every field except the signature itself goes into the signed text in a fixed
 * order.
 */
namespace PrireNex;

/// <summary>
/// Signed description of one launcher release, read from camelCase JSON.
/// </summary>
internal sealed class UpdaterReleaseManifest
{
    /// <summary>
    /// This must be 1. The default value 0 is refused when the payload is built.
    /// </summary>
    public int SchemaVersion { get; set; }
    public string Product { get; set; } = string.Empty;
    public long BuildNumber { get; set; }
    public string Version { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public long Size { get; set; }
    /// <summary>
    /// This must be exactly 64 hexadecimal characters. It is signed in lower case.
    /// </summary>
    public string Sha256 { get; set; } = string.Empty;
    /// <summary>
    /// Like DownloadUrl, this must point to a trusted host, or the payload is refused.
    /// </summary>
    public string FallbackUrl { get; set; } = string.Empty;
    public bool Mandatory { get; set; }
    /// <summary>
    /// This must match ManifestSecurity.SignatureAlgorithm exactly. A value differing only in case
    /// is refused.
    /// </summary>
    public string? SignatureAlgorithm { get; set; }
    public string? Signature { get; set; }
}
