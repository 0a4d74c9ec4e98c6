namespace DVDTamer.Core.Ocr;

public sealed record OcrLine(string Text, PixelRect Box)
{
    /// <summary>The words that make up this line, each with its own box.</summary>
    public IReadOnlyList<OcrWord> Words { get; init; } = Array.Empty<OcrWord>();

    /// <summary>An optional box for the line that <see cref="Place"/> prefers over <see cref="Box"/> when set.</summary>
    public PixelRect? Level { get; init; }

    /// <summary><see cref="Level"/> when set, otherwise <see cref="Box"/>.</summary>
    public PixelRect Place => Level ?? Box;

    /// <summary>
    /// Scales the line box, the optional level box and every word box by the same factors; for
    /// example sx = 0.5 turns a box 200 wide into one 100 wide.
    /// </summary>
    public OcrLine Scaled(double sx, double sy) => this with
    {
        Box = Box.Scale(sx, sy),
        Level = Level?.Scale(sx, sy),
        Words = Words.Select(w => w with { Box = w.Box.Scale(sx, sy) }).ToList(),
    };
}

public sealed class OcrPageResult
{
    public int ImageWidth { get; init; }
    public int ImageHeight { get; init; }
    public List<OcrLine> Lines { get; init; } = new();
    public string FullText => string.Join(Environment.NewLine, Lines.Select(l => l.Text));

    /// <summary>Name of the engine that read this page; empty when it wasn't recorded.</summary>
    public string Provider { get; init; } = "";
}

/// <summary>
/// Tries its primary provider first and falls back to the other one when the primary fails.
/// </summary>
/// <remarks>
/// Once the primary has failed <see cref="GiveUpAfter"/> times in a row it is no longer asked, and every page goes to the fallback.
/// <see cref="LastPrimaryError"/> keeps the message of the primary's most recent failure.
/// </remarks>
public sealed class FallbackOcrProvider(IOcrProvider primary, IOcrProvider fallback) : IOcrProvider
{
    public string Name => PrimaryGivenUp ? $"{fallback.Name}, {primary.Name} failed" : primary.Name;

    public string? LastPrimaryError { get; private set; }

    private int _failures;
    private bool PrimaryGivenUp => Volatile.Read(ref _failures) >= GiveUpAfter;

    /// <summary>How many failures in a row before the primary is no longer tried.</summary>
    private const int GiveUpAfter = 3;

    /// <summary>
    /// When the primary is available the fallback isn't checked, and the reason comes from
    /// whichever provider was asked last.
    /// </summary>
    public bool IsAvailable(out string? reason) => primary.IsAvailable(out reason) || fallback.IsAvailable(out reason);

    public async Task<OcrPageResult> RecognizeAsync(byte[] image, CancellationToken ct = default)
    {
        // Once given up, the primary is never asked again for the lifetime of this instance,
        // because nothing resets the count on this path.
        if (PrimaryGivenUp)
            return await fallback.RecognizeAsync(image, ct);

        try
        {
            var primaryResult = await primary.RecognizeAsync(image, ct);
            // Any success clears the count, so only failures in a row lead to giving up; three
            // failures with a success between them never do.
            Interlocked.Exchange(ref _failures, 0);
            return primaryResult;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            LastPrimaryError = $"{primary.Name} failed: {e.Message}";
            Interlocked.Increment(ref _failures);
        }
        // The fallback's own exceptions propagate to the caller and are not caught here.
        return await fallback.RecognizeAsync(image, ct);
    }
}
