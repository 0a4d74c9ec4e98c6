namespace DVDTamer.Core.Naming;

/// <summary>
/// TMDb as a catalogue provider: the <see cref="TmdbClient"/> behind the common interface, so a
/// build with a TMDb key searches it beside the others.
/// </summary>
public sealed class TmdbProvider(string apiKey) : IMetadataProvider
{
    private readonly TmdbClient _client = new(apiKey);

    public string Name => "TMDb";

    /// <summary>TV searches go to TMDb's TV index, everything else to its films.</summary>
    public async Task<List<MetadataHit>> SearchAsync(string query, DiscKind kind, int? year, CancellationToken ct = default)
    {
        var results = kind == DiscKind.TvShow
            ? await _client.SearchTvAsync(query, ct)
            : await _client.SearchMovieAsync(query, year, ct);
        return results.Select(r => new MetadataHit(Name, r.Id.ToString(), r.Name, r.Year, kind)).ToList();
    }

    /// <summary>A TMDb id that is not a number has no runtime.</summary>
    public Task<TimeSpan?> GetRuntimeAsync(string id, CancellationToken ct = default) =>
        int.TryParse(id, out var movie) ? _client.GetMovieRuntimeAsync(movie, ct) : Task.FromResult<TimeSpan?>(null);

    public async Task<List<MetadataEpisode>> GetSeasonAsync(string id, int season, CancellationToken ct = default)
    {
        if (!int.TryParse(id, out var tv)) return [];
        return (await _client.GetSeasonAsync(tv, season, ct))
            .Select(e => new MetadataEpisode(e.Season, e.Number, e.Name)).ToList();
    }
}
