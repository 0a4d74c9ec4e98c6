/*
 * Maps a bonus-feature label and running time to a Plex extra category. Classify asks TryClassify
 * to test the label against an ordered regex table. It falls back to ByDuration only when the
 * label is blank or no pattern matches. ByDuration treats a zero or negative duration as a
 * featurette.
 */
using System.Text.RegularExpressions;

namespace DVDTamer.Core.Naming;

/// <summary>
/// Sorts bonus-feature titles into Plex extra categories: the label wins when it says what the
/// clip is, otherwise the running time decides.
/// </summary>
public static class ExtrasClassifier
{
    /// <summary>
    /// Rules are tried top to bottom and the first match wins, so order matters. "Special Effects"
    /// hits BehindTheScenes before the broad "specials?" word in Featurettes, and "Deleted Scenes
    /// Trailer" becomes Trailers.
    /// </summary>
    private static readonly (PlexExtraType Type, Regex Pattern)[] Rules =
    {
        (PlexExtraType.Trailers, new Regex(@"\b(trailers?|teasers?|tv\s*spots?|previews?|sneak\s*peeks?|coming\s+soon)\b", RegexOptions.IgnoreCase)),
        (PlexExtraType.DeletedScenes, new Regex(@"\b(deleted|extended|alternate|alternative|unused|cut)\s+(scenes?|endings?|takes?|footage)\b|\bouttakes?\b|\bbloopers?\b|\bgag\s*reel\b", RegexOptions.IgnoreCase)),
        (PlexExtraType.BehindTheScenes, new Regex(@"\b(behind[\s-]+the[\s-]+scenes|making[\s-]+of|the\s+making|production\s+(diary|notes)|on\s+(the\s+)?set|documentary|anatomy\s+of|visual\s+effects|special\s+effects|vfx|stunts?)\b", RegexOptions.IgnoreCase)),
        (PlexExtraType.Interviews, new Regex(@"\b(interviews?|conversations?\s+with|q\s*&\s*a|press\s+conference|cast\s+and\s+crew\s+talk)\b", RegexOptions.IgnoreCase)),
        (PlexExtraType.Scenes, new Regex(@"\b(music\s+videos?|screen\s+tests?|scene\s+studies|storyboards?|multi[\s-]*angle)\b", RegexOptions.IgnoreCase)),
        (PlexExtraType.Shorts, new Regex(@"\b(short\s+films?|animated\s+shorts?|cartoons?)\b", RegexOptions.IgnoreCase)),
        (PlexExtraType.Featurettes, new Regex(@"\b(featurettes?|specials?|retrospective|tribute|reunion|look\s+back|a\s+look\s+at|history\s+of|spotlight|profile|highlights?)\b", RegexOptions.IgnoreCase)),
    };

    /// <summary>
    /// The duration only matters when the label gives no answer, so a ten-minute clip labelled
    /// "Trailer" stays Trailers.
    /// </summary>
    public static PlexExtraType Classify(string label, TimeSpan duration)
        => TryClassify(label) ?? ByDuration(duration);

    public static PlexExtraType? TryClassify(string label)
    {
        // A null or whitespace label returns null here rather than throwing, which sends Classify
        // to the duration fallback.
        if (string.IsNullOrWhiteSpace(label)) return null;
        foreach (var (type, pattern) in Rules)
            if (pattern.IsMatch(label))
                return type;
        return null;
    }

    /// <summary>Short clips (under two and a half minutes) are "Other"; anything longer is a featurette.</summary>
    public static PlexExtraType ByDuration(TimeSpan duration)
        => duration > TimeSpan.Zero && duration < TimeSpan.FromSeconds(150)
            ? PlexExtraType.Other
            : PlexExtraType.Featurettes;
}
