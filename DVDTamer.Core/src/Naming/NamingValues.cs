namespace DVDTamer.Core.Naming;

/// <summary>
/// The values a naming template can fill in. Any of them except the title may be missing.
/// </summary>
public sealed record NamingValues(
    string Title,
    int? Year = null,
    int? Season = null,
    int? Episode = null,
    int? EpisodeEnd = null,
    string? EpisodeTitle = null,
    int? TmdbId = null,
    int? TvdbId = null);
