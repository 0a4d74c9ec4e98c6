// Stand-in for System.WindowsRuntimeSystemExtensions (the AsTask extensions of the Windows Runtime
// projection), so DVDTamer.Ocr.Windows compiles off Windows. On Windows the real API is used instead.
using Windows.Foundation;

namespace System;

/// <summary>Lets Windows Runtime operations be awaited as tasks with cancellation.</summary>
internal static class WindowsRuntimeSystemExtensions
{
    /// <summary>The operation as a task; the stand-in's operations have already completed.</summary>
    public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(source.GetResults());
    }

    /// <summary>The operation as a task; the stand-in's operations have already completed.</summary>
    public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(source.GetResults());
    }
}
