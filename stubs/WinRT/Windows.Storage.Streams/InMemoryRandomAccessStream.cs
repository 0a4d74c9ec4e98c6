// Stand-in for the Windows Runtime class Windows.Storage.Streams.InMemoryRandomAccessStream, so
// DVDTamer.Ocr.Windows compiles off Windows. Only the members that project uses. On Windows the real
// API is used instead.
using Windows.Foundation;

namespace Windows.Storage.Streams;

/// <summary>A stream held in memory, used to hand an encoded image to the decoder.</summary>
internal sealed class InMemoryRandomAccessStream : IRandomAccessStream
{
    private readonly MemoryStream _bytes = new();

    public IAsyncOperationWithProgress<uint, uint> WriteAsync(IBuffer buffer)
    {
        var bytes = ((ArrayBuffer)buffer).Bytes;
        _bytes.Write(bytes, 0, bytes.Length);
        return new CompletedOperation<uint, uint>((uint)bytes.Length);
    }

    public void Seek(ulong position) => _bytes.Position = (long)position;

    public void Dispose() => _bytes.Dispose();
}
