using DVDTamer.Core.Ripping;
using OpenVideoMenu.Dvd.Structure;

namespace DVDTamer.Core.Menus;

/// <summary>
/// Whether a ripped file still holds the audio and subtitle tracks of the disc it came from:
/// the menu's language choices only work when it does.
/// </summary>
public static class TrackCheck
{
    /// <summary>
    /// The file's audio and subtitle streams as ffprobe (beside <paramref name="ffmpeg"/>) lists
    /// them, in order; null when ffprobe is missing or cannot read the file.
    /// </summary>
    public static async Task<List<FileTrack>?> ProbeAsync(string ffmpeg, string file, CancellationToken ct)
    {
        string probe = Path.Combine(Path.GetDirectoryName(ffmpeg) ?? "", OperatingSystem.IsWindows() ? "ffprobe.exe" : "ffprobe");
        if (!File.Exists(probe) || !File.Exists(file))
            return null;
        List<string> lines = [];
        try
        {
            int code = await ToolProcess.RunAsync(probe,
                ["-v", "error", "-show_entries", "stream=codec_type,codec_name:stream_tags=language", "-of", "compact=p=0", file],
                lines.Add, _ => { }, ct);
            if (code != 0) return null;
        }
        catch (EncodeException) { return null; }
        // Each line is "codec_name=ac3|codec_type=audio|tag:language=eng".
        List<FileTrack> tracks = [];
        foreach (string line in lines)
        {
            Dictionary<string, string> f = line.Trim().Split('|')
                .Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
                .GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.First()[1]);
            if (!f.TryGetValue("codec_type", out string? type) || type is not ("audio" or "subtitle")) continue;
            tracks.Add(new FileTrack(type, f.GetValueOrDefault("codec_name", ""), f.GetValueOrDefault("tag:language", "")));
        }
        return tracks;
    }

    /// <summary>
    /// Null when the file keeps as many audio and subtitle tracks as its title set has;
    /// otherwise what it lacks, e.g. "1 of 2 audio tracks".
    /// </summary>
    public static string? Mismatch(VtsInfo vts, IReadOnlyList<FileTrack> tracks)
    {
        int audio = tracks.Count(t => t.Type == "audio");
        int subs = tracks.Count(t => t.Type == "subtitle");
        List<string> missing = [];
        if (audio < vts.Audio.Count) missing.Add($"{audio} of {vts.Audio.Count} audio tracks");
        if (subs < vts.Subpictures.Count) missing.Add($"{subs} of {vts.Subpictures.Count} subtitle tracks");
        return missing.Count == 0 ? null : string.Join(", ", missing);
    }

    /// <summary>
    /// A notice when a HandBrake preset would leave out some of the title set's audio or
    /// subtitle tracks (only "all" with no language filter keeps every one); null when it keeps them.
    /// </summary>
    public static string? PresetDrops(VtsInfo vts, HandBrakePreset preset)
    {
        List<string> drops = [];
        if (Drops(vts.Audio.Select(a => a.Language).ToList(), preset.AudioSelection, preset.AudioLanguages) is { } a)
            drops.Add(a + " audio");
        if (Drops(vts.Subpictures.Select(s => s.Language).ToList(), preset.SubtitleSelection, preset.SubtitleLanguages) is { } s)
            drops.Add(s + " subtitle");
        return drops.Count == 0 ? null
            : $"The HandBrake preset \"{preset.Name}\" leaves out {string.Join(" and ", drops)} tracks of the disc, "
              + "so the menu's language choices won't be offered.";
    }

    /// <summary>How many of the disc's tracks a selection rule leaves out, as text; null for none.</summary>
    private static string? Drops(IReadOnlyList<string> disc, string selection, IReadOnlyList<string> languages)
    {
        if (disc.Count == 0) return null;
        int kept = selection switch
        {
            "all" => disc.Count(l => Wanted(l, languages)),
            "first" => Math.Min(1, disc.Count(l => Wanted(l, languages))),
            // "none" keeps nothing; "foreign" only the odd foreign-language one.
            _ => 0,
        };
        return kept >= disc.Count ? null : $"{disc.Count - kept} of {disc.Count}";
    }

    /// <summary>Whether a language filter lets a disc track (two-letter code) through.</summary>
    private static bool Wanted(string language, IReadOnlyList<string> languages)
    {
        if (languages.Count == 0 || languages.Any(l => l is "any" or "und")) return true;
        if (language.Length == 0) return false;
        string three;
        try { three = System.Globalization.CultureInfo.GetCultureInfo(language).ThreeLetterISOLanguageName; }
        catch (System.Globalization.CultureNotFoundException) { three = language; }
        return languages.Any(l => l.Equals(three, StringComparison.OrdinalIgnoreCase)
                               || l.StartsWith(language, StringComparison.OrdinalIgnoreCase));
    }
}
