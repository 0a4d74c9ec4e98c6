// Stand-in for the Windows Runtime class Windows.Media.Ocr.OcrEngine, so DVDTamer.Ocr.Windows
// compiles and runs off Windows. Its TryCreate* return null, as on a Windows without an OCR
// language, so the provider reports itself unavailable and the app falls back to Tesseract. On
// Windows the real API is used instead.
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr;

/// <summary>The OS OCR engine; none exists off Windows.</summary>
internal sealed class OcrEngine
{
    private OcrEngine() { }

    /// <summary>The largest width or height the engine accepts (Windows documents 2600 pixels).</summary>
    public static uint MaxImageDimension => 2600;

    /// <summary>An engine for the user's profile languages; null because no OCR language is installed here.</summary>
    public static OcrEngine? TryCreateFromUserProfileLanguages() => null;

    /// <summary>An engine for the given language; null because no OCR language is installed here.</summary>
    public static OcrEngine? TryCreateFromLanguage(Language language) => null;

    /// <summary>Reads the text in a bitmap.</summary>
    public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        => throw new PlatformNotSupportedException("Windows.Media.Ocr is only available on Windows.");
}
