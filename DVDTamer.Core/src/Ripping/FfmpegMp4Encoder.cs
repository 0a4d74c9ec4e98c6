using System.Globalization;

namespace DVDTamer.Core.Ripping;

/// <summary>One stream of a media container.</summary>
public sealed record MediaStream(int Index, string Type, string Codec);

/// <summary>Converts the rip into a broadly playable MP4.</summary>
public sealed class FfmpegMp4Encoder : IFinalEncoder
{
    /// <summary>
    /// Audio codecs copied into the MP4 unchanged; any other codec is re-encoded as AAC.
    /// </summary>
    static readonly HashSet<string> Mp4Audio = new(StringComparer.OrdinalIgnoreCase)
    {
        "ac3", "eac3", "dts", "mp2", "mp3", "aac", "alac", "flac", "opus"
    };
    /// <summary>
    /// Text subtitle codecs converted to mov_text.
    /// </summary>
    static readonly HashSet<string> TextSubtitles = new(StringComparer.OrdinalIgnoreCase)
    {
        "subrip", "srt", "ass", "ssa", "webvtt", "mov_text", "text"
    };

    private readonly string _ffmpeg;

    /// <summary>Attempt sequence: keep picture subtitles first,
    /// then retry without bitmaps, then drop subtitle streams entirely.</summary>
    public static IReadOnlyList<(bool PictureSubtitles, bool TextSubtitles)> Attempts { get; } =
        [(true, true), (false, true), (false, false)];

    /// <summary>Initializes the encoder.</summary>
    /// <param name="ffmpeg">The bundled FFmpeg executable.</param>
    public FfmpegMp4Encoder(string ffmpeg) => _ffmpeg = ffmpeg;

    /// <inheritdoc />
    public string Name => "MP4 (built-in)";

    /// <inheritdoc />
    public string Extension => "mp4";

    /// <summary>
    /// Builds the FFmpeg argument list for MP4 output. The picture subtitles
    /// are optional because a rip can carry image tracks an MP4 may not
    /// accept; the caller then drops them rather than failing.
    /// </summary>
    /// <param name="input">The source rip.</param>
    /// <param name="output">The destination MP4.</param>
    /// <param name="streams">
    /// The rip's streams as reported by <see cref="ParseStreams"/>, or null
    /// to map every audio and subtitle stream without regard to codec.
    /// </param>
    /// <param name="pictureSubtitles">Keeps image-based subtitle streams.</param>
    /// <param name="textSubtitles">Keeps text subtitle streams.</param>
    /// <returns>The complete argument list, excluding the executable.</returns>
    public static IReadOnlyList<string> Arguments(string input, string output,
        IReadOnlyList<MediaStream>? streams, bool pictureSubtitles, bool textSubtitles)
    {
        // Stream maps and codec options are collected in separate lists, so every -map comes
        // before the codec options in the final command.
        var args = new List<string>
        {
            "-hide_banner", "-nostdin", "-y", "-nostats",
            "-progress", "pipe:1", "-i", input, "-map", "0:v:0"
        };
        var codec = new List<string>
        {
            // mode=send_frame emits one frame per input frame rather than one
            // per field; parity=auto reads the source's own field order, and
            // deint=interlaced leaves frames flagged progressive untouched.
            "-vf", "bwdif=mode=send_frame:parity=auto:deint=interlaced",
            "-c:v", "libx264", "-preset", "slow", "-crf", "17", "-pix_fmt", "yuv420p"
        };
        if (streams is null)
        {
            // Without the probe's list the fallback grabs every audio and
            // subtitle stream, blind to codecs.
            args.AddRange(["-map", "0:a?"]);
            codec.AddRange(["-c:a", "copy"]);
            if (pictureSubtitles || textSubtitles)
            {
                args.AddRange(["-map", "0:s?"]);
                // Disposition 0 clears the default flag, so no subtitle track plays automatically.
                codec.AddRange(["-c:s", "copy", "-disposition:s", "0"]);
            }
        }
        else
        {
            // Audio copies when the codec is one MP4 will hold, and is
            // re-encoded as AAC otherwise.
            int audioIndex = 0;
            foreach (var s in streams.Where(s => s.Type == "audio"))
            {
                args.AddRange(["-map", $"0:{s.Index}"]);
                codec.AddRange(Mp4Audio.Contains(s.Codec)
                    ? [$"-c:a:{audioIndex}", "copy"]
                    : [$"-c:a:{audioIndex}", "aac", $"-b:a:{audioIndex}", "256k"]);
                audioIndex++;
            }
            // Text subtitles become mov_text and DVD bitmap subtitles are
            // copied, each only when this attempt allows it; any other
            // subtitle codec is left out.
            int subtitleIndex = 0;
            foreach (var s in streams.Where(s => s.Type == "subtitle"))
            {
                bool text = TextSubtitles.Contains(s.Codec);
                bool bitmap = s.Codec.Equals("dvd_subtitle", StringComparison.OrdinalIgnoreCase);
                if ((text && textSubtitles) || (bitmap && pictureSubtitles))
                {
                    args.AddRange(["-map", $"0:{s.Index}"]);
                    codec.AddRange([$"-c:s:{subtitleIndex}", text ? "mov_text" : "copy",
                        $"-disposition:s:{subtitleIndex}", "0"]);
                    subtitleIndex++;
                }
            }
        }
        args.AddRange(codec);
        // Chapters come from the input, and faststart moves the index to the front of the file for
        // progressive playback.
        args.AddRange(["-map_chapters", "0", "-default_mode", "infer_no_subs", "-movflags", "+faststart", output]);
        return args;
    }

    /// <summary>Parses ffprobe's `csv=p=0` stream listing into streams.</summary>
    /// <param name="csvLines">Lines of `index,codec_name,codec_type`.</param>
    /// <returns>The streams, every line that fits that shape.</returns>
    public static IReadOnlyList<MediaStream> ParseStreams(IEnumerable<string> csvLines) =>
        csvLines.Select(l => l.Trim().Split(','))
            .Where(p => p.Length >= 3 && int.TryParse(p[0], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out _))
            .Select(p => new MediaStream(int.Parse(p[0], CultureInfo.InvariantCulture), p[2], p[1]))
            .ToList();

    /// <summary>
    /// Reads the encode position in seconds from one line of
    /// FFmpeg's `-progress` feed, or null for any other line.
    /// </summary>
    /// <param name="line">One line of progress output.</param>
    /// <returns>The position in seconds, or null for an unrelated line.</returns>
    public static double? ParseProgressSeconds(string line)
    {
        if (!line.StartsWith("out_time_us=", StringComparison.Ordinal)
            || !long.TryParse(
                line.AsSpan("out_time_us=".Length),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out long us)
            || us < 0)
        {
            return null; // N/A is what FFmpeg reports before the first frame
        }
        // Microseconds to seconds: 90,000,000 becomes 90.0.
        return us / 1_000_000.0;
    }

    private async Task<IReadOnlyList<MediaStream>?> ProbeAsync(string input, CancellationToken ct)
    {
        // ffprobe is looked for only beside the FFmpeg executable; if it is absent, streams are
        // mapped without probing.
        string ffprobe = Path.Combine(Path.GetDirectoryName(_ffmpeg) ?? "",
            OperatingSystem.IsWindows() ? "ffprobe.exe" : "ffprobe");
        if (!File.Exists(ffprobe)) return null;
        var lines = new List<string>();
        try
        {
            if (await ToolProcess.RunAsync(ffprobe,
                ["-v", "error", "-show_entries", "stream=index,codec_type,codec_name",
                 "-of", "csv=p=0:nk=1", input],
                lines.Add, _ => { }, ct) != 0)
            {
                return null;
            }
        }
        catch (EncodeException) { return null; }
        var streams = ParseStreams(lines);
        // An empty listing is treated like a failed probe, so the blind mapping is used.
        return streams.Count > 0 ? streams : null;
    }

    /// <inheritdoc />
    public async Task EncodeAsync(string input, string output, TimeSpan duration,
        IProgress<double>? progress, CancellationToken ct)
    {
        var streams = await ProbeAsync(input, ct);
        var failures = new List<string>();
        foreach (var (pictureSubtitles, textSubtitles) in Attempts)
        {
            var tail = new Queue<string>();
            if (await ToolProcess.RunAsync(_ffmpeg,
                Arguments(input, output, streams, pictureSubtitles, textSubtitles),
                line =>
                {
                    // Progress is reported only when the expected duration is positive, which
                    // avoids dividing by zero.
                    if (ParseProgressSeconds(line) is { } sec && duration > TimeSpan.Zero)
                    {
                        progress?.Report(Math.Clamp(sec / duration.TotalSeconds, 0, 1));
                    }
                },
                line =>
                {
                    if (string.IsNullOrWhiteSpace(line)) return;
                    if (tail.Count == 4) tail.Dequeue();
                    tail.Enqueue(line.Trim());
                },
                ct) == 0 && File.Exists(output) && new FileInfo(output).Length > 0)
            {
                return;
            }
            // The failed output is deleted before the next attempt, so a stale file cannot pass
            // the existence check.
            ToolProcess.TryDelete(output);
            failures.Add(string.Join(" ", tail));
        }
        // Only the last attempt's stderr tail is reported, since it ran with the fewest subtitles.
        throw new EncodeException(("ffmpeg couldn't make the MP4. " + failures.LastOrDefault()).Trim());
    }
}
