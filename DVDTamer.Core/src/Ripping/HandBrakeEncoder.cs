using System.Globalization;
using System.Text.RegularExpressions;

namespace DVDTamer.Core.Ripping;

/// <summary>Encodes a finished rip with a user-selected HandBrake preset.</summary>
public sealed class HandBrakeEncoder : IFinalEncoder
{
    private readonly string _cli;
    private readonly string _presetFile;
    private readonly HandBrakePreset _preset;

    /// <summary>Initializes an encoder for one already-imported preset.</summary>
    /// <param name="cli">The HandBrakeCLI executable path.</param>
    /// <param name="presetFile">The HandBrake preset JSON file.</param>
    /// <param name="preset">The preset to run.</param>
    public HandBrakeEncoder(string cli, string presetFile, HandBrakePreset preset)
    {
        _cli = cli;
        _presetFile = presetFile;
        _preset = preset;
    }

    /// <summary>Gets the selected preset's name.</summary>
    public string Name => _preset.Name;

    /// <summary>Gets the selected preset's output extension.</summary>
    public string Extension => _preset.Extension;
    
    /// <summary>Gets the selected preset's metadata.</summary>
    public HandBrakePreset Preset => _preset;

    /// <summary>Builds the HandBrakeCLI argument list for a file-to-file encode.</summary>
    /// <param name="presetFile">The HandBrake preset JSON file.</param>
    /// <param name="presetName">The preset to run.</param>
    /// <param name="input">The looping title MKV to encode.</param>
    /// <param name="output">The destination media file.</param>
    /// <returns>The complete argument list.</returns>
    public static IReadOnlyList<string> Arguments(string presetFile, string presetName,
        string input, string output) => new[]
    {
        "--preset-import-file", presetFile,
        "--preset",             presetName,
        "-i", input, "-o", output,
    };

    /// <summary>
    /// Reads the encode percentage from one HandBrake progress line, or null for an
    /// unrelated line.
    /// </summary>
    public static double? ParseProgress(string line)
    {
        // A comma is accepted as the decimal mark and swapped for a dot so invariant parsing reads
        // "45,20" as 45.20, giving 0.452.
        var m = Percent.Match(line);
        return m.Success && double.TryParse(
            m.Groups[1].Value.Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out double p)
            ? Math.Clamp(p / 100, 0, 1)
            : null;
    }

    /// <summary>
    /// Builds the HandBrakeCLI argument list for encoding a title straight off the
    /// source, selecting the title's chapter range directly rather than going through a
    /// saved MKV the way <see cref="Arguments"/> does.
    /// </summary>
    /// <param name="presetFile">The HandBrake preset JSON file.</param>
    /// <param name="presetName">The preset to run.</param>
    /// <param name="source">The source device path HandBrakeCLI opens.</param>
    /// <param name="dvdTitle">The disc's own title number, handed to HandBrakeCLI's -t.</param>
    /// <param name="firstChapter">The 1-based first chapter to encode.</param>
    /// <param name="lastChapter">The last chapter, or null for no upper bound in the range.</param>
    /// <param name="output">The destination media file.</param>
    /// <returns>The complete argument list.</returns>
    public static IReadOnlyList<string> DiscArguments(string presetFile, string presetName,
        string source, int dvdTitle, int firstChapter, int? lastChapter, string output)
    {
        var args = new List<string>
        {
            "--preset-import-file", presetFile,
            "--preset",             presetName,
            "-i", source, "-t", dvdTitle.ToString(CultureInfo.InvariantCulture),
        };
        // The -c flag is left out for a whole title from chapter 1, so HandBrake encodes every
        // chapter.
        if (firstChapter > 1 || lastChapter is not null)
        {
            // With an end chapter the range is "first-last", e.g. 3-7; without one only the start
            // chapter number is passed.
            args.AddRange(["-c", lastChapter is { } last
                ? $"{firstChapter}-{last}"
                : firstChapter.ToString(CultureInfo.InvariantCulture)]);
        }
        args.AddRange(["-o", output]);
        return args;
    }

    /// <summary>
    /// Reads the `+ duration:` HandBrakeCLI's `--scan` prints for one title (the whole
    /// disc's scan report has a line for each `+ title N:` heading).
    /// </summary>
    public static TimeSpan? ParseScanDuration(IEnumerable<string> lines, int dvdTitle)
    {
        var inTitle = false;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            // Every title heading resets the flag, so a duration line is only taken while inside
            // the requested title's block.
            if (line.StartsWith("+ title ", StringComparison.Ordinal))
            {
                // The trailing colon is part of the match, so title 1 never matches the heading
                // for title 12.
                inTitle = line == $"+ title {dvdTitle}:";
                continue;
            }
            if (!inTitle || !line.StartsWith("+ duration:", StringComparison.Ordinal))
            {
                continue;
            }
            // A duration that fails to parse is skipped and scanning continues rather than ending
            // the search.
            if (TimeSpan.TryParse(
                line["+ duration:".Length..].Trim(),
                CultureInfo.InvariantCulture, out var d))
            {
                return d;
            }
        }
        return null;
    }

    /// <summary>
    /// Asks HandBrakeCLI to scan one title on the source for its total duration,
    /// so that an encode straight off the disc can be checked against the expected one.
    /// </summary>
    public async Task<TimeSpan?> ScanTitleAsync(string source, int dvdTitle, CancellationToken ct)
    {
        var lines = new List<string>();
        try
        {
            await ToolProcess.RunAsync(_cli,
                ["-i", source, "-t", dvdTitle.ToString(CultureInfo.InvariantCulture),
                 "--scan", "--min-duration", "0"],
                _ => { }, lines.Add, ct);
        }
        catch (EncodeException)
        {
            // A scan that cannot start yields no duration instead of aborting the rip.
            return null;
        }
        return ParseScanDuration(lines, dvdTitle);
    }

    /// <summary>
    /// True when HandBrake's scanned duration is close enough to the expected one that
    /// both describe the same title (within two seconds or one percent, whichever is
    /// larger), or when no expected duration is known.
    /// </summary>
    public static bool SameTitle(TimeSpan handBrake, TimeSpan expected) =>
        expected <= TimeSpan.Zero
        || Math.Abs((handBrake - expected).TotalSeconds) <= Math.Max(2, expected.TotalSeconds * 0.01);

    /// <summary>
    /// True when HandBrake's own disc reading can reproduce this job: a normal angle,
    /// and either the whole title, an explicit end chapter, or known chapter starts.
    /// Anything else must go through a saved MKV.
    /// </summary>
    public static bool CanEncodeFromDisc(RipJob job) =>
        job.Angle <= 1
        && (job.IsWholeTitle || job.EndChapter is not null || job.ChapterStarts.Count > 0);

    /// <summary>Encodes the disc title's own selected chapters in one HandBrake pass.</summary>
    public Task EncodeFromDiscAsync(string source, RipJob job, string output,
        IProgress<double>? progress, CancellationToken ct)
    {
        // Without an explicit end chapter, the count of known chapter starts serves as the last
        // chapter; a whole title passes no upper bound.
        int? last = job.IsWholeTitle ? null : job.EndChapter ?? job.ChapterStarts.Count;
        return RunAsync(DiscArguments(_presetFile, _preset.Name, source,
            job.DvdTitle, job.StartChapter, last, output), output, progress, ct);
    }

    /// <inheritdoc />
    public Task EncodeAsync(string input, string output, TimeSpan duration,
        IProgress<double>? progress, CancellationToken ct) =>
        RunAsync(Arguments(_presetFile, _preset.Name, input, output), output, progress, ct);

    private async Task RunAsync(IReadOnlyList<string> args, string output,
        IProgress<double>? progress, CancellationToken ct)
    {
        var tail = new Queue<string>();
        // Progress lines are read from stdout and everything else from stderr, keeping the last 15
        // non-blank stderr lines for the failure report.
        int code = await ToolProcess.RunAsync(_cli, args,
            line =>
            {
                if (ParseProgress(line) is { } p) progress?.Report(p);
            },
            line =>
            {
                if (string.IsNullOrWhiteSpace(line)) return;
                if (tail.Count == 15) tail.Dequeue();
                tail.Enqueue(line.Trim());
            }, ct);

        // A zero exit with a missing or empty output still counts as failure, and the partial file
        // is removed before throwing.
        if (code != 0 || !File.Exists(output) || new FileInfo(output).Length == 0)
        {
            ToolProcess.TryDelete(output);
            RipLog.Write($"  HandBrake's last output (exit {code}):"
                + $"{Environment.NewLine}    {string.Join(Environment.NewLine + "    ", tail)}");
            // The exception keeps only the last three tail lines; the full tail goes to the log.
            throw new EncodeException(
                $"HandBrake failed (exit {code}). {string.Join(" ", tail.TakeLast(3))}".Trim());
        }
    }

    /// <summary>
    /// Matches lines such as "Encoding: task 1 of 1, 45.20 %"; the space before the percent sign is
    /// optional.
    /// </summary>
    private static readonly Regex Percent = new(
        @"Encoding: task \d+ of \d+, (\d+(?:[.,]\d+)?) ?%", RegexOptions.Compiled);
}
