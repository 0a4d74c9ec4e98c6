// Part of the stand-in for the Windows Runtime (no real Windows type): an operation that has
// already finished, which is all the in-memory stand-in operations need.
namespace Windows.Foundation;

/// <summary>An operation whose work was done synchronously.</summary>
internal sealed class CompletedOperation<TResult, TProgress>(TResult result)
    : IAsyncOperation<TResult>, IAsyncOperationWithProgress<TResult, TProgress>
{
    public TResult GetResults() => result;
}
