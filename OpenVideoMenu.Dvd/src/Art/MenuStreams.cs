using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenVideoMenu.Dvd.Art;

/// <summary>
/// Reads video, audio and subpicture packets out of MPEG-2 PS cell payloads.
/// What needs to be right here is the packet framing and stream-id selection.
/// </summary>
public static class MenuStreams
{
    private const int Sector = 2048;
    private readonly record struct Packet(int Id, int Sub, int Offset, int Length, int Sector = 0);

    private static IEnumerable<Packet> Packets(byte[] b)
    {
        for (var p = 0; p + Sector <= b.Length; p += Sector)
        {
            if (b[p] != 0 || b[p + 1] != 0 || b[p + 2] != 1 || b[p + 3] != 0xBA) continue;
            // The pack header is 14 bytes, plus the stuffing length held in the low 3 bits of byte
            // 13. With a stuffing value of 2, the first packet starts at p + 16.
            var a = p + 14 + (b[p + 13] & 7);
            while (a + 6 <= p + Sector && b[a] == 0 && b[a + 1] == 0 && b[a + 2] == 1)
            {
                var c = b[a + 3];
                var len = (b[a + 4] << 8) | b[a + 5];
                var body = a + 6;
                // A packet that would run past the end of its sector ends the scan of that sector,
                // so packets are never joined across sectors.
                if (body + len > p + Sector) break;
                // For system header and navigation packets, the first body byte is reported as
                // Sub. That is how the navigation packet is matched with Sub 0.
                if (c == 0xBB || c == 0xBF)
                    yield return new(c, b[body], body + 1, len - 1, p / Sector);
                else if (c == 0xBD)
                {
                    // Skip the 3 fixed PES header bytes and the header-data length stored at body
                    // + 2. The first payload byte is the substream id, so it is left out of Offset
                    // and Length.
                    var h = body + 3 + b[body + 2];
                    if (h < body + len) yield return new(c, b[h], h + 1, body + len - h - 1, p / Sector);
                }
                else if (c is >= 0xC0 and <= 0xDF)
                    yield return new(c, 0, body, len, p / Sector);
                else if (c is >= 0xE0 and <= 0xEF)
                {
                    var h = body + 3 + b[body + 2];
                    if (h < body + len) yield return new(c, 0, h, body + len - h, p / Sector);
                }
                a = body + len;
            }
        }
    }

    /// Counts picture start codes (00 00 01 00) in the video stream, stopping once upTo is reached.
    public static int CountPictures(byte[] cell, int upTo = int.MaxValue)
    {
        var pics = 0;
        int z = 0;
        var skip = false;
        foreach (var p in Packets(cell))
        {
            if (p.Id is < 0xE0 or > 0xEF) continue;
            for (var i = p.Offset; i < p.Offset + p.Length; i++)
            {
                var b = cell[i];
                if (skip)
                {
                    skip = false;
                    // Counting stops as soon as upTo is reached, so the whole cell need not be
                    // scanned.
                    if (b == 0 && ++pics >= upTo) return pics;
                }
                // skip marks the byte after 00 00 01. A picture start code has 00 there. z carries
                // over between packets, so a start code split across two packets is still counted.
                if (b == 1 && z >= 2) skip = true;
                z = b == 0 ? z + 1 : 0;
            }
        }
        return pics;
    }

    public static bool HasAudio(byte[] cell)
    {
        foreach (var p in Packets(cell))
        {
            if (p is { Id: >= 0xC0 and <= 0xDF }
                    || (p.Id == 0xBD && p.Sub is >= 0x80 and <= 0xAF))
                return true;
        }
        return false;
    }

    /// <summary>First PES packet of the given substream in this block, payload only.</summary>
    internal static byte[]? FirstSpu(byte[] cell, int stream)
    {
        byte[]? buf = null;
        var got = 0;
        var size = 0;
        foreach (var p in Packets(cell))
        {
            if (p is not { Id: 0xBD } || p.Sub != stream || p.Length <= 0) continue;
            if (buf == null)
            {
                if (p.Length < 2) continue;      // size prefix may straddle a boundary; try next
                // The first two bytes of an SPU give its total size, big-endian, including those
                // two bytes. A size under 4 is treated as no SPU.
                size = (cell[p.Offset] << 8) | cell[p.Offset + 1];
                if (size < 4) return null;
                buf = new byte[size];
            }
            // Bytes past the announced size are not copied, so data from the next SPU in the same
            // packet is dropped.
            var n = Math.Min(p.Length, size - got);
            Array.Copy(cell, p.Offset, buf, got, n);
            got += n;
            if (got >= size) return buf;
        }
        return null;
    }

    /// <summary>
    /// Collects every complete SPU of each subpicture stream (0x20-0x3F) in the unit.
    /// Per stream, the last SPU that starts before the unit end is decoded.
    /// When there are buttons, the first decoded subpicture whose area covers every button
    /// rectangle is returned; otherwise stream 0x20, else the first decoded subpicture.
    /// </summary>
    public static Subpicture? SubpictureAt(byte[] bytes, int navSector,
        IReadOnlyList<(int X, int Y, int W, int H)> buttons)
    {
        // The unit ends at the first navigation packet (stream 0xBF, substream 0) after navSector.
        var unitEnd = int.MaxValue;
        var spus = new SortedDictionary<int, List<(int Sector, byte[] Dcsq)>>();
        var bufs = new Dictionary<int, (byte[] Bytes, int Got, int Start)>();
        foreach (var p in Packets(bytes))
        {
            // unitEnd is only used after the loop, so SPUs read before it was found are still
            // filtered against it.
            if (p is { Id: 0xBF, Sub: 0 } && p.Sector > navSector && p.Sector < unitEnd)
                unitEnd = p.Sector;
            if (p.Id != 0xBD || p.Sub is < 0x20 or > 0x3F || p.Length <= 0) continue;
            if (!bufs.TryGetValue(p.Sub, out var b))
            {
                // The size prefix is split across packets, so this stream waits for a later packet
                // that holds both bytes.
                if (p.Length < 2) continue;
                var s = (bytes[p.Offset] << 8) | bytes[p.Offset + 1];
                if (s < 4) continue;
                b = (new byte[s], 0, p.Sector);
            }
            var n = Math.Min(p.Length, b.Bytes.Length - b.Got);
            Array.Copy(bytes, p.Offset, b.Bytes, b.Got, n);
            // The tuple is a value copy, so an unfinished buffer has to be written back to bufs.
            if ((b.Got += n) < b.Bytes.Length) { bufs[p.Sub] = b; continue; }
            bufs.Remove(p.Sub);
            if (!spus.TryGetValue(p.Sub, out var l)) spus[p.Sub] = l = [];
            l.Add((b.Start, b.Bytes));
        }

        // Last SPU before the unit end; the stream's first SPU if none qualifies.
        static Subpicture LastBeforeUnitEnd(List<(int Sector, byte[] Dcsq)> list, int unitEnd)
            => Subpicture.Decode(list.LastOrDefault(x => x.Sector < unitEnd).Dcsq ?? list[0].Dcsq);
        // Streams whose SPU does not decode are dropped here.
        var all = spus.Values.Select(list => LastBeforeUnitEnd(list, unitEnd)).Where(s => s != null).ToList()!;
        // Prefer the subpicture whose area covers every button rectangle.
        if (buttons.Count > 0)
        {
            var mid = all.FirstOrDefault(s => buttons.All(b =>
                b.X >= s!.X && b.Y >= s.Y && b.X + b.W <= s.X + s.Width && b.Y + b.H <= s.Y + s.Height));
            if (mid != null) return mid;
        }
        // Fallback: if no subpicture covers all buttons (or no buttons), use stream 0x20.
        return spus.TryGetValue(0x20, out var baseList)
            ? LastBeforeUnitEnd(baseList, unitEnd)
            : all.FirstOrDefault()!;
    }

    /// <summary>
    /// Subpicture stream 0 (0x20) if it has a complete packet here, else the first other
    /// subpicture stream that does.
    /// </summary>
    public static Subpicture? ReadSubpicture(byte[] cell)
    {
        if (FirstSpu(cell, 0x20) is { } base_) return Subpicture.Decode(base_);
        // seen stops a stream from being scanned twice. It already holds 0x20 because that stream
        // was tried first.
        var seen = new HashSet<int> { 0x20 };
        foreach (var p in Packets(cell))
        {
            if (p.Id != 0xBD || p.Sub is < 0x20 or > 0x3F || !seen.Add(p.Sub)) continue;
            if (FirstSpu(cell, p.Sub) is { } dcsq) return Subpicture.Decode(dcsq);
        }
        return null;
    }
}
