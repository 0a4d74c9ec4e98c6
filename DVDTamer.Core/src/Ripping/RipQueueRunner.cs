using System.Text.Json;
using DVDTamer.Core.Services;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace DVDTamer.Core.Ripping;

/// <summary>
/// Runs one disc's rip queue: each queued job is ripped off the disc to MKV and then finished in
/// the chosen output format (kept as MKV, the built-in MP4, or a HandBrake preset, which reads the
/// disc itself when it can), one job after another. A job that fails doesn't stop the others.
/// </summary>
public sealed class RipQueueRunner
{
    /// <summary>The log file written beside the outputs when the settings ask for one.</summary>
    public const string OutputLogName = "dvdtamer-log.jsonl";

    private readonly DvdDisc _disc;
    private readonly DiscMap _map;
    private readonly string _format;

    /// <param name="outputFormat">An <see cref="OutputFormats"/> key: "mkv", "builtin-mp4" or "hb:&lt;preset&gt;".</param>
    public RipQueueRunner(DvdDisc disc, DiscMap map, string outputFormat)
    {
        _disc = disc;
        _map = map;
        _format = outputFormat;
    }

    /// <summary>
    /// Rips every job whose status is Queued, in list order, to its library path under
    /// <paramref name="outputRoot"/> with the format's extension. Each job ends Done with its
    /// <see cref="RipJob.OutputFile"/>, or Failed with the reason in its message; onChanged is called
    /// (on any thread) whenever a job's status or progress changes. Cancelling deletes the running
    /// job's partial file, puts that job back to Queued and throws OperationCanceledException.
    /// A missing tool or preset throws before any job starts.
    /// </summary>
    public async Task RunAsync(IReadOnlyList<RipJob> jobs, string outputRoot, string? tempFolder,
        Action<RipJob>? onChanged, CancellationToken ct)
    {
        var encoder = OutputFormats.CreateEncoder(_format);
        var ripper = DvdRipper.Create();
        var temp = tempFolder ?? Path.GetTempPath();
        Directory.CreateDirectory(temp);
        RipLog.Write($"rip queue: {_disc.SourcePath}, {jobs.Count(j => j.Status == RipJobStatus.Queued)} job(s), output {encoder?.Name ?? "MKV"}");

        // A copy, so the queue may change under a running rip without breaking the loop.
        foreach (var job in jobs.Where(j => j.Status == RipJobStatus.Queued).ToList())
        {
            ct.ThrowIfCancellationRequested();
            await RunJobAsync(job, ripper, encoder, outputRoot, temp, onChanged, ct);
        }
    }

    private async Task RunJobAsync(RipJob job, DvdRipper ripper, IFinalEncoder? encoder,
        string outputRoot, string temp, Action<RipJob>? onChanged, CancellationToken ct)
    {
        var final = Path.GetFullPath(Path.Combine(outputRoot,
            Path.ChangeExtension(job.RelativePath, encoder?.Extension ?? OutputFormats.Mkv)));
        var what = $"title {job.DvdTitle}" + (job.IsWholeTitle ? "" : " " + job.ChapterText)
            + (job.Angle > 1 ? $" angle {job.Angle}" : "");
        // Progress reports can arrive from other threads after the job has ended; they are
        // dropped then, so they can't overwrite the final state.
        var live = true;
        void Set(RipJobStatus status, double progress, string? message)
        {
            if (!live) return;
            job.Status = status; job.Progress = progress; job.Message = message;
            onChanged?.Invoke(job);
        }

        string? intermediate = null;
        var notes = new List<string>();
        var started = DateTime.Now;
        RipLog.Write($"  {what} -> {final}");
        Set(RipJobStatus.Ripping, 0, "starting");
        try
        {
            var title = _map.GetTitle(job.DvdTitle)
                ?? throw new InvalidDataException($"Title {job.DvdTitle} isn't on the disc.");
            Directory.CreateDirectory(Path.GetDirectoryName(final)!);

            var fromDisc = false;
            var hb = encoder as HandBrakeEncoder;
            if (hb is not null && HandBrakeEncoder.CanEncodeFromDisc(job))
            {
                // HandBrake numbers titles its own way on some discs; its scan must find the
                // title the job means before it is trusted to read the disc.
                var scanned = await hb.ScanTitleAsync(_disc.SourcePath, job.DvdTitle, ct);
                fromDisc = scanned is { } length && HandBrakeEncoder.SameTitle(length, title.Duration);
                if (!fromDisc)
                    RipLog.Write($"  HandBrake's title {job.DvdTitle} is {scanned?.ToString() ?? "not found"}, not {title.Duration}; going through an MKV");
            }

            if (fromDisc)
            {
                Set(RipJobStatus.Encoding, 0, hb!.Name + " from the disc");
                await hb.EncodeFromDiscAsync(_disc.SourcePath, job, final,
                    new DirectProgress<double>(f => Set(RipJobStatus.Encoding, f, job.Message)), ct);
            }
            else
            {
                // With no encoder the ripper's MKV is the output; otherwise it is an intermediate.
                var share = encoder is null ? 1.0 : 0.5;
                var ripTo = encoder is null ? final : intermediate = Path.Combine(temp, $"dvdtamer-{Guid.NewGuid():N}.mkv");
                var result = await ripper.RipAsync(_disc, title, ripTo, temp, job.StartChapter, job.EndChapter, job.Angle,
                    new DirectProgress<RipProgress>(p => Set(RipJobStatus.Ripping, p.Fraction * share, p.Stage)), ct);
                job.Layout = result.Stream;
                notes.AddRange(result.Notes);
                if (encoder is not null)
                {
                    Set(RipJobStatus.Encoding, share, encoder.Name);
                    await encoder.EncodeAsync(ripTo, final, result.Duration,
                        new DirectProgress<double>(f => Set(RipJobStatus.Encoding, share + f * (1 - share), encoder.Name)), ct);
                }
            }

            job.OutputFile = final;
            Set(RipJobStatus.Done, 1, notes.Count > 0 ? string.Join("; ", notes) : "");
            live = false;
            RipLog.Write($"  done in {DateTime.Now - started:hh\\:mm\\:ss}" + (notes.Count > 0 ? ": " + string.Join("; ", notes) : ""));
        }
        catch (OperationCanceledException)
        {
            ToolProcess.TryDelete(final);
            Set(RipJobStatus.Queued, 0, null);
            live = false;
            RipLog.Write("  cancelled");
            throw;
        }
        catch (Exception ex)
        {
            // Whatever went wrong belongs to this job alone; the queue goes on with the next.
            ToolProcess.TryDelete(final);
            Set(RipJobStatus.Failed, 0, ex.Message);
            live = false;
            RipLog.Write($"  failed: {ex.Message}");
        }
        finally
        {
            if (intermediate is not null) ToolProcess.TryDelete(intermediate);
        }

        if (SettingsService.Current.WriteOutputLog)
            WriteOutputLog(job, final, what, encoder, started, notes);
    }

    /// <summary>
    /// One JSON line per finished job in the output's folder, so what was ripped from where stays
    /// with the files; LocalWork appends it to the destination's log when it copies back.
    /// </summary>
    private void WriteOutputLog(RipJob job, string final, string what, IFinalEncoder? encoder,
        DateTime started, List<string> notes)
    {
        var line = JsonSerializer.Serialize(new
        {
            time = started.ToString("o"),
            source = _disc.SourcePath,
            part = what,
            output = Path.GetFileName(final),
            format = encoder?.Name ?? "MKV",
            status = job.Status.ToString(),
            seconds = Math.Round((DateTime.Now - started).TotalSeconds),
            message = job.Message,
            notes,
        }, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        try
        {
            var folder = Path.GetDirectoryName(final)!;
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, OutputLogName), line + Environment.NewLine);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            RipLog.Write($"  couldn't write the output log: {e.Message}");
        }
    }

    /// <summary>
    /// Marks a folder for Plex (<c>.plexignore</c>) and Jellyfin/Emby (<c>.ignore</c>) to skip, for
    /// files that belong to the disc's menus rather than to the library.
    /// </summary>
    public static void HideFromMediaServers(string folder)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, ".plexignore"), "*" + Environment.NewLine);
        File.WriteAllText(Path.Combine(folder, ".ignore"), "");
    }

    /// <summary>Reports on the reporting thread, unlike Progress&lt;T&gt;, so no report lands after the job ended.</summary>
    private sealed class DirectProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
