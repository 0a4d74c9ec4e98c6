using System.Globalization;
using DVDTamer.Core.Imaging;
using DVDTamer.Core.Ripping;

namespace DVDTamer.Core.Ocr;

/// <summary>
/// OCR through the Tesseract command-line tool, reading English text.
/// </summary>
public sealed class TesseractOcrProvider : IOcrProvider
{
    /// <summary>Factor the image is enlarged by before it's handed to Tesseract.</summary>
    private const int Upscale = 2;

    /// <summary>Words Tesseract is less confident about than this are dropped.</summary>
    private const double MinConfidence = 65;

    public string Name => "Tesseract";

    /// <summary>Whether Tesseract was found with English language data.</summary>
    public bool IsAvailable(out string? reason)
    {
        var (exe, setupReason) = _setup.Value;
        reason = setupReason;
        return exe != null;
    }

    /// <summary>Writes the enlarged image to a temporary file, runs Tesseract on it and reads its TSV output back as lines.</summary>
    public async Task<OcrPageResult> RecognizeAsync(byte[] image, CancellationToken ct = default)
    {
        var exe = _setup.Value.Exe ?? throw new InvalidOperationException(_setup.Value.Reason ?? "Tesseract is not available.");

        var img = BgraImage.Decode(image);
        var input = Path.Combine(Path.GetTempPath(), $"dvdtamer-ocr-{Guid.NewGuid():N}.png");
        try
        {
            // The image is enlarged to twice its width and height, so a 720×480 frame goes to
            // Tesseract as 1440×960.
            await File.WriteAllBytesAsync(input, img.Resized(img.Width * Upscale, img.Height * Upscale).ToPng(), ct);

            var tsv = new List<string>();
            var errors = new List<string>();
            int code;
            try
            {
                code = await ToolProcess.RunAsync(
                    exe,
                    new[] { input, "stdout", "-l", "eng", "--psm", "11", "tsv" },
                    onStdout: tsv.Add,
                    onStderr: errors.Add,
                    ct: ct);
            }
            catch (EncodeException e)
            {
                throw new InvalidOperationException(e.Message, e);
            }

            if (code != 0)
                throw new InvalidOperationException($"Tesseract failed ({code}). {errors.LastOrDefault(e => !string.IsNullOrWhiteSpace(e))}".Trim());

            var result = new OcrPageResult { Provider = Name, ImageWidth = img.Width, ImageHeight = img.Height };
            // Boxes come back in enlarged pixels and are scaled by 1/2, so x = 300 becomes 150 in
            // the original frame, matching ImageWidth and ImageHeight.
            result.Lines.AddRange(ParseTsv(tsv, scale: 1.0 / Upscale));
            return result;
        }
        finally { try { File.Delete(input); } catch (IOException) { } }
    }

    /// <summary>
    /// Turns Tesseract's TSV output into lines. Only word rows with text and at least <see cref="MinConfidence"/> are kept; words sharing
    /// the same page, block, paragraph and line numbers become one <see cref="OcrLine"/> whose box is the union of its words' boxes.
    /// Every box is multiplied by <paramref name="scale"/>.
    /// </summary>
    public static IReadOnlyList<OcrLine> ParseTsv(IEnumerable<string> tsv, double scale)
    {
        var lines = new List<OcrLine>();
        List<OcrWord>? words = null;
        (int Page, int Block, int Paragraph, int Line)? lineKey = null;
        void Close()
        {
            if (words is { Count: > 0 })
            {
                var left = words.Min(w => w.Box.X);
                var top = words.Min(w => w.Box.Y);
                // The line box is the union of its word boxes, for example words at x 10 to 40 and
                // 50 to 90 give a line box from x 10 with width 80.
                var bound = new PixelRect(left, top, words.Max(w => w.Box.Right) - left, words.Max(w => w.Box.Bottom) - top);
                lines.Add(new OcrLine(string.Join(" ", words.Select(w => w.Text)), bound) { Words = words });
            }
            words = null;
        }

        foreach (var row in tsv)
        {
            var cols = row.Split('\t');
            // Level 5 rows are words; rows with fewer than 12 columns, such as the header or blank
            // lines, are skipped.
            if (cols.Length < 12 || cols[0] != "5")
                continue;
            var text = cols[11].Trim();
            // Rows with empty text, confidence below 65 or an unparsable box are dropped without
            // closing the current line, so words on either side of them can still join into one
            // line.
            if (text.Length == 0
                || !double.TryParse(cols[10], NumberStyles.Float, CultureInfo.InvariantCulture, out var confidence)
                || confidence < MinConfidence
                || !int.TryParse(cols[6], out var x) || !int.TryParse(cols[7], out var y)
                || !int.TryParse(cols[8], out var w) || !int.TryParse(cols[9], out var h))
                continue;
            // Columns 1 to 4 are the page, block, paragraph and line numbers; a change in any of
            // them starts a new OcrLine.
            var current = (int.Parse(cols[1]), int.Parse(cols[2]), int.Parse(cols[3]), int.Parse(cols[4]));
            if (lineKey != current)
            {
                Close();
                lineKey = current;
            }
            (words ??= new List<OcrWord>()).Add(new OcrWord(text, new PixelRect(x, y, w, h).Scale(scale, scale)));
        }
        // Flushes the last group of words, which no later change of key would close.
        Close();
        return lines;
    }

    /// <summary>
    /// The probe runs at most once for each instance, on first use, so installing Tesseract later
    /// is only noticed by a new instance.
    /// </summary>
    private readonly Lazy<(string? Exe, string? Reason)> _setup = new(Probe);

    /// <summary>Finds the Tesseract executable and checks that it has English language data; returns the executable, or why it can't be used.</summary>
    private static (string? Exe, string? Reason) Probe()
    {
        var exe = Find();
        if (exe == null)
            return (null, OperatingSystem.IsWindows()
                ? "Tesseract isn't installed (github.com/UB-Mannheim/tesseract)."
                : OperatingSystem.IsMacOS()
                    ? "Tesseract isn't installed (brew install tesseract)."
                    : "Tesseract isn't installed (on Ubuntu or Debian: sudo apt install tesseract-ocr).");

        try
        {
            var langs = new List<string>();
            // Runs synchronously inside Lazy, and stderr is also gathered because the language
            // list may be printed there.
            if (Task.Run(() => ToolProcess.RunAsync(exe, new[] { "--list-langs" }, onStdout: line => { lock (langs) langs.Add(line); }, onStderr: line => { lock (langs) langs.Add(line); }, ct: CancellationToken.None)).GetAwaiter().GetResult() == 0
                && !langs.Any(l => l.Trim() == "eng"))
                return (null, "Tesseract has no English language data (on Ubuntu or Debian: sudo apt install tesseract-ocr-eng).");
        }
        catch (EncodeException e) { return (null, e.Message); }

        return (exe, null);
    }

    private static string? Find()
    {
        var name = OperatingSystem.IsWindows() ? "tesseract.exe" : "tesseract";
        // The PATH is searched first; the fixed install locations are tried only when nothing is
        // found there.
        if (ToolPath.FindOnPath(name) is { } onPath)
            return onPath;

        var candidates = OperatingSystem.IsWindows()
            ? (from programFiles in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
               select Environment.GetFolderPath(programFiles) into dir
               where dir.Length > 0 select Path.Combine(dir, "Tesseract-OCR", name))
            : new[] { "/usr/bin/tesseract", "/usr/local/bin/tesseract", "/opt/homebrew/bin/tesseract" };
        return candidates.FirstOrDefault(File.Exists);
    }
}
