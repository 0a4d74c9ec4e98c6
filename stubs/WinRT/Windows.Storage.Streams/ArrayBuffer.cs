// Part of the stand-in for the Windows Runtime (no real Windows type): the buffer AsBuffer makes
// over a managed array.
namespace Windows.Storage.Streams;

/// <summary>A buffer over a managed array.</summary>
internal sealed class ArrayBuffer(byte[] bytes) : IBuffer
{
    public byte[] Bytes { get; } = bytes;
}
