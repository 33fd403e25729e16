/*
 * Checks that the probe's report lists its given runtime facts in order and checks bundled
 * installers on disk only when read.
 */
namespace PrireNex;

public class VisualCppX86RuntimeProbeTests
{
    [Fact]
    public void ReportListsTheRuntimeStateAndChecksBundledInstallersWhenRead()
    {
        var folder = TestEnvironment.NewFolder();
        var present = Path.Combine(folder, "vc_redist.x86.exe");
        // Never created, so its line must show exists=False.
        var missing = Path.Combine(folder, "missing.exe");
        // Machine facts are passed in, not read from the host, so the expected lines hold
        // anywhere.
        var probe = new VisualCppX86RuntimeProbe(
            true, "X86", "X64", @"C:\Windows",
            @"C:\Windows\SysWOW64\vcruntime140.dll", false,
            @"C:\Windows\SysWOW64\msvcp140.dll", true,
            @"C:\Windows\System32\vcruntime140.dll", true,
            @"C:\cache\vc_redist.x86.exe", false,
            new[] { present, missing });
        // Written after construction, so exists=True shows the check happens when the report is
        // built.
        File.WriteAllText(present, "installer");

        // Ready is False because the x86 vcruntime flag is false though msvcp's is true.
        Assert.Equal(
            new[]
            {
                "Is64BitOperatingSystem: True",
                "ProcessArchitecture: X86",
                "OsArchitecture: X64",
                @"WindowsDirectory: C:\Windows",
                @"X86 VCRUNTIME140.dll: C:\Windows\SysWOW64\vcruntime140.dll",
                @"X86 MSVCP140.dll: C:\Windows\SysWOW64\msvcp140.dll exists=True",
                "X86 runtime ready (both present): False",
                @"X64 VCRUNTIME140.dll: C:\Windows\System32\vcruntime140.dll exists=True",
                @"CachedInstallerPath: C:\cache\vc_redist.x86.exe",
                "CachedInstallerExists: False",
                $"BundledInstallerPath: {present} exists=True",
                $"BundledInstallerPath: {missing} exists=False",
            },
            probe.ToReportLines());
    }
}
