using DVDTamer.Core.Services;

namespace DVDTamer.Core.Ripping;

/// <summary>
/// One of DVD Tamer's command-line tools couldn't be found. <see cref="Tool"/> is the program that's
/// missing (so the message can say what DVD Tamer actually needs) and the exception's message itself
/// is written in plain language, ready to show.
/// </summary>
public sealed class ToolMissingException : Exception
{
    public ToolMissingException(string tool, string message) : base(message) => Tool = tool;

    /// <summary>"ffmpeg" or "HandBrakeCLI".</summary>
    public string Tool { get; }
}

/// <summary>
/// Finds ffmpeg and HandBrakeCLI, whichever way DVD Tamer was set up: the Homebrew/apt/dnf paths on
/// macOS and Linux, the usual Program Files folders on Windows, whatever is on the PATH everywhere,
/// and the copies in <c>tools/bin</c> next to the program for builds that bundle them.
/// </summary>
public static class EncoderLocator
{
    /// <summary>
    /// The user's configured path wins; after it Windows tries Program Files, macOS and Linux try
    /// the package-manager paths, and the PATH is the last resort. Null when none of them has the
    /// program.
    /// </summary>
    public static string? FindHandBrakeCli()
    {
        // A setting that points at nothing falls through to the search below instead of failing.
        if (Existing(SettingsService.Current.HandBrakeCliPath, "HandBrakeCLI") is { } configured) return configured;

        if (OperatingSystem.IsWindows())
        {
            foreach (var directory in ProgramFiles())
                foreach (var sub in new[] { "HandBrake", "HandBrakeCLI" })
                {
                    var candidate = Path.Combine(directory, sub, "HandBrakeCLI.exe");
                    if (File.Exists(candidate)) return candidate;
                }
        }
        else
        {
            var unixPaths = OperatingSystem.IsMacOS()
                ? new[] { "/opt/homebrew/bin/HandBrakeCLI", "/usr/local/bin/HandBrakeCLI" }
                : new[] { "/usr/bin/HandBrakeCLI", "/usr/local/bin/HandBrakeCLI" };
            foreach (var candidate in unixPaths)
                if (File.Exists(candidate)) return candidate;
        }

        return ToolPath.FindOnPath(OperatingSystem.IsWindows() ? "HandBrakeCLI.exe" : "HandBrakeCLI");
    }

    /// <summary>
    /// Unlike HandBrakeCLI, ffmpeg tries the bundled copy and the PATH before the fixed install
    /// folders, so a bundled build uses its own ffmpeg.
    /// </summary>
    public static string? FindFfmpeg()
    {
        if (Existing(SettingsService.Current.FfmpegPath, "ffmpeg") is { } configured) return configured;

        var exe = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        var bundled = Path.Combine(AppContext.BaseDirectory, "tools", "bin", exe);
        if (File.Exists(bundled)) return bundled;

        if (ToolPath.FindOnPath(exe) is { } onPath) return onPath;

        // On Windows C:\ffmpeg\bin is the last fixed folder tried.
        IEnumerable<string> candidates = OperatingSystem.IsWindows()
            ? ProgramFiles().Select(p => Path.Combine(p, "ffmpeg", "bin", exe)).Append(@"C:\ffmpeg\bin\ffmpeg.exe")
            : ["/usr/bin/ffmpeg", "/usr/local/bin/ffmpeg", "/opt/homebrew/bin/ffmpeg"];
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// A configured path: either the program itself or a folder containing it. Ignored when nothing is
    /// there, so a stale setting can't blind the rest of the search.
    /// </summary>
    private static string? Existing(string? configured, string program)
    {
        // Blank or whitespace-only settings count as unset.
        if (string.IsNullOrWhiteSpace(configured)) return null;
        if (File.Exists(configured)) return configured;

        // A configured folder is looked into for the program, adding ".exe" on Windows.
        var inFolder = Path.Combine(configured, OperatingSystem.IsWindows() ? program + ".exe" : program);
        return File.Exists(inFolder) ? inFolder : null;
    }

    /// <summary>
    /// Distinct drops the repeat when the x86 folder resolves to the same directory; empty paths
    /// are dropped so Path.Combine doesn't produce a relative candidate.
    /// </summary>
    private static IEnumerable<string> ProgramFiles() =>
        new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath)
            .Where(d => !string.IsNullOrEmpty(d))
            .Distinct();
}
