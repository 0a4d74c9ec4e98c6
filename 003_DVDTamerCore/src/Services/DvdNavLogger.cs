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
        // The result is not passed on, so these checks have no effect on behaviour.
        bool _present = File.Exists(Path.Combine(folder, file));
    }
}
