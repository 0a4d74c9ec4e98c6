using OpenVideoMenu.Dvd.IO;
using OpenVideoMenu.Dvd.Machine;

namespace OpenVideoMenu.Dvd.Structure;

/// <summary>
/// One DVD opened for reading: its parsed IFO tables and its VOB sectors, whatever holds it (a
/// VIDEO_TS folder, a disc root or drive, an .iso image). Everything above (the VM, the map, the
/// compiler, the rippers) reads the disc only through this object.
/// </summary>
/// <remarks>Reads are serialised, so one disc can be shared between threads.</remarks>
public sealed partial class DvdDisc : IDisposable
{
    private const int SectorSize = 2048;
    private readonly IDvdFileSystem _fs;
    private readonly object _gate = new();
    private readonly Dictionary<string, Stream?> _vobs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, VtsInfo> _titleSets = new();

    /// <summary>Opens the disc at <paramref name="path"/> and reads its VMG and every title set;
    /// a title set that cannot be read becomes a warning.</summary>
    /// <param name="path">A VIDEO_TS folder, the folder or drive holding it, or an .iso image.</param>
    /// <exception cref="DvdFormatException">The path is missing or holds no readable DVD.</exception>
    public DvdDisc(string path)
    {
        SourcePath = Path.GetFullPath(path);
        _fs = OpenFileSystem(SourcePath);
        try
        {
            // IfoReader falls back to VIDEO_TS.BUP when the IFO is missing or damaged.
            Vmg = IfoReader.ReadVmg(_fs, Warnings);
            VolumeLabel = _fs.VolumeLabel;
        }
        catch (DvdFormatException ex)
        {
            _fs.Dispose();
            throw new DvdFormatException($"'{path}' is not a readable DVD: {ex.Message}");
        }
        for (var vtsn = 1; vtsn <= Vmg.TitleSetCount; vtsn++)
        {
            try { _titleSets[vtsn] = IfoReader.ReadVts(_fs, vtsn, Warnings); }
            catch (DvdFormatException ex)
            {
                Warnings.Add(DvdWarningCode.DiscRead, $"Title set {vtsn} could not be read: {ex.Message}");
            }
        }
    }

    /// <summary>The file system for a disc path: a folder or drive, else an image file.</summary>
    internal static IDvdFileSystem OpenFileSystem(string path)
    {
        if (Directory.Exists(path)) return new FolderDvdFileSystem(path);
        if (File.Exists(path)) return new IsoDvdFileSystem(path);
        throw new DvdFormatException($"'{path}' does not exist.");
    }

    /// <summary>The path the disc was opened from, as a full path.</summary>
    public string SourcePath { get; }

    /// <summary>The volume label of an image or a drive; null for a plain folder.</summary>
    public string? VolumeLabel { get; }

    /// <summary>The video manager: first play, the title table and the VMGM menus.</summary>
    public VmgInfo Vmg { get; }

    /// <summary>The title sets that could be read, by number.</summary>
    public IReadOnlyDictionary<int, VtsInfo> TitleSets => _titleSets;

    /// <summary>What went wrong while reading, in the order it happened.</summary>
    public DvdWarnings Warnings { get; } = new();

    // ---- look-ups ----

    /// <summary>A title of the title table by its 1-based number; null when out of range.</summary>
    public TitleSearchEntry? GetTitle(int ttn) => ttn >= 1 && ttn <= Vmg.Titles.Count ? Vmg.Titles[ttn - 1] : null;

    /// <summary>The language units of a menu domain; empty for the other domains or a missing title set.</summary>
    public IReadOnlyList<MenuLanguageUnit> MenuUnits(DvdDomain domain, int vtsn) => domain switch
    {
        DvdDomain.VmgMenu => Vmg.Menus,
        DvdDomain.VtsMenu when _titleSets.TryGetValue(vtsn, out var vts) => vts.Menus,
        _ => [],
    };

    /// <summary>The 0-based unit a player shows: the one in the player's menu language, else the
    /// first; -1 when the domain has none.</summary>
    public int DefaultMenuUnit(DvdDomain domain, int vtsn)
    {
        var units = MenuUnits(domain, vtsn);
        if (units.Count == 0) return -1;
        var i = units.ToList().FindIndex(u => u.Language.Equals(DvdPlayerSettings.Default.MenuLanguage, StringComparison.OrdinalIgnoreCase));
        return Math.Max(i, 0);
    }

    /// <summary>The default language unit of a menu domain, or null.</summary>
    public MenuLanguageUnit? MenuUnit(DvdDomain domain, int vtsn) =>
        DefaultMenuUnit(domain, vtsn) is var i and >= 0 ? MenuUnits(domain, vtsn)[i] : null;

    /// <summary>A program chain of a domain: first play ignores the numbers, menus pick a language
    /// unit (-1 = the default), the title domain uses the title set's title PGCs.</summary>
    /// <returns>The PGC, or null when any number is out of range.</returns>
    public Pgc? GetPgc(DvdDomain domain, int vtsn, int pgcn, int unit = -1)
    {
        if (domain == DvdDomain.FirstPlay) return Vmg.FirstPlay;
        IReadOnlyList<Pgc> pgcs;
        if (domain == DvdDomain.Title)
        {
            if (!_titleSets.TryGetValue(vtsn, out var vts)) return null;
            pgcs = vts.TitlePgcs;
        }
        else
        {
            var units = MenuUnits(domain, vtsn);
            if (unit < 0) unit = DefaultMenuUnit(domain, vtsn);
            if (unit < 0 || unit >= units.Count) return null;
            pgcs = units[unit].Pgcs;
        }
        return pgcn >= 1 && pgcn <= pgcs.Count ? pgcs[pgcn - 1] : null;
    }

    /// <summary>The entry PGC of a menu type in a menu domain's unit (-1 = the default).</summary>
    /// <returns>The 1-based PGC number, or 0 when the unit has no such menu.</returns>
    public int FindMenuPgc(DvdDomain domain, int vtsn, MenuType type, int unit = -1)
    {
        var units = MenuUnits(domain, vtsn);
        if (unit < 0) unit = DefaultMenuUnit(domain, vtsn);
        if (unit < 0 || unit >= units.Count) return 0;
        var pgcs = units[unit].Pgcs;
        for (var i = 0; i < pgcs.Count; i++)
            if (pgcs[i].IsEntry && pgcs[i].MenuType == type) return i + 1;
        return 0;
    }

    /// <summary>The title-set title whose chapter table enters a title PGC; 0 when none does.</summary>
    public int FindVtsTtnForPgc(int vtsn, int pgcn)
    {
        if (!_titleSets.TryGetValue(vtsn, out var vts)) return 0;
        for (var t = 0; t < vts.Ptts.Count; t++)
            if (vts.Ptts[t].Any(p => p.Pgcn == pgcn)) return t + 1;
        return 0;
    }

    /// <summary>The disc-wide title number of a title-set title; 0 when the title table has none.</summary>
    public int FindTtn(int vtsn, int vtsTtn) =>
        Vmg.Titles.FirstOrDefault(t => t.Vtsn == vtsn && t.VtsTtn == vtsTtn)?.TitleNumber ?? 0;

    /// <summary>A chapter (part of title) of a title-set title, or null when out of range.</summary>
    public PttEntry? GetPtt(int vtsn, int vtsTtn, int ptt) =>
        _titleSets.TryGetValue(vtsn, out var vts) && vtsTtn >= 1 && vtsTtn <= vts.Ptts.Count
        && ptt >= 1 && ptt <= vts.Ptts[vtsTtn - 1].Count ? vts.Ptts[vtsTtn - 1][ptt - 1] : null;

    /// <summary>The video attributes a domain's cells are shown with (the title video in the title domain).</summary>
    public VideoAttributes MenuVideo(DvdDomain domain, int vtsn) => domain switch
    {
        DvdDomain.VtsMenu when _titleSets.TryGetValue(vtsn, out var vts) => vts.MenuVideo,
        DvdDomain.Title when _titleSets.TryGetValue(vtsn, out var vts) => vts.TitleVideo,
        _ => Vmg.MenuVideo,
    };

    // ---- sectors ----

    /// <summary>The sectors of one menu cell (from VIDEO_TS.VOB or VTS_nn_0.VOB), for its art and
    /// its highlights; null when the cell or its sectors cannot be read.</summary>
    public byte[]? ReadMenuCell(DvdDomain domain, int vtsn, int pgcn, int cell, int unit) =>
        CellOf(domain, vtsn, pgcn, cell, unit) is { } c ? Read(Vob(domain, vtsn), c.FirstSector, c.LastSector) : null;

    /// <summary>Title sectors of a title set (VTS_nn_1.VOB onwards as one run); null when unreadable.</summary>
    public byte[]? ReadTitleSectors(int vtsn, uint first, uint last) => Read(Vob(DvdDomain.Title, vtsn), first, last);

    /// <summary>Copies title sectors into <paramref name="sink"/> without holding them all in memory.</summary>
    /// <returns>False when the sectors lie outside the title set's VOBs or a read fails.</returns>
    public bool CopyTitleSectors(int vtsn, uint first, uint last, Stream sink)
    {
        var vob = Vob(DvdDomain.Title, vtsn);
        if (vob is null || last < first || ((long)last + 1) * SectorSize > vob.Length) return false;
        const uint chunk = 512;
        for (var at = first; at <= last; at += chunk)
        {
            var data = Read(vob, at, Math.Min(last, at + chunk - 1));
            if (data is null) return false;
            sink.Write(data);
        }
        return true;
    }

    // ---- NAV packs ----

    /// <summary>Every button state a menu cell's NAV packs carry, in playing order.</summary>
    public IReadOnlyList<HighlightInfo> MenuCellHighlights(DvdDomain domain, int vtsn, int pgcn, int cell, int unit) =>
        OnCell(domain, vtsn, pgcn, cell, unit, (s, c, wide) => NavPackReader.ReadCellHighlights(s, c, wide)) ?? [];

    /// <summary>The cell's effective highlight (its first button state), or null when it has none.</summary>
    public HighlightInfo? GetHighlight(DvdDomain domain, int vtsn, int pgcn, int cell, int unit) =>
        OnCell(domain, vtsn, pgcn, cell, unit, (s, c, wide) => NavPackReader.ReadCellHighlight(s, c, wide));

    /// <summary>The prohibited user operations of a title cell, each with the cell time it starts at.</summary>
    public IReadOnlyList<(double At, uint Uops)> TitleCellUops(int vtsn, int pgcn, int cell, int? maxVobus) =>
        OnCell(DvdDomain.Title, vtsn, pgcn, cell, -1, (s, c, _) =>
            NavPackReader.ReadCellUops(s, c, maxVobus ?? 100_000).Select(u => (At: u.Seconds, u.Uops)).ToList()) ?? [];

    private CellPlayback? CellOf(DvdDomain domain, int vtsn, int pgcn, int cell, int unit) =>
        GetPgc(domain, vtsn, pgcn, unit) is { } pgc && cell >= 1 && cell <= pgc.Cells.Count ? pgc.Cells[cell - 1] : null;

    private T? OnCell<T>(DvdDomain domain, int vtsn, int pgcn, int cell, int unit, Func<Stream, CellPlayback, bool, T?> read)
        where T : class
    {
        if (CellOf(domain, vtsn, pgcn, cell, unit) is not { } c || Vob(domain, vtsn) is not { } vob) return null;
        lock (_gate)
        {
            try { return read(vob, c, MenuVideo(domain, vtsn).IsWide); }
            catch (IOException) { return null; }
        }
    }

    /// <summary>The VOB a domain's sectors count from, opened once; null when the disc lacks it.</summary>
    private Stream? Vob(DvdDomain domain, int vtsn)
    {
        var name = domain switch
        {
            DvdDomain.FirstPlay or DvdDomain.VmgMenu => "VIDEO_TS.VOB",
            DvdDomain.VtsMenu => $"VTS_{vtsn:00}_0.VOB",
            _ => $"VTS_{vtsn:00}_1.VOB",
        };
        lock (_gate)
        {
            if (_vobs.TryGetValue(name, out var open)) return open;
            try
            {
                if (domain != DvdDomain.Title) open = _fs.FileExists($@"\VIDEO_TS\{name}") ? _fs.OpenRead($@"\VIDEO_TS\{name}") : null;
                else
                {
                    var parts = new List<Stream>();
                    for (var i = 1; i <= 9 && _fs.FileExists($@"\VIDEO_TS\VTS_{vtsn:00}_{i}.VOB"); i++)
                        parts.Add(_fs.OpenRead($@"\VIDEO_TS\VTS_{vtsn:00}_{i}.VOB"));
                    open = parts.Count > 0 ? new VobSetStream(parts) : null;
                }
            }
            catch (IOException ex)
            {
                Warnings.Add(DvdWarningCode.DiscRead, $"{name} could not be opened: {ex.Message}");
                open = null;
            }
            return _vobs[name] = open;
        }
    }

    private byte[]? Read(Stream? vob, uint first, uint last)
    {
        if (vob is null || last < first) return null;
        var start = (long)first * SectorSize;
        var length = ((long)last - first + 1) * SectorSize;
        if (start + length > vob.Length || length > Array.MaxLength) return null;
        var data = new byte[length];
        lock (_gate)
        {
            try
            {
                vob.Position = start;
                vob.ReadExactly(data);
                return data;
            }
            catch (IOException) { return null; }
        }
    }

    /// <summary>Closes the VOBs and the image.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            foreach (var s in _vobs.Values) s?.Dispose();
            _vobs.Clear();
            _fs.Dispose();
        }
    }
}
