/*
 * Contract for an OCR engine that reports availability, then reads image bytes asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DVDTamer.Core.Ocr;

public interface IOcrProvider
{
    string Name { get; }
    bool IsAvailable(out string? reason);
    Task<OcrPageResult> RecognizeAsync(byte[] image, CancellationToken ct = default);
}
