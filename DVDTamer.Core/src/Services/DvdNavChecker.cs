namespace DVDTamer.Core.Services;

/// <summary>
/// Detection half of the DVDNav readiness check: whether both plugins sit in
/// the plugin root's access folder.
/// </summary>
public static class DvdNavChecker
{
    public static bool PluginsPresent(string? pluginRoot)
    {
        // A null, blank or missing root counts as plugins absent rather than throwing.
        if (string.IsNullOrWhiteSpace(pluginRoot) || !Directory.Exists(pluginRoot)) return false;
        string access = Path.Combine(pluginRoot, "access");
        // Both plugins must be present; either one alone reports false.
        return File.Exists(Path.Combine(access, DvdNavPlugins.DvdNav))
            && File.Exists(Path.Combine(access, DvdNavPlugins.DvdRead));
    }
}
