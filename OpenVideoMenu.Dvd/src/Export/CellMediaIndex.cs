using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Export;

/// <summary>Index of exported media by their cells (title set and sectors): maps a sequence of played
/// cells to one media, or to a composite of media segments.</summary>
public sealed class CellMediaIndex : IPlaybackMapper
{
    private readonly List<MediaCells> _files;
    /// <summary>
    /// Several media can hold the same cell, so each key lists every (media, cell position) pair;
    /// Map picks among them.
    /// </summary>
    private readonly Dictionary<(int vtsn, uint, uint), List<(MediaCells file, int index)>> _where = new();
    /// <summary>
    /// Maps a segment signature to the composite name made for it, so the same segments always give
    /// the same "playN" name.
    /// </summary>
    private readonly Dictionary<string, string> _composites = new();

    /// <summary>Composite media created by <see cref="Map"/> and <see cref="Alias"/>, by name.</summary>
    public Dictionary<string, MediaEntry> Composites { get; } = new();

    public CellMediaIndex(IEnumerable<MediaCells> files)
    {
        // Materialised once so Alias, CellAt and StartOf search a stable list in its given order.
        _files = files.ToList();
        foreach (var f in _files)
            for (var i = 0; i < f.Cells.Count; i++)
            {
                // A cell is keyed by title set and its first and last sector; equal sector ranges
                // in different title sets stay apart.
                var key = (f.Vtsn, f.Cells[i].Item1, f.Cells[i].Item2);
                if (!_where.TryGetValue(key, out var list)) _where[key] = list = [];
                list.Add((f, i));
            }
    }

    /// <summary>Time scale of a title set: 1.001 for NTSC video, 1 for PAL or an unknown title set.</summary>
    public static double ClockScale(DvdDisc disc, int vtsn) => disc.TitleSets.TryGetValue(vtsn, out var vs) && !vs.TitleVideo.IsPal ? 1.001 : 1.0;

    /// <summary>The PTT run of a title from chapter <paramref name="firstChapter"/> through
    /// <paramref name="lastChapter"/> (default the run's end) as a media entry: its cells in order with
    /// their start times and the times of its chapters. Of an angle block only the first cell is taken.</summary>
    public static MediaCells CellsOf(DvdDisc disc, string id, int order, int ttn, int firstChapter, int? lastChapter = null, bool onceEach = false)
    {
        var te = disc.GetTitle(ttn);
        var file = new MediaCells { Id = id, Order = order, Vtsn = te?.Vtsn ?? 0 };
        // An unknown title, title set or PTT number gives an empty entry whose Vtsn is the title's
        // or 0, not an exception.
        if (te == null || !disc.TitleSets.TryGetValue(te.Vtsn, out var vsi) || te.VtsTtn < 1 || te.VtsTtn > vsi.Ptts.Count) return file;
        var scale = ClockScale(disc, te.Vtsn);
        var run = vsi.Ptts[te.VtsTtn - 1];
        if (run.Count == 0) return file;
        // Chapters are clamped into the run, and the last never comes before the first; e.g. first
        // 0, last 99 on a 12-chapter run gives 1..12.
        var first = Math.Clamp(firstChapter, 1, run.Count);
        var last = Math.Clamp(lastChapter ?? run.Count, first, run.Count);
        var start = run[first - 1];
        // The chapter after the last one marks where to stop; null means play to the end of the
        // PGCs.
        var after = last < run.Count ? (PttEntry?)run[last] : null;
        var pgcns = new List<int>();
        // The run's PGCs in first-listed order without repeats, so a PGC spanning several chapters
        // is walked once.
        foreach (var e in run) if (!pgcns.Contains(e.Pgcn)) pgcns.Add(e.Pgcn);
        var chapterTimes = new List<double>();
        double time = 0;
        var started = false;
        foreach (var pgcn in pgcns.SkipWhile(p => p != start.Pgcn))
        {
            var pgc = disc.GetPgc(DvdDomain.Title, te.Vtsn, pgcn);
            if (pgc == null) continue;
            for (var c = 1; c <= pgc.Cells.Count; c++)
            {
                var pg = pgc.ProgramOfCell(c);
                // Cells before the first chapter's entry cell are skipped until it is reached,
                // even within the starting PGC.
                if (!started && pgcn == start.Pgcn && c == ProgramEntry(pgc, start.Pgn)) started = true;
                // Reaching the entry cell of the chapter after the last stops at once, before that
                // cell is added.
                if (after is { } a && pgcn == a.Pgcn && c == ProgramEntry(pgc, a.Pgn)) return Emit();
                if (started && pgc.Cells[c - 1] is var cell && (!cell.IsAngleBlock || cell.BlockMode == (int)CellBlockMode.First)
                    && !(onceEach && file.Cells.Contains((cell.FirstSector, cell.LastSector))))
                {
                    // A chapter starts at the entry cell of a program that the PTT run lists.
                    if (ProgramEntry(pgc, pg) == c && run.Any(p => p.Pgcn == pgcn && p.Pgn == pg)
                        && (chapterTimes.Count == 0 || time > chapterTimes[^1]))
                        chapterTimes.Add(Math.Round(time, 3));
                    // onceEach skips a sector range already taken, so a cell replayed within the
                    // PGC counts once in time and cells.
                    file.Cells.Add((cell.FirstSector, cell.LastSector));
                    file.Starts.Add(Math.Round(time, 3));
                    // NTSC durations are stretched by 1.001; e.g. 60 s becomes 60.06 s.
                    time += cell.Duration.TotalSeconds * scale;
                }
            }
        }
        return Emit();

        MediaCells Emit()
        {
            file.Duration = Math.Round(time, 3);
            // A fresh entry is built so the chapter times go into an init-only member; cells and
            // starts are copied over.
            return new MediaCells { Id = file.Id, Order = file.Order, Vtsn = file.Vtsn, Duration = file.Duration, ChapterTimes = chapterTimes }
                .With(file.Cells, file.Starts);
        }
    }

    /// <summary>A whole title PGC as a media entry: its cells in order with their start times. Of an
    /// angle block only the first cell is taken.</summary>
    public static MediaCells CellsOfPgc(DvdDisc disc, string id, int order, int vtsn, int pgcn, bool onceEach = false)
    {
        var file = new MediaCells { Id = id, Order = order, Vtsn = vtsn };
        var pgc = disc.GetPgc(DvdDomain.Title, vtsn, pgcn);
        if (pgc == null) return file;
        var scale = ClockScale(disc, vtsn);
        double time = 0;
        foreach (var cell in pgc.Cells)
            if ((!cell.IsAngleBlock || cell.BlockMode == (int)CellBlockMode.First) && !(onceEach && file.Cells.Contains((cell.FirstSector, cell.LastSector))))
            {
                file.Cells.Add((cell.FirstSector, cell.LastSector));
                file.Starts.Add(Math.Round(time, 3));
                time += cell.Duration.TotalSeconds * scale;
            }
        file.Duration = Math.Round(time, 3);
        return file;
    }

    /// <summary>
    /// A program number out of range falls back to cell 1 instead of throwing.
    /// </summary>
    private static int ProgramEntry(Pgc pgc, int pgn) => pgn < 1 || pgn > pgc.ProgramMap.Count ? 1 : pgc.ProgramMap[pgn - 1];

    /// <summary>An alias "&lt;media&gt;-&lt;suffix&gt;" of a media: a copy of a composite, or a composite
    /// holding the whole file with its chapters. An alias made before is reused.</summary>
    public string Alias(string media, string suffix)
    {
        var alias = media + "-" + suffix;
        // An alias made before is returned untouched, even if its source has changed since.
        if (Composites.ContainsKey(alias)) return alias;
        if (Composites.TryGetValue(media, out var m))
        {
            // Segments and chapters are copied item by item so later edits to one entry do not
            // show in the other.
            Composites[alias] = new MediaEntry
            {
                Segments = m.Segments.Select(s => new Segment { Media = s.Media, Start = s.Start, End = s.End }).ToList(),
                Duration = m.Duration, Kind = m.Kind,
                Chapters = m.Chapters?.Select(c => new Chapter { Time = c.Time }).ToList()
            };
            return alias;
        }
        // Throws when media is neither a composite nor a known file.
        var file = _files.First(x => x.Id == media);
        // Chapter times closer than 0.5 ms to the previous kept one are dropped; a single chapter
        // gives no chapter list.
        var times = MediaCellsExtensions.StrictlyRising(file.ChapterTimes);
        Composites[alias] = new MediaEntry
        {
            Segments = [new Segment { Media = media }], Duration = file.Duration, Kind = "other",
            Chapters = times is { Count: >= 2 } ? times.Select(t => new Chapter { Time = t }).ToList() : null
        };
        return alias;
    }

    /// <summary>A source's cell in effect at a playback time: a composite's via its segments, a file by
    /// its starts (<c>null</c>: time past the end, or no cells).</summary>
    public (int vtsn, uint, uint)? CellAt(string media, double time)
    {
        if (Composites.TryGetValue(media, out var m) && m.Segments is { } segments)
        {
            double at = 0;
            foreach (var s in segments)
            {
                var start = s.Start ?? 0;
                // An open segment end means its media's full duration; an unknown media gives a
                // zero-length segment.
                var end = s.End ?? _files.FirstOrDefault(x => x.Id == s.Media)?.Duration ?? start;
                // Recurses into the segment's media with the time shifted into that media's own
                // clock.
                if (time < at + end - start) return CellAt(s.Media!, start + time - at);
                at += end - start;
            }
            return null;
        }
        var file = _files.FirstOrDefault(x => x.Id == media);
        if (file is not { Cells.Count: > 0 }) return null;
        // 1 ms of slack so a time rounded just below a cell start still lands in that cell.
        var i = file.Starts.FindLastIndex(t => t <= time + .001);
        return i >= 0 ? (file.Vtsn, file.Cells[i].Item1, file.Cells[i].Item2) : null;
    }

    /// <summary>A cell's start time (by its sectors) within its source — a media, or a composite's
    /// segment's media, concatenated in order; null if not found.</summary>
    public double? StartOf(string media, int vtsn, uint firstSector, uint lastSector)
    {
        if (_files.FirstOrDefault(x => x.Id == media) is { } f)
            return f.Vtsn != vtsn ? null : (f.Cells.IndexOf((firstSector, lastSector)) is var i && i >= 0) ? f.Starts[i] : null;
        if (!Composites.TryGetValue(media, out var m) || m.Segments == null) return null;
        double total = 0;
        foreach (var seg in m.Segments)
        {
            if (_files.FirstOrDefault(x => x.Id == seg.Media) is not { } f1) return null;
            var (s, e) = (seg.Start ?? 0, seg.End ?? f1.Duration);
            // The cell must start inside the segment's [start, end) window, with 1 ms slack on
            // both edges.
            if (f1.Vtsn == vtsn && f1.Cells.IndexOf((firstSector, lastSector)) is var i && i >= 0 && f1.Starts[i] >= s - 1e-3 && f1.Starts[i] < e - 1e-3)
                return Math.Round(total + f1.Starts[i] - s, 3);
            total += e - s;
        }
        return null;
    }

    /// <summary>
    /// Maps played cells to one media, or to a composite of runs; null when no played cell is
    /// known.
    /// </summary>
    public PlaybackPlan? Map(IReadOnlyList<PlayedCell> cells)
    {
        var runs = new List<(MediaCells file, int index, int length, int start)>();
        for (var i = 0; i < cells.Count;)
        {
            MediaCells f;
            int idx, length;
            (MediaCells file, int index, int length)? best = null;
            if (_where.TryGetValue((cells[i].Vtsn, cells[i].FirstSector, cells[i].LastSector), out var sources))
                foreach (var (src, fi) in sources)
                {
                    f = src;
                    idx = fi;
                    length = 1;
                    // Greedily extends a match while the played cells continue in the same order
                    // in that media.
                    while (i + length < cells.Count && idx + length < f.Cells.Count && cells[i + length].Vtsn == f.Vtsn
                        && f.Cells[idx + length] == (cells[i + length].FirstSector, cells[i + length].LastSector))
                        ++length;
                    // The longest match wins; a tie goes to the lowest Order, then to the first
                    // listed.
                    if (best == null || length > best.Value.length || (length == best.Value.length && f.Order < best.Value.file.Order))
                        best = (f, idx, length);
                }
            if (best is { } b)
            {
                runs.Add((b.file, b.index, b.length, i));
                i += b.length;
            }
            else i++;
        }
        if (runs.Count == 0) return null;

        // End time of each played cell on the plan's timeline; null for cells not in any run.
        var cellEnds = new double?[cells.Count];
        if (runs.Count == 1)
        {
            var (file, index, length, at) = runs[0];
            var start = file.Starts[index];
            var endI = index + length;
            // Null end means the single run goes to the end of its file.
            var end = endI < file.Cells.Count ? (double?)file.Starts[endI] : null;
            for (var j = 0; j < length; j++) cellEnds[at + j] = j + 1 + index < file.Cells.Count ? file.Starts[index + j + 1] : file.Duration;
            return new PlaybackPlan(file.Id, start, end, cellEnds, (end ?? file.Duration) - start);
        }
        var segments = new List<Segment>();
        double total = 0;
        foreach (var (file, index, length, at) in runs)
        {
            var start = file.Starts[index];
            var endI = index + length;
            var end = endI < file.Cells.Count ? file.Starts[endI] : file.Duration;
            // A start of 0 is left open, so a whole-file segment reads with no bounds.
            segments.Add(new Segment { Media = file.Id, Start = start > 0 ? start : null, End = Math.Round(end, 3) });
            for (var j = 0; j < length; j++)
            {
                var next = index + j + 1 < file.Cells.Count ? file.Starts[index + j + 1] : file.Duration;
                cellEnds[at + j] = Math.Round(total + next - start, 3);
            }
            total += end - start;
        }
        // An end within 1 ms of the file's duration is left open as well.
        if (segments[^1].End is { } me && Math.Abs(me - runs[^1].file.Duration) < .001) segments[^1].End = null;
        // The same segments map to the same composite.
        var signature = string.Join(";", segments.Select(s => $"{s.Media}:{s.Start}:{s.End}"));
        if (!_composites.TryGetValue(signature, out var composite))
        {
            _composites[signature] = composite = $"play{_composites.Count + 1}";
            var chapters = new SortedSet<double>();
            if (cells.Any(c => c.ChapterStart))
            {
                // Chapters at the played cells that start a chapter.
                chapters.Add(0);
                // A chapter starts at the previous played cell's end time, or 0 for the first;
                // only cells that were mapped count.
                for (var i = 0; i < cells.Count; i++)
                    if (cells[i].ChapterStart && (i == 0 ? (double?)0 : cellEnds[i - 1]) is { } add && cellEnds[i] is not null)
                        chapters.Add(Math.Round(add, 3));
            }
            else
            {
                // Chapters at each run's start and at the sources' own chapters within the runs.
                double all = 0;
                foreach (var (file, index, length, _) in runs)
                {
                    var start = file.Starts[index];
                    var end = index + length < file.Cells.Count ? file.Starts[index + length] : file.Duration;
                    chapters.Add(Math.Round(all, 3));
                    // Source chapters within 1 ms of a run's edges are skipped, as the run start
                    // already marks that point.
                    foreach (var t in file.ChapterTimes.Where(t => t > start + .001 && t < end - .001))
                        chapters.Add(Math.Round(all + t - start, 3));
                    all += end - start;
                }
            }
            Composites[composite] = new MediaEntry
            { Segments = segments, Duration = Math.Round(total, 3), Kind = "other",
              Chapters = chapters.Count >= 2 ? chapters.Select(t => new Chapter { Time = t }).ToList() : null };
        }
        return new PlaybackPlan(composite, 0, null, cellEnds, total);
    }
}

internal static class MediaCellsExtensions
{
    public static List<double>? StrictlyRising(IEnumerable<double> times)
    {
        var list = new List<double>();
        // Keeps only times rising by more than 0.5 ms; e.g. 0, 0.0003, 5 gives 0, 5.
        foreach (var t in times) if (list.Count == 0 || t > list[^1] + 5e-4) list.Add(t);
        return list;
    }

    public static MediaCells With(this MediaCells m, List<(uint, uint)> cells, List<double> starts)
    {
        // Appends to the entry's lists and returns the same entry for chaining.
        m.Cells.AddRange(cells);
        m.Starts.AddRange(starts);
        return m;
    }
}
