using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace DVDTamer.Core.Naming;

/// <summary>A TMDb hit, pared down to what picking a result needs.</summary>
public sealed record TmdbResult(int Id, string Name, int? Year, string Overview);

/// <summary>One episode row from a season listing.</summary>
public sealed record TmdbEpisode(int Season, int Number, string Name);

/// <summary>
/// Minimal TMDb v3 client: enough to turn a ripped title into authoritative Plex naming —
/// real title, release year, episode order — so the folder is built from proper data instead
/// of whatever string the disc characters happened to spell.
/// </summary>
public sealed class TmdbClient
{
    /// <summary>
    /// One shared HttpClient serves every instance; the base address ends in a slash so the
    /// relative paths used below keep the "3/" segment.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri("https://api.themoviedb.org/3/"),
        Timeout = TimeSpan.FromSeconds(20),
    };

    private readonly string _key;

    public TmdbClient(string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey)) throw new ArgumentException("A TMDb API key is required.", nameof(apiKey));
        // TMDb issues two credential formats: short v3 api_key strings (query parameter) and the
        // newer "API Read Access Token" JWTs (Authorization: Bearer). Accept either — users
        // commonly paste whichever the TMDb dashboard showed them.
        _key = apiKey.Trim();
    }

    /// <summary>
    /// A key is treated as a bearer token only when it starts with "eyJ"; any other key is sent as
    /// the api_key query parameter.
    /// </summary>
    private bool IsBearer => _key.StartsWith("eyJ", StringComparison.Ordinal);

    async Task<JsonDocument> GetAsync(string path, CancellationToken ct)
    {
        // The key is appended with "&" or "?" depending on whether the path already has a query;
        // bearer tokens add nothing to the URL.
        var url = path + (IsBearer ? "" : (path.Contains('?') ? "&" : "?") + "api_key=" + Uri.EscapeDataString(_key));
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (IsBearer) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _key);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var resp = await Http.SendAsync(req, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        // The body is read before the status is checked, but the error message names only the path
        // before "?", so neither the query nor the key appears in it.
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"TMDb returned {(int)resp.StatusCode} for {path.Split('?')[0]}.", null, resp.StatusCode);
        // The caller owns the returned document and must dispose it.
        return JsonDocument.Parse(json);
    }

    public async Task<List<TmdbResult>> SearchMovieAsync(string query, int? year, CancellationToken ct = default)
    {
        var path = "search/movie?include_adult=false&query=" + Uri.EscapeDataString(query)
                   + (year is { } y ? $"&year={y}" : "");
        using var doc = await GetAsync(path, ct);
        return Results(doc, "title", "release_date");
    }

    public async Task<List<TmdbResult>> SearchTvAsync(string query, CancellationToken ct = default)
    {
        using var doc = await GetAsync("search/tv?query=" + Uri.EscapeDataString(query), ct);
        return Results(doc, "name", "first_air_date");
    }

    public async Task<List<TmdbEpisode>> GetSeasonAsync(int tvId, int season, CancellationToken ct = default)
    {
        using var doc = await GetAsync($"tv/{tvId}/season/{season}", ct);
        var list = new List<TmdbEpisode>();
        // A missing "episodes" array yields an empty list; an episode without a number is recorded
        // as 0.
        if (doc.RootElement.TryGetProperty("episodes", out var eps))
            foreach (var ep in eps.EnumerateArray())
                list.Add(new TmdbEpisode(season,
                    ep.TryGetProperty("episode_number", out var n) ? n.GetInt32() : 0,
                    ep.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : ""));
        return list;
    }

    /// <summary>
    /// Feature runtime from the movie details endpoint — a cheap signal for “is this the right
    /// cut of the film” when several candidates share a title and year.
    /// </summary>
    public async Task<TimeSpan?> GetMovieRuntimeAsync(int movieId, CancellationToken ct = default)
    {
        using var doc = await GetAsync($"movie/{movieId}", ct);
        return TvdbProvider.Minutes(doc.RootElement);
    }

    /// <summary>
    /// A response without "results" gives an empty list rather than an error.
    /// </summary>
    static List<TmdbResult> Results(JsonDocument doc, string nameProp, string dateProp)
    {
        var list = new List<TmdbResult>();
        if (!doc.RootElement.TryGetProperty("results", out var results)) return list;
        foreach (var r in results.EnumerateArray())
        {
            int? year = null;
            // Only the first four characters of the date are used, so "2000-09-29" gives 2000; a
            // missing or short date leaves the year null.
            if (r.TryGetProperty(dateProp, out var d) && d.GetString() is { Length: >= 4 } ds
                && int.TryParse(ds[..4], NumberStyles.None, CultureInfo.InvariantCulture, out var y))
                year = y;
            list.Add(new TmdbResult(
                r.GetProperty("id").GetInt32(),
                r.TryGetProperty(nameProp, out var nm) ? nm.GetString() ?? "" : "",
                year,
                r.TryGetProperty("overview", out var ov) ? ov.GetString() ?? "" : ""));
        }
        return list;
    }

    /// <summary>
    /// Best candidate for a disc title: token overlap with the query is the strong signal,
    /// with a small bonus when the release year matches what we asked for. This mirrors the
    /// discipline of MetadataProviders.NameScore — overlong garbage TMDb results must not beat
    /// a straightforward “Billy Elliot” just because the search engine ranked the noise first.
    /// </summary>
    public static TmdbResult? PickBest(IReadOnlyList<TmdbResult> results, string query, int? year)
        => results.Count == 0 ? null
            : results.Select((r, i) => (r, s: MetadataProviders.NameScore(r.Name, query) * 2
                                             - i * 0.05 // TMDb's own ranking is a weak tie-break
                                             + (year is { } y && r.Year == y ? 0.5 : 0)))
                     .OrderByDescending(x => x.s).First().r;
}
