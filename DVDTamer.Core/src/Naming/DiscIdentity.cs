namespace DVDTamer.Core.Naming;

/// <summary>The user's answer for one ripped disc: what it is and where it sits.</summary>
public sealed class DiscIdentity
{
    public DiscKind Kind { get; set; } = DiscKind.Movie;
    public string Title { get; set; } = "";
    public int? Year { get; set; }
    public int? Season { get; set; }
    /// <summary>Disc number within the season.</summary>
    public int? DiscNumber { get; set; }
    /// <summary>
    /// Titles on this disc are numbered upward from here, so disc 2 of a season might start at 5.
    /// </summary>
    public int FirstEpisode { get; set; } = 1;   // episode number of this disc's first title

    // Metadata ids, both optional.
    public int? TmdbId { get; set; }
    public int? TvdbId { get; set; }

    /// <summary>Where the identity came from.</summary>
    public string Source { get; set; } = "";

    /// <summary>
    /// A shallow copy; every member is a value or an immutable string, so the copy is independent.
    /// </summary>
    public DiscIdentity Clone() => (DiscIdentity)MemberwiseClone();

    /// <summary>
    /// TV names carry the season, e.g. "Show (2001), season 2"; movies never do.
    /// </summary>
    public string DisplayName => Kind == DiscKind.TvShow
        ? $"{Title}{(Year is int y ? $" ({y})" : "")}{(Season is int s ? $", season {s}" : "")}"
        : $"{Title}{(Year is int yy ? $" ({yy})" : "")}";
}
