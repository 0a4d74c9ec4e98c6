namespace DVDTamer.Core.Services;

/// <summary>Where DVD Tamer keeps its own files, in the per-user place each system expects.</summary>
public static class EnvironmentPaths
{
    /// <summary>
    /// The settings folder: %AppData%\DVDTamer on Windows, ~/.config/DVDTamer on Linux (XDG), so the
    /// settings roam with the user and need no install step. Not verified, so a first run where the
    /// folder doesn't exist yet still gets the full path (the settings save creates it).
    /// </summary>
    public static string AppDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.DoNotVerify), "DVDTamer");
}
