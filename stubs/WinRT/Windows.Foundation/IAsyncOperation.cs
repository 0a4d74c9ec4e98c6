// Stand-in for the Windows Runtime interface Windows.Foundation.IAsyncOperation<TResult>, so
// DVDTamer.Ocr.Windows compiles off Windows. Only what that project uses (through AsTask). On
// Windows the real API is used instead.
namespace Windows.Foundation;

/// <summary>An operation that completes with a result; callers turn it into a task with AsTask.</summary>
internal interface IAsyncOperation<TResult>
{
    /// <summary>The result once the operation has completed.</summary>
    TResult GetResults();
}
