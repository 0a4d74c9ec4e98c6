/*
 * Talks to TheTVDB v4 API over one shared HttpClient to search titles, read a movie's runtime and
 * list a season's episodes. Every request goes through GetAsync, which first gets a bearer token
 * from TokenAsync; tokens live in a static dictionary keyed by API key, so instances with the same
 * key share one login. GetAsync turns a 404 into null, which callers turn into an empty or null
 * result, and other failure codes throw HttpRequestException.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace DVDTamer.Core.Naming;

/// <summary>
/// TheTVDB adapter. It logs in with an API key to obtain a bearer token, which is cached per key
/// for a week.
/// </summary>
public sealed class TvdbProvider : IMetadataProvider
{
    public string Name => "TVDB";

    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri("https://api4.thetvdb.com/v4/"),
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>
    /// Lets one caller at a time into TokenAsync, the only code that touches Tokens, so the shared
    /// dictionary is not read and written at once.
    /// </summary>
    private static readonly SemaphoreSlim LoginGate = new(1, 1);
    private static readonly Dictionary<string, (string Token, DateTime When)> Tokens = new();
    private readonly string _key;

    public TvdbProvider(string apiKey) { _key = apiKey.Trim(); }

    private async Task<string> TokenAsync(CancellationToken ct)
    {
        await LoginGate.WaitAsync(ct);
        try
        {
            // A token is reused while younger than seven days: one fetched six days ago returns
            // with no network call, one fetched eight days ago forces a new login.
            if (Tokens.TryGetValue(_key, out var cached) && DateTime.UtcNow - cached.When < TimeSpan.FromDays(7))
                return cached.Token;
            var body = JsonSerializer.Serialize(new { apikey = _key });
            using var resp = await Http.PostAsync("login",
                new StringContent(body, Encoding.UTF8, "application/json"), ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"TVDB login failed ({(int)resp.StatusCode}).", null, resp.StatusCode);
            using var doc = JsonDocument.Parse(text);
            // Reads data.token from the login reply; a missing property makes GetProperty throw
            // KeyNotFoundException, and a null token throws HttpRequestException.
            var token = doc.RootElement.GetProperty("data").GetProperty("token").GetString()
                        ?? throw new HttpRequestException("TVDB login returned no token.");
            Tokens[_key] = (token, DateTime.UtcNow);
            return token;
        }
        finally { LoginGate.Release(); }
    }

    private async Task<JsonDocument?> GetAsync(string path, CancellationToken ct)
    {
        var token = await TokenAsync(ct);
        using var req = new HttpRequestMessage(HttpMethod.Get, path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await Http.SendAsync(req, ct);
        // A 404 comes back as null rather than an error, so callers can treat a missing item or
        // page as empty.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"TVDB returned {(int)resp.StatusCode} for {path.Split('?')[0]}.");
        return JsonDocument.Parse(text);
    }

    public async Task<List<MetadataHit>> SearchAsync(string query, DiscKind kind, int? year,
        CancellationToken ct = default)
    {
        var type = kind == DiscKind.TvShow ? "series" : "movie";
        // The query is URL-escaped and the year filter is added only when a year is given, e.g.
        // "Firefly", TvShow, 2002 gives search?query=Firefly&type=series&year=2002.
        var path = "search?query=" + Uri.EscapeDataString(query) + "&type=" + type +
                   (year is int y ? $"&year={y}" : "");
        using var doc = await GetAsync(path, ct);
        return doc is null ? new() : ParseSearch(doc.RootElement, kind);
    }

    internal static List<MetadataHit> ParseSearch(JsonElement root, DiscKind kind)
    {
        var hits = new List<MetadataHit>();
        if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array) return hits;
        foreach (var item in data.EnumerateArray())
        {
            // Prefers tvdb_id over id; ToString accepts either a JSON string or number, and an
            // entry with neither is skipped.
            var id = item.TryGetProperty("tvdb_id", out var a) ? a.ToString() :
                     item.TryGetProperty("id", out var b) ? b.ToString() : null;
            if (string.IsNullOrEmpty(id)) continue;
            // English title preferred; fall back to the show's own name.
            var english = item.TryGetProperty("translations", out var tr) &&
                          tr.ValueKind == JsonValueKind.Object && tr.TryGetProperty("eng", out var e)
                ? e.GetString()
                : null;
            var title = !string.IsNullOrEmpty(english)
                ? english
                : item.TryGetProperty("name", out var n) ? n.GetString() : null;
            // The year may arrive as a string or a number; ToString followed by int.TryParse
            // handles both, and anything unparsable leaves it null.
            int? year = item.TryGetProperty("year", out var y) && int.TryParse(y.ToString(), out var yi) ? yi : null;
            hits.Add(new MetadataHit("TVDB", id, title ?? "", year, kind));
        }
        return hits;
    }

    public async Task<TimeSpan?> GetRuntimeAsync(string id, CancellationToken ct = default)
    {
        using var doc = await GetAsync("movies/" + id, ct);
        return doc is not null && doc.RootElement.TryGetProperty("data", out var data) ? Minutes(data) : null;
    }

    /// <summary>
    /// Only a positive integer runtime counts: 95 gives 1 h 35 min, while 0, a missing field or a
    /// string gives null.
    /// </summary>
    internal static TimeSpan? Minutes(JsonElement item) =>
        item.TryGetProperty("runtime", out var r) && r.ValueKind == JsonValueKind.Number &&
        r.TryGetInt32(out var m) && m > 0
            ? TimeSpan.FromMinutes(m)
            : null;

    public async Task<List<MetadataEpisode>> GetSeasonAsync(string id, int season, CancellationToken ct = default)
    {
        var all = new List<MetadataEpisode>();
        // Reads at most 20 pages, numbered 0 to 19, and stops early when a page is missing or has
        // no next link.
        for (var page = 0; page < 20; page++)
        {
            // The English episode list is tried first; the untranslated list for the same page is
            // fetched only when that returns 404.
            using var doc = await GetAsync($"series/{id}/episodes/default/eng?season={season}&page={page}", ct)
                            ?? await GetAsync($"series/{id}/episodes/default?season={season}&page={page}", ct);
            if (doc is null) break;
            var (episodes, hasNext) = ParseEpisodes(doc.RootElement, season);
            all.AddRange(episodes);
            if (!hasNext) break;
        }
        // When pages repeat an episode number, the copy from the earliest page is kept.
        return all
            .GroupBy(e => e.Number).Select(g => g.First())    // one entry per episode number
            .OrderBy(e => e.Number).ToList();
    }

    internal static (List<MetadataEpisode> Episodes, bool HasNext) ParseEpisodes(JsonElement root, int season)
    {
        var list = new List<MetadataEpisode>();
        if (root.TryGetProperty("data", out var data) &&
            data.TryGetProperty("episodes", out var eps) && eps.ValueKind == JsonValueKind.Array)
        {
            foreach (var ep in eps.EnumerateArray())
            {
                // An entry that names a different season than the one requested is skipped.
                var s = ep.TryGetProperty("seasonNumber", out var sn) && sn.ValueKind == JsonValueKind.Number &&
                        sn.TryGetInt32(out var si) ? si : season;
                // An entry with no numeric seasonNumber counts as the requested season; asking for
                // season 2, an entry marked 0 is dropped.
                if (s != season) continue;
                if (ep.TryGetProperty("number", out var num) && num.ValueKind == JsonValueKind.Number &&
                    num.TryGetInt32(out var n))
                    list.Add(new MetadataEpisode(s, n,
                        ep.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : ""));
            }
        }
        // More pages exist only when links.next is a non-empty string; a null or absent next ends
        // the loop in GetSeasonAsync.
        var hasNext = root.TryGetProperty("links", out var links) &&
                      links.TryGetProperty("next", out var next) && next.ValueKind == JsonValueKind.String &&
                      !string.IsNullOrEmpty(next.GetString());
        return (list, hasNext);
    }
}
