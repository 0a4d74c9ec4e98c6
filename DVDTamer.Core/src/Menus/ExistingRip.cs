using DVDTamer.Core.Ripping;
using System.Globalization;

namespace DVDTamer.Core.Menus;

public static class ExistingRip
{
    private static readonly string[] VideoExtensions = [".mkv", ".mp4", ".m4v"];
    private const int MaxFilesToProbe = 60;

    /// <summary>A rip made before this catalogue: a folder of the right name. Look, do not attach
    /// blindly. By name (what we would have made, then), then by length (anything unmatched)</summary>
    /// <param name="probeDuration">The length of a file: the method calls ffprobe, the test is handed a number</param>
    public static async Task<List<string>> AttachAsync(
        IReadOnlyList<RipJob> jobs, string root,
        Func<string, CancellationToken, Task<TimeSpan?>> probeDuration, CancellationToken ct = default)
    {
        List<string> notes = [];
        HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);
        foreach (RipJob job in jobs)
        {
            // Cleared first so a job keeps no file from an earlier pass; jobs found neither by
            // name nor by length end with no file.
            job.OutputFile = null;
            //by name, always (what we would have made, then)
            string? byName = ByName(job.RelativePath, root);
            // used.Add fails for a file an earlier job already took, so one file is never attached
            // to two jobs.
            if (byName is not null && used.Add(byName))
            {
                Found(job, byName);
                notes.Add($"{Path.GetFileName(byName)}: title {job.DvdTitle}");
            }
         }
        //by length (anything left)
        List<RipJob> left = jobs.Where(j => j.OutputFile is null && j.Duration > TimeSpan.Zero).ToList();
        if (left.Count == 0)
            return notes;
        List<string> decided = jobs.Where(j => j.OutputFile is not null).Select(j => j.OutputFile!).ToList();
        // With files already found by name, the search narrows to the folder those files point to
        // instead of all of root.
        List<string> candidates = VideoFiles(decided.Count > 0 ? MenuExporter.BundleFolder(decided, root) : root)
            .Where(f => !used.Contains(f)).ToList();
        // Zero candidates leaves nothing to probe; more than MaxFilesToProbe means VideoFiles
        // stopped at 61, so the folder is too large to probe and matching by length is skipped.
        if (candidates.Count == 0 || candidates.Count > MaxFilesToProbe)
            return notes;
        List<(string File, TimeSpan Length)> lengths = [];
        foreach (string file in candidates)
            if (await probeDuration(file, ct) is { } d)
                lengths.Add((file, d));
        foreach (RipJob job in left)
        {
            List<(string File, TimeSpan Length)> matches = [.. lengths.Where(l => !used.Contains(l.File) && Within(job, l.Length))];
            //pin only what is pinned down, and pin it to one job alone
            if (matches.Count != 1 || left.Count(o => o != job && o.OutputFile is null && Within(o, matches[0].Length)) > 0)
                continue;
            used.Add(matches[0].File);
            Found(job, matches[0].File);
            notes.Add($"{Path.GetFileName(matches[0].File)}: title {job.DvdTitle}, by its length");
        }
        return notes;
    }

    private static void Found(RipJob job, string file)
    {
        job.OutputFile = file;
        job.Status = RipJobStatus.Done;
    }
    /// <summary>A file with this exact name, in the folder it would have been made in, then,  or beside it</summary>
    internal static string? ByName(string relativePath, string root)
    {
        string pathWithoutExtension = Path.ChangeExtension(relativePath, null);
        string[] parts = pathWithoutExtension.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        for (int i = 0; i < parts.Length; i++)
        {
            // Drops leading path parts one at a time: for a/b/c under root it tries root/a/b/c,
            // then root/b/c, then root/c, each with every video extension.
            string stem = Path.Combine([root, ..parts.Skip(i)]);
            foreach (string ext in VideoExtensions)
                if (File.Exists(stem + ext))
                    return stem + ext;
        }
        return null;
    }
    private static IEnumerable<string> VideoFiles(string folder)
    {
        if (!Directory.Exists(folder))
            return [];
        //a huge folder is not worth reading, and nothing in it would count
        try
        {
            // One past the limit is read so the caller can tell an over-full folder from one
            // exactly at the limit.
            return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Where(f => VideoExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)).Take(MaxFilesToProbe + 1).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
    /// <summary>Close enough: a rip is not frame-exact, and some were made at another start trim</summary>
    internal static bool Within(RipJob job, TimeSpan d) =>
        Math.Abs((d - job.Duration).TotalSeconds) <= Math.Max(3, job.Duration.TotalSeconds * 0.005);

    /// <summary>A file's length: none when it cannot be read, or will not say</summary>
    public static async Task<TimeSpan?> DurationAsync(string ffmpeg, string file, CancellationToken ct)
    {
        // ffprobe is expected beside the ffmpeg executable; without it every length is unknown.
        string probe = Path.Combine(Path.GetDirectoryName(ffmpeg) ?? "", OperatingSystem.IsWindows() ? "ffprobe.exe" : "ffprobe");
        if (!File.Exists(probe))
            return null;
        List<string> lines = [];
        try
        {
            int code = await ToolProcess.RunAsync(probe,
                ["-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", file],
                lines.Add, _ => { }, ct);
            // Invariant culture reads "5400.120" the same whatever the user's locale.
            return code == 0 && lines.Count > 0 && double.TryParse(lines[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double s)
                ? TimeSpan.FromSeconds(s) : null;
        }
        catch (EncodeException) { return null; }
    }
}
public sealed record CatalogMedia(string Id, RipJob Job, OpenVideoMenu.MediaEntry Entry)
{
}

public static class MenuExportLevels
{
    public static MenuExportLevel Normalize(MenuExportLevel l)
        => l == MenuExportLevel.Off ? MenuExportLevel.Off : MenuExportLevel.Full;
    public static string Choice(MenuExportLevel l)
        => Normalize(l) == MenuExportLevel.Off
            ? "Off: just the files you pick"
            : "On: the disc's own menus, complete (rips the whole disc)";
    public static string Describe(MenuExportLevel l) => l switch
    {
        MenuExportLevel.Off => "Off: no menu file",
        MenuExportLevel.Basic => "Basic: a list of everything ripped",
        MenuExportLevel.Still => "Still: the disc's menus as pictures, with working buttons",
        MenuExportLevel.Faithful => "Faithful: plus the disc's own button highlights",
        MenuExportLevel.Full => "Full: plus motion, music, transitions and language choices",
        _ => l.ToString()
    };
    /// <summary>
    /// Relies on the enum order: Still and every level after it need ffmpeg.
    /// </summary>
    public static bool NeedsFfmpeg(MenuExportLevel l) => l >= MenuExportLevel.Still;
    /// <summary>What the menu list actually offers: on or off, the rest been tried and said not to be</summary>
    public static IReadOnlyList<MenuExportLevel> Choices { get; } = [MenuExportLevel.Off, MenuExportLevel.Full];
}
