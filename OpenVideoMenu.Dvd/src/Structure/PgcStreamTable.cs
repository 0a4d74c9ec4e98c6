namespace OpenVideoMenu.Dvd.Structure;

/// <summary>
/// A title PGC's stream control tables: which MPEG stream each of the IFO's audio and sub-picture
/// streams is carried in. Rips need it because a disc may number its streams otherwise than the IFO
/// lists them.
/// </summary>
public sealed class PgcStreamTable
{
    /// <summary>For each of the 8 IFO audio streams, its stream number in the VOB; null when the PGC
    /// does not carry it.</summary>
    public IReadOnlyList<int?> Audio { get; init; } = [];

    /// <summary>For each of the 32 IFO sub-picture streams, its stream numbers for a 4:3 and a wide
    /// display (Item1, Item2); null when the PGC does not carry it.</summary>
    public IReadOnlyList<(int, int)?> Subpictures { get; init; } = [];

    /// <summary>Reads the table of title PGC <paramref name="pgcn"/> of title set
    /// <paramref name="vtsn"/> from the disc at <paramref name="sourcePath"/>.</summary>
    /// <returns>The table, or null when the disc, its IFO or the PGC cannot be read.</returns>
    public static PgcStreamTable? Read(string sourcePath, int vtsn, int pgcn)
    {
        try
        {
            using var fs = DvdDisc.OpenFileSystem(sourcePath);
            var vts = IfoReader.ReadVts(fs, vtsn);
            if (pgcn < 1 || pgcn > vts.TitlePgcs.Count) return null;
            var r = new BeReader(IfoReader.ReadIfoBytes(fs, $"VTS_{vtsn:00}_0", "DVDVIDEO-VTS"));
            var off = vts.TitlePgcs[pgcn - 1].IfoOffset;
            var audio = new List<int?>(8);
            // Audio control: 8 words at PGC+0x0C; bit 15 = present, bits 10-8 = stream number.
            for (var i = 0; i < 8; i++)
            {
                var w = r.U16(off + 0x0C + i * 2);
                audio.Add((w & 0x8000) != 0 ? w >> 8 & 7 : null);
            }
            var subs = new List<(int, int)?>(32);
            // Sub-picture control: 32 words at PGC+0x1C; bit 31 = present, bits 28-24 = 4:3 stream,
            // bits 20-16 = wide stream.
            for (var i = 0; i < 32; i++)
            {
                var w = r.U32(off + 0x1C + i * 4);
                subs.Add((w & 0x8000_0000) != 0 ? ((int)(w >> 24 & 0x1F), (int)(w >> 16 & 0x1F)) : null);
            }
            return new PgcStreamTable { Audio = audio, Subpictures = subs };
        }
        catch (Exception ex) when (ex is DvdFormatException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
