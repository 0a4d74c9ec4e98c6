/*
 * Wraps the Windows OCR engine behind IOcrProvider. RecognizeAsync decodes the input image,
 * enlarges it by up to twice its size without exceeding the engine's dimension limit, and
 * re-encodes it as PNG. It then feeds that PNG through a WinRT bitmap decoder to get a BGRA
 * software bitmap. Recognized lines and words become core types, with their boxes scaled back to
 * the original image's pixel coordinates. IsAvailable and RecognizeAsync each create their own
 * engine, preferring the user's profile languages and falling back to en-US.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using DVDTamer.Core.Imaging;
using DVDTamer.Core.Ocr;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using OcrLine = DVDTamer.Core.Ocr.OcrLine;
using OcrWord = DVDTamer.Core.Ocr.OcrWord;

namespace DVDTamer.Ocr.Windows;

/// <summary>
/// OCR backed by the OS. Available only on Windows with the OCR capability added via
/// <c>Add-WindowsCapability -Online -Name Microsoft.Media.OCR~~~~0.0.1~</c>.
/// </summary>
public sealed class WindowsOcrProvider : IOcrProvider
{
    /// <summary>
    /// The OCR engine resamples internally but works better from a larger rasterization.
    /// </summary>
    const int Upscale = 2;

    public string Name => "Windows";

    /// <summary>
    /// Yields null when neither the profile languages nor en-US can back an engine.
    /// </summary>
    static OcrEngine? CreateEngine()
        => OcrEngine.TryCreateFromUserProfileLanguages() ?? OcrEngine.TryCreateFromLanguage(new Language("en-US"));

    public bool IsAvailable(out string? reason)
    {
        try
        {
            if (CreateEngine() is null)
            {
                reason = "Windows OCR has no language pack installed (Settings > Time & language > Language).";
                return false;
            }
            reason = null;
            return true;
        }
        catch (Exception ex)
        {
            // An exception during engine creation is reported as unavailability instead of
            // propagating.
            reason = $"Windows OCR is unavailable: {ex.Message}";
            return false;
        }
    }

    public async Task<OcrPageResult> RecognizeAsync(byte[] image, CancellationToken ct = default)
    {
        var engine = CreateEngine() ?? throw new InvalidOperationException("Windows OCR is not available.");

        var decoded = BgraImage.Decode(image);
        var (width, height) = (decoded.Width, decoded.Height);
        // For a 720x480 image, scale is the lesser of 2 and MaxImageDimension/720, so the image
        // becomes 1440x960 unless the limit is smaller.
        double scale = Math.Min(Upscale, OcrEngine.MaxImageDimension / (double)Math.Max(width, height));
        byte[] png = decoded.Resized((int)(width * scale), (int)(height * scale)).ToPng();

        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(png.AsBuffer()).AsTask(ct);
        // Rewinds after writing so the decoder reads from the first byte.
        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream).AsTask(ct);
        using var bitmap = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied).AsTask(ct);

        var r = await engine.RecognizeAsync(bitmap).AsTask(ct);
        // Records the original dimensions, matching the scaled-back boxes.
        var result = new OcrPageResult { Provider = Name, ImageWidth = width, ImageHeight = height };
        foreach (var line in r.Lines)
        {
            // Skipping wordless lines keeps Min and Max below off empty sequences.
            if (line.Words.Count == 0 || string.IsNullOrWhiteSpace(line.Text)) continue;

            // The line box is the union of its word boxes, still in upscaled coordinates.
            double x0 = line.Words.Min(w => w.BoundingRect.X);
            double y0 = line.Words.Min(w => w.BoundingRect.Y);
            double x1 = line.Words.Max(w => w.BoundingRect.X + w.BoundingRect.Width);
            double y1 = line.Words.Max(w => w.BoundingRect.Y + w.BoundingRect.Height);

            var lineBox = new PixelRect((int)x0, (int)y0, (int)(x1 - x0), (int)(y1 - y0))
                .Scale(1 / scale, 1 / scale);
            var words = line.Words.Select(w => new OcrWord(w.Text,
                new PixelRect((int)w.BoundingRect.X, (int)w.BoundingRect.Y,
                    (int)w.BoundingRect.Width, (int)w.BoundingRect.Height)
                    .Scale(1 / scale, 1 / scale))).ToList();

            // Only the line text is trimmed; word text stays as the engine returned it.
            result.Lines.Add(new OcrLine(line.Text.Trim(), lineBox) { Words = words });
        }
        return result;
    }
}
