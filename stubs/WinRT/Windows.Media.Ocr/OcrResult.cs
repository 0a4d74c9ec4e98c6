// Stand-in for the Windows Runtime class Windows.Media.Ocr.OcrResult, so DVDTamer.Ocr.Windows
// compiles off Windows. Only the members that project uses. On Windows the real API is used instead.
namespace Windows.Media.Ocr;

/// <summary>What the engine read from one image, line by line.</summary>
internal sealed class OcrResult
{
    private OcrResult() { }

    /// <summary>The recognised lines, top to bottom.</summary>
    public IReadOnlyList<OcrLine> Lines { get; } = [];
}
