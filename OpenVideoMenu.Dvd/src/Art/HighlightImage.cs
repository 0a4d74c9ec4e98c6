namespace OpenVideoMenu.Dvd.Art;

/// <summary>A drawn button highlight: RGBA pixels (0xRRGGBBAA), row-major.</summary>
public sealed class HighlightImage(int width, int height) : IDisposable
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public uint[] Pixels { get; private set; } = new uint[width * height];

    /// <summary>Lets the pixels go; the image is used once, to be saved.</summary>
    public void Dispose() => Pixels = [];
}
