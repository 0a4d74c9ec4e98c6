namespace DVDTamer.Core.Sync;

/// <summary>
/// Per-pixel change detection between the current frame and a reference.
/// "Changed" means the pixel differs in luma OR chroma.
/// </summary>
public sealed class FrameDiff
{
    /// <summary>Luma or chroma change a single pixel must reach.</summary>
    public const int ChangeThreshold = 24;

    /// <summary>
    /// Summed-area tables with (Width+1)*(Height+1) entries; row 0 and column 0 stay zero, so
    /// rectangle sums need no edge cases.
    /// </summary>
    private readonly int[] _changed;
    private readonly int[] _control;

    public int Width { get; }
    public int Height { get; }
    public double ChangedFraction { get; }

    private FrameDiff(int[] changed, int[]? control, int w, int h)
    {
        _changed = changed;
        _control = control!;
        Width = w;
        Height = h;
        // Control changes are subtracted from the current changes. The result is clamped at zero
        // because the control can count more pixels than the current frame.
        var raw = Count(_changed, 0, 0, w, h) - (_control is null ? 0 : Count(_control, 0, 0, w, h));
        // A zero-area frame yields 0 instead of dividing by zero. Example: 500 changed pixels in a
        // 100x50 frame give 0.1.
        ChangedFraction = w * h > 0 ? Math.Max(0, raw) / (double)(w * h) : 0;
    }

    /// <summary>Compares the current frame against a single reference frame.</summary>
    public static FrameDiff Compute(byte[] before, byte[] after, int width, int height) =>
        new(Integral(before, after, width, height), null!, width, height);

    /// <summary>
    /// Compares the current frame against a reference frame, subtracting
    /// pixels that also differ between a control frame and the reference
    /// so spurious changes common to both are filtered out.
    /// </summary>
    public static FrameDiff ComputeWithControl(byte[] control0, byte[] before, byte[] after, int width, int height) =>
        new(Integral(before, after, width, height), Integral(control0, before, width, height), width, height);

    /// <summary>
    /// Temporal comparison of two runs of frames. A pixel counts as changed
    /// when it stays steady within each run, yet its average luma or chroma
    /// differs between the runs.
    /// </summary>
    public static FrameDiff ComputeTemporal(IReadOnlyList<byte[]> before, IReadOnlyList<byte[]> after, int width, int height)
    {
        // Dividing the run sums by Count further down relies on this check to avoid dividing by
        // zero.
        if (before.Count == 0 || after.Count == 0)
            throw new ArgumentException("Need at least one frame on each side.");

        var stride = width + 1;
        var integral = new int[(height + 1) * stride];

        for (int y = 0; y < height; y++)
        {
            int row = 0;
            for (int x = 0; x < width; x++)
            {
                // Each pixel takes 4 bytes. The byte at offset 2 is weighted 77, offset 1 150 and
                // offset 0 29.
                int o = (y * width + x) * 4;

                // Min/max luma and chroma within the before and after runs.
                int bMax = 0, bMin = 255, aMax = 0, aMin = 255;
                int sum = 0, min = int.MaxValue, max = int.MinValue;
                int asum = 0, amin = int.MaxValue, amax = int.MinValue;
                int csum = 0, acsum = 0;

                for (int i = 0; i < before.Count; i++)
                {
                    // The weights sum to 256, so >>8 keeps luma in 0..255. Example: 255,255,255
                    // gives 255.
                    int luma = (before[i][o + 2] * 77 + before[i][o + 1] * 150 + before[i][o] * 29) >> 8;
                    // Chroma here is the offset-1 byte minus the mean of the other two, in the
                    // range -255..255.
                    int chroma = before[i][o + 1] - (before[i][o] + before[i][o + 2]) / 2;
                    bMin = Math.Min(bMin, luma); bMax = Math.Max(bMax, luma);
                    sum += luma;
                    min = Math.Min(min, chroma); max = Math.Max(max, chroma);
                    csum += chroma;
                }
                for (int i = 0; i < after.Count; i++)
                {
                    int luma = (after[i][o + 2] * 77 + after[i][o + 1] * 150 + after[i][o] * 29) >> 8;
                    int chroma = after[i][o + 1] - (after[i][o] + after[i][o + 2]) / 2;
                    aMin = Math.Min(aMin, luma); aMax = Math.Max(aMax, luma);
                    asum += luma;
                    amin = Math.Min(amin, chroma); amax = Math.Max(amax, chroma);
                    acsum += chroma;
                }

                // The pixel must be steady within each run; only then is a
                // difference of the run averages counted.
                bool steady = bMax - bMin <= 12 && aMax - aMin <= 12
                              && max - min <= 12 && amax - amin <= 12;
                if (steady)
                {
                    int avgY = sum / before.Count;
                    int avgA = asum / after.Count;
                    int avgC = csum / before.Count;
                    int avgAC = acsum / after.Count;
                    if (Math.Abs(avgY - avgA) >= ChangeThreshold || Math.Abs(avgC - avgAC) >= ChangeThreshold)
                        row++;
                }

                // The row prefix plus the same column one row up builds the summed-area entry. It
                // holds the changed count of the rectangle from (0,0) up to, but not including,
                // (x+1,y+1).
                integral[(y + 1) * stride + x + 1] = integral[y * stride + x + 1] + row;
            }
        }
        return new FrameDiff(integral, null!, width, height);
    }

    // ---------- primitive computation ----------

    private static int[] Integral(byte[] a, byte[] b, int width, int height)
    {
        // Reads go up to width*height*4 bytes. Longer buffers are accepted, and their extra bytes
        // are ignored.
        if (a.Length < width * height * 4 || b.Length < width * height * 4)
            throw new ArgumentException("Frame buffers are smaller than width*height*4.");

        var stride = width + 1;
        var integral = new int[(height + 1) * stride];
        for (int y = 0; y < height; y++)
        {
            int row = 0;
            int o = y * width * 4;
            for (int x = 0; x < width; x++)
            {
                int lumaA = (a[o + 2] * 77 + a[o + 1] * 150 + a[o] * 29) >> 8;
                int lumaB = (b[o + 2] * 77 + b[o + 1] * 150 + b[o] * 29) >> 8;
                // Only offsets 0 and 2 feed the chroma test. Its 72 threshold applies to the sum
                // of two absolute differences.
                int chroma = Math.Abs(a[o] - b[o]) + Math.Abs(a[o + 2] - b[o + 2]);
                if (Math.Abs(lumaA - lumaB) >= ChangeThreshold || chroma >= 72)
                    row++;
                integral[(y + 1) * stride + x + 1] = integral[y * stride + x + 1] + row;
                o += 4;
            }
        }
        return integral;
    }

    private int Count(int[] integral, int x0, int y0, int x1, int y1)
    {
        var c = Width + 1;
        // Inclusion-exclusion over a half-open rectangle [x0,x1)x[y0,y1). Example:
        // Count(t,0,0,w,h) reads only t[h*(w+1)+w].
        return integral[y1 * c + x1] - integral[y0 * c + x1] - integral[y1 * c + x0] + integral[y0 * c + x0];
    }

    /// <summary>Changed pixels inside a rectangle (clamped to the frame).</summary>
    public int Changed(Ocr.PixelRect r)
    {
        // Clamping lets partly off-frame rectangles count only their visible part.
        var x0 = Math.Clamp(r.X, 0, Width);
        var y0 = Math.Clamp(r.Y, 0, Height);
        var x1 = Math.Clamp(r.Right, 0, Width);
        var y1 = Math.Clamp(r.Bottom, 0, Height);
        // Empty or fully off-frame rectangles return 0.
        if (x1 <= x0 || y1 <= y0) return 0;
        var raw = Count(_changed, x0, y0, x1, y1);
        if (_control is not null) raw -= Count(_control, x0, y0, x1, y1);
        return Math.Max(0, raw);
    }
}
