using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DVDTamer.Core.Naming;

/// <summary>
/// A media server naming layout, written as text (Plex, Jellyfin, Emby and
/// Kodi each describe theirs this way, and a user can too). One folder or
/// file name per field, over a small grammar: {Token} takes a value,
/// {Token:0} pads the number to the width of the zeros, and &lt;text&gt; drops
/// its text when one of its values is missing (Year, TmdbId, TvdbId, EpisodeEnd).
/// {{ and }} are literal braces. Whatever's left of a name is cleaned for
/// the file system.
/// </summary>
public static class NamingTemplate
{
    /// <summary>
    /// Token names match case-insensitively here and in rendering, so {title} and {TITLE} both
    /// work.
    /// </summary>
    public static readonly IReadOnlyList<string> Tokens = ["Title", "Year", "Season", "Episode", "EpisodeEnd", "EpisodeTitle", "TmdbId", "TvdbId"];

    /// <summary>
    /// The invalid set comes from the running OS, so Windows replaces more characters than Linux or
    /// macOS.
    /// </summary>
    private static readonly char[] Invalid = System.IO.Path.GetInvalidFileNameChars();

    /// <summary>
    /// Turns the layout into one name; the fallback when nothing remains
    /// (an empty template, or one whose every value was missing).
    /// </summary>
    public static string Render(string template, NamingValues v, string fallback = "Untitled")
    {
        // Top level is not nested, so a stray ">" outside any group renders as text. A missing
        // value out there drops only itself, never the name.
        int i = 0;
        string raw = RenderPart(template, ref i, v, out _, nested: false);
        return Clean(raw, fallback);
    }

    /// <summary>
    /// What's wrong with the layout, or null when it's well formed: an
    /// unknown token, a token's padding that isn't only zeros, or an
    /// unbalanced brace or bracket. The check Render never makes, since its
    /// empty result is its way of saying "use the fallback".
    /// </summary>
    public static string SyntaxError(string template)
    {
        int depth = 0;
        for (int i = 0; i < template.Length; i++)
        {
            char c = template[i];
            // Doubled braces are skipped first, the same way RenderPart reads them, so "{{Year}}"
            // is literal text and not a token.
            if (c == '{' && i + 1 < template.Length && template[i + 1] == '{') { i++; continue; }
            if (c == '}' && i + 1 < template.Length && template[i + 1] == '}') { i++; continue; }

            if (c == '{')
            {
                int end = template.IndexOf('}', i);
                if (end < 0) return "A \"{\" has no closing \"}\" (use \"{{\" for a literal brace).";

                var parts = template[(i + 1)..end].Split(':');
                string name = parts[0];
                if (!Tokens.Contains(name, StringComparer.OrdinalIgnoreCase))
                    return $"Unknown token {{{name}}}.";
                string pad = parts.Skip(1).FirstOrDefault();
                // An empty pad such as "{Year:}" is rejected along with non-zero ones.
                if (pad is not null && (pad.Length == 0 || pad.Any(ch => ch != '0')))
                    return $"{{{name}:{pad}}}: only zeros can follow the colon, e.g. {{{name}:00}}.";
                i = end;
            }
            else if (c == '}') return "A \"}\" has no opening \"{\" (use \"}}\" for a literal brace).";
            else if (c == '<') depth++;
            else if (c == '>' && --depth < 0) return "A \">\" has no opening \"<\".";
        }
        // Only "<" needs a depth count here. Tokens cannot span groups, since each "{" is consumed
        // up to its own "}".
        return depth > 0 ? "A \"<\" has no closing \">\"." : null;
    }

    /// <summary>A conditional group (&lt;…&gt;) is dropped whole when one of its tokens was missing.</summary>
    private static string RenderPart(string t, ref int i, NamingValues v, out bool missing, bool nested)
    {
        missing = false;
        var sb = new StringBuilder();
        while (i < t.Length)
        {
            char c = t[i];
            // Doubled braces are literal inside groups as well, and they never mark the group
            // missing.
            if ((c == '{' || c == '}') && i + 1 < t.Length && t[i + 1] == c)
            {
                sb.Append(c);
                i += 2;
                continue;
            }
            // Only a group ends at ">". At top level it falls through and is appended as a plain
            // character.
            if (c == '>' && nested)
            {
                i++;
                return sb.ToString();
            }
            if (c == '<')
            {
                i++;
                // A dropped inner group does not mark the outer one missing. The outer group keeps
                // its own text.
                string inner = RenderPart(t, ref i, v, out bool innerMissing, nested: true);
                if (!innerMissing) sb.Append(inner);
                continue;
            }
            if (c == '{')
            {
                int end = t.IndexOf('}', i);
                // With no closing "}", the "{" falls through and is kept as a literal character.
                if (end > i)
                {
                    var parts = t[(i + 1)..end].Split(':');
                    // The pad is the count of characters after the colon. {Season:00} with 5 gives
                    // "05".
                    string value = Value(parts[0], parts.Length > 1 ? parts[1].Length : 0, v);
                    if (string.IsNullOrEmpty(value)) missing = true; else sb.Append(value);
                    i = end + 1;
                    continue;
                }
            }
            sb.Append(c);
            i++;
        }
        return sb.ToString();
    }

    /// <summary>The text a token stands for (null for one with nothing to say, which marks it missing).</summary>
    private static string Value(string name, int pad, NamingValues v) => name.ToLowerInvariant() switch
    {
        "title" => Text(v.Title),
        "year" => Num(v.Year, ref pad),
        "season" => Num(v.Season, ref pad),
        "episode" => Num(v.Episode, ref pad),
        "episodeend" => v.EpisodeEnd is int e && v.EpisodeEnd > v.Episode ? Num(e, ref pad) : null,
        "episodetitle" => Text(v.EpisodeTitle),
        "tmdbid" => Num(v.TmdbId, ref pad),
        "tvdbid" => Num(v.TvdbId, ref pad),
        _ => null,
    };

    /// <summary>
    /// The width is never below one digit. A pad of 3 turns 7 into "007", and no pad leaves 1999 as
    /// "1999".
    /// </summary>
    private static string Num(int? n, ref int pad) => n == null ? null : n.Value.ToString(new string('0', Math.Max(1, pad)), CultureInfo.InvariantCulture);

    /// <summary>Turns directory separators into dashes, replaces invalid characters, collapses the spaces a dropped group leaves behind, and guards the empty result.</summary>
    private static string Clean(string s, string fallback)
    {
        var sb = new StringBuilder(s.Length);
        // Slashes become dashes so a title such as "AC/DC" cannot add folder levels.
        string cleaned = s.Replace('/', '-').Replace('\\', '-');
        for (int i = 0; i < cleaned.Length; i++)
        {
            char c = cleaned[i];
            sb.Append(Array.IndexOf(Invalid, c) >= 0 || char.IsControl(c) ? '_' : c);
        }
        // A dropped group can leave "Movie " or double spaces, so runs of whitespace are collapsed
        // and trailing dots and spaces are trimmed.
        string r = Regex.Replace(sb.ToString(), @"\s{2,}", " ").Trim().TrimEnd('.', ' ');
        return string.IsNullOrWhiteSpace(r) ? fallback : r;
    }

    internal static string Text(string s)
        => string.IsNullOrWhiteSpace(s) ? null : TextTools.SafeFileName(s.Trim(), "Untitled");
}

/// <summary>The names a scheme came to, checked before the first rip: what every media server the user points it at would see.</summary>
public static class NamingCheck
{
    /// <summary>What's wrong with the scheme's naming, one line each; empty when there is nothing wrong.</summary>
    public static List<string> Problems(NamingScheme s)
    {
        // The lookbehind skips "{{Episode}", which is literal text and not a token.
        bool Has(string t, string token)
            => Regex.IsMatch(t, @"(?<!\{)\{" + token + @"(:0+)?\}", RegexOptions.IgnoreCase);

        var problems = new List<string>();
        foreach (var (label, template) in Fields(s))
        {
            if (string.IsNullOrWhiteSpace(template))
            {
                // An empty extras folder is legal; everything else names a file or folder
                if (label != "Extras folder") problems.Add($"{label} is empty; the preset's name will be used.");
                continue;
            }
            string syntax = NamingTemplate.SyntaxError(template);
            if (syntax is not null)
                problems.Add($"{label}: {syntax}");
        }
        // The rendered-name checks below assume well-formed templates, so they run only when every
        // field parses.
        if (problems.Count > 0) return problems;

        if (Has(s.EpisodeFile, "Episode"))
        {
            // A sample episode, rendered, must show the season-and-episode code
            var sample = new NamingValues("Show", 1999, 1, 5, EpisodeTitle: "Name");
            // The sample has no EpisodeEnd and no IDs, so those groups drop and only the code's
            // own text is tested.
            string shown = NamingTemplate.Render(s.EpisodeFile, sample);
            if (!EpisodeCode.IsMatch(shown))
                problems.Add("Episode file has no season-and-episode code like s01e05 or S01E05: Plex, Jellyfin, Emby and Kodi find episodes by it.");
        }
        else problems.Add("Episode file has no {Episode}: every episode of a season would get the same name.");

        if (!Has(s.SeasonFolder, "Season"))
            problems.Add("Season folder has no {Season}: every season would share one folder.");
        // A TMDB ID is accepted in place of the year, because either one pins down the movie.
        if (!Has(s.MovieFolder, "Year") && !Has(s.MovieFolder, "TmdbId"))
            problems.Add("Movie folder has no {Year}: media servers match movies less reliably without it.");
        if (!Has(s.MovieFile, "Title"))
            problems.Add("Movie file has no {Title}: media servers match a movie by its file name too.");
        return problems;
    }

    private static IEnumerable<(string Label, string Template)> Fields(NamingScheme s)
    {
        yield return ("Movie folder", s.MovieFolder);
        yield return ("Movie file", s.MovieFile);
        yield return ("Show folder", s.ShowFolder);
        yield return ("Season folder", s.SeasonFolder);
        yield return ("Episode file", s.EpisodeFile);
        yield return ("Extras folder", s.ExtrasFolder);
    }

    // The syntax every server reads: s##e## (any case), or a bare 1x12
    private static readonly Regex EpisodeCode = new(@"s\d+\s?e\d+|\b\d+x\d+", RegexOptions.IgnoreCase);
}
