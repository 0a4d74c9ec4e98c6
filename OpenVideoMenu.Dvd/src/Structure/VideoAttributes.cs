namespace OpenVideoMenu.Dvd.Structure;

/// <summary>
/// A domain's video attributes from the IFO: the picture size and whether it is PAL and
/// widescreen, which the menus' button coordinates and the rips' clocks depend on.
/// </summary>
public sealed class VideoAttributes
{
    /// <summary>The picture width in pixels.</summary>
    public int Width { get; init; } = 720;

    /// <summary>The picture height in pixels: 480 for NTSC, 576 for PAL.</summary>
    public int Height { get; init; } = 480;

    /// <summary>625/50 (PAL) rather than 525/60 (NTSC); NTSC clocks run at 1000/1001.</summary>
    public bool IsPal { get; init; }

    /// <summary>A 16:9 picture rather than 4:3.</summary>
    public bool IsWide { get; init; }

    /// <summary>Reads the two video attribute bytes (VMGM 0x100, VTSM 0x100, VTS 0x200).</summary>
    /// <param name="b0">Coding mode (bits 7-6), standard (5-4), aspect (3-2), display modes (1-0).</param>
    /// <param name="b1">Closed captions (7-6), bit rate (4), picture size (3-2), letterbox (1), film (0).</param>
    public static VideoAttributes Parse(byte b0, byte b1)
    {
        var pal = (b0 >> 4 & 3) == 1;
        var size = b1 >> 2 & 3;
        return new VideoAttributes
        {
            IsPal = pal,
            IsWide = (b0 >> 2 & 3) == 3,
            Width = size switch { 0 => 720, 1 => 704, _ => 352 },
            Height = size == 3 ? (pal ? 288 : 240) : pal ? 576 : 480,
        };
    }
}
