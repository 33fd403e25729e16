/*
 * Tests for the patch engine and the migration service, run against a stub HTTP handler instead of
 * the network. Each test instance gets a fresh client folder. Entries are built from string
 * contents, so their sizes and hashes always match what WriteClientFile and Put supply. The tests
 * cover plan building, download URL resolution, the mismatch and trust refusals, path confinement,
 * and the checks done before a migration manifest is used.
 */
using System.Security.Cryptography;
using System.Text;

namespace PrireNex;

public class PatchEngineTests
{
    private static readonly Uri ManifestUri = new("https://patch.brivolor.example/client/migration-manifest.json");

    /// <summary>
    /// This is passed to HttpClient as its message handler; Put registers the body returned for a
    /// URL.
    /// </summary>
    private readonly StubPatchServer _server = new();
    private readonly string _clientRoot = TestEnvironment.NewFolder();

    [Fact]
    public async Task BuildPlanFindsMissingResizedAndChangedFiles()
    {
        // "same" matches its entry; "changed" has the right length but the wrong content;
        // "resized" is one byte against three; the fourth entry has no file.
        WriteClientFile("same.dat", "abc");
        WriteClientFile("changed.dat", "xyz");
        WriteClientFile("resized.dat", "a");
        var manifest = new PatchManifest
        {
            Files = { Entry("same.dat", "abc"), Entry("changed.dat", "abc"), Entry("resized.dat", "abc"), Entry("system/missing.dat", "abcd") },
        };
        var engine = new PatchEngine(new HttpClient(_server));

        var verified = await engine.BuildPlanAsync(_clientRoot, manifest, null, CancellationToken.None);
        Assert.Equal(new[] { "changed.dat", "resized.dat", "system/missing.dat" }, verified.Files.Select(file => file.Path));
        Assert.Equal(3, verified.NeedsUpdateCount);
        // This is 3 + 3 + 4 bytes for the three planned entries.
        Assert.Equal(10, verified.DownloadBytes);

        var quick = await engine.BuildPlanAsync(_clientRoot, manifest, null, CancellationToken.None, verifyExistingFiles: false);
        // Without hashing, the same-length "changed.dat" is no longer planned.
        Assert.Equal(new[] { "resized.dat", "system/missing.dat" }, quick.Files.Select(file => file.Path));
    }

    [Fact]
    public async Task ApplyPlanDownloadsFromTheBaseUrlOrBesideTheManifest()
    {
        // The base URL has no trailing slash, yet the file is expected under "files/", with the
        // space escaped as %20.
        _server.Put("https://patch.brivolor.example/files/system/a%20b.dat", Bytes("new content"));
        // With no base URL, "c.dat" replaces the manifest's file name within "client/".
        _server.Put("https://patch.brivolor.example/client/c.dat", Bytes("beside"));
        WriteClientFile("system/a b.dat", "old");
        var engine = new PatchEngine(new HttpClient(_server));

        foreach (var manifest in new[]
        {
            new PatchManifest { BaseUrl = "https://patch.brivolor.example/files", Files = { Entry("system\\a b.dat", "new content") } },
            new PatchManifest { Files = { Entry("c.dat", "beside") } },
        })
        {
            var plan = await engine.BuildPlanAsync(_clientRoot, manifest, null, CancellationToken.None);
            await engine.ApplyPlanAsync(_clientRoot, ManifestUri, manifest, plan, null, CancellationToken.None, verifyAfterApply: true);
        }

        Assert.Equal("new content", File.ReadAllText(Path.Combine(_clientRoot, "system", "a b.dat")));
        Assert.Equal("beside", File.ReadAllText(Path.Combine(_clientRoot, "c.dat")));
    }

    [Fact]
    public async Task ApplyPlanRefusesAMismatchedDownloadAndAnUntrustedBaseUrl()
    {
        WriteClientFile("a.dat", "old");
        // "bad" has the same 3-byte length as the "new" entry, so only the hash check catches it.
        // The old "old" file also hashes differently from "new", so it is planned.
        _server.Put("https://patch.brivolor.example/files/a.dat", Bytes("bad"));
        var engine = new PatchEngine(new HttpClient(_server));

        foreach (var (baseUrl, message) in new[]
        {
            ("https://patch.brivolor.example/files/", "Downloaded file does not match the manifest: a.dat"),
            ("https://cdn.example/files/", "Untrusted patch file host: cdn.example"),
        })
        {
            var manifest = new PatchManifest { BaseUrl = baseUrl, Files = { Entry("a.dat", "new") } };
            var plan = await engine.BuildPlanAsync(_clientRoot, manifest, null, CancellationToken.None);
            var error = await Assert.ThrowsAsync<InvalidDataException>(
                () => engine.ApplyPlanAsync(_clientRoot, ManifestUri, manifest, plan, null, CancellationToken.None, verifyAfterApply: false));
            Assert.Equal(message, error.Message);
        }

        // After both failures no temporary file remains, and the original content is untouched.
        Assert.Equal(new[] { Path.Combine(_clientRoot, "a.dat") }, Directory.GetFiles(_clientRoot));
        Assert.Equal("old", File.ReadAllText(Path.Combine(_clientRoot, "a.dat")));
    }

    [Fact]
    public void GetSafeTargetPathRefusesAPathThatLeavesTheClientFolder()
    {
        Assert.Equal(Path.Combine(_clientRoot, "system", "a.dat"), PatchEngine.GetSafeTargetPath(_clientRoot + Path.DirectorySeparatorChar, "system/a.dat"));
        // The sibling folder shares the root's name as a prefix, so only the separator added to
        // the root keeps it out.
        Assert.Throws<InvalidDataException>(() => PatchEngine.GetSafeTargetPath(_clientRoot, "../" + Path.GetFileName(_clientRoot) + "-other/a.dat"));
    }

    [Fact]
    public async Task MigrationJobsRefuseAnUntrustedManifestUrl()
    {
        var service = new MigrationService(new PatchEngine(new HttpClient(_server)));

        var check = await Assert.ThrowsAsync<InvalidDataException>(
            () => service.CheckAndApplyAsync(_clientRoot, new Uri("http://patch.brivolor.example/m.json"), false, null, CancellationToken.None));
        var repair = await Assert.ThrowsAsync<InvalidDataException>(
            () => service.MarkVerifiedFullRepairAsync(_clientRoot, new Uri("https://cdn.example/m.json"), new PatchManifest(), CancellationToken.None));

        // An HTTP URL and an untrusted host give different messages, and both jobs stop before any
        // request is made.
        Assert.Equal("Untrusted manifest URL. Production updater requires HTTPS.", check.Message);
        Assert.Equal("Untrusted manifest host: cdn.example", repair.Message);
    }

    [Fact]
    public async Task MigrationJobsEndAtTheSignatureCheckOfAnUnsignedManifest()
    {
        // The manifest is well formed but its 384-byte signature doesn't verify, so every job must
        // stop at the signature check.
        _server.Put(ManifestUri.AbsoluteUri, Bytes($$"""
            {
              "schemaVersion": 1,
              "version": "2024.1",
              "baseUrl": "https://patch.brivolor.example/files/",
              "latestSequence": 1,
              "migrations": [ { "sequence": 1, "id": "first", "files": [ { "path": "a.dat", "size": 3, "sha256": "{{Sha256("new")}}" } ], "remove": [] } ],
              "signatureAlgorithm": "RSA-PSS-SHA256-v1",
              "signature": "{{Convert.ToBase64String(new byte[384])}}"
            }
            """));
        // The body "null" deserializes to no manifest, which gives the "empty" error.
        _server.Put("https://patch.brivolor.example/client/empty.json", Bytes("null"));
        var service = new MigrationService(new PatchEngine(new HttpClient(_server)));

        var check = await Assert.ThrowsAsync<InvalidDataException>(
            () => service.CheckAndApplyAsync(_clientRoot, ManifestUri, true, null, CancellationToken.None));
        var repair = await Assert.ThrowsAsync<InvalidDataException>(
            () => service.MarkVerifiedFullRepairAsync(_clientRoot, ManifestUri, new PatchManifest(), CancellationToken.None));
        var empty = await Assert.ThrowsAsync<InvalidDataException>(
            () => service.CheckAndApplyAsync(_clientRoot, new Uri(ManifestUri, "empty.json"), false, null, CancellationToken.None));

        Assert.Equal("Migration manifest signature is missing or invalid.", check.Message);
        Assert.Equal("Migration manifest signature is missing or invalid.", repair.Message);
        Assert.Equal("Migration manifest is empty.", empty.Message);
        // Nothing is written to the client folder before the signature has been checked.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_clientRoot));
    }

    private void WriteClientFile(string relativePath, string content)
    {
        var path = Path.Combine(_clientRoot, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    private static PatchManifestFile Entry(string path, string content)
    {
        // The size counts UTF-8 bytes, and the hash is upper-case hex, which the engine compares
        // without regard to case.
        return new PatchManifestFile { Path = path, Size = Bytes(content).Length, Sha256 = Sha256(content) };
    }

    private static string Sha256(string content)
    {
        return Convert.ToHexString(SHA256.HashData(Bytes(content)));
    }

    private static byte[] Bytes(string content)
    {
        return Encoding.UTF8.GetBytes(content);
    }

}
