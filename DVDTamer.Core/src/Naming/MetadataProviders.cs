using System.Reflection;
using System.Text.RegularExpressions;

namespace DVDTamer.Core.Naming;

/// <summary>
/// Which catalogues this build can ask, and how their answers are scored against the disc's
/// title. TMDb and TheTVDB keys are built in at build time (<c>-p:TmdbApiKey=…</c>,
/// <c>-p:TvdbApiKey=…</c> become assembly metadata); TVmaze needs none.
/// </summary>
public static class MetadataProviders
{
    private static string? BuiltInKey(string name) =>
        typeof(MetadataProviders).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == name && !string.IsNullOrWhiteSpace(a.Value))?.Value?.Trim();

    /// <summary>The TheTVDB key this build carries, or null.</summary>
    internal static string? TvdbKey => BuiltInKey("TvdbApiKey");

    /// <summary>The TMDb key this build carries, or null.</summary>
    internal static string? TmdbKey => BuiltInKey("TmdbApiKey");

    /// <summary>Whether this build has a TheTVDB key built in.</summary>
    public static bool HasTvdb => TvdbKey is not null;

    /// <summary>Whether this build has a TMDb key built in.</summary>
    public static bool HasTmdb => TmdbKey is not null;

    /// <summary>
    /// The catalogues to ask for a kind of disc, best first: TheTVDB then TVmaze for TV, TMDb
    /// then TheTVDB for films. Empty for a film when no key is built in: films are then named
    /// from the disc.
    /// </summary>
    public static IReadOnlyList<IMetadataProvider> Configured(DiscKind kind)
    {
        var list = new List<IMetadataProvider>();
        if (kind == DiscKind.TvShow)
        {
            if (TvdbKey is { } tvdb) list.Add(new TvdbProvider(tvdb));
            list.Add(new TvMazeProvider());
        }
        else
        {
            if (TmdbKey is { } tmdb) list.Add(new TmdbProvider(tmdb));
            if (TvdbKey is { } tvdb) list.Add(new TvdbProvider(tvdb));
        }
        return list;
    }

    private static readonly HashSet<string> Articles = new(StringComparer.Ordinal) { "the", "a", "an" };

    private static List<string> WordsOf(string s) =>
        TextTools.Normalize(s).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>
    /// Word overlap of two titles, 0 to 1 (twice the shared words over both counts): 1 for the
    /// same words, 0 for none in common, between for a title that is part of the other.
    /// </summary>
    public static double WordScore(string a, string b)
    {
        var x = WordsOf(a).ToHashSet();
        var y = WordsOf(b).ToHashSet();
        if (x.Count == 0 || y.Count == 0) return 0;
        return 2.0 * x.Count(y.Contains) / (x.Count + y.Count);
    }

    /// <summary>
    /// How well a catalogue name answers a query, 0 to 1: 1 for the same words, a little less
    /// when only a leading article differs, otherwise the better of word overlap and spelling
    /// likeness, kept below the exact scores — so a long name that merely contains the query
    /// never beats the plain title.
    /// </summary>
    public static double NameScore(string name, string query)
    {
        var n = WordsOf(name);
        var q = WordsOf(query);
        if (n.Count == 0 || q.Count == 0) return 0;
        if (n.SequenceEqual(q)) return 1;
        static List<string> Bare(List<string> w) => w.Count > 1 && Articles.Contains(w[0]) ? w.Skip(1).ToList() : w;
        if (Bare(n).SequenceEqual(Bare(q))) return .98;
        return .95 * Math.Max(WordScore(name, query), TextTools.Similarity(name, query));
    }

    /// <summary>
    /// Each hit with its score for the disc's title and year, best first: a hit a year off loses
    /// a little, one further off loses more; a hit or a disc without a year is not marked down.
    /// </summary>
    public static IEnumerable<(MetadataHit, double)> Scored(IEnumerable<MetadataHit> hits, string title, int? year) =>
        hits.Select(h =>
            {
                var score = NameScore(h.Name, title);
                if (year is { } y && h.Year is { } hy && hy != y) score -= Math.Abs(hy - y) == 1 ? .05 : .15;
                return (h, Math.Max(0, score));
            })
            .OrderByDescending(x => x.Item2);

    /// <summary>
    /// The queries to try for a title, at most <paramref name="max"/>: the full title first, then
    /// shorter forms — without a bracketed part, before a colon or dash, without a leading
    /// article, then dropping words from the end while two words (or one long one) remain.
    /// </summary>
    public static IEnumerable<string> Searches(string title, int max)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<string>();
        void Add(string s)
        {
            s = TextTools.CollapseSpaces(s).Trim(' ', '-', ':', ',');
            if (s.Length > 0 && list.Count < max && seen.Add(TextTools.Normalize(s)) && TextTools.Normalize(s).Length > 0) list.Add(s);
        }
        Add(title);
        Add(Regex.Replace(title, @"[\(\[].*?[\)\]]", " "));
        if (Regex.Split(title, @"\s*(?::| - | – )\s*") is { Length: > 1 } parts) Add(parts[0]);
        var words = TextTools.CollapseSpaces(Regex.Replace(title, @"[\(\[].*?[\)\]]", " ")).Split(' ').ToList();
        if (words.Count > 1 && Articles.Contains(words[0].ToLowerInvariant())) Add(string.Join(' ', words.Skip(1)));
        // A leading article does not count as a word left.
        var lead = words.Count > 1 && Articles.Contains(words[0].ToLowerInvariant()) ? 1 : 0;
        for (var n = words.Count - 1; n - lead >= 1; n--)
        {
            var shorter = words.Take(n).ToList();
            if (n - lead == 1 && TextTools.Normalize(shorter[^1]).Length < 4) break;
            Add(string.Join(' ', shorter));
        }
        return list;
    }

    /// <summary>
    /// Whether a hit found by a shortened query still agrees with the full title: every word of
    /// its name, articles aside, is in the title.
    /// </summary>
    public static bool Corroborates(string hitName, string title)
    {
        var t = WordsOf(title).ToHashSet();
        var words = WordsOf(hitName).Where(w => !Articles.Contains(w)).ToList();
        return words.Count > 0 && words.All(t.Contains);
    }
}
