using System.Buffers.Binary;
using System.IO.Compression;
using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Art;

/// <summary>
/// Draws a menu button's highlight the way a DVD player does: the sub-picture's pixels inside
/// the button's rectangle, coloured by the button's colour/contrast word and the PGC's palette,
/// saved as a transparent PNG the size of the button.
/// </summary>
public static class HighlightRenderer
{
    /// <summary>
    /// The highlight image of one button state; null when the button lies outside the
    /// sub-picture or the state draws nothing visible. <paramref name="colorContrastWord"/> holds
    /// the palette indices (bits 31-16) and contrasts (bits 15-0) for e2, e1, pattern, background.
    /// </summary>
    public static HighlightImage? Render(Subpicture spu, DvdButton b, uint colorContrastWord, IReadOnlyList<uint> palette)
    {
        if (!b.HasArea) return null;
        int w = b.Width, h = b.Height;
        if (b.X0 + w <= spu.X || b.Y0 + h <= spu.Y || b.X0 >= spu.X + spu.Width || b.Y0 >= spu.Y + spu.Height) return null;
        // Index 3 (e2) sits in the top nibble, index 0 (background) in the bottom one.
        var rgba = new uint[4];
        for (var i = 0; i < 4; i++)
        {
            var colorIndex = (int)(colorContrastWord >> (16 + 4 * i)) & 0x0F;
            var contrast = (int)(colorContrastWord >> (4 * i)) & 0x0F;
            var ycrcb = colorIndex < palette.Count ? palette[colorIndex] : 0x108080u;
            rgba[i] = contrast == 0 ? 0 : ToRgba(ycrcb, (byte)(contrast * 17));
        }
        var image = new HighlightImage(w, h);
        var any = false;
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var c = rgba[spu.At(b.X0 + x, b.Y0 + y)];
                image.Pixels[y * w + x] = c;
                any |= c != 0;
            }
        if (!any)
        {
            image.Dispose();
            return null;
        }
        return image;
    }

    /// <summary>Writes the image as an RGBA PNG.</summary>
    public static void SavePng(HighlightImage image, string path)
    {
        if (Path.GetDirectoryName(Path.GetFullPath(path)) is { } dir) Directory.CreateDirectory(dir);
        using var file = File.Create(path);
        file.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, image.Width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), image.Height);
        header[8] = 8;   // bits per channel
        header[9] = 6;   // RGBA
        Chunk(file, "IHDR", header);
        using (var raw = new MemoryStream())
        {
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
            {
                var row = new byte[1 + image.Width * 4];
                for (var y = 0; y < image.Height; y++)
                {
                    row[0] = 0;   // no filter
                    for (var x = 0; x < image.Width; x++)
                        BinaryPrimitives.WriteUInt32BigEndian(row.AsSpan(1 + x * 4), image.Pixels[y * image.Width + x]);
                    z.Write(row);
                }
            }
            Chunk(file, "IDAT", raw.ToArray());
        }
        Chunk(file, "IEND", []);
    }

    /// <summary>A palette entry (0x00YYCrCb, video range) as opaque-or-not RGBA (0xRRGGBBAA).</summary>
    private static uint ToRgba(uint ycrcb, byte alpha)
    {
        double y = (ycrcb >> 16) & 0xFF, cr = (ycrcb >> 8) & 0xFF, cb = ycrcb & 0xFF;
        y = 1.164 * (y - 16);
        static byte Clamp(double v) => (byte)Math.Clamp(Math.Round(v), 0, 255);
        var r = Clamp(y + 1.596 * (cr - 128));
        var g = Clamp(y - 0.813 * (cr - 128) - 0.391 * (cb - 128));
        var bl = Clamp(y + 2.018 * (cb - 128));
        return ((uint)r << 24) | ((uint)g << 16) | ((uint)bl << 8) | alpha;
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        s.Write(word);
        var typed = new byte[4 + data.Length];
        for (var i = 0; i < 4; i++) typed[i] = (byte)type[i];
        data.CopyTo(typed, 4);
        s.Write(typed);
        BinaryPrimitives.WriteUInt32BigEndian(word, Crc(typed));
        s.Write(word);
    }

    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    private static uint Crc(byte[] data)
    {
        var c = 0xFFFFFFFFu;
        foreach (var b in data) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFFu;
    }
}
