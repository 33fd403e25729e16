/*
 * Holds the results of an x86 Visual C++ runtime check. ToReportLines turns them lazily into
 * "label: value" text lines for a diagnostic report.
 */
using System.IO;

namespace PrireNex;

/// <summary>
/// Diagnostic snapshot of the x86 Visual C++ runtime state.
/// </summary>
internal sealed record VisualCppX86RuntimeProbe(
    bool Is64BitOperatingSystem,
    string ProcessArchitecture,
    string OsArchitecture,
    string WindowsDirectory,
    string RequiredRuntimePath,
    bool RequiredRuntimeExists,
    string StandardLibraryPath,
    bool StandardLibraryExists,
    string NativeRuntimePath,
    bool NativeRuntimeExists,
    string CachedInstallerPath,
    bool CachedInstallerExists,
    string[] BundledInstallerPaths)
{
    public IEnumerable<string> ToReportLines()
    {
        yield return $"Is64BitOperatingSystem: {Is64BitOperatingSystem}";
        yield return $"ProcessArchitecture: {ProcessArchitecture}";
        yield return $"OsArchitecture: {OsArchitecture}";
        yield return $"WindowsDirectory: {WindowsDirectory}";
        // Only the path is printed here; RequiredRuntimeExists is reported on its own line below.
        yield return $"X86 VCRUNTIME140.dll: {RequiredRuntimePath}";
        yield return $"X86 MSVCP140.dll: {StandardLibraryPath} exists={StandardLibraryExists}";
        // RequiredRuntimeExists is labelled as meaning that both the x86 runtime and the x86
        // standard library are present.
        yield return $"X86 runtime ready (both present): {RequiredRuntimeExists}";
        yield return $"X64 VCRUNTIME140.dll: {NativeRuntimePath} exists={NativeRuntimeExists}";
        yield return $"CachedInstallerPath: {CachedInstallerPath}";
        yield return $"CachedInstallerExists: {CachedInstallerExists}";
        // Unlike the stored flags, bundled installer existence is checked on disk each time these
        // lines are enumerated.
        foreach (string candidate in BundledInstallerPaths)
        {
            yield return $"BundledInstallerPath: {candidate} exists={File.Exists(candidate)}";
        }
    }
}
