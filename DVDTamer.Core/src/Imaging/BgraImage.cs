/*
 * Holds a picture as a flat array of B, G, R, A bytes, four per pixel, with rows top to bottom and
 * no padding between them. Pictures come in by decoding encoded bytes through SkiaSharp or by
 * filling with one colour, and go out as PNG. Resizing and encoding copy the array into a
 * temporary SkiaSharp bitmap, and every bitmap result is copied back through Packed so the array
 * stays tightly packed. Set and Filled always write alpha 255. The array is exposed directly, so
 * writes through Bgra are seen by every later call.
 */
using System;
using System.IO;
using SkiaSharp;

namespace DVDTamer.Core.Imaging;

/// <summary>Top-down 32-bit BGRA pixels.</summary>
public sealed class BgraImage
{
    public BgraImage(int width, int height, byte[]? bgra = null)
    {
        // Zero or negative sizes are refused before any buffer is allocated.
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width), "An image needs a size.");
        // A 2x2 picture needs 16 bytes; a longer buffer is accepted, and its bytes past
        // width*height*4 are never read. A supplied array is kept as given, so the caller's later
        // writes to it change this picture.
        if (bgra is not null && bgra.Length < width * height * 4) throw new ArgumentException("Too few bytes for the size.", nameof(bgra));
        Width = width;
        Height = height;
        Bgra = bgra ?? new byte[width * height * 4];
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Bgra { get; }

    /// <summary>A picture filled with one opaque colour.</summary>
    public static BgraImage Filled(int width, int height, byte r, byte g, byte b)
    {
        var image = new BgraImage(width, height);
        // The index steps by 4, so each pass writes one pixel in B, G, R, A order.
        for (var i = 0; i < image.Bgra.Length; i += 4)
        {
            image.Bgra[i] = b;
            image.Bgra[i + 1] = g;
            image.Bgra[i + 2] = r;
            image.Bgra[i + 3] = 255;
        }
        return image;
    }

    /// <summary>Decode encoded picture bytes.</summary>
    public static BgraImage Decode(byte[] encoded)
    {
        using var codec = SKCodec.Create(new SKMemoryStream(encoded)) ?? throw new InvalidDataException("Not a picture DVD Tamer can read.");
        // Decoding straight to unpremultiplied Bgra8888 keeps the colour bytes unscaled by alpha
        // and in the same order this class stores them.
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        using var bitmap = SKBitmap.Decode(codec, info) ?? throw new InvalidDataException("The picture couldn't be decoded.");
        return new BgraImage(bitmap.Width, bitmap.Height, Packed(bitmap));
    }

    public static BgraImage Load(string path) => Decode(File.ReadAllBytes(path));

    /// <summary>High-quality resize — bicubic (Catmull-Rom).</summary>
    public BgraImage Resized(int width, int height)
    {
        // An unchanged size skips resampling but still returns a copy, so the caller always gets a
        // buffer independent of this one.
        if (width == Width && height == Height) return new BgraImage(Width, Height, (byte[])Bgra.Clone());

        using var source = ToBitmap();
        using var resampled = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        // A false return from ScalePixels is turned into an exception rather than returning an
        // empty picture.
        if (!source.ScalePixels(resampled, new SKSamplingOptions(SKCubicResampler.CatmullRom)))
            throw new InvalidOperationException("The picture couldn't be resized.");
        return new BgraImage(width, height, Packed(resampled));
    }

    /// <summary>PNG bytes.</summary>
    public byte[] ToPng()
    {
        using var bitmap = ToBitmap();
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new InvalidOperationException("The picture couldn't be written as PNG.");
        return data.ToArray();
    }

    public void SavePng(string path) => File.WriteAllBytes(path, ToPng());

    /// <summary>Paint one pixel, ignoring anything off the picture.</summary>
    public void Set(int x, int y, byte r, byte g, byte b)
    {
        if (x < 0 || y < 0 || x >= Width || y >= Height) return;
        // Pixel (3, 2) in a picture 10 wide gives (2*10+3)*4 = 92, so blue is at 92 and alpha at
        // 95.
        var index = (y * Width + x) * 4;
        Bgra[index] = b;
        Bgra[index + 1] = g;
        Bgra[index + 2] = r;
        Bgra[index + 3] = 255;
    }

    private SKBitmap ToBitmap()
    {
        var bitmap = new SKBitmap(new SKImageInfo(Width, Height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        // Only the first Width*Height*4 bytes are copied, which leaves out any extra bytes in a
        // longer buffer.
        System.Runtime.InteropServices.Marshal.Copy(Bgra, 0, bitmap.GetPixels(), Width * Height * 4);
        return bitmap;
    }

    /// <summary>The bitmap's pixels, copied out tightly packed, dropping any row padding.</summary>
    private static byte[] Packed(SKBitmap bitmap)
    {
        var rowBytes = bitmap.Width * 4;
        var result = new byte[rowBytes * bitmap.Height];
        var source = bitmap.GetPixels();
        // When the bitmap's stride equals width*4, one bulk copy suffices. Otherwise each row is
        // copied on its own: at width 3 and a RowBytes of 16, row 1 reads 12 bytes from offset 16
        // and writes them at offset 12.
        if (bitmap.RowBytes == rowBytes)
        {
            System.Runtime.InteropServices.Marshal.Copy(source, result, 0, result.Length);
            return result;
        }
        for (var row = 0; row < bitmap.Height; row++)
            System.Runtime.InteropServices.Marshal.Copy(source + row * bitmap.RowBytes, result, row * rowBytes, rowBytes);
        return result;
    }
}
