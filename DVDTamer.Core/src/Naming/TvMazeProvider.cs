using System.Globalization;
using System.Text.Json;

namespace DVDTamer.Core.Naming;

/// <summary>
/// TVmaze: a keyless TV catalogue, so every build can name episodes even without a TheTVDB key.
/// It lists shows only; films are never found here.
/// </summary>
public sealed class TvMazeProvider : IMetadataProvider
{
    /// <summary>Shared by every instance so connections are pooled.</summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri("https://api.tvmaze.com/"),
        Timeout = TimeSpan.FromSeconds(20),
    };

    public string Name => "TVmaze";

    /// <summary>A missing show is "nothing", not an error; other failures throw like the other providers.</summary>
    private static async Task<JsonDocument?> GetAsync(string path, CancellationToken ct)
    {
        using var resp = await Http.GetAsync(path, ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"TVmaze returned {(int)resp.StatusCode} for {path.Split('?')[0]}.", null, resp.StatusCode);
        return JsonDocument.Parse(text);
    }

    public async Task<List<MetadataHit>> SearchAsync(string query, DiscKind kind, int? year, CancellationToken ct = default)
    {
        if (kind != DiscKind.TvShow) return [];
        using var doc = await GetAsync("search/shows?q=" + Uri.EscapeDataString(query), ct);
        var hits = new List<MetadataHit>();
        if (doc is null || doc.RootElement.ValueKind != JsonValueKind.Array) return hits;
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            if (!item.TryGetProperty("show", out var show) || !show.TryGetProperty("id", out var id)) continue;
            // The year is the premiere's: "2008-01-20" gives 2008.
            int? premiered = show.TryGetProperty("premiered", out var p) && p.GetString() is { Length: >= 4 } ps
                && int.TryParse(ps[..4], NumberStyles.None, CultureInfo.InvariantCulture, out var y) ? y : null;
            hits.Add(new MetadataHit(Name, id.ToString(),
                show.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "", premiered, kind));
        }
        return hits;
    }

    /// <summary>TVmaze holds no films, so there is no feature runtime to give.</summary>
    public Task<TimeSpan?> GetRuntimeAsync(string id, CancellationToken ct = default) => Task.FromResult<TimeSpan?>(null);

    /// <summary>
    /// The season's episodes from the show's full episode list. TVmaze files specials under the
    /// season they aired in without a number, so season 0 is those specials, numbered in order.
    /// </summary>
    public async Task<List<MetadataEpisode>> GetSeasonAsync(string id, int season, CancellationToken ct = default)
    {
        using var doc = await GetAsync($"shows/{Uri.EscapeDataString(id)}/episodes?specials=1", ct);
        var list = new List<MetadataEpisode>();
        if (doc is null || doc.RootElement.ValueKind != JsonValueKind.Array) return list;
        foreach (var ep in doc.RootElement.EnumerateArray())
        {
            var name = ep.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : "";
            var numbered = ep.TryGetProperty("number", out var num) && num.ValueKind == JsonValueKind.Number;
            if (season == 0)
            {
                if (!numbered) list.Add(new MetadataEpisode(0, list.Count + 1, name));
            }
            else if (numbered && ep.TryGetProperty("season", out var s) && s.TryGetInt32(out var sn) && sn == season)
                list.Add(new MetadataEpisode(season, num.GetInt32(), name));
        }
        return list;
    }
}
