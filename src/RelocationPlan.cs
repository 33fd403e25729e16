/*
 * Immutable records describe a relocation: source, install root and target directories, the files
 * with their relative paths and lengths, and a byte total.
 */
using System.Collections.Generic;

namespace PrireNex;

internal sealed record RelocationItem(string SourcePath, string RelativePath, long Length);

internal sealed record RelocationPlan(
    string SourceDirectory,
    string InstallRootDirectory,
    string TargetDirectory,
    IReadOnlyList<RelocationItem> Files,
    long TotalBytes);
