/*
 * Updates the client folder from signed manifests served by the patch host.
 * LoadMigrationManifestAsync fetches a migration manifest and returns it only after its URL and
 * signature pass ManifestSecurity. BuildPlanAsync compares every manifest entry with the files on
 * disk and returns the entries that need downloading. ApplyPlanAsync downloads those entries from
 * the base URL, checks each one, and swaps it in. It can then run BuildPlanAsync again to confirm
 * that the whole manifest now matches. Every manifest path is normalized and confined to the
 * client root by the same two static helpers before it touches the disk.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace PrireNex;

/// <summary>
/// Loads signed manifests from the patch server and brings the client folder in line with them.
/// </summary>
internal sealed class PatchEngine
{
    /// <summary>
    /// Web defaults match the camelCase JSON keys, and property names are matched without regard to
    /// case.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;

    public PatchEngine(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// The URL is checked before any request is sent. A JSON body of "null" becomes the "empty"
    /// error. The signature is verified before the manifest is returned, so callers never get an
    /// unverified manifest.
    /// </summary>
    public async Task<MigrationManifest> LoadMigrationManifestAsync(Uri manifestUri, CancellationToken cancellationToken)
    {
        ManifestSecurity.RequireTrustedManifestUri(manifestUri);
        var manifest = await _httpClient.GetFromJsonAsync<MigrationManifest>(manifestUri, ManifestJsonOptions, cancellationToken)
            ?? throw new InvalidDataException("Migration manifest is empty.");
        ManifestSecurity.VerifyMigrationManifestSignature(manifest);
        return manifest;
    }

    /// <summary>
    /// A file is planned when it is missing or its length differs, and, when verifyExistingFiles
    /// is set, when its SHA-256 differs.
    /// </summary>
    public async Task<PatchPlan> BuildPlanAsync(
        string clientRoot,
        PatchManifest manifest,
        IProgress<PatchProgress>? progress,
        CancellationToken cancellationToken,
        bool verifyExistingFiles = true)
    {
        // Entries are kept in manifest order, so the plan lists files in the order the manifest
        // gives them.
        var files = new List<PatchManifestFile>();
        var checkedCount = 0;
        foreach (var file in manifest.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var normalized = NormalizeManifestPath(file.Path);
            var targetPath = GetSafeTargetPath(clientRoot, normalized);
            var info = new FileInfo(targetPath);
            // Because of short-circuiting, a file is hashed only when it exists and its length
            // already matches. With "abc" on disk: an entry for "abc" is skipped, an entry for
            // "xyz" (same length) is planned only when hashing is on, and a one-byte file against
            // a three-byte entry is planned without being read.
            if (!info.Exists
                || info.Length != file.Size
                || (verifyExistingFiles && !await HasSha256Async(targetPath, file.Sha256, cancellationToken)))
            {
                files.Add(file);
            }

            // A report is sent for every checked entry, planned or not, so CompletedFiles runs
            // from 1 up to the manifest's file count.
            progress?.Report(new PatchProgress(normalized, ++checkedCount, manifest.Files.Count));
        }

        // DownloadBytes is the sum of the planned entries' declared sizes. For example, entries of
        // 3, 3 and 4 bytes give 10.
        return new PatchPlan(files, files.Sum(static file => file.Size));
    }

    /// <summary>
    /// Files are applied one at a time in plan order. The first failure stops the loop, and files
    /// replaced before it stay replaced.
    /// </summary>
    public async Task ApplyPlanAsync(
        string clientRoot,
        Uri manifestUri,
        PatchManifest manifest,
        PatchPlan plan,
        IProgress<PatchProgress>? progress,
        CancellationToken cancellationToken,
        bool verifyAfterApply)
    {
        // Without a baseUrl the files lie beside the manifest.
        var baseUri = string.IsNullOrWhiteSpace(manifest.BaseUrl)
            ? manifestUri
            : new Uri(manifestUri, manifest.BaseUrl.Trim().TrimEnd('/') + "/");
        // A trailing slash is forced on a base URL so that relative resolution appends below it.
        // Without one, the last segment would be replaced: ".../files" becomes ".../files/", and
        // "a.dat" then resolves to ".../files/a.dat". A relative baseUrl is resolved against the
        // manifest URL.
        var appliedCount = 0;
        foreach (var file in plan.Files)
        {
            var normalized = NormalizeManifestPath(file.Path);
            var targetPath = GetSafeTargetPath(clientRoot, normalized);
            // Each path segment is escaped on its own so the separators survive: "system/a b.dat"
            // is requested as "system/a%20b.dat".
            var downloadUri = new Uri(baseUri, string.Join("/", normalized.Split('/').Select(Uri.EscapeDataString)));
            // The trust check runs before any directory or file is created, so an untrusted host
            // leaves the disk untouched.
            ManifestSecurity.RequireTrustedDownloadUri(downloadUri);

            // GetSafeTargetPath has already placed targetPath below the root, so it always has a
            // parent directory here.
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            // The download goes to a temporary file beside the target and replaces it only once its
            // size and hash match, so a failed download leaves the old file in place.
            var temporaryPath = targetPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // ResponseHeadersRead streams the body into the file instead of buffering it in
                // memory first.
                using (var response = await _httpClient.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    response.EnsureSuccessStatusCode();
                    // CreateNew refuses to overwrite an existing file. The stream is disposed at
                    // the end of this block, so the data is flushed and closed before its length
                    // and hash are read below.
                    await using var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    await response.Content.CopyToAsync(output, cancellationToken);
                }

                // The length is checked first, which avoids hashing a download whose size is
                // already wrong.
                if (new FileInfo(temporaryPath).Length != file.Size
                    || !await HasSha256Async(temporaryPath, file.Sha256, cancellationToken))
                {
                    throw new InvalidDataException("Downloaded file does not match the manifest: " + normalized);
                }

                // After a successful move the temporary file no longer exists, so the cleanup
                // below does nothing.
                File.Move(temporaryPath, targetPath, overwrite: true);
            }
            finally
            {
                // This runs after a failed request, a failed copy, a mismatch or a cancellation,
                // and removes the partial temporary file.
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }

            progress?.Report(new PatchProgress(normalized, ++appliedCount, plan.Files.Count));
        }

        if (verifyAfterApply)
        {
            // The recheck hashes every manifest entry, not just the planned ones. It reports
            // through the same progress sink, so the counts start again at 1 over the full
            // manifest size.
            var recheck = await BuildPlanAsync(clientRoot, manifest, progress, cancellationToken, verifyExistingFiles: true);
            if (recheck.NeedsUpdateCount != 0)
            {
                throw new InvalidDataException(recheck.NeedsUpdateCount.ToString("N0") + " files remain incomplete after the update.");
            }
        }
    }

    /// <summary>
    /// This delegates to ManifestSecurity. As the tests use it, "system\a b.dat" becomes "system/a
    /// b.dat", and the result serves both as a path under the client root and for the download URL.
    /// </summary>
    public static string NormalizeManifestPath(string? path)
    {
        return ManifestSecurity.NormalizeManifestPathForSigning(path);
    }

    public static string GetSafeTargetPath(string clientRoot, string normalizedPath)
    {
        // The root always ends in exactly one separator. Without it, a sibling folder such as
        // "client-other" would pass the prefix test against "client".
        var root = Path.GetFullPath(clientRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        // GetFullPath resolves ".." segments before the prefix test. So "../client-other/a.dat"
        // lands outside the root and is refused.
        var targetPath = Path.GetFullPath(Path.Combine(root, normalizedPath));
        if (!targetPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Manifest path leaves the client folder: " + normalizedPath);
        }

        return targetPath;
    }

    /// <summary>
    /// ToHexString produces upper-case digits, so the comparison ignores case and accepts a hash
    /// written in either case. A null expected hash never matches.
    /// </summary>
    private static async Task<bool> HasSha256Async(string path, string? expectedSha256, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        return string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// The manifest files that need downloading, and how many bytes they make together.
/// </summary>
internal sealed record PatchPlan(IReadOnlyList<PatchManifestFile> Files, long DownloadBytes)
{
    /// <summary>
    /// This counts the planned files, so zero means every manifest entry already matches.
    /// </summary>
    public int NeedsUpdateCount => Files.Count;
}

/// <summary>
/// Reported once a file: its manifest path and how many of how many files are done.
/// </summary>
internal sealed record PatchProgress(string Path, int CompletedFiles, int TotalFiles);
