namespace OpenVideoMenu.Dvd.Structure;

/// <summary>
/// The disc as a player scanning into title sectors sees it: the SPRM 4-7 position (title, title
/// in the set, title PGC, chapter) a player reports at a sector, and the player settings that go
/// with it. The compiler uses it to check that a position it compiled for a media file is what a
/// player shows there, and pins the position where a reset makes it so.
/// </summary>
public sealed partial class DvdDisc
{
    private int _scanVts;
    private byte _audio;
    private byte _subpicture = 62;
    private readonly Dictionary<(int Vts, uint Vobu), ushort[]> _pinned = new();
    private readonly Dictionary<(int Vts, uint Cell), List<uint>> _vobuStarts = new();

    /// <summary>The scanning player's parental level (SPRM 13).</summary>
    public int ParentalLevel { get; set; } = 15;

    /// <summary>The scanning player's audio stream (SPRM 1).</summary>
    public byte AudioStream() => _audio;

    /// <summary>Sets the scanning player's audio stream (SPRM 1).</summary>
    public void AudioStream(byte stream) => _audio = stream;

    /// <summary>The scanning player's sub-picture stream (SPRM 2; 62 = none).</summary>
    public byte SubpictureStream() => _subpicture;

    /// <summary>Sets the scanning player's sub-picture stream (SPRM 2).</summary>
    public void SubpictureStream(byte stream) => _subpicture = stream;

    /// <summary>The first sector of the VOBU holding a title sector, the unit a player scans to.</summary>
    /// <returns>The VOBU's start; the sector itself when no title cell holds it.</returns>
    public uint SmallestVobu(uint sector)
    {
        var vts = ScanVts(sector);
        if (CellHolding(vts, sector) is not { } cell) return sector;
        var starts = VobuStarts(vts, cell);
        var i = starts.FindLastIndex(s => s <= sector);
        return i < 0 ? cell.FirstSector : starts[i];
    }

    /// <summary>The position a player reports at a title sector: pinned by a reset, else the first
    /// title (in title order) whose chapters play the sector.</summary>
    public DvdScanInfo ScanningInformation(uint sector)
    {
        var vts = ScanVts(sector);
        return new DvdScanInfo(_pinned.TryGetValue((vts, SmallestVobu(sector)), out var pin) ? pin : Scan(vts, sector, null, false));
    }

    /// <summary>Forgets a pinned position, so the sector reports the title a scan finds again.</summary>
    /// <param name="ttn">The title the sector now reports.</param>
    public void PositionResetParental(uint sector, out int ttn)
    {
        var vts = ScanVts(sector);
        _pinned.Remove((vts, SmallestVobu(sector)));
        ttn = Scan(vts, sector, null, false)[0];
    }

    /// <summary>Positions the player at a sector as part of title <paramref name="ttn"/>, pinning
    /// the SPRM 4-7 that gives when the title plays the sector.</summary>
    /// <param name="icQuirks">Read the chapter table as some players do: the last entry in table order
    /// that starts at or before the sector's program, rather than the latest start.</param>
    /// <param name="ttn">The title; 0 for a PGC no title enters (the sector's own title set is kept).</param>
    /// <param name="ptt">The chapter the player is then in; 0 when no chapter of the title plays the sector.</param>
    public void PositionResetS4to7(uint sector, int ttn, bool icQuirks, out int ptt)
    {
        ptt = 0;
        var vtsn = GetTitle(ttn)?.Vtsn ?? ScanVts(sector);
        _scanVts = vtsn;
        var position = Scan(vtsn, sector, ttn, icQuirks);
        if (position[2] == 0) return;
        _pinned[(vtsn, SmallestVobu(sector))] = position;
        ptt = position[3];
    }

    /// <summary>The title set scanned: the current one when it plays the sector, else the first that does.</summary>
    private int ScanVts(uint sector)
    {
        if (_scanVts > 0 && CellHolding(_scanVts, sector) is not null) return _scanVts;
        foreach (var vtsn in _titleSets.Keys.Order())
            if (CellHolding(vtsn, sector) is not null) return _scanVts = vtsn;
        return _scanVts;
    }

    private CellPlayback? CellHolding(int vtsn, uint sector) =>
        _titleSets.TryGetValue(vtsn, out var vts)
            ? vts.TitlePgcs.SelectMany(p => p.Cells).FirstOrDefault(c => c.FirstSector <= sector && sector <= c.LastSector)
            : null;

    /// <summary>SPRM 4-7 for a sector among the titles of a title set (or only title <paramref name="onlyTtn"/>).
    /// A sector no chapter of those titles plays keeps the title (when one is given) and reports
    /// only the PGC that holds it.</summary>
    private ushort[] Scan(int vtsn, uint sector, int? onlyTtn, bool icQuirks)
    {
        if (!_titleSets.TryGetValue(vtsn, out var vts)) return new ushort[4];
        int Holds(Pgc pgc) => pgc.Cells.ToList().FindIndex(c => c.FirstSector <= sector && sector <= c.LastSector) + 1;
        foreach (var t in Vmg.Titles.Where(t => t.Vtsn == vtsn && (onlyTtn is null || t.TitleNumber == onlyTtn)))
        {
            if (t.VtsTtn < 1 || t.VtsTtn > vts.Ptts.Count) continue;
            var ptts = vts.Ptts[t.VtsTtn - 1];
            foreach (var pgcn in ptts.Select(p => p.Pgcn).Distinct())
            {
                var cell = pgcn >= 1 && pgcn <= vts.TitlePgcs.Count ? Holds(vts.TitlePgcs[pgcn - 1]) : 0;
                if (cell == 0) continue;
                var pgn = vts.TitlePgcs[pgcn - 1].ProgramOfCell(cell);
                // The chapter whose program starts latest at or before the sector's program; with
                // the quirk, the last such entry in table order, as players that read the table
                // straight through report it (they differ on repeated or unordered entries).
                var ptt = 0;
                for (var i = 0; i < ptts.Count; i++)
                    if (ptts[i].Pgcn == pgcn && ptts[i].Pgn <= pgn && (icQuirks || ptt == 0 || ptts[i].Pgn > ptts[ptt - 1].Pgn))
                        ptt = i + 1;
                return [(ushort)t.TitleNumber, (ushort)t.VtsTtn, (ushort)pgcn, (ushort)ptt];
            }
        }
        var holder = vts.TitlePgcs.FindIndex(p => Holds(p) > 0) + 1;
        var title = onlyTtn is { } ttn ? GetTitle(ttn) : null;
        return holder == 0 ? new ushort[4] : [(ushort)(title?.TitleNumber ?? 0), (ushort)(title?.VtsTtn ?? 0), (ushort)holder, 0];
    }

    /// <summary>The VOBU starts of a title cell, followed along its NAV packs' next pointers.</summary>
    private List<uint> VobuStarts(int vtsn, CellPlayback cell)
    {
        if (_vobuStarts.TryGetValue((vtsn, cell.FirstSector), out var known)) return known;
        var starts = new List<uint>();
        var sector = cell.FirstSector;
        while (starts.Count < 100_000 && ReadTitleSectors(vtsn, sector, sector) is { } pack)
        {
            starts.Add(sector);
            var next = NavPackReader.NextVobuOffset(pack);
            if (sector >= cell.LastVobuStartSector || next == 0 || sector + next + 1 > cell.LastSector) break;
            sector += next + 1;
        }
        return _vobuStarts[(vtsn, cell.FirstSector)] = starts;
    }
}
