/*
 * Brings a client folder up to date with a signed migration manifest and remembers, per folder,
 * how far it has been migrated. CheckAndApplyAsync and MarkVerifiedFullRepairAsync both normalize
 * the root, load the manifest through PatchEngine, load the saved state and check it against the
 * manifest's history before changing anything. Migrations above the applied sequence are folded
 * into one set of files to ensure and one set of paths to delete. Files are handled first, then
 * deletions, and the state file is written last. If any step throws, the old state stays on disk
 * and the next run retries.
 */
using System.Security.Cryptography;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrireNex;

internal sealed class MigrationService
{
    /// <summary>
    /// Saved state with any other schema version is discarded on load and treated as never
    /// migrated.
    /// </summary>
    private const int StateSchemaVersion = 1;
    private const string ProductName = "VexUpdater";
    /// <summary>
    /// Property names match without regard to case when read; the file is written indented.
    /// </summary>
    private static readonly JsonSerializerOptions StateJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private readonly PatchEngine _patchEngine;

    public MigrationService(PatchEngine patchEngine)
    {
        _patchEngine = patchEngine;
    }

    /// <summary>
    /// Returns early as up to date when nothing is newer and no full check was asked for. Otherwise
    /// it ensures the merged files, confirms them and deletes the merged removal paths. The result
    /// carries the sequences before and after, the file and removal counts, and the planned
    /// download bytes.
    /// </summary>
    public async Task<MigrationApplyResult> CheckAndApplyAsync(
        string clientRoot,
        Uri manifestUri,
        bool forceVerifyAll,
        IProgress<PatchProgress>? progress,
        CancellationToken cancellationToken)
    {
        var normalizedRoot = NormalizeClientRoot(clientRoot);
        var manifest = await _patchEngine.LoadMigrationManifestAsync(manifestUri, cancellationToken);
        var state = LoadState(normalizedRoot);
        ValidateStateAgainstManifest(state, normalizedRoot, manifest);

        if (!forceVerifyAll && state.HighestSequence == manifest.LatestSequence)
        {
            return new MigrationApplyResult(manifest, state.HighestSequence, manifest.LatestSequence, 0, 0, 0, UpToDate: true);
        }

        // A floor of 0 replays every migration with a sequence above 0, so a forced check covers
        // the whole history and not just the new part.
        var effective = BuildEffectiveMigration(manifest, forceVerifyAll ? 0 : state.HighestSequence);
        long downloadBytes = 0;
        // This counts every file in the merged set, whether or not it needed a download.
        var verifiedFileCount = effective.Files.Count;
        if (effective.Files.Count > 0)
        {
            // The version is built from the manifest version and latest sequence: version "2.1"
            // with latest sequence 7 gives "2.1-sequence-7".
            var migrationFull = new PatchManifest
            {
                Version = manifest.Version + "-sequence-" + manifest.LatestSequence,
                BaseUrl = manifest.BaseUrl,
                Files = effective.Files
            };
            var plan = await _patchEngine.BuildPlanAsync(
                normalizedRoot,
                migrationFull,
                progress,
                cancellationToken,
                verifyExistingFiles: forceVerifyAll);
            downloadBytes = plan.DownloadBytes;
            if (plan.NeedsUpdateCount > 0)
            {
                await _patchEngine.ApplyPlanAsync(
                    normalizedRoot,
                    manifestUri,
                    migrationFull,
                    plan,
                    progress,
                    cancellationToken,
                    false);
            }

            // A second plan without the existing-file verification flag must report nothing left
            // to update. Otherwise the method throws before any removal or state save, so the
            // sequence does not advance.
            var recheck = await _patchEngine.BuildPlanAsync(
                normalizedRoot,
                migrationFull,
                progress,
                cancellationToken,
                verifyExistingFiles: false);
            if (recheck.NeedsUpdateCount != 0)
            {
                throw new InvalidDataException(recheck.NeedsUpdateCount.ToString("N0") + " migration-managed files remain incomplete.");
            }
        }

        var removedCount = ApplyRemovals(normalizedRoot, effective.Remove, cancellationToken);
        SaveState(normalizedRoot, manifest);

        return new MigrationApplyResult(
            manifest,
            state.HighestSequence,
            manifest.LatestSequence,
            verifiedFileCount,
            removedCount,
            downloadBytes,
            UpToDate: false);
    }

    /// <summary>
    /// Marks the client as migrated after a full repair against verifiedFullManifest, without
    /// downloading anything. Every file in the whole migration history must appear there with the
    /// same size and SHA-256, compared without regard to case. No removal path may appear there.
    /// The listed removals are then deleted and the state is saved.
    /// </summary>
    public async Task<MigrationApplyResult> MarkVerifiedFullRepairAsync(
        string clientRoot,
        Uri migrationManifestUri,
        PatchManifest verifiedFullManifest,
        CancellationToken cancellationToken)
    {
        var normalizedRoot = NormalizeClientRoot(clientRoot);
        var manifest = await _patchEngine.LoadMigrationManifestAsync(migrationManifestUri, cancellationToken);
        var state = LoadState(normalizedRoot);
        ValidateStateAgainstManifest(state, normalizedRoot, manifest);
        var cumulative = BuildEffectiveMigration(manifest, 0);
        var repairedFiles = new Dictionary<string, PatchManifestFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in verifiedFullManifest.Files)
        {
            var normalized = PatchEngine.NormalizeManifestPath(file.Path);
            // Add throws if two entries in the full manifest normalize to the same path, ignoring
            // case.
            repairedFiles.Add(normalized, file);
        }

        foreach (var required in cumulative.Files)
        {
            var normalized = PatchEngine.NormalizeManifestPath(required.Path);
            if (!repairedFiles.TryGetValue(normalized, out var repaired)
                || repaired.Size != required.Size
                || !string.Equals(repaired.Sha256, required.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Migration-managed file does not exactly match the verified Full manifest: " + normalized);
            }
        }

        foreach (var removePath in cumulative.Remove)
        {
            // Removal paths are already normalized keys from BuildEffectiveMigration, so they
            // match the dictionary directly.
            if (repairedFiles.ContainsKey(removePath))
            {
                throw new InvalidDataException("Full manifest still contains migration removal path: " + removePath);
            }
        }

        var removedCount = ApplyRemovals(normalizedRoot, cumulative.Remove, cancellationToken);
        SaveState(normalizedRoot, manifest);
        return new MigrationApplyResult(
            manifest,
            state.HighestSequence,
            manifest.LatestSequence,
            cumulative.Files.Count,
            removedCount,
            DownloadBytes: 0,
            UpToDate: false);
    }

    /// <summary>
    /// Merges the migrations above sequenceFloor in list order into one operation per normalized
    /// path, ignoring case, where the last operation wins. For example, if migration 3 adds "a.dat"
    /// and migration 5 removes "A.DAT", only the removal is kept. Within one migration, removals
    /// are applied after files, so a path in both is removed.
    /// </summary>
    private static EffectiveMigration BuildEffectiveMigration(MigrationManifest manifest, long sequenceFloor)
    {
        var operations = new Dictionary<string, EffectiveOperation>(StringComparer.OrdinalIgnoreCase);
        foreach (var migration in manifest.Migrations.Where(migration => migration.Sequence > sequenceFloor))
        {
            foreach (var file in migration.Files)
            {
                operations[PatchEngine.NormalizeManifestPath(file.Path)] = new EffectiveOperation(file, Remove: false);
            }

            foreach (var removePath in migration.Remove)
            {
                operations[PatchEngine.NormalizeManifestPath(removePath)] = new EffectiveOperation(File: null, Remove: true);
            }
        }

        // Both lists are sorted by path, ignoring case, so the work runs in the same order every
        // time. File entries keep their own path text, while removals use the normalized key.
        var files = operations
            .Where(static pair => !pair.Value.Remove)
            .OrderBy(static pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(static pair => pair.Value.File!)
            .ToList();
        var remove = operations
            .Where(static pair => pair.Value.Remove)
            .Select(static pair => pair.Key)
            .OrderBy(static path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return new EffectiveMigration(files, remove);
    }

    /// <summary>
    /// Paths with no file are skipped and not counted. Only files actually deleted add to the
    /// returned count.
    /// </summary>
    private static int ApplyRemovals(string clientRoot, IReadOnlyList<string> removePaths, CancellationToken cancellationToken)
    {
        var removedCount = 0;
        foreach (var removePath in removePaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var normalized = PatchEngine.NormalizeManifestPath(removePath);
            var targetPath = PatchEngine.GetSafeTargetPath(clientRoot, normalized);
            if (!File.Exists(targetPath))
            {
                continue;
            }

            File.Delete(targetPath);
            // If the file still exists after Delete, the method throws so the state is not saved
            // over an unfinished removal.
            if (File.Exists(targetPath))
            {
                throw new IOException("Migration removal could not be completed: " + normalized);
            }

            removedCount++;
        }

        return removedCount;
    }

    /// <summary>
    /// A missing, unreadable or unparsable state file yields an empty state at sequence 0. So does
    /// a file with another schema version or another folder fingerprint. The next check then
    /// replays all migrations instead of failing.
    /// </summary>
    private static MigrationState LoadState(string normalizedRoot)
    {
        var path = GetStatePath(normalizedRoot);
        if (!File.Exists(path))
        {
            return MigrationState.Empty(GetClientRootFingerprint(normalizedRoot));
        }

        try
        {
            var state = JsonSerializer.Deserialize<MigrationState>(File.ReadAllBytes(path), StateJsonOptions);
            if (state is null || state.SchemaVersion != StateSchemaVersion || !string.Equals(state.ClientRootFingerprint, GetClientRootFingerprint(normalizedRoot), StringComparison.Ordinal))
            {
                return MigrationState.Empty(GetClientRootFingerprint(normalizedRoot));
            }

            return state;
        }
        catch (JsonException)
        {
            return MigrationState.Empty(GetClientRootFingerprint(normalizedRoot));
        }
        catch (IOException)
        {
            return MigrationState.Empty(GetClientRootFingerprint(normalizedRoot));
        }
        catch (UnauthorizedAccessException)
        {
            return MigrationState.Empty(GetClientRootFingerprint(normalizedRoot));
        }
    }

    /// <summary>
    /// Rejects state ahead of the manifest, so an older manifest cannot roll the folder back. Above
    /// sequence 0 it also rejects a manifest without exactly one entry at the applied sequence, and
    /// one whose entry digest differs from the saved digest.
    /// </summary>
    private static void ValidateStateAgainstManifest(MigrationState state, string normalizedRoot, MigrationManifest manifest)
    {
        var expectedFingerprint = GetClientRootFingerprint(normalizedRoot);
        if (!string.Equals(state.ClientRootFingerprint, expectedFingerprint, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Migration state belongs to a different client folder.");
        }

        if (state.HighestSequence < 0)
        {
            throw new InvalidDataException("Migration state sequence is invalid.");
        }

        if (state.HighestSequence > manifest.LatestSequence)
        {
            throw new InvalidDataException("Signed migration manifest is older than this client's applied update state.");
        }

        // Sequence 0 means nothing has been applied, so there is no history to compare.
        if (state.HighestSequence == 0)
        {
            return;
        }

        // SingleOrDefault also throws if more than one entry has that sequence.
        var appliedEntry = manifest.Migrations.SingleOrDefault(migration => migration.Sequence == state.HighestSequence)
            ?? throw new InvalidDataException("Signed migration manifest no longer contains the client's applied sequence.");
        var expectedDigest = ComputeEntryDigest(appliedEntry);
        if (!string.Equals(state.LastMigrationDigest, expectedDigest, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Signed migration history does not match the client's applied update state.");
        }
    }

    /// <summary>
    /// Records the last entry in the list, not the largest sequence, along with its digest. An
    /// empty migration list throws here.
    /// </summary>
    private static void SaveState(string normalizedRoot, MigrationManifest manifest)
    {
        var lastEntry = manifest.Migrations[^1];
        var state = new MigrationState
        {
            SchemaVersion = StateSchemaVersion,
            ClientRootFingerprint = GetClientRootFingerprint(normalizedRoot),
            HighestSequence = lastEntry.Sequence,
            LastMigrationDigest = ComputeEntryDigest(lastEntry),
            UpdatedUtc = DateTimeOffset.UtcNow
        };
        var statePath = GetStatePath(normalizedRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(statePath)
            ?? throw new InvalidOperationException("Migration state directory is unavailable."));
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state, StateJsonOptions);
        // The temp name holds a fresh GUID and is opened with CreateNew, so it never reuses an
        // existing file. The write is flushed to disk before the move replaces the state file.
        var temporaryPath = statePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporaryPath, statePath, overwrite: true);
        }
        finally
        {
            // Runs only when the write or move failed, so no partial temp file is left beside the
            // state file.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private static string ComputeEntryDigest(ClientMigration migration)
    {
        // Gives a 64-character upper-case hex SHA-256 of the payload ManifestSecurity builds for
        // the entry; the comparison against the saved digest ignores case.
        return Convert.ToHexString(SHA256.HashData(ManifestSecurity.BuildMigrationEntryPayload(migration)));
    }

    /// <summary>
    /// Each client folder gets its own JSON file under the user's application data folder, named by
    /// its fingerprint.
    /// </summary>
    private static string GetStatePath(string normalizedRoot)
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            ProductName,
            "migration-state",
            GetClientRootFingerprint(normalizedRoot) + ".json");
    }

    private static string GetClientRootFingerprint(string normalizedRoot)
    {
        // The path is upper-cased before hashing, so "C:\Game" and "c:\game" share one fingerprint
        // and one state file.
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalizedRoot.ToUpperInvariant())));
    }

    private static string NormalizeClientRoot(string clientRoot)
    {
        // Resolves to a full path and trims trailing separators, so "C:\Games\Client\" and
        // "C:\Games\Client" give the same root.
        return Path.GetFullPath(clientRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// When Remove is true, File is null; when Remove is false, File is set.
    /// </summary>
    private sealed record EffectiveOperation(PatchManifestFile? File, bool Remove);
    private sealed record EffectiveMigration(List<PatchManifestFile> Files, List<string> Remove);

    private sealed class MigrationState
    {
        public int SchemaVersion { get; set; }
        public string ClientRootFingerprint { get; set; } = string.Empty;
        public long HighestSequence { get; set; }
        public string LastMigrationDigest { get; set; } = string.Empty;
        public DateTimeOffset UpdatedUtc { get; set; }

        /// <summary>
        /// The empty state has sequence 0 and an empty digest, so validation skips the history
        /// check.
        /// </summary>
        public static MigrationState Empty(string clientRootFingerprint) => new()
        {
            SchemaVersion = StateSchemaVersion,
            ClientRootFingerprint = clientRootFingerprint,
            HighestSequence = 0,
            LastMigrationDigest = string.Empty,
            UpdatedUtc = DateTimeOffset.MinValue
        };
    }
}
