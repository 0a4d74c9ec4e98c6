using System.Text.RegularExpressions;
using DVDTamer.Core.Ocr;

namespace DVDTamer.Core.Naming;

/// <summary>
/// A first idea of what a disc is, before any catalogue is asked: the title, season, disc number
/// and year spelled in its folder or ISO name, its volume label ("TEST_SHOW_S1_D2",
/// "MOVIE_1999") or its menu headings.
/// </summary>
public static class DiscIdentityGuesser
{
    /// <summary>One reading of the disc's identity; <paramref name="Source"/> says where it came from ("folder name", "volume label", "menu screen").</summary>
    public sealed record Guess(string Title, int? Season, int? DiscNumber, int? Year, string Source);

    /// <summary>"S01D02", "s1 d2", "S01E01" style markers.</summary>
    private static readonly Regex SeasonDisc = new(@"\bS(?<s>\d{1,2})\s*[-_ ]?\s*(?:D(?:isc|isk)?\s*(?<d>\d{1,2})|E\d{1,3})?\b", RegexOptions.IgnoreCase);

    /// <summary>"Season 1", "Series 2", "Season One".</summary>
    private static readonly Regex SeasonWord = new(@"\b(?:season|series)\s*(?<s>\d{1,2}|one|two|three|four|five|six|seven|eight|nine|ten)\b", RegexOptions.IgnoreCase);

    /// <summary>"Disc 2", "Disk 2", "D2", "Disc Two".</summary>
    private static readonly Regex DiscWord = new(@"\b(?:dis[ck]|dvd|d)\s*(?<d>\d{1,2}|one|two|three|four|five|six|seven|eight|nine|ten)\b", RegexOptions.IgnoreCase);

    /// <summary>A year from the film era: "(1999)", "1999".</summary>
    private static readonly Regex YearWord = new(@"[\(\[]?\b(?<y>19[0-9]{2}|20[0-9]{2})\b[\)\]]?");

    /// <summary>Folder and label names that say nothing about the disc.</summary>
    private static readonly Regex Generic = new(
        @"^(video[ _]?ts|audio[ _]?ts|dvd[ _]?video|dvd[ _]?rom|dvdvolume|dvd|cdrom\d*|sr\d+|media|mnt|run|volumes|disc|disk|untitled|volume|no[ _]?name|movie[ _]?disc|\d{5,})$",
        RegexOptions.IgnoreCase);

    private static readonly string[] Numbers = ["one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten"];

    private static int Number(string s) =>
        int.TryParse(s, out var n) ? n : Array.IndexOf(Numbers, s.ToLowerInvariant()) + 1;

    /// <summary>
    /// The identity spelled in a disc's path and volume label. The folder (or ISO) name wins
    /// for the title unless it says nothing; the label fills in what the name lacks.
    /// </summary>
    public static Guess FromPath(string sourcePath, string? volumeLabel)
    {
        var trimmed = (sourcePath ?? "").TrimEnd('/', '\\');
        var name = Path.GetFileName(trimmed);
        // The VIDEO_TS folder itself was opened: its parent names the disc.
        if (name.Equals("VIDEO_TS", StringComparison.OrdinalIgnoreCase))
            name = Path.GetFileName(Path.GetDirectoryName(trimmed)?.TrimEnd('/', '\\') ?? "");
        var isIso = name.EndsWith(".iso", StringComparison.OrdinalIgnoreCase);
        if (isIso || name.EndsWith(".img", StringComparison.OrdinalIgnoreCase)) name = Path.GetFileNameWithoutExtension(name);
        var fromName = Parse(name, isIso ? "ISO name" : "folder name");
        var fromLabel = Parse(volumeLabel ?? "", "volume label");
        if (fromName is null) return fromLabel ?? new Guess("", null, null, null, "");
        if (fromLabel is null) return fromName;
        var named = fromName.Title.Length > 0 ? fromName : fromLabel;
        return named with
        {
            Season = fromName.Season ?? fromLabel.Season,
            DiscNumber = fromName.DiscNumber ?? fromLabel.DiscNumber,
            Year = fromName.Year ?? fromLabel.Year,
        };
    }

    /// <summary>
    /// The identity printed on the menu: the season and disc any heading names, and the title
    /// from the tallest heading that is not just a section name. Null when no heading says
    /// anything about the disc; the title is "" when only a season or disc number was read.
    /// </summary>
    public static Guess? FromScreen(IReadOnlyList<OcrLine> headings)
    {
        int? season = null, disc = null, year = null;
        string title = "";
        var titleHeight = -1.0;
        foreach (var line in headings)
        {
            if (Parse(line.Text, "menu screen") is not { } g) continue;
            season ??= g.Season;
            disc ??= g.DiscNumber;
            if (g.Title.Length == 0 || IsSection(g.Title) || g.Title.Count(char.IsLetter) < 3) continue;
            if (line.Box.Height > titleHeight)
            {
                titleHeight = line.Box.Height;
                title = g.Title;
                year = g.Year;
            }
        }
        if (title.Length == 0 && season is null && disc is null) return null;
        return new Guess(title, season, disc, year, "menu screen");
    }

    /// <summary>Menu chrome that heads a page without naming the disc.</summary>
    private static readonly Regex Section = new(
        @"^(main\s+menu|menu|episodes?|episode\s+selection|scene(s|\s+selection(s)?)?|chapters?(\s+selection)?|special\s+features?|bonus(\s+\w+)?|extras?|features?|languages?(\s+selection)?|audio(\s+setup)?|subtitles?|set\s*up|settings|play(\s+all)?|play\s+movie|resume|select|more|next|back|previous|return|main)$",
        RegexOptions.IgnoreCase);

    private static bool IsSection(string s) => Section.IsMatch(TextTools.Normalize(s));

    /// <summary>
    /// Title, season, disc and year read out of one name. Separators (_ . ) become spaces; the
    /// markers are cut out and what remains before them is the title. Null for a name that says
    /// nothing.
    /// </summary>
    private static Guess? Parse(string raw, string source)
    {
        var text = TextTools.CollapseSpaces(Regex.Replace(raw ?? "", @"[_.]+", " "));
        if (text.Length == 0 || Generic.IsMatch(text)) return null;
        int? season = null, disc = null, year = null;
        var cut = text.Length;
        void Mark(Match m) => cut = Math.Min(cut, m.Index);
        if (SeasonDisc.Match(text) is { Success: true } sd)
        {
            season = Number(sd.Groups["s"].Value);
            if (sd.Groups["d"].Success) disc = Number(sd.Groups["d"].Value);
            Mark(sd);
        }
        if (SeasonWord.Match(text) is { Success: true } sw)
        {
            season ??= Number(sw.Groups["s"].Value);
            Mark(sw);
        }
        if (DiscWord.Match(text) is { Success: true } dw)
        {
            disc ??= Number(dw.Groups["d"].Value);
            Mark(dw);
        }
        // A year at the very start is a title ("1917", "2001 A Space Odyssey" keeps its number).
        // A year still to come is part of a title ("Blade Runner 2049").
        if (YearWord.Matches(text).LastOrDefault(m => m.Index > 0 && int.Parse(m.Groups["y"].Value) <= DateTime.Now.Year + 1) is { } ym)
        {
            year = int.Parse(ym.Groups["y"].Value);
            Mark(ym);
        }
        var title = TextTools.CollapseSpaces(text[..cut]).Trim(' ', '-', '–', ':', ',', '(', '[');
        title = TextTools.SmartCase(title);
        if (title.Length > 0 && Generic.IsMatch(title)) title = "";
        if (title.Length == 0 && season is null && disc is null && year is null) return null;
        return new Guess(title, season, disc, year, source);
    }
}
