/*
 * Positional record with value equality that groups a manifest, two sequence numbers, two file
 * counts, a byte total and a flag.
 */
namespace PrireNex
{
    internal sealed record MigrationApplyResult(
        MigrationManifest Manifest,
        long PreviousSequence,
        long CurrentSequence,
        int VerifiedFileCount,
        int RemovedFileCount,
        long DownloadBytes,
        bool UpToDate);
}
