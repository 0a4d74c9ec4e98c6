// Stand-in for the Windows Runtime enum Windows.Graphics.Imaging.BitmapAlphaMode (with its Windows
// value), so DVDTamer.Ocr.Windows compiles off Windows. On Windows the real API is used instead.
namespace Windows.Graphics.Imaging;

/// <summary>How a decoded bitmap's alpha is stored.</summary>
internal enum BitmapAlphaMode
{
    Premultiplied = 0,
}
