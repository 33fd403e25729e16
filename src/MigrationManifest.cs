/*
 * The migration manifest is a numbered history of client changes: each step lists files to fetch
 * and paths to delete. The whole manifest carries one signature, and each step is tied to its
 * sequence number in the signed text.
 */
namespace PrireNex;

/// <summary>
/// Signed history of client migrations, read from camelCase JSON.
/// </summary>
internal sealed class MigrationManifest
{
    /// <summary>
    /// The tests show that ManifestSecurity accepts only schema 1 here and refuses anything else,
    /// such as 2.
    /// </summary>
    public int SchemaVersion { get; set; }
    public string Version { get; set; } = string.Empty;
    public string? BaseUrl { get; set; }
    /// <summary>
    /// This must be greater than zero, and so must each migration's Sequence, or the signed payload
    /// is refused.
    /// </summary>
    public long LatestSequence { get; set; }
    public List<ClientMigration> Migrations { get; set; } = new();
    public string? SignatureAlgorithm { get; set; }
    public string? Signature { get; set; }
}

internal sealed class ClientMigration
{
    public long Sequence { get; set; }
    public string Id { get; set; } = string.Empty;
    public List<PatchManifestFile> Files { get; set; } = new();
    /// <summary>
    /// These are client-relative paths to delete. They are normalized like file paths, so
    /// "/old/b.pak" is signed as "old/b.pak", and an entry such as " / " that normalizes to nothing
    /// is refused.
    /// </summary>
    public List<string> Remove { get; set; } = new();
}
