using DVDTamer.Core.Ripping;

namespace DVDTamer.Core.Services;

/// <summary>
/// Readiness check for the DVDNav chain. Diagnostic only:
/// it looks at the plugins folder and never changes strategy.
/// </summary>
public static class DvdNavLogger
{
    /// <summary>
    /// Checks both plugins in the given access folder.
    /// </summary>
    public static void LogReadiness(string pluginAccessPath)
    {
        Check(pluginAccessPath, DvdNavPlugins.DvdNav);
        Check(pluginAccessPath, DvdNavPlugins.DvdRead);
    }

    private static void Check(string folder, string file)
    {
        // The result goes to the log only; it never changes behaviour.
        bool present = File.Exists(Path.Combine(folder, file));
        RipLog.Write($"dvdnav: {file} {(present ? "present" : "missing")} in {folder}");
    }
}
