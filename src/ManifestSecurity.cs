/*
 * Checks RSA-PSS/SHA-256 signatures on four kinds of manifest (file/patch, migration, bundle,
 * updater release) against one embedded public key, and requires URLs to use HTTPS on a fixed host
 * allowlist. Each Verify method first rebuilds a canonical UTF-8 payload from the manifest's
 * fields through its matching Build method, then VerifySignature checks the algorithm tag, decodes
 * the base64 signature and verifies it over those bytes. Payloads are newline-separated
 * "key:value" lines with tab-separated entry fields, so text fields are checked for CR and LF and
 * paths and hashes are normalized before they are appended. Every rejection surfaces as
 * InvalidDataException. The signer must produce byte-identical payloads, so changing any prefix,
 * field order or normalization here breaks every existing signature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PrireNex
{
    internal static class ManifestSecurity
    {
        // Public verification key only. Keep the matching private key outside the repository/package.
        public const string SignatureAlgorithm = "RSA-PSS-SHA256-v1";
        /// <summary>
        /// Imported into a new RSA instance on each VerifySignature call. Every signature must come
        /// from the private key matching this one.
        /// </summary>
        private const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAxtZPu3wroH6pv7EOPa5r
k9NMGexuMCQZhT+PvAHfdNH5vg8qfdgGbHWmBzqjAAvXNNKXmfTnnOmW7CcZ7dZN
pnF4t8sPwmGFw5bJXYDb+M/ppTGTj3LoY3B+gHq0BmXb0dWhTbRMzP+Z3Aad7ksa
giyzkZKa8b2O4P69OmOaGF+ObLifK8Z76z9Xz9jtCvc2d7+A0pkWYNDF7biuJfen
CUtXBKAkeynoH7NPYlBtIFzV3LrlcFNdoQbj35AE+HWkcSFwueMzbMM2Kng8znnh
mHVB+Z2WB3FvKAelnLriGv2o+g/lMCZo4R9ITOo3ySS0T8ZRPDucB1UL9YvtlgZO
OOBkXWjWYN6STqLThrxrXVj4rnkTkL+e5Y5ENa3v4HdJPo/zBHMjfhRB/r6MahRR
B1oAljQ7AO9Hb2DiJmIgplb5VMUULMIBGTg/Mxv5f77m7Hl0tA7ib3hXEogrd1jf
KfA9yLKzz8L3wWFfq3OTbyeMIq4RS5heBOIaXnuc4BHlAgMBAAE=
-----END PUBLIC KEY-----
""";
        /// <summary>
        /// Matched against Uri.Host with a case-insensitive comparison. Only exact names pass, so
        /// an unlisted subdomain of a listed host is rejected.
        /// </summary>
        private static readonly HashSet<string> TrustedHosts = new(StringComparer.OrdinalIgnoreCase)
        {
            "brivolor.example",
            "www.brivolor.example",
            "patch.brivolor.example",
        };

        /// <summary>
        /// The manifest and download checks differ only in the label used in error messages.
        /// </summary>
        public static void RequireTrustedManifestUri(Uri uri)
        {
            RequireTrustedHttpsUri(uri, "manifest");
        }

        public static void RequireTrustedDownloadUri(Uri uri)
        {
            RequireTrustedHttpsUri(uri, "patch file");
        }

        /// <summary>
        /// Arguments are evaluated before the call, so a malformed manifest fails inside
        /// BuildPatchManifestPayload with its specific message before any signature check runs.
        /// </summary>
        public static void VerifyPatchManifestSignature(PatchManifest manifest)
        {
            VerifySignature(
                manifest.SignatureAlgorithm,
                manifest.Signature,
                BuildPatchManifestPayload(manifest),
                "Manifest signature is missing or invalid.");
        }

        public static void VerifyMigrationManifestSignature(MigrationManifest manifest)
        {
            VerifySignature(
                manifest.SignatureAlgorithm,
                manifest.Signature,
                BuildMigrationManifestPayload(manifest),
                "Migration manifest signature is missing or invalid.");
        }

        public static void VerifyBundleManifestSignature(BundleManifest manifest)
        {
            VerifySignature(
                manifest.SignatureAlgorithm,
                manifest.Signature,
                BuildBundleManifestPayload(manifest),
                "Bundle manifest signature is missing or invalid.");
        }

        public static void VerifyUpdaterReleaseManifestSignature(UpdaterReleaseManifest manifest)
        {
            // Checked here because manifest.Signature is read before the payload builder's own
            // null check would run.
            if (manifest == null)
            {
                throw new InvalidDataException("Updater release manifest is missing.");
            }

            // Convert.FromBase64String skips whitespace, so without this check a signature split
            // across lines would still decode.
            RejectCrLf(manifest.Signature, "signature");

            VerifySignature(
                manifest.SignatureAlgorithm,
                manifest.Signature,
                BuildUpdaterReleaseManifestPayload(manifest),
                "Updater release manifest signature is missing or invalid.");
        }

        public static byte[] BuildPatchManifestPayload(PatchManifest manifest)
        {
            // A missing schemaVersion is treated as 1, so manifests that omit the field use the v1
            // layout.
            var schemaVersion = manifest.SchemaVersion ?? 1;
            if (schemaVersion == 2)
            {
                return BuildPatchManifestV2Payload(manifest);
            }

            if (schemaVersion != 1)
            {
                throw new InvalidDataException($"Unsupported file manifest schema version: {schemaVersion}");
            }
            // The v1 payload has no launcher lines, so launcher data in a v1 manifest would not be
            // covered by the signature; it is rejected instead.
            if (manifest.Launcher != null)
            {
                throw new InvalidDataException("Launcher branding requires file manifest schemaVersion 2.");
            }

            var builder = new StringBuilder();
            AppendHeader(builder, "files", manifest.Version, manifest.BaseUrl);
            foreach (var file in manifest.Files)
            {
                // In v1 the hash is only trimmed and lowercased, not length-checked, and it is
                // signed in that form.
                builder.Append("file:")
                    .Append(NormalizeManifestPathForSigning(file.Path))
                    .Append('\t')
                    .Append(file.Size)
                    .Append('\t')
                    .Append(NormalizeSha256ForSigning(file.Sha256))
                    .Append('\n');
            }

            return Encoding.UTF8.GetBytes(builder.ToString());
        }

        public static byte[] BuildMigrationManifestPayload(MigrationManifest manifest)
        {
            if (manifest.SchemaVersion != 1)
            {
                throw new InvalidDataException($"Unsupported migration manifest schema version: {manifest.SchemaVersion}");
            }

            // Version must be non-blank, while baseUrl may be empty and is then signed as
            // "baseUrl:" with nothing after it.
            var version = RequireSignedSingleLine(manifest.Version, "migration version");
            var baseUrl = RequireOptionalSingleLine(manifest.BaseUrl, "migration baseUrl");
            // Only positivity is checked; the value is not compared with the sequences of the
            // listed migrations.
            if (manifest.LatestSequence <= 0)
            {
                throw new InvalidDataException("Migration manifest latestSequence must be greater than zero.");
            }

            var builder = new StringBuilder();
            builder
                .Append("brivolor-migration-manifest-signature-v1\n")
                .Append("schemaVersion:")
                .Append(manifest.SchemaVersion.ToString(CultureInfo.InvariantCulture))
                .Append('\n')
                .Append("version:")
                .Append(version)
                .Append('\n')
                .Append("baseUrl:")
                .Append(baseUrl)
                .Append('\n')
                .Append("latestSequence:")
                .Append(manifest.LatestSequence.ToString(CultureInfo.InvariantCulture))
                .Append('\n');

            // Entries are appended in list order, so reordering migrations changes the payload and
            // invalidates the signature.
            foreach (var migration in manifest.Migrations)
            {
                AppendMigrationEntry(builder, migration);
            }

            return Encoding.UTF8.GetBytes(builder.ToString());
        }

        /// <summary>
        /// The first line differs from the full migration manifest's first line, so a single-entry
        /// payload never has the same bytes as a whole-manifest payload.
        /// </summary>
        public static byte[] BuildMigrationEntryPayload(ClientMigration migration)
        {
            var builder = new StringBuilder("brivolor-migration-entry-v1\n");
            AppendMigrationEntry(builder, migration);
            return Encoding.UTF8.GetBytes(builder.ToString());
        }

        /// <summary>
        /// Uses the same header as v1 file manifests but with type "bundles" and "bundle:" lines,
        /// so a file manifest and a bundle manifest never share payload bytes. No schema version is
        /// checked here.
        /// </summary>
        public static byte[] BuildBundleManifestPayload(BundleManifest manifest)
        {
            var builder = new StringBuilder();
            AppendHeader(builder, "bundles", manifest.Version, manifest.BaseUrl);
            foreach (var bundle in manifest.Bundles)
            {
                builder.Append("bundle:")
                    .Append(NormalizeManifestPathForSigning(bundle.Path))
                    .Append('\t')
                    .Append(bundle.Size)
                    .Append('\t')
                    .Append(NormalizeSha256ForSigning(bundle.Sha256))
                    .Append('\n');
            }

            return Encoding.UTF8.GetBytes(builder.ToString());
        }

        public static byte[] BuildUpdaterReleaseManifestPayload(UpdaterReleaseManifest manifest)
        {
            if (manifest == null)
            {
                throw new InvalidDataException("Updater release manifest is missing.");
            }

            if (manifest.SchemaVersion != 1)
            {
                throw new InvalidDataException($"Unsupported updater release schema version: {manifest.SchemaVersion}");
            }

            // Every text field is required, trimmed and single-line. Trimming happens after the
            // CR/LF check, so a trailing newline is rejected rather than silently dropped.
            var product = RequireSingleLineValue(manifest.Product, "product");
            var version = RequireSingleLineValue(manifest.Version, "version");
            var downloadUrl = RequireSingleLineValue(manifest.DownloadUrl, "downloadUrl");
            var fallbackUrl = RequireSingleLineValue(manifest.FallbackUrl, "fallbackUrl");
            var signatureAlgorithm = RequireSingleLineValue(manifest.SignatureAlgorithm, "signatureAlgorithm");
            var sha256 = NormalizeUpdaterSha256ForSigning(manifest.Sha256);

            // Build number and size must be positive. Both are written with the invariant culture,
            // e.g. build number 42 becomes "buildNumber:42".
            if (manifest.BuildNumber <= 0)
            {
                throw new InvalidDataException("Updater release buildNumber must be greater than zero.");
            }
            if (manifest.Size <= 0)
            {
                throw new InvalidDataException("Updater release size must be greater than zero.");
            }
            // The algorithm is also part of the signed text, so it must match exactly (ordinal)
            // before the payload is built.
            if (!string.Equals(signatureAlgorithm, SignatureAlgorithm, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Updater release manifest signature algorithm is invalid.");
            }

            // Both URLs are host-checked while the payload is built, so a validly signed manifest
            // that points at another host is still rejected.
            RequireTrustedDownloadUri(ParseUpdaterUri(downloadUrl, "downloadUrl"));
            RequireTrustedDownloadUri(ParseUpdaterUri(fallbackUrl, "fallbackUrl"));

            var builder = new StringBuilder();
            // Mandatory is written as the literal "true" or "false", so the signer must use the
            // same lowercase words.
            builder
                .Append("brivolor-updater-release-signature-v1\n")
                .Append("schemaVersion:")
                .Append(manifest.SchemaVersion.ToString(CultureInfo.InvariantCulture))
                .Append('\n')
                .Append("product:")
                .Append(product)
                .Append('\n')
                .Append("buildNumber:")
                .Append(manifest.BuildNumber.ToString(CultureInfo.InvariantCulture))
                .Append('\n')
                .Append("version:")
                .Append(version)
                .Append('\n')
                .Append("downloadUrl:")
                .Append(downloadUrl)
                .Append('\n')
                .Append("size:")
                .Append(manifest.Size.ToString(CultureInfo.InvariantCulture))
                .Append('\n')
                .Append("sha256:")
                .Append(sha256)
                .Append('\n')
                .Append("fallbackUrl:")
                .Append(fallbackUrl)
                .Append('\n')
                .Append("mandatory:")
                .Append(manifest.Mandatory ? "true" : "false")
                .Append('\n')
                .Append("signatureAlgorithm:")
                .Append(signatureAlgorithm)
                .Append('\n');

            return Encoding.UTF8.GetBytes(builder.ToString());
        }

        /// <summary>
        /// IsAbsoluteUri is tested first because Scheme and Host throw on relative URIs. Host does
        /// not include the port, so a listed host on a non-default HTTPS port passes.
        /// </summary>
        private static void RequireTrustedHttpsUri(Uri uri, string label)
        {
            if (!uri.IsAbsoluteUri
                || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Untrusted " + label + " URL. Production updater requires HTTPS.");
            }
            if (!TrustedHosts.Contains(uri.Host))
            {
                throw new InvalidDataException("Untrusted " + label + " host: " + uri.Host);
            }
        }

        /// <summary>
        /// Version is required in v2, unlike the optional version in the v1 header. Both launcher
        /// lines are always written, as "none" when absent, so adding or removing an asset changes
        /// the signed bytes.
        /// </summary>
        private static byte[] BuildPatchManifestV2Payload(PatchManifest manifest)
        {
            var version = RequireSignedSingleLine(manifest.Version, "file manifest version");
            var baseUrl = RequireOptionalSingleLine(manifest.BaseUrl, "file manifest baseUrl");
            var builder = new StringBuilder();
            builder
                .Append("brivolor-file-manifest-signature-v2\n")
                .Append("schemaVersion:2\n")
                .Append("version:")
                .Append(version)
                .Append('\n')
                .Append("baseUrl:")
                .Append(baseUrl)
                .Append('\n');

            AppendLauncherAsset(builder, "background", manifest.Launcher?.Background);
            AppendLauncherAsset(builder, "logo", manifest.Launcher?.Logo);
            foreach (var file in manifest.Files)
            {
                builder.Append("file:")
                    .Append(NormalizeManifestPathForSigning(file.Path))
                    .Append('\t')
                    .Append(file.Size.ToString(CultureInfo.InvariantCulture))
                    .Append('\t')
                    .Append(NormalizeSha256ForSigning(file.Sha256))
                    .Append('\n');
            }

            return Encoding.UTF8.GetBytes(builder.ToString());
        }

        /// <summary>
        /// Produces "launcher-logo:none\n" for a missing asset, otherwise the URL, size and hash
        /// separated by tabs. The trimmed URL string is signed, not the parsed Uri. The size limit
        /// is 16 × 1024 × 1024 = 16777216 bytes, and 0 or 16777217 fails.
        /// </summary>
        private static void AppendLauncherAsset(StringBuilder builder, string name, LauncherAsset? asset)
        {
            builder.Append("launcher-").Append(name).Append(':');
            if (asset == null)
            {
                builder.Append("none\n");
                return;
            }

            var url = RequireSignedSingleLine(asset.Url, "launcher " + name + " URL");
            if (!Uri.TryCreate(url, UriKind.Absolute, out var assetUri))
            {
                throw new InvalidDataException("Launcher " + name + " URL is not a valid absolute URL.");
            }
            RequireTrustedDownloadUri(assetUri);

            if (asset.Size <= 0 || asset.Size > 16L * 1024 * 1024)
            {
                throw new InvalidDataException("Launcher " + name + " size must be between 1 byte and 16 MiB.");
            }
            var sha256 = NormalizeStrictSha256(asset.Sha256, "launcher " + name);

            builder
                .Append(url)
                .Append('\t')
                .Append(asset.Size.ToString(CultureInfo.InvariantCulture))
                .Append('\t')
                .Append(sha256)
                .Append('\n');
        }

        /// <summary>
        /// Each file and remove line repeats the sequence number, so every line identifies its
        /// migration on its own. Migration file hashes get the strict 64-hex check; removed paths
        /// only get path normalization.
        /// </summary>
        private static void AppendMigrationEntry(StringBuilder builder, ClientMigration migration)
        {
            if (migration.Sequence <= 0)
            {
                throw new InvalidDataException("Migration sequence must be greater than zero.");
            }
            var id = RequireSignedSingleLine(migration.Id, $"migration {migration.Sequence} id");

            builder
                .Append("migration:")
                .Append(migration.Sequence.ToString(CultureInfo.InvariantCulture))
                .Append('\t')
                .Append(id)
                .Append('\n');

            foreach (var file in migration.Files)
            {
                builder
                    .Append("migration-file:")
                    .Append(migration.Sequence.ToString(CultureInfo.InvariantCulture))
                    .Append('\t')
                    .Append(NormalizeManifestPathForSigning(file.Path))
                    .Append('\t')
                    .Append(file.Size.ToString(CultureInfo.InvariantCulture))
                    .Append('\t')
                    .Append(NormalizeStrictSha256(file.Sha256, "migration file " + file.Path))
                    .Append('\n');
            }

            foreach (var removePath in migration.Remove)
            {
                builder
                    .Append("migration-remove:")
                    .Append(migration.Sequence.ToString(CultureInfo.InvariantCulture))
                    .Append('\t')
                    .Append(NormalizeManifestPathForSigning(removePath))
                    .Append('\n');
            }
        }

        /// <summary>
        /// Every failure throws the same caller-supplied message, so callers cannot tell a wrong
        /// algorithm from a bad signature. A base64 FormatException is kept as the inner exception.
        /// </summary>
        private static void VerifySignature(
            string? algorithm,
            string? signatureBase64,
            byte[] payload,
            string errorMessage)
        {
            // The comparison is ordinal, so a null or differently cased algorithm name fails.
            if (!string.Equals(algorithm, SignatureAlgorithm, StringComparison.Ordinal))
            {
                throw new InvalidDataException(errorMessage);
            }
            if (string.IsNullOrWhiteSpace(signatureBase64))
            {
                throw new InvalidDataException(errorMessage);
            }

            byte[] signatureBytes;
            try
            {
                signatureBytes = Convert.FromBase64String(signatureBase64);
            }
            catch (FormatException ex)
            {
                throw new InvalidDataException(errorMessage, ex);
            }

            // The RSA instance is disposed at the end of this method by the using declaration.
            using var rsa = RSA.Create();
            rsa.ImportFromPem(PublicKeyPem);
            if (!rsa.VerifyData(payload, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            {
                throw new InvalidDataException(errorMessage);
            }
        }

        /// <summary>
        /// For example, type "files", version " 1.2 " and a null baseUrl produce
        /// "type:files\nversion:1.2\nbaseUrl:\n" after the fixed first line. Both values are
        /// optional here and may be empty.
        /// </summary>
        private static void AppendHeader(StringBuilder builder, string type, string? version, string? baseUrl)
        {
            builder
                .Append("brivolor-manifest-signature-v1\n")
                .Append("type:")
                .Append(type)
                .Append('\n')
                .Append("version:")
                .Append(RequireOptionalSingleLine(version, type + " manifest version"))
                .Append('\n')
                .Append("baseUrl:")
                .Append(RequireOptionalSingleLine(baseUrl, type + " manifest baseUrl"))
                .Append('\n');
        }

        /// <summary>
        /// Example: " \\data\\\\maps/./a.pak " becomes "/data//maps/./a.pak" after replacing
        /// backslashes and trimming, then "data//maps/./a.pak", then splits to data, maps, ., a.pak
        /// and returns "data/maps/./a.pak". Empty segments are dropped, "." is kept, and ".." is
        /// rejected only as a whole segment, so "..a" passes.
        /// </summary>
        internal static string NormalizeManifestPathForSigning(string? path)
        {
            var normalized = (path ?? string.Empty).Replace('\\', '/').Trim().TrimStart('/');
            if (string.IsNullOrWhiteSpace(normalized))
            {
                throw new InvalidDataException("Manifest contains an empty path.");
            }

            var parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Any(part => part == ".."))
            {
                throw new InvalidDataException("Manifest path may not contain '..': " + path);
            }

            return string.Join("/", parts);
        }

        /// <summary>
        /// Lenient form: null becomes empty, and any length or character set passes through.
        /// </summary>
        private static string NormalizeSha256ForSigning(string? sha256)
        {
            return (sha256 ?? string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Lowercasing comes before the hex check, so uppercase input is accepted and is signed in
        /// lowercase.
        /// </summary>
        private static string NormalizeStrictSha256(string? sha256, string label)
        {
            var normalized = (sha256 ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized.Length != 64 || normalized.Any(character => !Uri.IsHexDigit(character)))
            {
                throw new InvalidDataException(label + " sha256 must contain exactly 64 hexadecimal characters.");
            }
            return normalized;
        }

        /// <summary>
        /// Unlike RequireOptionalSingleLine, a value that trims to empty is rejected here.
        /// </summary>
        private static string RequireSignedSingleLine(string? value, string label)
        {
            var normalized = RequireOptionalSingleLine(value, label);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                throw new InvalidDataException(label + " is missing.");
            }
            return normalized;
        }

        /// <summary>
        /// CR and LF are rejected before trimming; null returns an empty string.
        /// </summary>
        private static string RequireOptionalSingleLine(string? value, string label)
        {
            RejectCrLf(value, label);
            return (value ?? string.Empty).Trim();
        }
        /// <summary>
        /// Same 64-hex-character rule as NormalizeStrictSha256, but it also rejects CR/LF and blank
        /// input, with updater-specific messages.
        /// </summary>
        private static string NormalizeUpdaterSha256ForSigning(string? sha256)
        {
            var normalized = RequireSingleLineValue(sha256, "sha256").ToLowerInvariant();
            if (normalized.Length != 64 || normalized.Any(character => !Uri.IsHexDigit(character)))
            {
                throw new InvalidDataException("Updater release sha256 must contain exactly 64 hexadecimal characters.");
            }

            return normalized;
        }

        /// <summary>
        /// Behaves like RequireSignedSingleLine, but builds its message from "Updater release" and
        /// the field name.
        /// </summary>
        private static string RequireSingleLineValue(string? value, string fieldName)
        {
            RejectCrLf(value, fieldName);
            var normalized = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                throw new InvalidDataException("Updater release " + fieldName + " is missing.");
            }

            return normalized;
        }

        /// <summary>
        /// For null, value?.IndexOfAny yields a null int?, and null &gt;= 0 is false, so null
        /// passes this check.
        /// </summary>
        private static void RejectCrLf(string? value, string fieldName)
        {
            if (value?.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            {
                throw new InvalidDataException("Updater release " + fieldName + " may not contain CR or LF characters.");
            }
        }

        /// <summary>
        /// Only checks that the text parses as an absolute URI. The scheme and host are checked
        /// afterwards by RequireTrustedDownloadUri.
        /// </summary>
        private static Uri ParseUpdaterUri(string value, string fieldName)
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
            {
                throw new InvalidDataException("Updater release " + fieldName + " is not a valid absolute URL.");
            }

            return uri;
        }
    }
}
