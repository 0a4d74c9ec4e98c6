namespace DVDTamer.Core.Naming;

/// <summary>
/// One online catalogue (TheTVDB, TMDb, TVmaze), so the planner can search them in turn and
/// take names, years, runtimes and episode lists from whichever answers best.
/// </summary>
public interface IMetadataProvider
{
    /// <summary>"TVDB", "TMDb" or "TVmaze": the planner tells the id kinds apart by it.</summary>
    string Name { get; }

    /// <summary>Shows or films whose name matches the query, in the catalogue's own order.</summary>
    Task<List<MetadataHit>> SearchAsync(string query, DiscKind kind, int? year, CancellationToken ct = default);

    /// <summary>A film's catalogue runtime, to tell the feature from a bonus cut; null when unknown.</summary>
    Task<TimeSpan?> GetRuntimeAsync(string id, CancellationToken ct = default);

    /// <summary>The episodes of one season (0 = specials), to name the disc's episodes.</summary>
    Task<List<MetadataEpisode>> GetSeasonAsync(string id, int season, CancellationToken ct = default);
}
