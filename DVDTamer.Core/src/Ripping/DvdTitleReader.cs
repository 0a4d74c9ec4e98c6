using OpenVideoMenu.Dvd.Commands;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace DVDTamer.Core.Ripping;

/// <summary>
/// Reads a title the way the player reads it: follow the program chains from cell to cell,
/// read each cell's sectors in the order they appear on the disc, and stamp the result with
/// one continuous clock. Nothing here is tied to an output format; <see cref="DvdTitleStream"/>
/// says what was copied and how closely it matches the disc.
/// </summary>
public static class DvdTitleReader
{
    const int Sector = 2048;
    const long Clock = 90_000;
    const long Wrap = 1L << 33;

    /// <summary>
    /// Audio packets sometimes carry a presentation time a couple of thousand ticks before the
    /// video glued to them. After a jump, audio is only dropped when it starts more than this
    /// far before the new unit.
    /// </summary>
    const long AudioSlack = 2880;

    /// <summary>Mask for a navigation pack's sector pointers; also the pointer that means there is no next unit.</summary>
    const uint EndOfCell = 0x3FFFFFFF;

    /// <summary>Copy the title. The stream is required; without one this would be <see cref="Plan"/>.</summary>
    /// <param name="onlyCells">If given, only these cells (program chain, cell number) are read.</param>
    public static DvdTitleStream Read(DvdDisc disc, DvdTitleInfo title, Stream output,
        int startChapter = 1, int? endChapter = null, int angle = 1,
        IProgress<double>? progress = null, CancellationToken ct = default,
        IReadOnlySet<(int Pgcn, int Cell)>? onlyCells = null) =>
        Walk(disc, title, output, startChapter, endChapter, angle, progress, ct, onlyCells);

    /// <summary>
    /// Walk the same route the reader would and record what would be copied, without copying it.
    /// </summary>
    public static DvdTitleStream Plan(DvdDisc disc, DvdTitleInfo title,
        int startChapter = 1, int? endChapter = null, int angle = 1, CancellationToken ct = default,
        IReadOnlySet<(int Pgcn, int Cell)>? onlyCells = null) =>
        Walk(disc, title, null, startChapter, endChapter, angle, null, ct, onlyCells);

    static DvdTitleStream Walk(DvdDisc disc, DvdTitleInfo title,
        Stream? output, int startChapter, int? endChapter, int angle,
        IProgress<double>? progress, CancellationToken ct,
        IReadOnlySet<(int Pgcn, int Cell)>? onlyCells = null)
    {
        if (!disc.TitleSets.TryGetValue(title.Vtsn, out var vts))
            throw new InvalidDataException($"Title {title.Ttn}'s title set {title.Vtsn} isn't on the disc.");

        var items = PlayList(disc, vts, title, startChapter, endChapter, angle);
        if (onlyCells is not null)
            items = items.Where(c => onlyCells.Contains((c.Pgcn, c.CellNumber))).ToList();
        if (items.Count == 0) throw new InvalidDataException($"Title {title.Ttn} has no cells to play.");

        // NTSC cell times in the IFO run 1.001 times slower than nominal, so IFO lengths are
        // scaled before comparing them with pack times.
        var result = new DvdTitleStream { Vtsn = title.Vtsn, Palette = items[0].Pgc.Palette, IfoScale = vts.TitleVideo.IsPal ? 1.0 : 1.001 };
        if (output is not null) result.Edges = new AudioEdges();
        var ifoElapsed = TimeSpan.Zero;

        // Progress counts sectors of every listed cell, repeats included, so it may never reach 1
        // when cells are skipped as repeats.
        long total = items.Sum(c => (long)c.Cell.LastSector - c.Cell.FirstSector + 1), done = 0;
        void Advance(long sectors) { done += sectors; progress?.Report(Math.Min(1, (double)done / Math.Max(1, total))); }
        var shift = new Shifter();
        int lastChapter = 0;
        var read = new HashSet<(uint First, uint Last)>();
        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            if (item.Chapter != lastChapter)
            {
                lastChapter = item.Chapter;
                result.Chapters.Add(TimeSpan.FromSeconds(shift.Elapsed / (double)Clock));
                result.IfoChapters.Add(ifoElapsed);
            }
            // A cell can be reached more than once: two chapters ending at different cells share
            // their opening cells, or the chain doubles back. Read and write it once.
            if (!read.Add((item.Cell.FirstSector, item.Cell.LastSector)))
            {
                result.RepeatedCells++;
                result.RepeatedLength += item.Cell.Duration;
                continue;
            }
            result.Layout.Add(new CellPlace(item.Pgcn, item.CellNumber,
                item.Cell.FirstSector, item.Cell.LastSector,
                TimeSpan.FromSeconds(shift.Elapsed / (double)Clock)));
            ifoElapsed += item.Cell.Duration;

            // The quick plan is tried only when nothing is being written; if it declines, the cell
            // is walked unit by unit.
            if (output is not null || !PlanCellQuickly(disc, title.Vtsn, item.Cell, result.IfoScale, shift, result, Advance))
                CopyCell(disc, title.Vtsn, item.Cell, output, shift, result, ct, Advance);

            // A cell the disc holds for a fixed time, and a chain that does too, leaves the picture
            // frozen. Don't join the next unit's audio to what played before the still; the clock
            // and the picture keep going.
            if (item.Cell.StillTime > 0 || (item.LastOfPgc && item.Pgc.StillTime > 0))
            {
                result.Stills++;
                shift.Rejoin();
            }
        }

        if (output is not null)
        {
            var edges = result.Edges;
            if (edges is not null)
            {
                edges.Finish(output);
                result.AudioPiecesCut = edges.Cut;
            }
        }
        // A title that ends on a still the disc holds gets that picture once more at its end,
        // or the player stops showing it early.
        if (output is not null) HoldLastPicture(output, result, shift.OutEnd);

        result.Duration = TimeSpan.FromSeconds(shift.Elapsed / (double)Clock);
        result.Discontinuities = shift.Jumps;
        result.IfoLength = ifoElapsed;
        // The kept unit and the audio edge state are working data only and are cleared before the
        // result is returned.
        result.LastUnit = null;
        result.Edges = null;
        return result;
    }

    /// <summary>
    /// Work out what to play: the title's program chains in order, each cell tagged with the
    /// chapter it belongs to. Of an angle block only the chosen angle's cell is kept, and a cell
    /// whose command jumps to the chain's tail ends that chain.
    /// </summary>
    static List<PlayItem> PlayList(DvdDisc disc, VtsInfo vts, DvdTitleInfo title,
        int startChapter, int? endChapter, int angle)
    {
        var ptt = title.VtsTtn >= 1 && title.VtsTtn <= vts.Ptts.Count
            ? vts.Ptts[title.VtsTtn - 1]
            : [];

        var pgcns = title.Pgcns.Count > 0 ? title.Pgcns : [.. ptt.Select(p => p.Pgcn).Distinct()];
        var items = new List<PlayItem>();

        // Program number → chapter, so a chapter can start mid-chain.
        var entry = new Dictionary<(int Pgcn, int Pgn), int>();
        for (int ch = 0; ch < ptt.Count; ch++)
        {
            var pgc = disc.GetPgc(DvdDomain.Title, title.Vtsn, ptt[ch].Pgcn);
            // A chapter whose chain or program number is out of range is ignored; TryAdd keeps the
            // first chapter that names a given cell.
            if (pgc is not null && ptt[ch].Pgn is >= 1 and var pgn && pgn <= pgc.ProgramMap.Count)
                entry.TryAdd((ptt[ch].Pgcn, pgc.ProgramMap[pgn - 1]), ch + 1);
        }

        var endAt = endChapter ?? int.MaxValue;
        int chapter = 1;
        foreach (int pgcn in pgcns)
        {
            var pgc = disc.GetPgc(DvdDomain.Title, title.Vtsn, pgcn);
            if (pgc is null) continue;

            int from = items.Count;
            for (int c = 1; c <= pgc.Cells.Count; c++)
            {
                var cell = pgc.Cells[c - 1];
                // The chapter carries over to every following cell until another chapter's entry
                // cell is reached.
                if (entry.TryGetValue((pgcn, c), out int ch)) chapter = ch;

                // A block of angle cells shows one of its members; only the title's angle is kept.
                if (cell.IsAngleBlock)
                {
                    int first = c;
                    while (first > 1 && pgc.Cells[first - 1].BlockMode != (int)CellBlockMode.First) first--;
                    int blockSize = BlockLength(pgc, first);
                    // An angle beyond the block's size falls back to the block's last cell; one
                    // below 1 falls back to its first.
                    int which = Math.Clamp(angle, 1, blockSize);
                    if (c - first + 1 != which) continue;
                }

                if (chapter < startChapter || chapter > endAt) continue;
                items.Add(new PlayItem(pgcn, pgc, c, cell, chapter, LastOfPgc: false));

                // A cell that jumps to the chain's tail ends the chain: the cells after it are
                // not played from here.
                if (EndsChain(pgc, cell)) break;
            }
            // Mark the chain's last cell, where the chain's own still time applies.
            if (items.Count > from)
                items[^1] = items[^1] with { LastOfPgc = true };
        }
        return items;
    }

    /// <summary>
    /// True when the cell's command jumps to the chain's tail with no condition.
    /// A cell with no command, or one that jumps elsewhere, hands over to the next cell in the chain.
    /// </summary>
    static bool EndsChain(Pgc pgc, CellPlayback cell)
    {
        if (cell.CellCommandNumber is < 1 || cell.CellCommandNumber > pgc.CellCommands.Count) return false;
        var text = DvdCommands.Disassemble(pgc.CellCommands[cell.CellCommandNumber - 1]);
        // Matches the text of the disassembled command; a conditional jump is not treated as
        // ending the chain.
        return text.Contains(" LinkTailPGC", StringComparison.Ordinal)
            && !text.Contains("if (", StringComparison.Ordinal);
    }

    /// <summary>How many cells an angle block holds, counted from its first cell.</summary>
    static int BlockLength(Pgc pgc, int first)
    {
        int n = 1;
        while (first + n <= pgc.Cells.Count
            && pgc.Cells[first + n - 1].IsAngleBlock
            && pgc.Cells[first + n - 1].BlockMode != (int)CellBlockMode.First) n++;
        return n;
    }

    /// <summary>One playlist entry: a cell, the program chain it is in, the chapter it belongs to.</summary>
    sealed record PlayItem(int Pgcn, Pgc Pgc, int CellNumber, CellPlayback Cell, int Chapter, bool LastOfPgc);

    /// <summary>
    /// Stamps a title's units onto one continuous clock: each unit's times are moved by an offset
    /// that carries on from where the previous unit ended, and a unit that doesn't start where the
    /// previous one ended counts as a jump.
    /// </summary>
    sealed class Shifter
    {
        long? _origin;
        /// <summary>End time of the last unit, on the disc's clock.</summary>
        long? _lastEnd;
        long _out;
        /// <summary>Added to a unit's own times to place them on the output clock.</summary>
        public long Offset { get; private set; }
        /// <summary>Room ahead of the first unit's time, so packets stamped a little before it stay above zero.</summary>
        const long Pad = 900_000;

        public int Jumps { get; private set; }
        /// <summary>Start time of the unit after the last jump; audio stamped before it is dropped.</summary>
        public long? Floor { get; private set; }
        /// <summary>
        /// Elapsed counts from the padded origin, so the Pad ticks are never part of the duration.
        /// </summary>
        public long Elapsed => _origin is { } o ? _out - o : 0;

        /// <summary>The end of the last unit written, on the output clock.</summary>
        public long OutEnd => _out;
        /// <summary>Local time of the last unit handled, for a picture that has to be repeated here.</summary>
        public (long Start, long End)? Window { get; private set; }

        public void StartUnit(long start, long end)
        {
            // A unit with no span still records a zero-length window at its start so audio and
            // picture checks have a reference, unless its start is zero, which leaves no window at
            // all.
            Window = end <= start ? start > 0 ? (start, start) : null : (start, end);
            if (end <= start) return;
            // The first unit fixes the origin Pad ticks (10 s) above its own start, so packets
            // stamped up to that far before it stay positive after shifting.
            if (_origin is null) { _origin = start + Pad; _out = start + Pad; }
            else if (_lastEnd != start) { Jumps++; Floor = start; }
            // The offset keeps the output clock continuous. Example: _out = 1,000,000 and the unit
            // starts at 400,000, so its times move by 600,000.
            Offset = _out - start;
            _out = end + Offset;
            _lastEnd = end;
        }

        /// <summary>
        /// Don't join what plays after a still to what played before it: the next unit counts as
        /// a jump, so audio stamped before it is dropped.
        /// </summary>
        public void Rejoin() => _lastEnd = null;
    }

    /// <summary>A disc sector's navigation pack: what to play next and when.</summary>
    readonly record struct Nav(long StartPtm, long EndPtm, uint VobuEnd, bool Interleaved,
        uint IlvuEnd, uint IlvuNext, uint NextVobu)
    {
        public static bool TryParse(ReadOnlySpan<byte> b, out Nav nav)
        {
            nav = default;
            // A navigation pack has a pack header, then PCI and DSI packets at fixed offsets 38
            // and 1024; the substream bytes 0 and 1 confirm which packet is which.
            if (b.Length < Sector || !IsStart(b, 0, 0xBA) || !IsStart(b, 38, 0xBF) || !IsStart(b, 1024, 0xBF)) return false;
            if (b[44] != 0 || b[1030] != 1) return false;
            int flags = b[1063] << 8 | b[1064];
            nav = new Nav(U32(b, 57), U32(b, 61), U32(b, 1039), (flags & 0x4000) != 0, U32(b, 1065), U32(b, 1069), U32(b, 1345) & EndOfCell);
            return true;
        }

        static bool IsStart(ReadOnlySpan<byte> b, int at, byte id) => b[at] == 0 && b[at + 1] == 0 && b[at + 2] == 1 && b[at + 3] == id;
        static uint U32(ReadOnlySpan<byte> b, int at) => (uint)b[at] << 24 | (uint)b[at + 1] << 16 | (uint)b[at + 2] << 8 | b[at + 3];
    }

    /// <summary>Read the sectors <paramref name="first"/> to <paramref name="last"/> of a title set into a buffer.</summary>
    static bool ReadSectors(DvdDisc disc, int vtsn, uint first, uint last, byte[] into)
    {
        using var sink = new MemoryStream(into, true);
        return disc.CopyTitleSectors(vtsn, first, last, sink);
    }

    /// <summary>
    /// Read the sectors of one cell and write its packs on the continuous clock. Without an
    /// output only each unit's times are taken.
    /// </summary>
    static void CopyCell(DvdDisc disc, int vtsn, CellPlayback cell,
        Stream? output, Shifter shift, DvdTitleStream result,
        CancellationToken ct, Action<long> advance)
    {
        // A cell normally gives one stretch of sectors. An interleaved cell instead gives a
        // stretch of VOBUs, an ILVU, then jumps to its angle's next ILVU further in.
        uint s = cell.FirstSector;
        int guard = 0;
        var first = new byte[Sector];
        // The guard caps the loop at a million steps in case ILVU pointers lead backwards.
        while (s <= cell.LastSector && guard++ < 1_000_000)
        {
            ct.ThrowIfCancellationRequested();
            // An unreadable sector is skipped on its own so one bad sector does not stop the cell.
            if (!ReadSectors(disc, vtsn, s, s, first))
            { s++; advance(1); continue; }
            if (!Nav.TryParse(first, out var n))
            { result.StraySectors++; s++; advance(1); continue; }

            uint run, next;
            if (n.Interleaved && n.IlvuEnd > 0)
            {
                // ILVU pointers are relative to this navigation pack's sector, so they are added
                // to s; a next pointer of 0 or the end marker means this angle has no later ILVU
                // in the cell.
                run = s + n.IlvuEnd;
                next = n.IlvuNext >= EndOfCell || n.IlvuNext == 0 ? uint.MaxValue : s + n.IlvuNext;
            }
            else
            {
                run = s + n.VobuEnd;
                next = run + 1;
            }
            // A pointer past the cell's end is cut to the cell's last sector so no sector from
            // another cell is read.
            run = Math.Min(run, cell.LastSector);

            if (output is null)
            {
                // A plan needs only each unit's times: walk the navigation packs of an interleaved
                // run, or take the one unit.
                uint at = s;
                var unit = n;
                do
                {
                    CountUnit(unit, result);
                    shift.StartUnit(unit.StartPtm, unit.EndPtm);
                    if (!unit.Interleaved) break;
                    // In an interleaved run each VOBU's own end pointer leads to the next
                    // navigation pack; the loop stops at the end of the run or at the first sector
                    // that is unreadable or not a navigation pack.
                    at += unit.VobuEnd + 1;
                }
                while (at <= run && ReadSectors(disc, vtsn, at, at, first) && Nav.TryParse(first, out unit));
                advance(run - s + 1);
                if (next == uint.MaxValue) break;
                s = next;
                continue;
            }

            // One read for the whole run.
            var raw = new byte[(int)(run - s + 1) * Sector];
            if (!ReadSectors(disc, vtsn, s, run, raw))
                throw new IOException($"Couldn't read sectors {s}-{run} of title set {vtsn}.");

            for (int pos = 0; pos < raw.Length;)
            {
                int end = raw.Length;
                if (Nav.TryParse(raw.AsSpan(pos, Sector), out var u))
                {
                    CountUnit(u, result);
                    var jumps = shift.Jumps;
                    shift.StartUnit(u.StartPtm, u.EndPtm);
                    // A unit that doesn't pick up where the last left off is a join for the audio too.
                    if (shift.Jumps != jumps) result.Edges?.Join(output);
                    // A unit ends at its navigation pack's VOBU end pointer; without a navigation
                    // pack at pos the rest of the run is written as one piece.
                    end = Math.Min(raw.Length, pos + ((int)u.VobuEnd + 1) * Sector);
                }
                result.Bytes += Write(raw.AsSpan(pos, end - pos), output, shift, result);
                if (shift.Window is { } w && HasVideo(raw.AsSpan(pos, end - pos)))
                {
                    // Keep the last unit that holds a picture, so the title can end on it and a
                    // still can be shown again.
                    result.LastUnit = (raw.AsSpan(pos, end - pos).ToArray(), w.Start, w.End, shift.Offset);
                    result.LastUnitIsStill = PictureTypes(result.LastUnit.Value.Unit, 2) is [1];
                    result.PictureShownAt = w.Start + shift.Offset;
                }
                else if (result.LastUnitIsStill)
                {
                    // A still the disc holds while sending no new picture is written again once the
                    // clock has moved on by a second or more.
                    RepeatHeldPicture(raw.AsSpan(pos, end - pos), output, shift, result);
                }
                pos = end;
            }
            advance(run - s + 1);
            if (next == uint.MaxValue) break;
            s = next;
        }
    }

    /// <summary>
    /// Plan a whole cell in one step when its first and last navigation packs agree with the
    /// IFO, within half a second, on how long it lasts: the cell then goes on the clock as one
    /// unit. Anything else returns false and is walked unit by unit.
    /// </summary>
    static bool PlanCellQuickly(DvdDisc disc, int vtsn, CellPlayback cell, double scale,
        Shifter shift, DvdTitleStream result, Action<long> advance)
    {
        if (cell.IsAngleBlock
            || cell.LastVobuStartSector < cell.FirstSector
            || cell.LastVobuStartSector > cell.LastSector)
            return false;

        var first = new byte[Sector];
        if (!ReadSectors(disc, vtsn, cell.FirstSector, cell.FirstSector, first)
            || !Nav.TryParse(first, out var a) || a.Interleaved)
            return false;
        var last = a;
        if (cell.LastVobuStartSector != cell.FirstSector)
        {
            if (!ReadSectors(disc, vtsn, cell.LastVobuStartSector, cell.LastVobuStartSector, first)
                || !Nav.TryParse(first, out last))
                return false;
        }

        if (a.EndPtm <= a.StartPtm || last.EndPtm <= last.StartPtm) return false;

        // The cell's length as its packs give it, against the length the IFO gives at the
        // title's frame rate.
        long span = last.EndPtm - a.StartPtm;
        double expected = cell.Duration.TotalSeconds * Clock * scale;
        // The pack span and the IFO length must agree within 45,000 ticks (half a second); a cell
        // that fails is counted as walked.
        if (span <= 0 || Math.Abs(span - expected) > 45_000) { result.CellsWalked++; return false; }

        // Only the first and last navigation packs were read, so the unit count rises by at most
        // two.
        result.Units += cell.LastVobuStartSector == cell.FirstSector ? 1 : 2;
        shift.StartUnit(a.StartPtm, last.EndPtm);
        advance(cell.LastSector - cell.FirstSector + 1);
        return true;
    }

    /// <summary>
    /// When the title ends on a still shown more than a second before the end, write that picture
    /// once more, one frame (3003 ticks) before the end, so it stays on screen to the end.
    /// </summary>
    static void HoldLastPicture(Stream output, DvdTitleStream result, long outEnd)
    {
        if (result.LastUnit is { } last && PictureTypes(last.Unit, 2) is [1]
            && outEnd - (last.Start + last.Offset) > Clock)
        {
            // 3003 ticks is one NTSC frame at 90 kHz, so the picture appears just before the title
            // ends.
            WritePicture(output, result, outEnd - 3003);
            result.HeldLastPicture = true;
        }
    }

    static void RepeatHeldPicture(ReadOnlySpan<byte> unit, Stream output, Shifter shift, DvdTitleStream result)
    {
        if (unit.Length < Sector || unit[0] != 0 || unit[1] != 0 || unit[2] != 1 || unit[3] != 0xBA) return;
        long scr = Packs.ReadScr(unit, 4) + shift.Offset;
        // A held picture is written again only once the clock has moved a full second (90,000
        // ticks) past the last showing.
        if (scr - result.PictureShownAt < Clock) return;
        WritePicture(output, result, scr);
        result.PictureShownAt = scr;
        result.PicturesRepeated++;
    }

    /// <summary>Write the last picture unit again, video only, stamped to show at <paramref name="at"/>.</summary>
    static void WritePicture(Stream output, DvdTitleStream result, long at)
    {
        if (result.LastUnit is not { } last) return;
        var unit = (byte[])last.Unit.Clone();
        for (int o = 0; o + Sector <= unit.Length; o += Sector)
        { Packs.ClipLengths(unit.AsSpan(o, Sector)); Packs.KeepOnly(unit.AsSpan(o, Sector), 0xE0); }
        for (int o = 0; o + Sector <= unit.Length; o += Sector)
            Packs.Shift(unit.AsSpan(o, Sector), at - last.Start, null, null);
        output.Write(unit);
        result.Bytes += unit.Length;
    }

    /// <summary>The coding types (1 = I) of the picture headers in a unit's video packets, in order.</summary>
    internal static List<int> PictureTypes(byte[] unit, int max = int.MaxValue)
    {
        var types = new List<int>();
        int zeros = 0, skip = 0;
        bool prefix = false;
        for (int o = 0; o + Sector <= unit.Length; o += Sector)
            foreach (var (start, end) in Packs.Payloads(unit.AsSpan(o, Sector), 0xE0))
                for (int i = o + start; i < o + end; i++)
                {
                    byte b = unit[i];
                    // Two bytes after a picture start code (00 00 01 00) hold the coding type in
                    // bits 3 to 5.
                    if (skip > 0 && --skip == 0) { types.Add((b >> 3) & 7); if (types.Count >= max) return types; }
                    if (prefix) { prefix = false; if (b == 0) skip = 2; }
                    if (b == 1 && zeros >= 2) prefix = true;
                    zeros = b == 0 ? zeros + 1 : 0;
                }
        return types;
    }

    /// <summary>True if any pack of the unit holds a video packet.</summary>
    static bool HasVideo(ReadOnlySpan<byte> unit)
    {
        for (int o = 0; o + Sector <= unit.Length; o += Sector)
            if (Packs.Payloads(unit.Slice(o, Sector), 0xE0).Count > 0) return true;
        return false;
    }

    static void CountUnit(Nav n, DvdTitleStream result)
    {
        result.Units++;
        if (n.Interleaved) result.InterleavedUnits++;
        if (n.EndPtm <= n.StartPtm) result.UnitsWithoutVideo++;
    }

    /// <summary>Write one unit's packs, re-stamped onto the continuous clock.</summary>
    static int Write(ReadOnlySpan<byte> packs, Stream output, Shifter shift, DvdTitleStream result)
    {
        var unit = packs.ToArray();
        // Where each pack lands in the output, for the audio edges; -1 when the output can't tell.
        long unitAt = output.CanSeek ? output.Position : -1;
        for (int o = 0; o + Sector <= unit.Length; o += Sector)
        {
            result.PacketsClipped += Packs.ClipLengths(unit.AsSpan(o, Sector));
            if (shift.Floor is { } floor)
                result.AudioBeforeJoin += Packs.DropAudioBefore(unit.AsSpan(o, Sector), floor - AudioSlack);
            result.DroppedPackets += Packs.Shift(unit.AsSpan(o, Sector), shift.Offset, result.StreamIds, shift.Window);
            result.Edges?.Pack(unit.AsSpan(o, Sector), unitAt < 0 ? -1 : unitAt + o);
        }
        output.Write(unit);
        return unit.Length;
    }

    /// <summary>Byte-level helpers over the pack / PES headers of a DVD unit.</summary>
    internal static class Packs
    {
        /// <summary>How far (1.5 s) a packet may be stamped outside its unit's window.</summary>
        const long Margin = 135_000;

        /// <summary>
        /// Move one pack's system clock reference and each PES packet's PTS and DTS by
        /// <paramref name="offset"/>. A packet stamped further than <see cref="Margin"/> outside
        /// <paramref name="window"/>, or outside the 33-bit clock once moved, is blanked.
        /// Returns how many packets were blanked.
        /// </summary>
        /// <param name="streams">If given, every stream id a payload names is added, so that an
        /// unused stream's table entry can be taken away afterwards.</param>
        public static int Shift(Span<byte> pack, long offset, ISet<int>? streams,
            (long Start, long End)? window = null)
        {
            if (pack.Length < 14 || pack[0] != 0 || pack[1] != 0 || pack[2] != 1 || pack[3] != 0xBA) return 0;
            if ((pack[4] & 0xC0) != 0x40) return 0;

            int blanked = 0;
            WriteScr(pack, 4, Mod(ReadScr(pack, 4) + offset));
            int p = 14 + (pack[13] & 7);
            while (p + 6 <= pack.Length && pack[p] == 0 && pack[p + 1] == 0 && pack[p + 2] == 1)
            {
                byte id = pack[p + 3];
                int len = (pack[p + 4] << 8) | pack[p + 5];
                int end = Math.Min(pack.Length, p + 6 + len);
                // The name covers MPEG audio, video and private stream 1 alike: every stream that
                // carries PES timestamps here.
                bool timed = id is >= 0xC0 and <= 0xEF or 0xBD;
                if (timed && p + 9 <= end)
                {
                    int marks = pack[p + 7] >> 6, header = pack[p + 8];
                    // Only a packet whose PTS flag bits (marks 2 or 3) say it carries a time can
                    // be blanked; marks 0 or 1 means no PTS field to read at p + 9.
                    bool drop = marks >= 2 && p + 14 <= end
                        && (window is { } w && Outside(ReadTs(pack, p + 9), w)
                            // ...so does one stamped outside the 33-bit clock this can be written in.
                            || ReadTs(pack, p + 9) is var vp && (vp + offset is < 0 or >= Wrap));
                    if (drop)
                    {
                        // Padding id: the packet stays in place and is ignored.
                        pack[p + 3] = 0xBE;
                        blanked++;
                        p = end;
                        continue;
                    }
                    // Marks 3 means PTS then DTS, so the PTS is rewritten with prefix 3 and the
                    // DTS after it with prefix 1; marks 2 is a PTS alone with prefix 2.
                    if (marks >= 2 && p + 14 <= end) WriteTs(pack, p + 9, Mod(ReadTs(pack, p + 9) + offset), marks == 3 ? 3 : 2);
                    if (marks == 3 && p + 19 <= end) WriteTs(pack, p + 14, Mod(ReadTs(pack, p + 14) + offset), 1);
                    if (streams is not null)
                    {
                        int payload = p + 9 + header;
                        // In private stream 1 the first payload byte names the substream, so that
                        // byte is recorded; MPEG streams are recorded as 0x100 | id so the two
                        // ranges never collide.
                        if (id == 0xBD && payload < end) streams.Add(pack[payload]);
                        else if (id is (>= 0xC0 and <= 0xEF)) streams.Add(0x100 | id);
                    }
                }
                p = end;
            }
            return blanked;
        }

        /// <summary>
        /// Blank every audio packet (MPEG audio, or AC-3/DTS/LPCM in private stream 1) stamped
        /// before <paramref name="floor"/>. Returns how many were blanked.
        /// </summary>
        public static int DropAudioBefore(Span<byte> pack, long floor)
        {
            if (pack.Length < 14 || pack[0] != 0 || pack[1] != 0 || pack[2] != 1 || pack[3] != 0xBA) return 0;
            int dropped = 0;
            int p = 14 + (pack[13] & 7);
            while (p + 9 <= pack.Length && pack[p] == 0 && pack[p + 1] == 0 && pack[p + 2] == 1)
            {
                byte id = pack[p + 3];
                int end = Math.Min(pack.Length, p + 6 + ((pack[p + 4] << 8) | pack[p + 5]));
                int q = p + 9 + pack[p + 8];
                bool audio = id is >= 0xC0 and <= 0xDF || id == 0xBD && q < end && pack[q] is >= 0x80 and <= 0xAF;
                // A packet stamped exactly at the floor is kept; only earlier ones go.
                if (audio && pack[p + 7] >> 6 >= 2 && p + 14 <= end && Diff(ReadTs(pack, p + 9), floor) < 0)
                {
                    pack[p + 3] = 0xBE;
                    dropped++;
                }
                p = end;
            }
            return dropped;
        }

        /// <summary>
        /// Shorten every PES packet whose declared length runs past its sector, so that the
        /// packet ends at the sector's edge instead. Returns how many were shortened.
        /// </summary>
        public static int ClipLengths(Span<byte> pack)
        {
            if (pack.Length < 14 || pack[0] != 0 || pack[1] != 0 || pack[2] != 1 || pack[3] != 0xBA) return 0;
            int clipped = 0;
            int p = 14 + (pack[13] & 7);
            while (p + 6 <= pack.Length && pack[p] == 0 && pack[p + 1] == 0 && pack[p + 2] == 1)
            {
                int declared = (pack[p + 4] << 8) | pack[p + 5];
                int end = p + 6 + declared;
                if (end > pack.Length)
                {
                    // The new length runs exactly to the sector's end; the loop then steps past
                    // the sector by the old length and stops.
                    int newLength = pack.Length - p - 6;
                    pack[p + 4] = (byte)(newLength >> 8);
                    pack[p + 5] = (byte)newLength;
                    clipped++;
                }
                p += 6 + declared;
            }
            return clipped;
        }

        /// <summary>Replace every packet but those of one stream with padding packets (same position and length).</summary>
        public static void KeepOnly(Span<byte> pack, byte id)
        {
            if (pack.Length < 14 || pack[0] != 0 || pack[1] != 0 || pack[2] != 1 || pack[3] != 0xBA) return;
            int p = 14 + (pack[13] & 7);
            while (p + 6 <= pack.Length && pack[p] == 0 && pack[p + 1] == 0 && pack[p + 2] == 1)
            {
                int len = (pack[p + 4] << 8) | pack[p + 5];
                // The system header stays as it is.
                if (pack[p + 3] != id && pack[p + 3] != 0b1011_1011) pack[p + 3] = 0xBE;
                p = Math.Min(pack.Length, p + 6 + len);
            }
        }

        /// <summary>Payload starts and ends of every PES packet carrying <paramref name="id"/>.</summary>
        public static List<(int Start, int End)> Payloads(ReadOnlySpan<byte> pack, byte id)
        {
            var found = new List<(int, int)>();
            if (pack.Length < 14 || pack[0] != 0 || pack[1] != 0 || pack[2] != 1 || 0xBA != pack[3]) return found;
            int p = 14 + (pack[13] & 7);
            while (p + 9 <= pack.Length && pack[p] == 0 && pack[p + 1] == 0 && pack[p + 2] == 1)
            {
                int end = Math.Min(pack.Length, p + 6 + ((pack[p + 4] << 8) | pack[p + 5]));
                if (pack[p + 3] == id) found.Add((p + 9 + pack[p + 8], end));
                p = end;
            }
            return found;
        }

        static bool Outside(long pts, (long Start, long End) w) =>
            Diff(pts, w.Start) < -Margin || Diff(pts, w.End) > Margin;

        /// <summary>Signed difference of two times on the 33-bit clock.</summary>
        static long Diff(long a, long b) => Mod(a - b + Wrap / 2) - Wrap / 2;

        /// <summary>
        /// Adding Wrap before the second modulo keeps a negative offset result inside [0, Wrap): -5
        /// gives Wrap - 5.
        /// </summary>
        static long Mod(long v) => (v % Wrap + Wrap) % Wrap;

        public static long ReadTs(ReadOnlySpan<byte> b, int at) =>
            ((b[at] >> 1) & 7L) << 30 | (long)b[at + 1] << 22 | ((long)b[at + 2] >> 1) << 15
            | (long)b[at + 3] << 7 | (long)b[at + 4] >> 1;

        public static void WriteTs(Span<byte> b, int at, long v, int prefix)
        {
            b[at] = (byte)(prefix << 4 | (int)((v >> 29) & 0x0E) | 1);
            b[at + 1] = (byte)(v >> 22);
            b[at + 2] = (byte)((v >> 14) & 0xFE | 1);
            b[at + 3] = (byte)(v >> 7);
            b[at + 4] = (byte)((v << 1) & 0xFE | 1);
        }

        public static long ReadScr(ReadOnlySpan<byte> b, int at) =>
            ((b[at] >> 3) & 7L) << 30 | (b[at] & 3L) << 28 | (long)b[at + 1] << 20
            | ((long)b[at + 2] >> 3) << 15 | (b[at + 2] & 3L) << 13 | (long)b[at + 3] << 5 | (long)b[at + 4] >> 3;

        public static void WriteScr(Span<byte> b, int at, long v)
        {
            // The 9-bit SCR extension is read before bytes 4 and 5 are overwritten, because byte 4
            // holds its top two bits.
            int ext = (b[at + 4] & 3) << 7 | b[at + 5] >> 1;
            b[at] = (byte)(0x40 | (int)((v >> 27) & 0x38) | 4 | (int)((v >> 28) & 3));
            b[at + 1] = (byte)(v >> 20);
            b[at + 2] = (byte)((v >> 12) & 0xF8 | 4 | ((v >> 13) & 3));
            b[at + 3] = (byte)(v >> 5);
            b[at + 4] = (byte)((v << 3) & 0xF8 | 4 | ((ext >> 7) & 3));
            b[at + 5] = (byte)((ext << 1) & 0xFE | 1);
        }
    }
}
