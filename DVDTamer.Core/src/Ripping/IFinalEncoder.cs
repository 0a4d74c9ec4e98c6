/*
 * Contract for an encoder turning an input file into output with its own extension, given
 * duration, optional progress and cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DVDTamer.Core.Ripping;

public interface IFinalEncoder
{
    string Name { get; }
    string Extension { get; }
    Task EncodeAsync(string input, string output, TimeSpan duration,
        IProgress<double>? progress, CancellationToken ct);
}
