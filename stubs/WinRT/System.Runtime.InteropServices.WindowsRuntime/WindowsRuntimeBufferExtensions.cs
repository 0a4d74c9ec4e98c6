// Stand-in for System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions (the
// Windows Runtime projection's AsBuffer), so DVDTamer.Ocr.Windows compiles off Windows. On Windows
// the real API is used instead.
using Windows.Storage.Streams;

namespace System.Runtime.InteropServices.WindowsRuntime;

/// <summary>Hands a managed array to Windows Runtime streams.</summary>
internal static class WindowsRuntimeBufferExtensions
{
    /// <summary>The array as a buffer whose length is the whole array.</summary>
    public static IBuffer AsBuffer(this byte[] source) => new ArrayBuffer(source);
}
