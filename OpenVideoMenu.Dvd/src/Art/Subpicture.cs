namespace OpenVideoMenu.Dvd.Art;

/// <summary>
/// One decoded DVD sub-picture unit (SPU): its place on screen and its pixels as 2-bit colour
/// indices (0 background, 1 pattern, 2 emphasis 1, 3 emphasis 2). Menus draw their button
/// highlights with it, in the colours of the button's own colour table.
/// </summary>
public sealed class Subpicture
{
    public int X { get; private init; }
    public int Y { get; private init; }
    public int Width { get; private init; }
    public int Height { get; private init; }

    /// <summary>Row-major 2-bit indices, Width × Height.</summary>
    public byte[] Pixels { get; private init; } = [];

    /// <summary>The index (0-3) at a screen point; 0 outside the unit.</summary>
    public int At(int x, int y)
    {
        x -= X;
        y -= Y;
        return x < 0 || y < 0 || x >= Width || y >= Height ? 0 : Pixels[y * Width + x];
    }

    /// <summary>Decodes a whole SPU (size word first); null when it is damaged or shows nothing.</summary>
    public static Subpicture? Decode(byte[] spu)
    {
        if (spu.Length < 4) return null;
        int size = Math.Min(spu.Length, (spu[0] << 8) | spu[1]);
        int dcsq = (spu[2] << 8) | spu[3];
        int x0 = -1, x1 = -1, y0 = -1, y1 = -1, top = -1, bottom = -1;
        var seen = new HashSet<int>();
        // The display control sequences chain through their next-offset words; the last points at itself.
        while (dcsq + 4 <= size && seen.Add(dcsq))
        {
            int next = (spu[dcsq + 2] << 8) | spu[dcsq + 3];
            int p = dcsq + 4;
            var end = false;
            while (p < size && !end)
            {
                switch (spu[p++])
                {
                    case 0x00: case 0x01: case 0x02: break;
                    case 0x03: case 0x04:
                        // The unit's own colours and contrasts: highlights use the button's instead.
                        if (p + 2 > size) return null;
                        p += 2; break;
                    case 0x05:
                        if (p + 6 > size) return null;
                        x0 = (spu[p] << 4) | (spu[p + 1] >> 4);
                        x1 = ((spu[p + 1] & 0x0F) << 8) | spu[p + 2];
                        y0 = (spu[p + 3] << 4) | (spu[p + 4] >> 4);
                        y1 = ((spu[p + 4] & 0x0F) << 8) | spu[p + 5];
                        p += 6; break;
                    case 0x06:
                        if (p + 4 > size) return null;
                        top = (spu[p] << 8) | spu[p + 1];
                        bottom = (spu[p + 2] << 8) | spu[p + 3];
                        p += 4; break;
                    case 0x07:
                        // Colour/contrast changes within the area: skipped by their own length word.
                        if (p + 2 > size) return null;
                        p += (spu[p] << 8) | spu[p + 1]; break;
                    default: end = true; break;
                }
            }
            if (next == dcsq) break;
            dcsq = next;
        }
        if (x0 < 0 || x1 < x0 || y1 < y0 || top < 4 || bottom < 4 || top >= size || bottom >= size) return null;
        int width = x1 - x0 + 1, height = y1 - y0 + 1;
        var pixels = new byte[width * height];
        // Even lines come from the top field, odd lines from the bottom field.
        var fields = new[] { new Nibbles(spu, top, size), new Nibbles(spu, bottom, size) };
        for (var row = 0; row < height; row++)
        {
            var field = fields[row & 1];
            var col = 0;
            while (col < width && !field.Done)
            {
                int code = field.Next();
                if (code < 0x4)
                {
                    code = (code << 4) | field.Next();
                    if (code < 0x10)
                    {
                        code = (code << 4) | field.Next();
                        if (code < 0x40) code = (code << 4) | field.Next();
                    }
                }
                int run = code >> 2;
                // A run of 0 fills the rest of the line.
                if (run == 0) run = width - col;
                var color = (byte)(code & 3);
                for (var i = 0; i < run && col < width; i++) pixels[row * width + col++] = color;
            }
            field.Align();
        }
        return new Subpicture { X = x0, Y = y0, Width = width, Height = height, Pixels = pixels };
    }

    /// <summary>Reads a field's RLE data a nibble at a time; lines end on a byte boundary.</summary>
    private sealed class Nibbles(byte[] data, int offset, int end)
    {
        private int _at = offset * 2;

        public bool Done => _at / 2 >= end;

        public int Next()
        {
            if (Done) return 0;
            var b = data[_at / 2];
            var n = (_at & 1) == 0 ? b >> 4 : b & 0x0F;
            _at++;
            return n;
        }

        public void Align()
        {
            if ((_at & 1) != 0) _at++;
        }
    }
}
