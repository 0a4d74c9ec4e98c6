/*
 * Integer pixel rectangles with overlap, containment and scaling helpers, plus a word paired with
 * its box, used to match OCR text against button areas.
 */
namespace DVDTamer.Core.Ocr;

/// <summary>Pixel-space rectangle.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;
    public double CenterX => X + Width / 2.0;
    public double CenterY => Y + Height / 2.0;
    /// <summary>
    /// A negative width or height counts as zero, so area is never negative.
    /// </summary>
    public int Area => Math.Max(0, Width) * Math.Max(0, Height);

    public int IntersectionArea(PixelRect o)
    {
        var w = Math.Min(Right, o.Right) - Math.Max(X, o.X);
        var h = Math.Min(Bottom, o.Bottom) - Math.Max(Y, o.Y);
        // Touching edges give no overlap, e.g. (0,0,10,10) and (10,0,5,5) give w = 10 - 10 = 0, so
        // the result is 0.
        return w <= 0 || h <= 0 ? 0 : w * h;
    }

    public bool Contains(double x, double y) => x >= X && x <= Right && y >= Y && y <= Bottom;

    /// <summary>
    /// Each field is rounded separately, so the scaled Right can be one pixel off from the original
    /// Right times sx.
    /// </summary>
    public PixelRect Scale(double sx, double sy) =>
        new((int)Math.Round(X * sx), (int)Math.Round(Y * sy), (int)Math.Round(Width * sx), (int)Math.Round(Height * sy));
}

/// <summary>One word, in page pixels.</summary>
public sealed record OcrWord(string Text, PixelRect Box);
