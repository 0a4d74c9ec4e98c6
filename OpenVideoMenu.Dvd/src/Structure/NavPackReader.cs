namespace OpenVideoMenu.Dvd.Structure;

/// <summary>
/// Reads a cell's highlight data from the PCI of its NAV packs by walking the
/// VOBU chain. The reader seeks to each VOBU; it doesn't scan the file.
/// </summary>
public static class NavPackReader
{
    private const int SectorSize = 2048;

    /// <summary>
    /// The cell's effective highlight: the first PCI in its chain that yields one,
    /// timed against the cell's first VOBU.
    /// </summary>
    public static HighlightInfo? ReadCellHighlight(Stream vob, CellPlayback cell,
        bool wideMenu, int maxVobus = 400)
    {
        // The chain starts at the cell's first sector and follows each DSI's next pointer;
        // maxVobus bounds the walk in case the pointers loop.
        var sector = cell.FirstSector;
        var buf = new byte[SectorSize];
        uint? cellStartPtm = null; // the cell's first VOBU — when the chain's clock starts
        for (var i = 0; i < maxVobus; i++)
        {
            if (!ReadSector(vob, sector, buf)) return null;
            if (TryLocatePci(buf, out var pci))
            {
                // The PTM of the first PCI found is kept, so every later highlight time is
                // measured from the cell's start.
                cellStartPtm ??= ReadU32(buf, pci + 12);
                var found = ParseHighlight(buf, pci, wideMenu, sector, cellStartPtm.Value);
                if (found != null) return found;
            }
            // The last VOBU of the cell has been read, so nothing further belongs to this cell.
            if (sector >= cell.LastVobuStartSector) return null;
            if (!TryReadVobuEnd(buf, out var next) || next == 0) return null;
            // Example: a VOBU at sector 1000 with a value of 49 leads to the next VOBU at sector
            // 1050.
            var n = sector + next + 1;
            // A next-pointer that wraps or points past the cell's own end is a dead
            // link; following it would read into the next cell.
            if (n <= sector || n > cell.LastSector) return null;
            sector = n;
        }
        return null;
    }

    /// <summary>Each VOBU's two-bit highlight status, along the chain.</summary>
    public static List<int> HighlightStatuses(Stream vob, CellPlayback cell, int maxVobus = 2000)
    {
        var list = new List<int>();
        var sector = cell.FirstSector;
        var buf = new byte[SectorSize];
        for (var i = 0; i < maxVobus; i++)
        {
            if (!ReadSector(vob, sector, buf)) break;
            // The highlight status is the low two bits of the 16-bit word at PCI offset 96.
            if (TryLocatePci(buf, out var pci)) list.Add((buf[pci + 96] << 8 | buf[pci + 97]) & 0b11);
            if (sector >= cell.LastVobuStartSector || !TryReadVobuEnd(buf, out var next) || next == 0) break;
            var n = sector + next + 1;
            // Don't chase a next-pointer past the cell's own end (a dead link, as above).
            if (n <= sector || n > cell.LastSector) break;
            sector = n;
        }
        return list;
    }

    /// <summary>
    /// Every button state in a cell's VOBU chain: each PCI whose highlight status is
    /// 1 or 3 and that carries buttons, in chain order, timed against the cell's
    /// first VOBU.
    /// </summary>
    public static List<HighlightInfo> ReadCellHighlights(Stream vob, CellPlayback cell,
        bool wide, int maxVobus = 100_000)
    {
        var list = new List<HighlightInfo>();
        var sector = cell.FirstSector;
        var buf = new byte[SectorSize];
        uint? cellStartPtm = null; // the cell's first VOBU — when its clock starts
        for (var i = 0; i < maxVobus; i++)
        {
            if (!ReadSector(vob, sector, buf)) break;
            if (TryLocatePci(buf, out var pci))
            {
                cellStartPtm ??= ReadU32(buf, pci + 12);
                var status = (buf[pci + 96] << 8 | buf[pci + 97]) & 0b11;
                // Only PCIs that bring highlight information of their own are taken.
                if (status is 1 or 3)
                {
                    var h = ParseHighlight(buf, pci, wide, sector, cellStartPtm!.Value);
                    // A highlight without buttons would put nothing on the timeline.
                    if (h?.Buttons is { Count: > 0 }) list.Add(h);
                }
            }
            if (sector >= cell.LastVobuStartSector || !TryReadVobuEnd(buf, out var next) || next == 0) break;
            var n = sector + next + 1;
            // Dead link past the cell's own end: stop, same as ReadCellHighlight.
            if (n <= sector || n > cell.LastSector) break;
            sector = n;
        }
        return list;
    }

    /// <summary>
    /// The chain's user-operation masks, each with the cell time it begins at.
    /// One entry per change.
    /// </summary>
    public static List<(double Seconds, uint Uops)> ReadCellUops(Stream vob, CellPlayback cell,
        int maxVobus = 100_000)
    {
        var list = new List<(double Seconds, uint Uops)>();
        var sector = cell.FirstSector;
        var buf = new byte[SectorSize];
        uint? cellStartPtm = null;
        for (var i = 0; i < maxVobus; i++)
        {
            if (!ReadSector(vob, sector, buf)) break;
            if (TryLocatePci(buf, out var pci))
            {
                var vobPtm = ReadU32(buf, pci + 12); // this VOBU's own start
                cellStartPtm ??= vobPtm;
                var uops = ReadU32(buf, pci + 8);
                // Only changes are recorded, so a run of VOBUs with the same mask yields one
                // entry.
                if (list.Count == 0 || list[^1].Uops != uops)
                    list.Add((Math.Round((vobPtm - cellStartPtm.Value) / 90_000.0, 3), uops));
            }
            if (sector >= cell.LastVobuStartSector || !TryReadVobuEnd(buf, out var next) || next == 0) break;
            var n = sector + next + 1;
            if (n <= sector || n > cell.LastSector) break;
            sector = n;
        }
        return list;
    }

    private static bool ReadSector(Stream s, uint sector, byte[] buf)
    {
        // The position is computed in long so a large sector number times 2048 cannot overflow; a
        // sector whose full 2048 bytes lie past the stream's end reads as failure.
        var pos = (long)sector * SectorSize;
        if (pos + SectorSize > s.Length) return false;
        s.Position = pos;
        var read = 0;
        // Stream.Read may return fewer bytes than asked, so the loop keeps reading until the
        // sector is full; a zero return means the stream ended early.
        while (read < SectorSize)
        {
            var n = s.Read(buf, read, SectorSize - read);
            if (n <= 0) return false;
            read += n;
        }
        return true;
    }

    /// <summary>Find the PCI packet in a pack: pack header (+ optional system header), then PES 0xBF.</summary>
    public static bool TryLocatePci(byte[] b, out int pciStart)
    {
        pciStart = 0;
        if (b[0] != 0 || b[1] != 0 || b[2] != 1 || b[3] != 0xBA) return false;
        // The pack header is 14 bytes plus the stuffing length held in the low three bits of byte
        // 13.
        var o = 14 + (b[13] & 7);
        // An optional system header (0xBB) is skipped by its own 16-bit length field plus its
        // 6-byte prefix.
        if (o + 6 <= b.Length && b[o] == 0 && b[o + 1] == 0 && b[o + 2] == 1 && b[o + 3] == 0xBB)
            o += 6 + ((b[o + 4] << 8) | b[o + 5]);
        if (o + 7 > b.Length) return false;
        if (b[o] != 0 || b[o + 1] != 0 || b[o + 2] != 1 || b[o + 3] != 0xBF) return false;
        if (b[o + 6] != 0) return false; // sub-stream 0 = PCI
        pciStart = o + 7;
        // The PCI is taken only when its 976 bytes fit in the buffer, so later fixed offsets stay
        // in bounds.
        return pciStart + 976 <= b.Length;
    }

    /// <summary>Debug introspection: locate the PCI in a pack buffer.</summary>
    public static bool TryLocatePciForDebug(byte[] b, out int pciStart) => TryLocatePci(b, out pciStart);

    /// <summary>Debug introspection: the VOBU end read from a pack buffer, 0 if none.</summary>
    public static uint NextVobuOffset(byte[] b) => TryReadVobuEnd(b, out var x) ? x : 0;

    private static bool TryReadVobuEnd(byte[] b, out uint vobuEnd)
    {
        vobuEnd = 0;
        // The DSI packet follows the PCI, so the search for its 0xBF header with sub-stream 1
        // starts near offset 960 and stops before 1088.
        for (var i = 960; i + 20 < b.Length && i < 1088; i++)
            if (b[i] == 0 && b[i + 1] == 0 && b[i + 2] == 1 && b[i + 3] == 0xBF && b[i + 6] == 1)
            {
                var p = i + 7;
                // The value read here is relative to the current VOBU's start sector, which is why
                // callers add it to the sector plus one.
                vobuEnd = (uint)b[p + 8] << 24 | (uint)b[p + 9] << 16 | (uint)b[p + 10] << 8 | b[p + 11];
                return true;
            }
        return false;
    }

    private static uint ReadU32(byte[] b, int o) =>
        (uint)b[o] << 24 | (uint)b[o + 1] << 16 | (uint)b[o + 2] << 8 | b[o + 3];

    /// <summary>Parse a PCI button area into HighlightInfo.</summary>
    /// <remarks>
    /// <paramref name="cellStartPtm"/> is the cell's first VOBU clock; the highlight's
    /// start and end times are made relative to it. Without it, or when a time lies
    /// outside a plausible range, the start is zero and the end is unknown.
    /// </remarks>
    public static HighlightInfo? ParseHighlight(byte[] b, int pci, bool wideMenu, uint sector, uint cellStartPtm = 0)
    {
        // Highlight status 0: this PCI carries no highlight.
        var status = (b[pci + 96] << 8 | b[pci + 97]) & 0b11;
        if (status == 0) return null;

        var highlightStatus = b[pci + 110] << 8 | b[pci + 111];
        var forcedSelect = b[pci + 116];
        var forcedActivate = b[pci + 117];
        var numButtons = b[pci + 113];
        // A PCI can hold at most 36 buttons, so any other count is rejected.
        if (numButtons == 0 || numButtons > 36) return null;

        var buttonAreaOffset = pci + 96 + 22 + 24;
        // Bits 12 and 13 give the group count, 1 to 3; each group has its own display-type field.
        var groups = highlightStatus >> 12 & 0b11;
        if (groups == 0) groups = 1; // a menu may omit its button groups

        // Per-group display types: bit 0 = wide, bit 1 = letterbox, bit 2 =
        // pan-and-scan. A wide menu uses the first group with the wide bit,
        // any other the first group of type 0.
        var types = new[] { highlightStatus >> 8 & 0b111, highlightStatus >> 4 & 0b111, highlightStatus & 0b111 };
        var group = 1;
        if (groups > 1)
            for (var g = 1; g <= groups; g++)
            {
                var ty = types[g - 1];
                if (wideMenu ? (ty & 0x1) != 0 : ty == 0) { group = g; break; }
            }

        // The 36 button slots are shared equally by the groups; example: 3 groups give 12 slots
        // each, so a count of 20 is cut to 12.
        var perGroup = 36 / groups;
        if (numButtons > perGroup) numButtons = (byte)perGroup;

        // The other groups hold the same buttons' areas for the letterbox and
        // pan-and-scan displays.
        int Group(int type) =>
            Enumerable.Range(1, groups).FirstOrDefault(g => g != group && (types[g - 1] & type) != 0);
        var letterboxGroup = Group(0b010);
        var panScanGroup = Group(0b100);
        (int X0, int X1, int Y0, int Y1)? Lift(int g, int n)
        {
            // Each button entry is 18 bytes, and a group's entries follow those of the group
            // before it.
            var at = buttonAreaOffset + ((g - 1) * perGroup + (n - 1)) * 18;
            if (at + 18 > b.Length) return null;
            return ((b[at] & 0x3F) << 4 | b[at + 1] >> 4, (b[at + 1] & 0b11) << 8 | b[at + 2],
                (b[at + 3] & 0x3F) << 4 | b[at + 4] >> 4, (b[at + 4] & 0b11) << 8 | b[at + 5]);
        }

        var buttons = new List<DvdButton>(numButtons);
        for (var n = 1; n <= numButtons; n++)
        {
            var btnOffset = buttonAreaOffset + ((group - 1) * perGroup + (n - 1)) * 18;
            if (btnOffset + 18 > b.Length) break;

            var m = b.AsSpan(btnOffset, 18);
            var cmd = new byte[8];
            Array.Copy(b, btnOffset + 10, cmd, 0, 8);
            buttons.Add(new DvdButton
            {
                Number = n,
                ColorTable = m[0] >> 6 & 0b11,
                X0 = (m[0] & 0x3F) << 4 | m[1] >> 4, X1 = (m[1] & 0b11) << 8 | m[2],
                AutoAction = (m[3] >> 6 & 0b11) == 1,
                Y0 = (m[3] & 0x3F) << 4 | m[4] >> 4, Y1 = (m[4] & 0b11) << 8 | m[5],
                Up = m[6] & 0x3F, Down = m[7] & 0x3F, Left = m[8] & 0x3F, Right = m[9] & 0x3F,
                Command = cmd,
                Letterbox = letterboxGroup <= 0 ? null : Lift(letterboxGroup, n),
                PanScan = panScanGroup <= 0 ? null : Lift(panScanGroup, n),
            });
        }

        var ptm = ReadU32(b, pci + 98);
        // Example: 900,000 ticks after the cell start gives 10 seconds. A time at or before the
        // start, or 600 seconds or more after it, falls back to zero.
        var buttonsAt = cellStartPtm == 0 || ptm <= cellStartPtm || ptm - cellStartPtm >= 54_000_000
            ? TimeSpan.Zero
            : TimeSpan.FromSeconds((ptm - cellStartPtm) / 90_000.0);
        var untilRaw = ReadU32(b, pci + 102);
        // The end is left unknown when it is uint.MaxValue, at or before the start, or 7200
        // seconds or more after it.
        TimeSpan? btnUntil = cellStartPtm == 0 || untilRaw <= cellStartPtm || untilRaw == uint.MaxValue
                             || untilRaw - cellStartPtm >= 648_000_000u ? null
            : TimeSpan.FromSeconds((untilRaw - cellStartPtm) / 90_000.0);
        var colorTables = new (uint, uint)[3];
        for (var i = 0; i < 3; i++)
            colorTables[i] = (ReadU32(b, pci + 96 + 22 + i * 8), ReadU32(b, pci + 96 + 22 + i * 8 + 4));

        return new HighlightInfo
        {
            Buttons = buttons,
            ColorTables = colorTables,
            ButtonsAt = buttonsAt,
            ButtonsUntil = btnUntil,
            ForcedSelect = forcedSelect is >= 1 and <= 36 ? forcedSelect : 0,
            ForcedActivate = forcedActivate is >= 1 and <= 36 ? forcedActivate : 0,
            GroupCount = groups,
            SelectedGroup = group,
            NavSector = sector,
        };
    }
}
