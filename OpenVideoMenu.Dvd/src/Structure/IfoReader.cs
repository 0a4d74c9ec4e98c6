/*
 * Reads the DVD-Video navigation files (the video manager IFO and each title set IFO) into plain
 * object models: program chains with their commands, cells, program maps and palettes, plus the
 * title search table, chapter tables and stream attributes. ReadIfoBytes loads the raw file,
 * falling back to the BUP copy, and every field read then goes through BeReader, whose bounds
 * check turns truncation into a DvdFormatException. ReadVmg and ReadVts wrap each table in
 * TryParse, so one bad table becomes a warning and leaves its list partly filled while later
 * tables still parse. ParsePgc is shared by the first-play, title and menu tables; the table
 * parsers set the entry flags afterwards.
 */
using System.Text;
using OpenVideoMenu.Dvd.IO;

namespace OpenVideoMenu.Dvd.Structure;

public sealed class CellPlayback
{
    public int BlockMode { get; init; }
    public int BlockType { get; init; }
    public byte StillTime { get; init; }
    public int CellCommandNumber { get; init; }

    /// <summary>Cell playback duration.</summary>
    public TimeSpan Duration { get; init; }

    public uint FirstSector { get; init; }
    public uint LastVobuStartSector { get; init; }
    public uint LastSector { get; init; }

    /// <summary>
    /// Block type 1 marks an angle block; a cell counts as one only when it is also in a block mode
    /// other than Normal.
    /// </summary>
    public bool IsAngleBlock => BlockType == 1 && BlockMode != (int)CellBlockMode.Normal;
}

public sealed class Pgc
{
    public int ProgramCount { get; init; }
    public int CellCount { get; init; }
    public TimeSpan Duration { get; init; }
    public uint ProhibitedUserOps { get; init; }
    public int NextPgc { get; init; }
    public int PrevPgc { get; init; }
    public int GoUpPgc { get; init; }
    public byte StillTime { get; init; }
    public byte PlaybackMode { get; init; }
    public IReadOnlyList<byte[]> PreCommands { get; init; } = Array.Empty<byte[]>();
    public IReadOnlyList<byte[]> PostCommands { get; init; } = Array.Empty<byte[]>();
    public IReadOnlyList<byte[]> CellCommands { get; init; } = Array.Empty<byte[]>();
    public IReadOnlyList<int> ProgramMap { get; init; } = Array.Empty<int>();
    public IReadOnlyList<CellPlayback> Cells { get; init; } = Array.Empty<CellPlayback>();
    public IReadOnlyList<uint> Palette { get; init; } = Array.Empty<uint>();
    /// <summary>
    /// These three are set by the table parsers after ParsePgc returns; VtsTitleNumber is only
    /// filled for VTS title PGCs and stays 0 for menus.
    /// </summary>
    public bool IsEntry { get; internal set; }
    public MenuType MenuType { get; internal set; }   // valid only when IsEntry
    public int VtsTitleNumber { get; internal set; }

    /// <summary>Byte offset of the PGC within the IFO.</summary>
    public int IfoOffset { get; init; }

    /// <summary>
    /// Returns the last program whose entry cell is at or before the given cell, which assumes the
    /// map is ascending; with map [1,3,6], cell 4 gives program 2. An empty map or a cell before
    /// the first entry yields program 1.
    /// </summary>
    public int ProgramOfCell(int cell)
    {
        int pgn = 1;
        for (int i = 0; i < ProgramMap.Count; i++)
            if (ProgramMap[i] <= cell) pgn = i + 1;
        return pgn;
    }

    /// <summary>
    /// Sums the durations of every cell before the program's entry cell; with map [1,4], program 2
    /// sums cells 1 to 3. An out-of-range program number gives zero.
    /// </summary>
    public TimeSpan ProgramStart(int pgn)
    {
        if (pgn < 1 || pgn > ProgramMap.Count) return TimeSpan.Zero;
        int cell = ProgramMap[pgn - 1];
        TimeSpan t = TimeSpan.Zero;
        // The Cells.Count bound keeps a map entry that points past the parsed cells from indexing
        // out of range.
        for (int i = 1; i < cell && i <= Cells.Count; i++)
        {
            var c = Cells[i - 1];
            // Within an angle block only the First-mode cell is counted, so the parallel angle
            // cells do not add their length more than once.
            if (c.IsAngleBlock && c.BlockMode != (int)CellBlockMode.First) continue;
            t += c.Duration;
        }
        return t;
    }
}

public sealed class MenuLanguageUnit
{
    public string Language { get; init; } = "";
    public List<Pgc> Pgcs { get; } = new();
}

public sealed class TitleSearchEntry
{
    public int TitleNumber { get; init; }
    public byte PlaybackType { get; init; }
    public int AngleCount { get; init; }
    public int ChapterCount { get; init; }
    public int Vtsn { get; init; }
    public int VtsTtn { get; init; }
}

/// <summary>
/// One chapter: the PGC number and the program number inside that PGC, each read as a 16-bit field.
/// </summary>
public readonly record struct PttEntry(int Pgcn, int Pgn);

public sealed class VmgInfo
{
    public int TitleSetCount { get; init; }
    public Pgc? FirstPlay { get; init; }
    public List<TitleSearchEntry> Titles { get; } = new();
    public List<MenuLanguageUnit> Menus { get; } = new();
    public VideoAttributes MenuVideo { get; init; } = new();
}

public sealed class VtsInfo
{
    public int Vtsn { get; init; }
    public List<MenuLanguageUnit> Menus { get; } = new();
    public List<Pgc> TitlePgcs { get; } = new();
    /// <summary>
    /// One chapter list per VTS title, in the order of the chapter table's title offsets.
    /// </summary>
    public List<List<PttEntry>> Ptts { get; } = new();
    public VideoAttributes MenuVideo { get; init; } = new();
    public VideoAttributes TitleVideo { get; init; } = new();
    public List<AudioStreamInfo> Audio { get; } = new();
    public List<SubpictureStreamInfo> Subpictures { get; } = new();
}

public sealed class DvdFormatException : Exception
{
    public DvdFormatException(string message) : base(message) { }
}

/// <summary>Bounds-checked big-endian field access — every read goes through it.</summary>
internal readonly struct BeReader
{
    private readonly byte[] _b;
    public BeReader(byte[] bytes) => _b = bytes;
    public int Length => _b.Length;

    /// <summary>
    /// Every read checks its full span first, so a truncated table raises DvdFormatException, which
    /// TryParse turns into a warning.
    /// </summary>
    private void Check(int off, int len)
    {
        if (off < 0 || off + len > _b.Length)
            throw new DvdFormatException($"Read of {len} bytes at 0x{off:X} is outside the buffer (size 0x{_b.Length:X}).");
    }
    public byte U8(int off) { Check(off, 1); return _b[off]; }
    public ushort U16(int off) { Check(off, 2); return (ushort)((_b[off] << 8) | _b[off + 1]); }
    public uint U32(int off) { Check(off, 4); return ((uint)_b[off] << 24) | ((uint)_b[off + 1] << 16) | ((uint)_b[off + 2] << 8) | _b[off + 3]; }
    public byte[] Bytes(int off, int len) { Check(off, len); var r = new byte[len]; Array.Copy(_b, off, r, 0, len); return r; }
    /// <summary>
    /// Non-throwing variant used by loops that should stop at the buffer end and keep what they
    /// already read.
    /// </summary>
    public bool InRange(int off, int len) => off >= 0 && off + len <= _b.Length;
}

public static class IfoReader
{
    /// <summary>
    /// Parses VIDEO_TS.IFO. Corrupt/truncated tables are recorded as warnings
    /// (DiscRead) and the corresponding list is left incomplete — the caller
    /// still sees the successfully parsed parts (first-play PGC, title search table).
    /// </summary>
    public static VmgInfo ReadVmg(IDvdFileSystem fs, DvdWarnings? warnings = null)
    {
        byte[] data = ReadIfoBytes(fs, "VIDEO_TS", "DVDVIDEO-VMG");
        var r = new BeReader(data);

        // ReadIfoBytes guarantees at least 1024 bytes, so the header reads here (up to 0x101)
        // cannot fail; only the first-play PGC needs TryParse.
        var vmg = new VmgInfo
        {
            TitleSetCount = r.U16(0x3E),
            FirstPlay = TryParse(() =>
            {
                // Unlike the tables below, this pointer is a byte offset; 0, or a value that
                // becomes negative when cast, means no first-play PGC.
                int fp = (int)r.U32(0x84);
                return fp > 0 ? ParsePgc(r, fp) : null;
            }, "first-play PGC", warnings),
            MenuVideo = VideoAttributes.Parse(r.U8(0x100), r.U8(0x101)),
        };

        // Table pointers are sector numbers, so they are multiplied by the 2048-byte sector size;
        // 0 means the table is absent.
        int ttSrpt = (int)r.U32(0xC4) * 2048;
        if (ttSrpt > 0)
        {
            TryParse(() =>
            {
                ushort n = r.U16(ttSrpt);
                for (int i = 0; i < n; i++)
                {
                    // Entries follow an 8-byte table header and are 12 bytes each; a truncated
                    // entry ends the loop but keeps the titles read so far, numbered by position
                    // from 1.
                    int e = ttSrpt + 8 + i * 12;
                    if (!r.InRange(e, 12)) break;
                    vmg.Titles.Add(new TitleSearchEntry
                    {
                        TitleNumber = i + 1,
                        PlaybackType = r.U8(e),
                        AngleCount = r.U8(e + 1),
                        ChapterCount = r.U16(e + 2),
                        Vtsn = r.U8(e + 6),
                        VtsTtn = r.U8(e + 7),
                    });
                }
                // The value only satisfies TryParse's signature and is discarded.
                return true;
            }, "title search table", warnings);
        }

        int pgciUt = (int)r.U32(0xC8) * 2048;
        if (pgciUt > 0) TryParse(() => { ParsePgciUt(r, pgciUt, vmg.Menus); return true; }, "VMGM menu table", warnings);

        return vmg;
    }

    /// <summary>Parses VTS_nn_0.IFO — the graceful-failure rules are the same as for VIDEO_TS.IFO.</summary>
    public static VtsInfo ReadVts(IDvdFileSystem fs, int vtsn, DvdWarnings? warnings = null)
    {
        byte[] data = ReadIfoBytes(fs, $"VTS_{vtsn:00}_0", "DVDVIDEO-VTS");
        var r = new BeReader(data);

        var vts = new VtsInfo
        {
            Vtsn = vtsn,
            MenuVideo = VideoAttributes.Parse(r.U8(0x100), r.U8(0x101)),
            TitleVideo = VideoAttributes.Parse(r.U8(0x200), r.U8(0x201)),
        };

        TryParse(() =>
        {
            // Audio attributes are 8-byte entries from 0x204, capped at 8. The coding sits in the
            // top 3 bits of the first byte, and the channel count is the low 3 bits of the second
            // byte plus one, so 0x05 gives 6 channels.
            int nAudio = Math.Min((int)r.U16(0x202), 8);
            for (int i = 0; i < nAudio; i++)
            {
                int off = 0x204 + i * 8;
                int coding = (r.U8(off) >> 5) & 0x07;
                string format = coding switch { 0 => "AC3", 2 => "MPEG1", 3 => "MPEG2", 4 => "LPCM", 6 => "DTS", _ => "Unknown" };
                vts.Audio.Add(new AudioStreamInfo(i, LangCode(r, off + 2), format, (r.U8(off + 1) & 0x07) + 1));
            }

            // Subpicture attributes are 6-byte entries from 0x256, capped at 32, with the language
            // code 2 bytes into each.
            int nSp = Math.Min((int)r.U16(0x254), 32);
            for (int i = 0; i < nSp; i++)
                vts.Subpictures.Add(new SubpictureStreamInfo(i, LangCode(r, 0x256 + i * 6 + 2)));
            return true;
        }, $"VTS {vtsn} stream attributes", warnings);

        int ptt = (int)r.U32(0xC8) * 2048;
        if (ptt > 0)
        {
            TryParse(() =>
            {
                ushort nTitles = r.U16(ptt);
                // The end field is the table's last byte, relative to its start, so the last
                // title's limit adds one.
                int end = (int)r.U32(ptt + 4);
                var offs = new int[nTitles];
                for (int i = 0; i < nTitles; i++) offs[i] = (int)r.U32(ptt + 8 + i * 4);

                for (int t = 0; t < nTitles; t++)
                {
                    int start = ptt + offs[t];
                    // Each title's 4-byte chapter entries run up to the next title's offset. With
                    // offsets 0x10 and 0x1C and end 0x27, each title gets three entries.
                    int limit = t + 1 < nTitles ? ptt + offs[t + 1] : ptt + end + 1;
                    var list = new List<PttEntry>();
                    for (int off = start; off + 4 <= limit && r.InRange(off, 4); off += 4)
                        list.Add(new PttEntry(r.U16(off), r.U16(off + 2)));
                    vts.Ptts.Add(list);
                }
                return true;
            }, $"VTS {vtsn} chapter table", warnings);
        }

        int pgcit = (int)r.U32(0xCC) * 2048;
        if (pgcit > 0)
        {
            TryParse(() =>
            {
                ushort n = r.U16(pgcit);
                for (int i = 0; i < n; i++)
                {
                    int e = pgcit + 8 + i * 8;
                    byte status = r.U8(e);
                    // Entry offsets are relative to the table start. The status high bit is the
                    // entry flag and its low 7 bits the VTS title number. A PGC that fails to
                    // parse aborts the rest but keeps earlier ones.
                    int off = pgcit + (int)r.U32(e + 4);
                    var pgc = ParsePgc(r, off);
                    pgc.IsEntry = (status & 0x80) != 0;
                    pgc.VtsTitleNumber = status & 0x7F;
                    vts.TitlePgcs.Add(pgc);
                }
                return true;
            }, $"VTS {vtsn} title PGC table", warnings);
        }

        int pgciUt = (int)r.U32(0xD0) * 2048;
        if (pgciUt > 0) TryParse(() => { ParsePgciUt(r, pgciUt, vts.Menus); return true; }, $"VTSM {vtsn} menu table", warnings);

        return vts;
    }

    /// <summary>File-system failures and internal structure errors alike count as IFO read failures.</summary>
    private static T? TryParse<T>(Func<T?> parse, string what, DvdWarnings? warnings)
    {
        // Only these three exception types are caught; any other propagates to the caller. On
        // failure the result is default, which is null for PGCs and false for the bool-returning
        // table lambdas.
        try { return parse(); }
        catch (Exception ex) when (ex is DvdFormatException or ArgumentException or IndexOutOfRangeException)
        {
            warnings?.Add(DvdWarningCode.DiscRead, $"Could not parse {what}: {ex.Message}");
            return default;
        }
    }

    /// <summary>
    /// Accepts only two lowercase ASCII letters; anything else, including zero bytes, gives an
    /// empty string.
    /// </summary>
    private static string LangCode(BeReader r, int off)
    {
        byte a = r.U8(off), b = r.U8(off + 1);
        return a < 'a' || a > 'z' || b < 'a' || b > 'z' ? "" : new string(new[] { (char)a, (char)b });
    }

    /// <summary>Tries IFO first, then BUP.</summary>
    internal static byte[] ReadIfoBytes(IDvdFileSystem fs, string baseName, string magic)
    {
        Exception? last = null;
        foreach (var ext in new[] { "IFO", "BUP" })
        {
            string path = $@"\VIDEO_TS\{baseName}.{ext}";
            try
            {
                // A missing file is skipped without recording an error, so if both are absent the
                // message falls back to "file not found".
                if (!fs.FileExists(path)) continue;
                using var src = fs.OpenRead(path);
                using var ms = new MemoryStream();
                src.CopyTo(ms);
                var bytes = ms.ToArray();
                // A file counts only if it has at least 1024 bytes and its first 12 bytes match
                // the magic; this is the length the header reads in ReadVmg and ReadVts rely on.
                if (bytes.Length >= 1024 && Encoding.ASCII.GetString(bytes, 0, 12) == magic)
                    return bytes;
                last = new DvdFormatException($"{path} does not start with {magic}.");
            }
            catch (Exception ex) { last = ex; }
        }
        // Reports the error from the last file tried. A format error is rethrown as is; any other
        // exception is wrapped with its message.
        throw last as DvdFormatException ?? new DvdFormatException($"{baseName}.IFO could not be read: " + (last?.Message ?? "file not found"));
    }

    /// <summary>
    /// Language units are 8-byte entries after an 8-byte header, holding a language code and an
    /// offset relative to the unit table. Each unit's PGC offsets are relative to that unit's own
    /// table. A unit is added only once all its PGCs parse.
    /// </summary>
    private static void ParsePgciUt(BeReader r, int ut, List<MenuLanguageUnit> into)
    {
        ushort nLu = r.U16(ut);
        for (int i = 0; i < nLu; i++)
        {
            int e = ut + 8 + i * 8;
            string lang = LangCode(r, e);
            int table = ut + (int)r.U32(e + 4);

            var unit = new MenuLanguageUnit { Language = lang };
            ushort n = r.U16(table);
            for (int j = 0; j < n; j++)
            {
                int ee = table + 8 + j * 8;
                byte status = r.U8(ee);
                var pgc = ParsePgc(r, table + (int)r.U32(ee + 4));
                pgc.IsEntry = (status & 0x80) != 0;
                // Menu type is taken from the low 4 bits of the status only for entry PGCs; others
                // get None.
                pgc.MenuType = pgc.IsEntry ? (MenuType)(status & 0x0F) : MenuType.None;
                unit.Pgcs.Add(pgc);
            }
            into.Add(unit);
        }
    }

    // ---- PGC parsing ----

    internal static Pgc ParsePgc(BeReader r, int off)
    {
        // Counts sit at +2 and +3. The three table offsets at 0xE4–0xE8 are relative to the PGC
        // start, and 0 means that table is absent.
        int nProgs = r.U8(off + 2);
        int nCells = r.U8(off + 3);
        int cmdsOff = r.U16(off + 0xE4);
        int mapOff = r.U16(off + 0xE6);
        int cellsOff = r.U16(off + 0xE8);

        var pre = new List<byte[]>();
        var post = new List<byte[]>();
        var cell = new List<byte[]>();
        if (cmdsOff != 0)
        {
            int p = off + cmdsOff;
            // The three command lists share a cap of 128, each count being reduced by the earlier
            // ones: 100 pre and 50 post leave 28 post and 0 cell commands. Commands are 8 bytes
            // each, packed after an 8-byte header.
            int nPre = Math.Min((int)r.U16(p), 128);
            int nPost = Math.Min(r.U16(p + 2), 128 - nPre);
            int nCellCmd = Math.Min(r.U16(p + 4), 128 - nPre - nPost);
            int o = p + 8;
            for (int i = 0; i < nPre && r.InRange(o, 8); i++, o += 8) pre.Add(r.Bytes(o, 8));
            for (int i = 0; i < nPost && r.InRange(o, 8); i++, o += 8) post.Add(r.Bytes(o, 8));
            for (int i = 0; i < nCellCmd && r.InRange(o, 8); i++, o += 8) cell.Add(r.Bytes(o, 8));
        }

        var map = new List<int>();
        if (mapOff != 0)
            for (int i = 0; i < nProgs; i++) map.Add(r.U8(off + mapOff + i));

        var cells = new List<CellPlayback>();
        if (cellsOff != 0)
        {
            for (int i = 0; i < nCells; i++)
            {
                // Cell entries are 24 bytes. The first byte holds the block mode in bits 7–6 and
                // the block type in bits 5–4.
                int c = off + cellsOff + i * 24;
                if (!r.InRange(c, 24)) break;
                byte blk = r.U8(c);
                cells.Add(new CellPlayback
                {
                    BlockMode = (blk >> 6) & 3,
                    BlockType = (blk >> 4) & 3,
                    StillTime = r.U8(c + 2),
                    CellCommandNumber = r.U8(c + 3),
                    Duration = BcdTime(r, c + 4),
                    FirstSector = r.U32(c + 8),
                    LastVobuStartSector = r.U32(c + 16),
                    LastSector = r.U32(c + 20),
                });
            }
        }

        // Sixteen 4-byte palette entries start at 0xA4.
        var palette = new List<uint>(16);
        for (int i = 0; i < 16; i++) palette.Add(r.U32(off + 0xA4 + i * 4));

        // CellCount is the number of cells actually read, which can be below the header count if
        // the table was cut short, while ProgramCount keeps the header value.
        return new Pgc
        {
            IfoOffset = off,
            ProgramCount = nProgs,
            CellCount = cells.Count,
            Duration = BcdTime(r, off + 4),
            ProhibitedUserOps = r.U32(off + 8),
            NextPgc = r.U16(off + 0x9C),
            PrevPgc = r.U16(off + 0x9E),
            GoUpPgc = r.U16(off + 0xA0),
            StillTime = r.U8(off + 0xA2),
            PlaybackMode = r.U8(off + 0xA3),
            PreCommands = pre,
            PostCommands = post,
            CellCommands = cell,
            ProgramMap = map,
            Cells = cells,
            Palette = palette,
        };
    }

    /// <summary>
    /// Packed two-digit BCD, e.g. 0x59 gives 59; nibbles above 9 are not rejected.
    /// </summary>
    private static int Bcd(byte b) => (b >> 4) * 10 + (b & 0x0F);

    /// <summary>BCD hours/min/sec + frame rate flag (bits 7-6 of byte 3: 1 = 25 fps, else 29.97).</summary>
    internal static TimeSpan BcdTime(BeReader r, int off)
    {
        int h = Bcd(r.U8(off)), m = Bcd(r.U8(off + 1)), s = Bcd(r.U8(off + 2));
        byte f = r.U8(off + 3);
        double fps = (f >> 6) == 1 ? 25.0 : 29.97;
        // Frames are the low 6 bits in BCD. For a byte 0xD5, bits 7–6 are 3, giving 29.97 fps, and
        // 15 frames, about 0.5 s.
        int frames = Bcd((byte)(f & 0x3F));
        // An invalid minute or second yields zero instead of throwing; hours are not
        // range-checked.
        if (m > 59 || s > 59) return TimeSpan.Zero;
        return new TimeSpan(h, m, s) + TimeSpan.FromSeconds(frames / fps);
    }
}
