// Stand-in for the Windows Runtime enum Windows.Graphics.Imaging.BitmapPixelFormat (with its Windows
// value), so DVDTamer.Ocr.Windows compiles off Windows. On Windows the real API is used instead.
namespace Windows.Graphics.Imaging;

/// <summary>The pixel layout a decoded bitmap is asked for.</summary>
internal enum BitmapPixelFormat
{
    Bgra8 = 87,
}
