using System.Text;
using System.Text.RegularExpressions;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace DVDTamer.Core.Ripping;

/// <summary>
/// Rips a DVD title straight off the disc into an MKV: the title's video
/// objects are read into one program stream, which ffmpeg's concat demuxer
/// opens and remuxes in one pass: video, audio, subtitles, chapters, and
/// closed captions where the disc carries them.
/// </summary>
public sealed class DvdRipper
{
    private readonly string _ffmpeg;

    public DvdRipper(string ffmpeg) => _ffmpeg = ffmpeg;

    public static DvdRipper Create() => new(EncoderLocator.FindFfmpeg()
        ?? throw new ToolMissingException("ffmpeg", "Ripping needs ffmpeg: DVD Tamer reads the disc itself and ffmpeg writes the MKV files."));

    /// <param name="onlyCells">When set, read only those cells.</param>
    public async Task<DvdRipResult> RipAsync(
        DvdDisc disc, DvdTitleInfo title, string output, string tempFolder,
        int startChapter = 1, int? endChapter = null, int angle = 1,
        IProgress<RipProgress>? progress = null, CancellationToken ct = default,
        IReadOnlySet<(int, int)>? onlyCells = null)
    {
        if (!disc.TitleSets.TryGetValue(title.Vtsn, out var vts))
            throw new InvalidDataException($"Title {title.Ttn}'s title set isn't on the disc.");

        var work = Path.Combine(tempFolder, $"dvdtamer-rip-{Guid.NewGuid():N}");
        Directory.CreateDirectory(work);
        var notes = new List<string>();
        try
        {
            // The shared title reader writes the title's program stream.
            var vob = Path.Combine(work, "title.vob");
            DvdTitleStream read;
            // The file is disposed before the stream is read by ffmpeg, so all buffered bytes are
            // on disk first.
            await using (var file = new FileStream(vob, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 20))
                read = await Task.Run(() => DvdTitleReader.Read(disc, title, file, startChapter, endChapter, angle,
                    new Progress<double>(f => progress?.Report(new RipProgress("Reading the disc", f * 0.9))), ct, onlyCells), ct);
            // A title with no bytes is rejected before any ffmpeg run, which would otherwise fail
            // with a less direct message.
            if (read.Bytes == 0)
                throw new InvalidDataException($"Title {title.Ttn} has no video on the disc.");
            if (read.Discontinuities > 0)
                notes.Add($"{read.Discontinuities} clock jump(s) joined");
            if (read.RepeatedCells > 0)
                notes.Add($"{read.RepeatedCells} repeated cell(s) kept once");
            if (read.StraySectors > 0)
                notes.Add($"{read.StraySectors} sector(s) outside the video units left out (damage or copy protection)");
            if (read.DroppedPackets > 0)
                notes.Add($"{read.DroppedPackets} packet(s) timed outside their place blanked");
            if (read.PacketsClipped > 0)
                notes.Add($"{read.PacketsClipped} packet length(s) running past their pack repaired");
            if (read.AudioPiecesCut > 0)
                notes.Add($"{read.AudioPiecesCut} piece(s) of split audio frames cut at the title's ends and joins");

            // The stream table of the title's first PGC gives the disc's
            // stream IDs. Absent, the counting rule stands on its own: the
            // i-th of each kind.
            var firstPgc = title.Pgcns.Count > 0 ? title.Pgcns[0] : 1;
            var table = PgcStreamTable.Read(disc.SourcePath, title.Vtsn, firstPgc);
            if (table is null)
                notes.Add("stream table not readable; tracks taken as numbered");
            var tracks = Tracks(vts, table, read.StreamIds, notes);

            // Captions ride in the video stream; ffmpeg's movie source pulls
            // them out through its subcc output.
            progress?.Report(new RipProgress("Reading closed captions", 0.92));
            var cc = Path.Combine(work, "captions.srt");
            // 480 is 0x1E0, the video stream id; captions are only sought when the title has video
            // for them to ride in.
            var hasCaptions = read.StreamIds.Contains(480)
                && await ExtractCaptionsAsync(work, "title.vob", cc, read.Duration, ct);

            progress?.Report(new RipProgress("Writing the MKV", 0.96));
            var list = Path.Combine(work, "title.ffconcat");
            await File.WriteAllTextAsync(list, Concat("title.vob", tracks, read, vts), ct);
            var chapterFile = Path.Combine(work, "chapters.txt");
            await File.WriteAllTextAsync(chapterFile, ChapterMetadata(read), ct);

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
            var (probesize, analyze) = ProbeLimits(read);
            var args = new List<string>
            {
                "-hide_banner", "-nostdin", "-y",
                "-probesize", probesize.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "-analyzeduration", analyze.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "-f", "concat", "-safe", "0", "-i", list
            };
            if (hasCaptions) args.AddRange(["-i", cc]);
            args.AddRange(["-f", "ffmetadata", "-i", chapterFile]);
            args.AddRange(["-map", "0"]);
            if (hasCaptions) args.AddRange(["-map", "1:0"]);
            // Input indexes shift when the caption file is present: concat is 0, captions 1,
            // chapters 2; without captions the chapter file is input 1.
            args.AddRange(["-c", "copy", "-map_chapters", hasCaptions ? "2" : "1"]);

            // Language metadata so a player's auto-select has something to
            // match; audio titles so the track's name survives in the file.
            var audioIndex = 0; var subtitleIndex = 0;
            foreach (var t in tracks)
            {
                if (t.Kind == 'a')
                {
                    args.AddRange([$"-metadata:s:a:{audioIndex}", $"language={Language(t.Language)}"]);
                    args.AddRange([$"-metadata:s:a:{audioIndex}", $"title={t.Title}"]);
                    audioIndex++;
                }
                else if (t.Kind == 's')
                {
                    args.AddRange([$"-metadata:s:s:{subtitleIndex}", $"language={Language(t.Language)}"]);
                    subtitleIndex++;
                }
            }
            // Captions wear the lead audio's language code and say what
            // they are in the title.
            if (hasCaptions)
            {
                var lead = tracks.FirstOrDefault(t => t.Kind == 'a')?.Language ?? "en";
                // The caption stream is mapped after all disc subtitles, so its subtitle index is
                // the count subtitleIndex reached in the loop above.
                args.AddRange([$"-metadata:s:s:{subtitleIndex}", $"language={Language(lead)}", $"-metadata:s:s:{subtitleIndex}", "title=Closed captions"]);
            }
            // Subtitles default off; the player's preference decides whether
            // one shows.
            args.AddRange(["-disposition:s", "0", "-default_mode", "infer_no_subs", Path.GetFullPath(output)]);
            var errors = new List<string>();
            var code = await ToolProcess.RunAsync(_ffmpeg, args,
                onStdout: _ => { },
                onStderr: l => { if (l.Length > 0) { errors.Add(l); if (errors.Count > 40) errors.RemoveAt(0); } },
                ct: ct, workingDirectory: work);
            if (code != 0 || !File.Exists(output))
                throw new InvalidOperationException($"ffmpeg couldn't write title {title.Ttn}'s MKV: "
                    + (errors.LastOrDefault(e => e.Contains("rror", StringComparison.Ordinal)) ?? errors.LastOrDefault() ?? $"exit {code}"));
            progress?.Report(new RipProgress("Done", 1));
            return new DvdRipResult(output, read.Duration, read.Chapters.Count, audioIndex, subtitleIndex,
                hasCaptions, read.Discontinuities, notes, read);
        }
        finally
        {
            // Setting the variable to exactly "1" keeps the work folder for inspection; deletion
            // failures are swallowed so they never mask the rip's own result or exception.
            if (Environment.GetEnvironmentVariable("DVDTAMER_KEEP_RIP_TEMP") != "1")
                try { Directory.Delete(work, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The tracks in the order they're mapped into the Matroska file: the
    /// video first, then audio and subtitles in the IFO's order. Stream ids
    /// resolve through the disc's stream table, falling back to the IFO's
    /// numbering when the table is absent; a track whose stream has no data
    /// in the title is left out with a note.
    /// </summary>
    internal static List<Track> Tracks(VtsInfo vts, PgcStreamTable? table, ISet<int> found, List<string> notes)
    {
        var list = new List<Track>();
        // The title's video is the lead track.
        if (found.Contains(0x1E0))
            list.Add(new Track('v', 0x1E0, "", ""));
        for (var i = 0; i < vts.Audio.Count; i++)
        {
            var a = vts.Audio[i];
            // With no table, the i-th audio entry is taken as stream number i; past the table's
            // end the entry is skipped without a note.
            var index = table is null ? (int?)i : i < table.Audio.Count ? table.Audio[i] : null;
            if (index is not { } n)
                continue;
            var id = a.Codec switch
            {
                "AC3" => 0x80 + n,
                "DTS" => 0x88 + n,
                "LPCM" => 0xA0 + n,
                "MPEG1" or "MPEG2" => 0x1C0 + n,
                _ => -1
            };
            if (id < 0 || !found.Contains(id))
            {
                notes.Add($"audio stream {i + 1} ({a.Codec}) has no data in this title");
                continue;
            }
            list.Add(new Track('a', id, a.Language, AudioTitle(a)));
        }
        // A widescreen title takes the table's wide slot for each subtitle.
        var wide = vts.TitleVideo.IsWide;
        // Two subtitle tracks that resolve to one stream id would map one
        // stream twice; only the first keeps it.
        var usedIds = new HashSet<int>();
        for (var i = 0; i < vts.Subpictures.Count; i++)
        {
            var s = vts.Subpictures[i];
            // The table holds a pair of slots per subtitle; a null pair or an index past the
            // table's end drops the track silently, with no note.
            var index = table is null ? (int?)i : i < table.Subpictures.Count ? table.Subpictures[i] is { } slots ? (wide ? slots.Item2 : slots.Item1) : null : null;
            if (index is not { } n)
                continue;
            var id = 0x20 + n;
            // Add is evaluated only when the data exists, so a missing stream never reserves an id
            // that a later track could use.
            if (!found.Contains(id) || !usedIds.Add(id))
            {
                notes.Add($"subtitle stream {i + 1} has no data of its own in this title");
                continue;
            }
            list.Add(new Track('s', id, s.Language, "", Codec: "dvd_subtitle"));
        }
        return list;
    }

    /// <summary>The track's title metadata: its codec and channel layout.</summary>
    private static string AudioTitle(AudioStreamInfo a)
    {
        var codec = a.Codec switch { "AC3" => "Dolby Digital", "DTS" => "DTS", "LPCM" => "PCM", "MPEG1" or "MPEG2" => "MPEG audio", _ => a.Codec };
        var layout = a.Channels switch { 1 => "Mono", 2 => "Stereo", 6 => "5.1", _ => $"{a.Channels} ch" };
        return $"{codec} {layout}";
    }

    /// <summary>The concat demuxer's probe limits, derived from what was
    /// just read: the probe size covers the whole stream plus a margin and
    /// the analysis the whole duration plus a minute, neither below
    /// 200 000 000.</summary>
    internal static (long Probesize, long Analyze) ProbeLimits(DvdTitleStream read)
    {
        const long probesizeFloor = 200_000_000;
        // A 4 GB read gives 4 016 000 000 bytes; anything under 184 MB ends up at the 200 000 000
        // floor instead.
        var probesize = read.Bytes + 16_000_000;
        if (probesize < probesizeFloor)
            probesize = probesizeFloor;
        const long analyzeFloor = 200_000_000;
        // Whole seconds are truncated before the minute is added, then turned to microseconds: a
        // 95.7 s title gives (95+60)·1 000 000 = 155 000 000, raised to the 200 000 000 floor.
        var analyze = ((long)(read.Duration.TotalSeconds + 60) * 1_000_000);
        if (analyze < analyzeFloor)
            analyze = analyzeFloor;
        return (probesize, analyze);
    }

    internal static string Concat(string file, IReadOnlyList<Track> tracks, DvdTitleStream read, VtsInfo vts)
    {
        var sb = new StringBuilder("ffconcat version 1.0\n");
        sb.Append($"file '{file}'\n");
        // The same probe limits inside the concat.
        var (probesize, analyze) = ProbeLimits(read);
        sb.Append(System.Globalization.CultureInfo.InvariantCulture,
            $"option fflags +genpts\noption probesize {probesize}\noption analyzeduration {analyze}\n");
        var extra = SubtitleExtradata(read.Palette, vts.TitleVideo.Width, vts.TitleVideo.Height);
        foreach (var t in tracks)
        {
            // Tracks are listed in mapping order, so the concat output's stream order, and with it
            // the a:N and s:N metadata indexes, follows this list.
            sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"stream\nexact_stream_id 0x{t.Id:X}\n");
            if (t.Codec is not null) sb.Append($"stream_codec {t.Codec}\n");
            // Every subtitle stream gets the same extradata, built once from the title's palette
            // and frame size.
            if (t.Kind == 's') sb.Append($"stream_extradata {Convert.ToHexString(extra)}\n");
        }
        return sb.ToString();
    }

    internal static string ChapterMetadata(DvdTitleStream read)
    {
        var sb = new StringBuilder(";FFMETADATA1\n");
        var end = (long)Math.Round(read.Duration.TotalMilliseconds);
        // Starts at or past the title's end are dropped and rounding duplicates collapse, so no
        // chapter has zero or negative length. An empty list yields a header with no chapters.
        var starts = read.Chapters.Select(c => (long)Math.Round(c.TotalMilliseconds)).Where(c => c < end).Distinct().Order().ToList();
        for (var i = 0; i < starts.Count; i++)
        {
            // Each chapter ends where the next begins; the last one ends at the rounded title
            // duration.
            var e = i + 1 < starts.Count ? starts[i + 1] : end;
            sb.Append(System.Globalization.CultureInfo.InvariantCulture,
                $"[CHAPTER]\nTIMEBASE=1/1000\nSTART={starts[i]}\nEND={e}\ntitle=Chapter {i + 1:00}\n");
        }
        return sb.ToString();
    }

    /// <summary>
    /// The subtitle decoder's palette and size (the extradata the concat
    /// demuxer hands the decoder at open), the disc's palette turned to RGB.
    /// </summary>
    internal static byte[] SubtitleExtradata(IReadOnlyList<uint> palette, int width, int height)
    {
        // Sixteen entries are always written; a palette shorter than that pads with zero, which
        // converts to a dark green rather than black, since Cr and Cb of 0 sit far from the 128
        // centre.
        var pal = string.Join(", ", Enumerable.Range(0, 16).Select(i =>
        {
            var ycrcb = i < palette.Count ? (int)palette[i] : 0;
            // Each disc entry packs Y, Cr and Cb into the low three bytes, so the top byte is
            // ignored and the names here follow that layout rather than ARGB.
            var (y, cr, cb) = ((double)((ycrcb >> 16) & 255), (double)((ycrcb >> 8) & 255), (double)(ycrcb & 255));
            // Studio-free YCbCr to RGB. For example Y=235,
            // Cr=Cb=128 gives 235,235,235, written as "ebebeb".
            var (r, g, b) = (y + 1.402 * (cr - 128), y - 0.344136 * (cb - 128) - 0.714136 * (cr - 128), y + 1.772 * (cb - 128));
            return $"{ToByte(r):x2}{ToByte(g):x2}{ToByte(b):x2}";
        }));
        return Encoding.ASCII.GetBytes($"size: {width}x{height}\npalette: {pal}\n");
    }

    /// <summary>
    /// Captions off the title's own data: ffmpeg's movie source reads the
    /// title and its subcc output is written as SRT.
    /// </summary>
    private async Task<bool> ExtractCaptionsAsync(string folder, string vob, string srt, TimeSpan end, CancellationToken ct)
    {
        var raw = Path.Combine(folder, "captions-raw.srt");
        var extractCode = await ToolProcess.RunAsync(_ffmpeg, ["-hide_banner", "-nostdin", "-v", "error", "-y",
            "-f", "lavfi", "-i", $"movie={vob}[out+subcc]", "-map", "0:s", "-c:s", "srt", Path.GetFileName(raw)],
            onStdout: _ => { }, onStderr: _ => { }, ct: ct, workingDirectory: folder);
        if (extractCode != 0 || !File.Exists(raw)) return false;
        var text = EndCues(Clean(await File.ReadAllTextAsync(raw, ct)), end);
        // A file with no cue timing left, for example all cues at or after the end, counts as no
        // captions so no empty track is added.
        if (!text.Contains("-->", StringComparison.Ordinal)) return false;
        // Written as UTF-8 without a byte order mark.
        await File.WriteAllTextAsync(srt, text, new UTF8Encoding(false), ct);
        return true;
    }

    internal static string Clean(string srt) => CaptionMarkup.Replace(srt, "").Replace("\\h", " ");

    /// <summary>
    /// Caption cues end where the title ends: a cue running past the end is
    /// clamped to it, one starting at or after it is dropped, and the kept
    /// cues are numbered afresh.
    /// </summary>
    internal static string EndCues(string srt, TimeSpan end)
    {
        // Blocks split on blank lines after CRLF is normalised; a cue whose text holds a blank
        // line would be split and its tail discarded below, having no timing line.
        var blocks = srt.Replace("\r\n", "\n").Split("\n\n", StringSplitOptions.RemoveEmptyEntries);
        var kept = new List<string>();
        foreach (var block in blocks)
        {
            var lines = block.Split('\n').ToList();
            // Lines above the timing line, including ffmpeg's own cue number, are skipped by the
            // Skip below so numbering can restart from 1.
            var ti = lines.FindIndex(l => CueTiming.IsMatch(l));
            if (ti < 0) continue;
            var m = CueTiming.Match(lines[ti]);
            // Groups come in fours (hours, minutes, seconds, milliseconds); T(1) reads the start
            // and T(5) the end of the cue.
            TimeSpan T(int i) => new(0, int.Parse(m.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture), int.Parse(m.Groups[i + 1].Value, System.Globalization.CultureInfo.InvariantCulture), int.Parse(m.Groups[i + 2].Value, System.Globalization.CultureInfo.InvariantCulture), int.Parse(m.Groups[i + 3].Value, System.Globalization.CultureInfo.InvariantCulture));
            var (start, cueEnd) = (T(1), T(5));
            if (start >= end) continue;
            // Only the timing line is rewritten; hours may exceed 99 in Stamp because TotalHours
            // is cast, not wrapped.
            if (cueEnd > end) lines[ti] = $"{Stamp(start)} --> {Stamp(end)}";
            kept.Add(string.Join('\n', lines.Skip(ti)));
        }
        var sb = new StringBuilder();
        for (var i = 0; i < kept.Count; i++)
            sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"{i + 1}\n{kept[i]}\n\n");
        return sb.ToString();
    }

    private static string Stamp(TimeSpan t) => string.Create(System.Globalization.CultureInfo.InvariantCulture,
        $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00},{t.Milliseconds:000}");

    /// <summary>The language code a DVD stream records, as the three-letter
    /// ISO 639-2 code Matroska stores (empty or unknown codes → the
    /// unspecified-language code).</summary>
    internal static string Language(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return "und";
        // Unknown codes raise CultureNotFoundException and fall back to "und"; a recognised
        // culture with no ISO 639-2 name may still return its own placeholder.
        try { return System.Globalization.CultureInfo.GetCultureInfo(code).ThreeLetterISOLanguageName; }
        catch (System.Globalization.CultureNotFoundException) { return "und"; }
    }

    private static readonly Regex CaptionMarkup = new(@"</?font[^>]*>|\{\\an\d\}", RegexOptions.Compiled);

    private static readonly Regex CueTiming = new(
        @"^(\d+):(\d\d):(\d\d),(\d{3}) --> (\d+):(\d\d):(\d\d),(\d{3})", RegexOptions.Compiled);

    /// <summary>One track of the output, in MKV stream order: the concat
    /// demuxer identifies streams by their exact stream id (0x1E0 for the
    /// video, 0x20+n, 0x80+n, 0x88+n, 0xA0+n, 0x1C0+n for the rest), and
    /// subtitle streams get their codec named.</summary>
    internal sealed record Track(char Kind, int Id, string Language, string Title, string? Codec = null);

    internal static int ToByte(double x) => (int)Math.Clamp(Math.Round(x), 0, 255);
}
