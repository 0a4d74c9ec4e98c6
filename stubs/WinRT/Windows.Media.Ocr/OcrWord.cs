// Stand-in for the Windows Runtime class Windows.Media.Ocr.OcrWord, so DVDTamer.Ocr.Windows
// compiles off Windows. Only the members that project uses. On Windows the real API is used instead.
using Windows.Foundation;

namespace Windows.Media.Ocr;

/// <summary>One recognised word and where it sits in the image.</summary>
internal sealed class OcrWord
{
    private OcrWord() { }

    /// <summary>The word's text.</summary>
    public string Text { get; } = "";

    /// <summary>The word's box in image pixels.</summary>
    public Rect BoundingRect { get; }
}
