/*
 * Tests for ManifestSecurity's signed payloads, signature checks and URL checks. Payload tests
 * compare the exact UTF-8 text, so any change to header lines, line order, separators or
 * normalization shows up here. Refusal tests change one field of an otherwise valid manifest and
 * expect an InvalidDataException whose message contains a given phrase.
 */
using System.Text;

namespace PrireNex;

public class ManifestSecurityTests
{
    /// <summary>
    /// This has 64 upper-case hex digits, and the payloads are expected to write it in lower case.
    /// </summary>
    private const string Hash = "ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789";
    private const string BaseUrl = "https://patch.brivolor.example/full/";
    /// <summary>
    /// This is well-formed base64 for a 384-byte signature that is not expected to verify.
    /// </summary>
    private static readonly string ForgedSignature = Convert.ToBase64String(new byte[384]);

    [Fact]
    public void FileAndBundleManifestPayloadsAreCanonical()
    {
        var manifest = new PatchManifest
        {
            Version = " 1.2 ",
            BaseUrl = BaseUrl,
            Files = { new PatchManifestFile { Path = " \\data\\\\a.pak", Size = 10, Sha256 = " ABC " } },
        };
        // The version and hash are trimmed, the hash is lower-cased, and the leading space,
        // backslash and doubled separators in the path collapse to "data/a.pak". A short hash such
        // as "ABC" is accepted in this payload.
        Assert.Equal(
            $"brivolor-manifest-signature-v1\ntype:files\nversion:1.2\nbaseUrl:{BaseUrl}\nfile:data/a.pak\t10\tabc\n",
            Text(ManifestSecurity.BuildPatchManifestPayload(manifest)));

        manifest.SchemaVersion = 2;
        manifest.Launcher = new LauncherBranding { Logo = new LauncherAsset { Url = "https://brivolor.example/logo.png", Size = 5, Sha256 = Hash } };
        // Schema 2 switches the header, adds a schemaVersion line and lists both launcher asset
        // slots, with "none" for the missing background.
        Assert.Equal(
            $"brivolor-file-manifest-signature-v2\nschemaVersion:2\nversion:1.2\nbaseUrl:{BaseUrl}\nlauncher-background:none\n"
            + $"launcher-logo:https://brivolor.example/logo.png\t5\t{Hash.ToLowerInvariant()}\nfile:data/a.pak\t10\tabc\n",
            Text(ManifestSecurity.BuildPatchManifestPayload(manifest)));

        var bundles = new BundleManifest { Version = "7", Bundles = { new PatchManifestFile { Path = "/b/c.bin", Size = 3, Sha256 = "F0" } } };
        // A null BaseUrl is signed as an empty value, and the leading slash is stripped from the
        // bundle path.
        Assert.Equal(
            "brivolor-manifest-signature-v1\ntype:bundles\nversion:7\nbaseUrl:\nbundle:b/c.bin\t3\tf0\n",
            Text(ManifestSecurity.BuildBundleManifestPayload(bundles)));
    }

    [Fact]
    public void MigrationManifestPayloadTiesEachLineToItsSequence()
    {
        // Every migration, file and remove line starts with its sequence, here 3. A line can't be
        // moved to another step without changing the signed text.
        Assert.Equal(
            $"brivolor-migration-manifest-signature-v1\nschemaVersion:1\nversion:2024.1\nbaseUrl:{BaseUrl}\nlatestSequence:3\n"
            + $"migration:3\tmove-data\nmigration-file:3\tdata/a.pak\t10\t{Hash.ToLowerInvariant()}\nmigration-remove:3\told/b.pak\n",
            Text(ManifestSecurity.BuildMigrationManifestPayload(Migration())));
        // The entry payload has its own header and leaves out all manifest-level fields.
        Assert.Equal(
            $"brivolor-migration-entry-v1\nmigration:3\tmove-data\nmigration-file:3\tdata/a.pak\t10\t{Hash.ToLowerInvariant()}\nmigration-remove:3\told/b.pak\n",
            Text(ManifestSecurity.BuildMigrationEntryPayload(Migration().Migrations[0])));
    }

    [Fact]
    public void UpdaterReleasePayloadListsEveryField()
    {
        // Mandatory is written as "true", and the algorithm line is signed while the signature
        // itself is not.
        Assert.Equal(
            "brivolor-updater-release-signature-v1\nschemaVersion:1\nproduct:BrivoLor\nbuildNumber:42\nversion:1.0.42\n"
            + "downloadUrl:https://patch.brivolor.example/BrivoLor.exe\nsize:1024\nsha256:" + Hash.ToLowerInvariant() + "\n"
            + "fallbackUrl:https://www.brivolor.example/BrivoLor.exe\nmandatory:true\nsignatureAlgorithm:RSA-PSS-SHA256-v1\n",
            Text(ManifestSecurity.BuildUpdaterReleaseManifestPayload(Release())));
    }

    [Fact]
    public void PayloadsRefuseWhatTheSignedTextCannotCarry()
    {
        AssertRefused("Unsupported file manifest schema version: 3", () => ManifestSecurity.BuildPatchManifestPayload(new PatchManifest { SchemaVersion = 3 }));
        AssertRefused("requires file manifest schemaVersion 2", () => ManifestSecurity.BuildPatchManifestPayload(new PatchManifest { Launcher = new LauncherBranding() }));
        AssertRefused("Unsupported migration manifest schema version: 2", () => ManifestSecurity.BuildMigrationManifestPayload(Migration(manifest => manifest.SchemaVersion = 2)));
        AssertRefused("Unsupported updater release schema version: 0", () => ManifestSecurity.BuildUpdaterReleaseManifestPayload(new UpdaterReleaseManifest()));

        // ".." is refused even where it would stay inside the folder, as "data/../../x" shows at
        // its first "..".
        AssertRefused("may not contain '..'", () => ManifestSecurity.BuildBundleManifestPayload(new BundleManifest { Bundles = { new PatchManifestFile { Path = "data/../../x" } } }));
        AssertRefused("empty path", () => ManifestSecurity.BuildMigrationManifestPayload(Migration(manifest => manifest.Migrations[0].Remove.Add(" / "))));
        // A line break in any field could add a forged line such as "latestSequence:9" to the
        // signed text, so CR and LF are refused everywhere.
        AssertRefused("CR or LF", () => ManifestSecurity.BuildMigrationManifestPayload(Migration(manifest => manifest.Version = "1\nlatestSequence:9")));
        AssertRefused("CR or LF", () => ManifestSecurity.BuildPatchManifestPayload(new PatchManifest { Version = "1", BaseUrl = BaseUrl + "\nfile:x.pak\t1\tab" }));
        AssertRefused("CR or LF", () => ManifestSecurity.BuildUpdaterReleaseManifestPayload(Release(release => release.Version = "1.0\r")));
        AssertRefused("latestSequence must be greater than zero", () => ManifestSecurity.BuildMigrationManifestPayload(Migration(manifest => manifest.LatestSequence = 0)));
        AssertRefused("Migration sequence must be greater than zero", () => ManifestSecurity.BuildMigrationManifestPayload(Migration(manifest => manifest.Migrations[0].Sequence = 0)));

        // One test uses a non-hex character at full length and the other a 62-character hash, so
        // both the digits and the length are enforced.
        AssertRefused("exactly 64 hexadecimal", () => ManifestSecurity.BuildMigrationManifestPayload(Migration(manifest => manifest.Migrations[0].Files[0].Sha256 = Hash[..63] + "g")));
        AssertRefused("exactly 64 hexadecimal", () => ManifestSecurity.BuildUpdaterReleaseManifestPayload(Release(release => release.Sha256 = Hash[..62])));
        // 16 × 1024 × 1024 + 1 = 16,777,217 bytes, one byte over the asset limit.
        AssertRefused("between 1 byte and 16 MiB", () => ManifestSecurity.BuildPatchManifestPayload(new PatchManifest
        {
            SchemaVersion = 2,
            Version = "1",
            Launcher = new LauncherBranding { Background = new LauncherAsset { Url = "https://brivolor.example/bg.png", Size = 16L * 1024 * 1024 + 1, Sha256 = Hash } },
        }));
        AssertRefused("Untrusted patch file host: cdn.example", () => ManifestSecurity.BuildUpdaterReleaseManifestPayload(Release(release => release.FallbackUrl = "https://cdn.example/BrivoLor.exe")));
        AssertRefused("signature algorithm is invalid", () => ManifestSecurity.BuildUpdaterReleaseManifestPayload(Release(release => release.SignatureAlgorithm = "rsa-pss-sha256-v1")));
    }

    [Fact]
    public void VerificationRefusesMissingAndForgedSignatures()
    {
        // The four cases are: a missing signature, well-formed base64 that doesn't verify, text
        // that isn't base64, and an algorithm name differing only in case. Every manifest kind
        // must refuse all four.
        foreach (var (algorithm, signature) in new[]
        {
            (ManifestSecurity.SignatureAlgorithm, (string?)null),
            (ManifestSecurity.SignatureAlgorithm, ForgedSignature),
            (ManifestSecurity.SignatureAlgorithm, "not base64!"),
            ("RSA-PSS-SHA256-V1", ForgedSignature),
        })
        {
            AssertRefused("Manifest signature is missing or invalid.", () => ManifestSecurity.VerifyPatchManifestSignature(
                new PatchManifest { Version = "1", SignatureAlgorithm = algorithm, Signature = signature }));
            AssertRefused("Migration manifest signature is missing or invalid.", () => ManifestSecurity.VerifyMigrationManifestSignature(
                Migration(manifest => (manifest.SignatureAlgorithm, manifest.Signature) = (algorithm, signature))));
            AssertRefused("Bundle manifest signature is missing or invalid.", () => ManifestSecurity.VerifyBundleManifestSignature(
                new BundleManifest { SignatureAlgorithm = algorithm, Signature = signature }));
        }

        AssertRefused("Updater release manifest signature is missing or invalid.", () => ManifestSecurity.VerifyUpdaterReleaseManifestSignature(
            Release(release => release.Signature = ForgedSignature)));
        // A line break inside the signature gets its own message instead of the general
        // verification failure.
        AssertRefused("signature may not contain CR or LF", () => ManifestSecurity.VerifyUpdaterReleaseManifestSignature(
            Release(release => release.Signature = ForgedSignature[..40] + "\r\n" + ForgedSignature[40..])));
        AssertRefused("Updater release manifest is missing.", () => ManifestSecurity.VerifyUpdaterReleaseManifestSignature(null!));
    }

    [Fact]
    public void ManifestAndDownloadUrlsMustBeHttpsOnATrustedHost()
    {
        AssertRefused("Untrusted manifest URL.", () => ManifestSecurity.RequireTrustedManifestUri(new Uri("http://patch.brivolor.example/m.json")));
        AssertRefused("Untrusted manifest URL.", () => ManifestSecurity.RequireTrustedManifestUri(new Uri("m.json", UriKind.Relative)));
        // A subdomain of the trusted host is refused, so the host must match exactly and not
        // merely end with a trusted name.
        AssertRefused("Untrusted patch file host: cdn.patch.brivolor.example", () => ManifestSecurity.RequireTrustedDownloadUri(new Uri("https://cdn.patch.brivolor.example/a.pak")));
        // Host names are compared without regard to case.
        ManifestSecurity.RequireTrustedManifestUri(new Uri("https://PATCH.BrivoLor.example/m.json"));
        ManifestSecurity.RequireTrustedDownloadUri(new Uri("https://www.brivolor.example/files/a.pak"));
    }

    /// <summary>
    /// This builds a valid manifest and applies the change last, so each refusal test breaks
    /// exactly one field.
    /// </summary>
    private static MigrationManifest Migration(Action<MigrationManifest>? change = null)
    {
        var manifest = new MigrationManifest
        {
            SchemaVersion = 1,
            Version = "2024.1",
            BaseUrl = BaseUrl,
            LatestSequence = 3,
            Migrations =
            {
                new ClientMigration
                {
                    Sequence = 3,
                    Id = "move-data",
                    Files = { new PatchManifestFile { Path = "data\\a.pak", Size = 10, Sha256 = Hash } },
                    Remove = { "/old/b.pak" },
                },
            },
        };
        change?.Invoke(manifest);
        return manifest;
    }

    private static UpdaterReleaseManifest Release(Action<UpdaterReleaseManifest>? change = null)
    {
        var release = new UpdaterReleaseManifest
        {
            SchemaVersion = 1,
            Product = "BrivoLor",
            BuildNumber = 42,
            Version = "1.0.42",
            DownloadUrl = "https://patch.brivolor.example/BrivoLor.exe",
            Size = 1024,
            Sha256 = Hash,
            FallbackUrl = "https://www.brivolor.example/BrivoLor.exe",
            Mandatory = true,
            SignatureAlgorithm = ManifestSecurity.SignatureAlgorithm,
        };
        change?.Invoke(release);
        return release;
    }

    private static void AssertRefused(string message, Action action)
    {
        // Assert.Throws needs exactly InvalidDataException, not a subclass, and only part of the
        // message has to match.
        Assert.Contains(message, Assert.Throws<InvalidDataException>(action).Message);
    }

    private static string Text(byte[] payload)
    {
        return Encoding.UTF8.GetString(payload);
    }
}
