using System.Runtime.CompilerServices;

/// <summary>
/// Points the per-user folders (settings, logs, local work copies, imported presets) at a temp folder
/// before any test touches them, so tests never read or write the real ~/.config or ~/.local/share.
/// </summary>
static class CoreTestEnvironment
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), $"dvdtamer-core-tests-{Environment.ProcessId}");

    [ModuleInitializer]
    internal static void Init()
    {
        // Made up front, as on a used system: .NET only hands out these folders once they exist.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Home, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Home, "data")).FullName);
        // Tesseract (the OCR tests) inherits this: its OpenMP threads spin for minutes on a loaded machine.
        Environment.SetEnvironmentVariable("OMP_THREAD_LIMIT", "1");
    }

    /// <summary>A fresh empty folder under the test home.</summary>
    public static string NewFolder(string name)
    {
        var dir = Path.Combine(Home, name + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
