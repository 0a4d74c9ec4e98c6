using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using DVDTamer.Core.Imaging;
using DVDTamer.Core.Services;

namespace DVDTamer.Core.Ocr;

/// <summary>
/// OCR through Azure AI Vision's Image Analysis Read operation.
///
/// The endpoint and key come from <see cref="SettingsService"/> unless they are
/// passed in, and are never hard-coded.
/// </summary>
public sealed class AzureOcrProvider : IOcrProvider
{
    /// <summary>
    /// Factor by which a frame is enlarged before it is sent to Azure.
    /// </summary>
    private const int Upscale = 2;

    /// <summary>
    /// Recognises the text lines in one frame.
    /// </summary>
    /// <param name="image">PNG bytes.</param>
    /// <remarks>
    /// Decodes the PNG and re-encodes it enlarged by <see cref="Upscale"/>. The
    /// line boxes come back in the enlarged frame and are scaled back into the
    /// ORIGINAL raster's coordinates before they are returned.
    /// </remarks>
    public async Task<OcrPageResult> RecognizeAsync(byte[] image, CancellationToken ct = default)
    {
        if (!IsAvailable(out var reason)) throw new InvalidOperationException(reason);
        var frame = BgraImage.Decode(image);
        var width = frame.Width;
        var height = frame.Height;
        // The enlarged size is fixed at twice each side, so a 720x480 frame is sent as 1440x960.
        byte[] upscaled = frame.Resized(width * Upscale, height * Upscale).ToPng();

        var body = await PostAsync(upscaled, ct);
        // The result reports the original width and height, matching the line boxes once they are
        // scaled back.
        var result = new OcrPageResult { Provider = Name, ImageWidth = width, ImageHeight = height };

        // The response came back in the SCALED frame, so every box is scaled
        // back down before it reaches the rest of the pipeline.
        using var doc = JsonDocument.Parse(body);
        if (doc.RootElement.TryGetProperty("readResult", out var readResult) &&
            readResult.TryGetProperty("blocks", out var blocks))
        {
            foreach (var block in blocks.EnumerateArray())
            {
                if (!block.TryGetProperty("lines", out var lines)) continue;
                foreach (var line in lines.EnumerateArray())
                {
                    var text = line.TryGetProperty("text", out var t) ? t.GetString() : null;
                    // Lines whose text is missing or only whitespace are dropped entirely, box and
                    // words too.
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    var box = ReadPolygon(line);
                    var words = new List<OcrWord>();
                    if (line.TryGetProperty("words", out var wordsEl) &&
                        wordsEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var word in wordsEl.EnumerateArray())
                            if (word.TryGetProperty("text", out var wt) &&
                                wt.GetString() is { Length: > 0 } wtext)
                                words.Add(new OcrWord(wtext, ReadPolygon(word)));
                    }
                    // Scaling by 1/Upscale maps each box back to the original raster. For example,
                    // x 200 in the enlarged frame becomes 100.
                    result.Lines.Add(new OcrLine(text.Trim(), box)
                        { Words = words, Level = ReadLevel(line) }
                        .Scaled(1.0 / Upscale, 1.0 / Upscale));
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Turns a tilted line's four-point `boundingPolygon` into a level box: its
    /// run length by its thickness, anchored at the line's left edge.
    /// </summary>
    private static PixelRect? ReadLevel(JsonElement line)
    {
        if (!line.TryGetProperty("boundingPolygon", out var poly) ||
            poly.ValueKind != JsonValueKind.Array) return null;
        var pts = poly.EnumerateArray()
            .Where(q => q.TryGetProperty("x", out _) && q.TryGetProperty("y", out _))
            .Select(q => (x: q.GetProperty("x").GetDouble(), y: q.GetProperty("y").GetDouble()))
            .ToList();
        if (pts.Count != 4) return null;
        // A line within four degrees of level needs no levelled box.
        var dx = pts[1].x - pts[0].x;
        var dy = pts[1].y - pts[0].y;
        // dx <= 0 also rejects a polygon whose first edge runs right to left, so only a line
        // tilted by 4 degrees or more, read left to right, gets a levelled box. For example, dx
        // 100 and dy 10 is about 5.7 degrees and qualifies.
        if (dx <= 0 || Math.Abs(Math.Atan2(dy, dx)) < 4 * Math.PI / 180) return null;
        var runLength = Math.Sqrt(dx * dx + dy * dy);
        // Thickness is the length of the edge from point 0 to point 3, so a tilted line is not
        // measured by its upright extent.
        var thickness = Math.Sqrt((pts[3].x - pts[0].x) * (pts[3].x - pts[0].x) +
                                  (pts[3].y - pts[0].y) * (pts[3].y - pts[0].y));
        // The box is centred on the midpoint of the left edge. For example, with point 0 at y 50,
        // point 3 at y 70 and a thickness of 20, the top is 60 - 10 = 50.
        var midY = (pts[0].y + pts[3].y) / 2;
        var runTop = midY - thickness / 2;
        var leftmost = Math.Min(pts[0].x, pts[3].x);
        // These coordinates are still in the enlarged frame; the caller scales the whole line,
        // including this box, down by Upscale.
        return new PixelRect((int)leftmost, (int)runTop, (int)runLength, (int)thickness);
    }

    private static PixelRect ReadPolygon(JsonElement line)
    {
        if (!line.TryGetProperty("boundingPolygon", out var poly) ||
            poly.ValueKind != JsonValueKind.Array) return default;
        var points = poly.EnumerateArray()
            .Where(p => p.TryGetProperty("x", out _) && p.TryGetProperty("y", out _))
            .Select(p => (x: p.GetProperty("x").GetDouble(), y: p.GetProperty("y").GetDouble()))
            .ToList();
        // With no usable points the box is the default rectangle, not null, so such a line is
        // still returned.
        if (points.Count == 0) return default;
        var left = points.Min(p => p.x);
        var top = points.Min(p => p.y);
        // Casting truncates toward zero, so the width and height can come out a pixel short.
        return new PixelRect((int)left, (int)top,
            (int)(points.Max(p => p.x) - left), (int)(points.Max(p => p.y) - top));
    }

    /// <summary>
    /// The client is shared across instances and its 30-second timeout applies to every call that
    /// does not supply its own client.
    /// </summary>
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Serialises calls across all workers so they stay under the
    /// free tier's limit of 20 calls per minute.</summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static DateTime _nextCallUtc = DateTime.MinValue;
    /// <summary>
    /// This is internal and settable so tests can shorten the spacing. It is shared by every
    /// instance.
    /// </summary>
    internal static TimeSpan MinInterval { get; set; } = TimeSpan.FromSeconds(3.1);
    private static readonly TimeSpan MaxRetryWait = TimeSpan.FromSeconds(30);
    private const int RateLimitRetries = 2;
    private readonly HttpClient _http;
    private readonly string _endpoint;
    private readonly string _key;

    /// <summary>Uses the endpoint and key saved in settings when the arguments are null.</summary>
    public AzureOcrProvider(string? endpoint = null, string? key = null)
        : this(endpoint, key, null) { }

    /// <summary>Test seam: supply a handler-backed client so no network is needed.</summary>
    internal AzureOcrProvider(string? endpoint, string? key, HttpClient? http)
    {
        _http = http ?? SharedHttp;
        _endpoint = endpoint ?? SettingsService.Current.AzureEndpoint;
        _key = key ?? SettingsService.Current.AzureKey;
    }

    /// <summary>Operation URL with the feature flag Read requires.</summary>
    private string AnalyzeUrl => _endpoint.Trim().TrimEnd('/') +
        "/computervision/imageanalysis:analyze?api-version=2023-10-01&features=read";

    public string Name => "Azure";

    /// <summary>True only when an endpoint and a key are both configured.</summary>
    public bool IsAvailable(out string? reason)
    {
        if (string.IsNullOrWhiteSpace(_endpoint) || string.IsNullOrWhiteSpace(_key))
        {
            reason = "Azure Vision endpoint or key is not set.";
            return false;
        }
        // The endpoint is a credential-bearing URL: refuse anything that is not
        // https, so an http:// (or file://) endpoint can never be configured.
        if (!Uri.TryCreate(_endpoint.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps)
        {
            reason = "Azure Vision endpoint must be an https:// URL.";
            return false;
        }
        reason = null;
        return true;
    }

    /// <summary>
    /// Sends a small blank frame to confirm the endpoint and key work. Any
    /// success status counts as connected; a failure is reported as a message.
    /// </summary>
    public async Task<(bool ok, string message)> TestConnectionAsync(CancellationToken ct = default)
    {
        if (!IsAvailable(out var unavailable)) return (false, unavailable!);
        // A plain white 64x64 frame gives a real call that exercises the endpoint and key. It
        // counts against the same rate spacing and quota.
        byte[] blank = BgraImage.Filled(64, 64, 255, 255, 255).ToPng();
        try
        {
            await PostAsync(blank, ct);
            return (true, "Connected to Azure Vision.");
        }
        catch (AzureOcrException ex) { return (false, ex.Message); }
        catch (HttpRequestException ex) { return (false, "Could not reach the endpoint: " + ex.Message); }
        catch (TaskCanceledException) { return (false, "The request timed out."); }
    }

    private async Task<string> PostAsync(byte[] payload, CancellationToken ct)
    {
        // The loop ends only by returning a success body or by throwing. A 429 reply is retried at
        // most RateLimitRetries times, so there are three attempts in all.
        for (var attempt = 0; ; attempt++)
        {
            // Every attempt, retries included, takes its own turn through the shared spacing gate.
            await WaitForTurnAsync(ct);
            using var req = new HttpRequestMessage(HttpMethod.Post, AnalyzeUrl);
            req.Headers.Add("Ocp-Apim-Subscription-Key", _key.Trim());
            req.Content = new ByteArrayContent(payload);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            using var resp = await _http.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (resp.IsSuccessStatusCode) return body;

            if (resp.StatusCode == HttpStatusCode.TooManyRequests && attempt < RateLimitRetries)
            {
                // Without a Retry-After header, the back-off is 10 seconds and then 20 seconds.
                var wait = RetryAfter(resp) ?? TimeSpan.FromSeconds(10 * (attempt + 1));
                // The wait is capped even when the service asks for longer, so a long Retry-After
                // still ends in a retry after 30 seconds.
                if (wait > MaxRetryWait) wait = MaxRetryWait;
                await Task.Delay(wait, ct);
                continue;
            }
            // This is reached for any status other than success, and for a 429 once the retries
            // are used up.
            throw Failure(resp, body);
        }
    }

    /// <summary>Spaces calls at least MinInterval apart, across every worker.</summary>
    private static async Task WaitForTurnAsync(CancellationToken ct)
    {
        // The gate is held during the delay, so callers queue up and are each released at least
        // MinInterval after the previous one. At 3.1 seconds, that allows at most about 19 calls
        // per minute.
        await Gate.WaitAsync(ct);
        try
        {
            var wait = _nextCallUtc - DateTime.UtcNow;
            if (wait > TimeSpan.Zero) await Task.Delay(wait, ct);
            // The next slot is counted from when this call is allowed to start, not from when its
            // response arrives.
            _nextCallUtc = DateTime.UtcNow + MinInterval;
        }
        finally { Gate.Release(); }
    }

    private static TimeSpan? RetryAfter(HttpResponseMessage resp)
    {
        var header = resp.Headers.RetryAfter;
        if (header?.Delta is { } delta) return delta;
        if (header?.Date is { } date)
        {
            var wait = date - DateTimeOffset.UtcNow;
            // A Retry-After date that has already passed gives zero, so the retry goes ahead
            // without a back-off delay.
            return wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
        }
        return null;
    }

    /// <summary>Turns an Azure failure into a message a user can act on.</summary>
    private static AzureOcrException Failure(HttpResponseMessage resp, string body)
    {
        var service = TryReadError(body);
        var guidance = resp.StatusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                "Azure rejected the key (401/403). Check the key and that it belongs to this endpoint's resource.",
            HttpStatusCode.NotFound =>
                "The Azure endpoint was not found (404). The resource may have been deleted, or the URL is wrong.",
            HttpStatusCode.TooManyRequests =>
                "Azure quota or rate limit reached (429). Free-tier resources allow 20 calls per minute and 5,000 per month.",
            _ => $"Azure returned {(int)resp.StatusCode} {resp.StatusCode}.",
        };
        // The service's own message, when the body has one, is appended in parentheses after the
        // guidance.
        return new AzureOcrException(guidance + (service is null ? "" : " (" + service + ")"));
    }

    /// <summary>Azure error bodies are <c>{"error":{"code":"...","message":"..."}}</c>.</summary>
    private static string? TryReadError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var error) &&
                error.TryGetProperty("message", out var message))
                return message.GetString();
        }
        catch (JsonException) { /* non-JSON body: the status guidance covers it */ }
        return null;
    }
}

/// <summary>A failure reaching or being served by Azure Vision.</summary>
public sealed class AzureOcrException : Exception
{
    public AzureOcrException(string message) : base(message) { }
}
