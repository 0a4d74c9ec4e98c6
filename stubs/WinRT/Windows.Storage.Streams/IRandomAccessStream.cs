// Stand-in for the Windows Runtime interface Windows.Storage.Streams.IRandomAccessStream, so
// DVDTamer.Ocr.Windows compiles off Windows. Only the members that project uses. On Windows the real
// API is used instead.
using Windows.Foundation;

namespace Windows.Storage.Streams;

/// <summary>A seekable stream that image decoders read from.</summary>
internal interface IRandomAccessStream : IDisposable
{
    /// <summary>Writes the buffer at the current position; the result is the byte count written.</summary>
    IAsyncOperationWithProgress<uint, uint> WriteAsync(IBuffer buffer);

    /// <summary>Moves to the given byte offset, so a decoder reads from the start.</summary>
    void Seek(ulong position);
}
