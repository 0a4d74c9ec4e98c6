using System.Text.RegularExpressions;

namespace OpenVideoMenu;

/// <summary>
///     Extracts filesystem-derived season / volume numbers. The patterns are
///     deliberately narrow (non-word-char fences, fixed cardinality) so an
///     unrelated folder or filename token like `Season2024` or `DiscoBar`
///     cannot accidentally produce a value.
/// </summary>
public static partial class Place
{
    /// <summary>
    ///     Compact folder form like `S1D1` / `S01 D02`.
    ///     One match contributes both season and volume. The fence is `\b…\b`
    ///     so `S1D1` is accepted but `OutS1D1End` is not; the digit count is
    ///     fixed at 1..3 so very large numbers and stuffed strings are
    ///     rejected by the regex itself.
    /// </summary>
    [GeneratedRegex(@"\bS([0-9]{1,3})[ ._-]?D([0-9]{1,3})\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex Both();

    /// <summary>
    ///     Folder form `Season 1` / `Season01`. Up to three digits.
    /// </summary>
    [GeneratedRegex(@"\bseason[ ._-]*([0-9]{1,3})\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex Season();

    /// <summary>
    ///     Folder form `Disc 1` / `Disk1`. Volume 1..999.
    /// </summary>
    [GeneratedRegex(@"\bdis[ck][ ._-]*([0-9]{1,3})\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex Volume();

    /// <summary>
    ///     Walks a relative <paramref name="path" /> (relative to media root)
    ///     leaf-first and returns the first season and first volume number it
    ///     sees. Only path-segment matching is performed: `LICENSE.md`,
    ///     DiSKO ordering folders and similarly unrelated names produce
    ///     <c>(null, null)</c>.
    /// </summary>
    public static (int? season, int? volume) FromPath(string path)
    {
        // Both values are filled only through ??=, so the first (deepest) match wins; "Season
        // 1/S2D3/x.mkv" gives (2, 3).
        int? season = null;
        int? volume = null;
        // Walk leaf-first: the deepest folder wins when several segments match.
        foreach (var raw in path.Replace('\\', '/').Split('/').AsEnumerable().Reverse())
        {
            var both = Both().Match(raw);
            if (both.Success)
            {
                // The regex allows at most three digits, so int.Parse stays within 0..999 and
                // cannot overflow.
                season ??= int.Parse(both.Groups[1].Value);
                // Disc number 0 is skipped so a shallower folder can still supply the volume, but
                // season 0 is kept; "S0D0" alone gives (0, null).
                if (int.Parse(both.Groups[2].Value) >= 1) volume ??= int.Parse(both.Groups[2].Value);
            }

            var s = Season().Match(raw);
            if (s.Success) season ??= int.Parse(s.Groups[1].Value);
            // A `Specials` folder maps to season 0.
            else if (raw.Equals("Specials", StringComparison.OrdinalIgnoreCase)) season ??= 0;

            var v = Volume().Match(raw);
            if (v.Success && int.Parse(v.Groups[1].Value) >= 1) volume ??= int.Parse(v.Groups[1].Value);
        }

        // An empty path splits into one empty segment and returns (null, null).
        return (season, volume);
    }
}
