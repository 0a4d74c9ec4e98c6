/*
 * Wraps one captured BGRA frame with its size, averages brightness over every 97th pixel, and
 * encodes itself as PNG through BgraImage.
 */
using DVDTamer.Core.Imaging;

namespace DVDTamer.Playback;

public sealed record RawFrame(byte[] Bgra, int Width, int Height)
{
    /// <summary>Mean luma of a sparse sample of pixels.</summary>
    public double MeanLuma()
    {
        long sum = 0; int n = 0;
        for (int i = 0; i + 2 < Bgra.Length; i += 388)
        {
            // The weights 77, 150 and 29 sum to 256, so the shift keeps luma in 0–255.
            sum += (Bgra[i + 2] * 77 + Bgra[i + 1] * 150 + Bgra[i] * 29) >> 8;
            n++;
        }
        return n == 0 ? 0 : (double)sum / n;
    }

    public byte[] ToPng() => new BgraImage(Width, Height, Bgra).ToPng();
}
