using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DVDTamer.Core.Naming;

/// <summary>
/// Matches the menu labels of a disc's own extras against the catalogue's
/// specials list (season 00); a match names the special the extra is.
/// Conservative: no match leaves the label alone.
/// </summary>
public static class SpecialsMatcher
{
    /// <summary>Least label-to-special similarity for a match.</summary>
    public const double MinSimilarity = 0.8;

    /// <summary>Margin over the runner-up below which an ambiguous label stays put.</summary>
    private const double MinLead = 0.1;

    // Labels the disc's own authors wrote as placeholders; never names
    private static readonly Regex Generic = new(
        @"^(Title|Hidden Title|Hidden Menu Title|Off-Menu Title) \d+$|^Easter Egg \(Title \d+\)$",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// The special a menu label names, or null: not a placeholder label, the
    /// closest special by <see cref="Score"/> (at least 80%), clearly ahead of
    /// the runner-up (a label that matches two specials alike means nothing),
    /// and not already taken.
    /// </summary>
    public static MetadataEpisode? Match(
        string name, IReadOnlyList<MetadataEpisode> specials, ISet<int> taken)
    {
        // Placeholder labels are tested after trimming, so "Title 3 " is still a placeholder.
        if (string.IsNullOrWhiteSpace(name) || Generic.IsMatch(name.Trim()) || specials.Count == 0) return null;
        var ranked = specials.Where(s => !string.IsNullOrWhiteSpace(s.Name))
            .Select(s => (Special: s, Score: Score(s.Name!, name)))
            .OrderByDescending(x => x.Score).ToList();
        // Specials with blank names are never candidates. If none have names, nothing matches.
        if (ranked.Count == 0 || ranked[0].Score < MinSimilarity) return null;
        // With a best score of 0.9 and a runner-up of 0.85, the lead of 0.05 is too small, so the
        // label stays unmatched.
        if (ranked.Count > 1 && ranked[0].Score - ranked[1].Score < MinLead) return null;
        // A best special that is already taken gives null. It never falls through to the
        // runner-up.
        return taken.Contains(ranked[0].Special.Number) ? null : ranked[0].Special;
    }

    /// <summary>
    /// How alike a special's own name is to the label that named it:
    /// TextTools' similarity, or, when the side with fewer words has at
    /// least three, the share of its words the other side holds, whichever
    /// is higher.
    /// </summary>
    internal static double Score(string special, string label)
    {
        double similarity = TextTools.Similarity(special, label);
        var a = Words(special);
        var b = Words(label);
        var (fewer, other) = a.Count <= b.Count ? (a, b) : (b, a);
        // With fewer than three content words, word overlap is too coarse to count, so only the
        // text similarity is used.
        if (fewer.Count < 3) return similarity;
        // If the fewer side is {making, movie, cast} and two of those words appear in the other
        // side, the share is 2/3, about 0.67.
        double shared = (double)fewer.Count(other.Contains) / fewer.Count;
        return Math.Max(similarity, shared);
    }

    private static readonly HashSet<string> Minor = new(StringComparer.Ordinal)
        { "the", "a", "an", "of", "and", "in", "on", "to", "for", "with" };

    // The normalized words, less the articles and joining words
    private static HashSet<string> Words(string s)
        => TextTools.Normalize(s).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => !Minor.Contains(w)).ToHashSet();
}
