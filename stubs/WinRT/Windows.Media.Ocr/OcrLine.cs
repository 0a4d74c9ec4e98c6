// Stand-in for the Windows Runtime class Windows.Media.Ocr.OcrLine, so DVDTamer.Ocr.Windows
// compiles off Windows. Only the members that project uses. On Windows the real API is used instead.
namespace Windows.Media.Ocr;

/// <summary>One recognised line of text.</summary>
internal sealed class OcrLine
{
    private OcrLine() { }

    /// <summary>The line's text, words joined by spaces.</summary>
    public string Text { get; } = "";

    /// <summary>The line's words with their boxes.</summary>
    public IReadOnlyList<OcrWord> Words { get; } = [];
}
