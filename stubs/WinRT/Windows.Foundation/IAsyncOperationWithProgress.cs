// Stand-in for the Windows Runtime interface Windows.Foundation.IAsyncOperationWithProgress<TResult,
// TProgress>, so DVDTamer.Ocr.Windows compiles off Windows. Only what that project uses (through
// AsTask). On Windows the real API is used instead.
namespace Windows.Foundation;

/// <summary>An operation that reports progress and completes with a result; callers turn it into a
/// task with AsTask.</summary>
internal interface IAsyncOperationWithProgress<TResult, TProgress>
{
    /// <summary>The result once the operation has completed.</summary>
    TResult GetResults();
}
