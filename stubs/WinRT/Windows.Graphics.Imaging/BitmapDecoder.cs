// Stand-in for the Windows Runtime class Windows.Graphics.Imaging.BitmapDecoder, so
// DVDTamer.Ocr.Windows compiles off Windows. The Windows imaging component is not here, so it
// throws PlatformNotSupportedException. On Windows the real API is used instead.
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

/// <summary>Decodes an encoded image into a bitmap for the OCR engine.</summary>
internal sealed class BitmapDecoder
{
    private BitmapDecoder() { }

    /// <summary>Opens a decoder on the stream; needs the Windows imaging component.</summary>
    public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
        => throw new PlatformNotSupportedException("Windows.Graphics.Imaging is only available on Windows.");

    /// <summary>Decodes the image in the given pixel layout.</summary>
    public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode)
        => throw new PlatformNotSupportedException("Windows.Graphics.Imaging is only available on Windows.");
}
