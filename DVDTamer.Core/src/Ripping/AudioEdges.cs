using System.Runtime.InteropServices;

namespace DVDTamer.Core.Ripping;

/// <summary>
/// Trims the audio packets at the edges of a cut MPEG-PS stream. The first packet of each
/// audio sub-stream is made to start on a whole frame. The last one is made to end on
/// one.
/// </summary>
internal sealed class AudioEdges
{
    /// <summary>
    /// MPEG-PS packs are one DVD sector, 2048 bytes, and Finish rewrites them in place at that
    /// size.
    /// </summary>
    private const int Sector = 2048;

    /// <summary>How a packet's leading edge was handled.</summary>
    internal enum Lead { Whole, Cut, Piece }

    /// <summary>
    /// Packets changed so far, at both edges, counted across Join calls.
    /// </summary>
    public int Cut { get; private set; }

    /// <summary>
    /// Trim the leading edge of each audio sub-stream's first packet. Also remember which
    /// pack last held each sub-stream.
    /// </summary>
    public void Pack(Span<byte> pack, long position)
    {
        foreach (var (at, subTag) in AudioPackets(pack))
        {
            if (!_started.Contains(subTag))
            {
                // The first one of this sub-stream. Unless it starts on a frame, trim it.
                var lead = TrimLead(pack, at);
                if (lead != Lead.Whole) Cut++;
                // A piece is not marked as started, so the next packet of the sub-stream gets its
                // leading edge checked again.
                if (lead == Lead.Piece) continue;   // a packet with no frame start in it
                _started.Add(subTag);
            }
            // A negative position means the pack's place in the output is unknown, so it cannot be
            // trimmed later.
            if (position >= 0) _lastPack[subTag] = position;
        }
    }

    public void Join(Stream output)
    {
        // Tails are trimmed before state is cleared, so the next segment starts fresh at both
        // edges.
        Finish(output);
        _lastPack.Clear();
        _started.Clear();
    }

    /// <summary>
    /// Trim the last packet of each sub-stream, already written to the output. It is held
    /// back because nothing after it tells you whether the audio ends inside it.
    /// </summary>
    public void Finish(Stream output)
    {
        // Tails can only be trimmed by seeking back and rereading what was written.
        if (!output.CanSeek || !output.CanRead || _lastPack.Count == 0) return;
        var here = output.Position;
        var pack = new byte[Sector];
        foreach (var (tag, position) in _lastPack)
        {
            output.Position = position;
            // A short read means the pack is not whole in the output, so it is left alone.
            if (output.Read(pack, 0, Sector) != Sector) continue;
            var keep = -1;
            foreach (var (headerAt, subTag) in AudioPackets(pack))
                if (subTag == tag) keep = headerAt;
            if (keep >= 0 && TrimTail(pack, keep))
            {
                Cut++;
                output.Position = position;
                output.Write(pack, 0, Sector);
            }
        }
        // The write position is restored so appending carries on where it stopped.
        output.Position = here;
    }

    /// <summary>
    /// Where each audio packet within a pack begins, with its sub-stream tag.
    /// </summary>
    internal static List<(int At, int SubTag)> AudioPackets(ReadOnlySpan<byte> pack)
    {
        var found = new List<(int, int)>();
        // The pack must start with the pack start code 00 00 01 BA.
        if (pack.Length < 14 || pack[0] != 0 || pack[1] != 0 || pack[2] != 1 || pack[3] != 186)
            return found;
        // The first packet starts after the pack header, which may be stuffed out.
        var at = 14 + (pack[13] & 7);
        while (at + 9 <= pack.Length && pack[at] == 0 && pack[at + 1] == 0 && pack[at + 2] == 1)
        {
            // Packet length counts bytes after its 6-byte prefix, capped at the pack end.
            var end = Math.Min(pack.Length, at + 6 + ((pack[at + 4] << 8) | pack[at + 5]));
            // Private stream 1 (0xbd) carries subtitles as well as audio; only the audio
            // sub-stream tags 0x80-0x8f are kept.
            var payload = at + 9 + pack[at + 8];
            // Four header bytes are needed: tag, frame count, two-byte first-access pointer.
            if (pack[at + 3] == 0xbd && payload + 4 <= end && pack[payload] >= 0x80 && pack[payload] <= 0x8f)
                found.Add((at, pack[payload]));
            at = end;
        }
        return found;
    }

    /// <summary>
    /// Cut a packet's leading partial frame so that its payload begins on the first whole
    /// frame. A packet that holds no frame start becomes padding.
    /// </summary>
    internal static Lead TrimLead(Span<byte> pack, int at)
    {
        var (payload, end) = Bounds(pack, at);
        // Byte 1 counts frames starting here; bytes 2-3 point at the first, counted from byte 3.
        var units = pack[payload + 1];
        var firstFramePointer = (pack[payload + 2] << 8) | pack[payload + 3];
        if (units == 0 || firstFramePointer == 0 || payload + 3 + firstFramePointer > end)
        {
            // No frame starts here, so the packet is turned into padding.
            pack[at + 3] = 0xbe;
            return Lead.Piece;
        }
        // The pointer sits on the frame's first byte already.
        if (firstFramePointer == 1) return Lead.Whole;
        // After the cut the first frame follows the pointer bytes directly, so the pointer becomes
        // 1.
        pack[payload + 2] = 0;
        pack[payload + 3] = 1;
        // Bytes from payload+4 up to the first frame, firstFramePointer-1 of them, are the partial frame.
        Remove(pack, at, payload + 4, firstFramePointer - 1);
        return Lead.Cut;
    }

    /// <summary>
    /// Cut a packet's tail at the last frame boundary inside its length. The frame count
    /// in the sub-stream header is lowered to match.
    /// </summary>
    internal static bool TrimTail(Span<byte> pack, int at)
    {
        var (payload, end) = Bounds(pack, at);
        var sub = pack[payload];
        var units = pack[payload + 1];
        var firstFramePointer = (pack[payload + 2] << 8) | pack[payload + 3];
        if (units == 0 || firstFramePointer == 0) return false;
        // The first whole frame, reached the same way the pointer is read in TrimLead.
        var frame = payload + 3 + firstFramePointer;
        for (var n = 0; n < units && frame < end; n++)
        {
            var size = FrameSize(pack.Slice(frame, end - frame), sub);
            if (size < 0) return false;
            if (size == 0 || frame + size > end)
            {
                // Keep only the frames that fit whole; with none left, no frame starts here.
                pack[payload + 1] = (byte)n;
                // With no frames kept the pointer is zeroed, matching what TrimLead treats as no
                // frame start.
                if (n == 0) (pack[payload + 2], pack[payload + 3]) = (0, 0);
                Remove(pack, at, frame, end - frame);
                return true;
            }
            frame += size;
        }
        return false;
    }

    /// <summary>
    /// The next frame's size, read from its header: AC3 below sub-stream 0x88, DTS from
    /// there on.
    ///
    /// 0 for "too little is left to read the header", -1 for no valid frame.
    /// </summary>
    internal static int FrameSize(ReadOnlySpan<byte> b, int sub)
    {
        if (sub < 0x88)
        {
            // Too short for a header: the sync word alone, or less, counts as the end.
            if (b.Length < 5) return b.Length < 2 || (b[0] == 0x0b && b[1] == 0x77) ? 0 : -1;
            if (b[0] != 0x0b || b[1] != 0x77) return -1;
            // Sample rate code and frame size code from the header.
            var rate = b[4] >> 6;
            var code = b[4] & 0x3f;
            if (rate == 3 || code >= 38) return -1;
            int words = rate switch { 0 => Ac3Words48[code], 1 => Ac3Words441[code], _ => Ac3Words32[code] };
            // Example: 44.1 kHz code 1 is (69+1)*2 = 140 bytes; 48 kHz code 0 is 64*2 = 128.
            return rate == 1 ? (words + (code & 1)) * 2 : words * 2;
        }
        if (b.Length < 8) return b.Length < 4 || (b[0] == 0x7f && b[1] == 0xfe && b[2] == 0x80 && b[3] == 0x01) ? 0 : -1;
        if (b[0] != 0x7f || b[1] != 0xfe || b[2] != 0x80 || b[3] != 0x01) return -1;
        // DTS frame size is a 14-bit field holding size minus one.
        return (((b[5] & 0x03) << 12) | (b[6] << 4) | (b[7] >> 4)) + 1;
    }

    // AC3's frame size, in 16-bit words, by the sample rate it declares: 48 kHz, 44.1 kHz,
    // 32 kHz, and a pair per code. At 44.1 kHz an odd code adds one word.
    private static readonly int[] Ac3Words48 = Pairs(64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384, 448, 512, 640, 768, 896, 1024, 1152, 1280);
    private static readonly int[] Ac3Words32 = Pairs(96, 120, 144, 168, 192, 240, 288, 336, 384, 480, 576, 672, 768, 960, 1152, 1344, 1536, 1728, 1920);
    private static readonly int[] Ac3Words441 = Pairs(69, 87, 104, 121, 139, 174, 208, 243, 278, 348, 417, 487, 557, 696, 835, 975, 1114, 1253, 1393);
    private static int[] Pairs(params int[] v)
    {
        // Each size takes two codes in a row, so code 2k and 2k+1 index the same size.
        var r = new int[v.Length * 2];
        for (var i = 0; i < v.Length; i++) r[2 * i] = r[2 * i + 1] = v[i];
        return r;
    }

    private readonly HashSet<int> _started = new();
    private readonly Dictionary<int, long> _lastPack = new();

    private static (int Payload, int End) Bounds(ReadOnlySpan<byte> pack, int at) =>
        (at + 9 + pack[at + 8], Math.Min(pack.Length, at + 6 + ((pack[at + 4] << 8) | pack[at + 5])));

    /// <summary>
    /// Take <paramref name="count"/> bytes out of a packet, keeping the pack a legal pack.
    ///
    /// The pack keeps its size. When at least 6 bytes go, they become a padding packet in
    /// front of the shortened one. When fewer go, they become stuffing bytes in the
    /// packet's own header.
    /// </summary>
    internal static void Remove(Span<byte> pack, int at, int start, int count)
    {
        var end = Math.Min(pack.Length, at + 6 + ((pack[at + 4] << 8) | pack[at + 5]));
        var payload = at + 9 + pack[at + 8];
        // The header is copied first, since the rebuild overwrites the span it came from.
        var header = pack.Slice(at, payload - at).ToArray();
        var stays = new List<byte>(end - at);
        stays.AddRange(pack.Slice(payload, start - payload).ToArray());
        stays.AddRange(pack.Slice(start + count, end - (start + count)).ToArray());
        var rebuilt = new List<byte>(end - at);
        int extras;
        if (count >= 6)
        {
            // A padding packet needs at least 6 bytes: three for the start code, one for
            // the stream id, two for the length.
            rebuilt.AddRange(new byte[] { 0, 0, 1, 0xbe, (byte)((count - 6) >> 8), (byte)(count - 6) });
            for (var i = 6; i < count; i++) rebuilt.Add(0xff);
            extras = 0;
        }
        else
        {
            // Too few for a padding packet: they go in as header stuffing instead.
            extras = count;
        }
        // Length counts bytes after the 6-byte prefix: the rest of the header, the stuffing and
        // the payload.
        var length = header.Length - 6 + extras + stays.Count;
        header[4] = (byte)(length >> 8);
        header[5] = (byte)length;
        header[8] += (byte)extras;       // the header's stuffing length grows by the extras
        rebuilt.AddRange(header);
        for (var i = 0; i < extras; i++) rebuilt.Add(0xff);
        rebuilt.AddRange(stays);
        // The padding packet (or the stuffing) plus the shortened packet take up exactly the old
        // packet's bytes, so later packets stay put.
        rebuilt.ToArray().CopyTo(pack.Slice(at, pack.Length - at));
    }
}
