using System.Diagnostics;
using System.Runtime.CompilerServices;

/// <summary>
/// The small test DVD the tests share, authored once per test run by make-test-disc.sh into a temp folder,
/// so no disc image is kept in the repository.
/// </summary>
public static class TestDisc
{
    static readonly Lazy<string> Made = new(Make);

    /// <summary>The folder holding the disc (VIDEO_TS folder and ISO).</summary>
    public static string Folder => Made.Value;

    /// <summary>The disc root: a folder named like a disc ("Test Show S1 D1") that holds VIDEO_TS.</summary>
    public static string Root => Path.Combine(Folder, "Test Show S1 D1");

    /// <summary>The disc's VIDEO_TS folder.</summary>
    public static string VideoTs => Path.Combine(Root, "VIDEO_TS");

    /// <summary>The same disc as an ISO image (volume label TEST_SHOW_S1_D1).</summary>
    public static string Iso => Path.Combine(Folder, "Test Show S1 D1.iso");

    static string SourceFile([CallerFilePath] string path = "") => path;

    static string Make()
    {
        var script = Path.Combine(Path.GetDirectoryName(SourceFile())!, "make-test-disc.sh");
        var outDir = Path.Combine(Path.GetTempPath(), $"dvdtamer-testdisc-{Environment.ProcessId}");
        if (Directory.Exists(outDir))
            Directory.Delete(outDir, true);
        Directory.CreateDirectory(outDir);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(outDir, true);
        var psi = new ProcessStartInfo("bash") { RedirectStandardError = true, RedirectStandardOutput = true };
        psi.ArgumentList.Add(script);
        psi.ArgumentList.Add(outDir);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"make-test-disc.sh failed ({p.ExitCode}): {err.Result}");
        return outDir;
    }
}
