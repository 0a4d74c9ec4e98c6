// Stand-in for the Windows Runtime class Windows.Graphics.Imaging.SoftwareBitmap, so
// DVDTamer.Ocr.Windows compiles off Windows. No instance is ever made off Windows, because
// BitmapDecoder needs the Windows imaging component. On Windows the real API is used instead.
namespace Windows.Graphics.Imaging;

/// <summary>A decoded bitmap handed to the OCR engine.</summary>
internal sealed class SoftwareBitmap : IDisposable
{
    private SoftwareBitmap() { }

    public void Dispose() { }
}
