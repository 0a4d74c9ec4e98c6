// Stand-in for the Windows Runtime interface Windows.Storage.Streams.IBuffer, so
// DVDTamer.Ocr.Windows compiles off Windows. On Windows the real API is used instead.
namespace Windows.Storage.Streams;

/// <summary>A run of bytes handed to a Windows Runtime stream.</summary>
internal interface IBuffer;
