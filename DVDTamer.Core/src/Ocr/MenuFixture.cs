using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace DVDTamer.Core.Ocr;

/// <summary>
/// A captured menu ready for offline testing: the skeleton button rectangles, the video
/// geometry, and the OCR lines that were found. The core test suite replays fixtures
/// through the pure assignment algorithm with no OCR engine, no network, and no image
/// decoding — fast, deterministic, runnable anywhere.
/// </summary>
public sealed class MenuFixture
{
    public string Disc { get; set; } = "";
    public string Menu { get; set; } = "";        // "NAME [layout-key]"
    /// <summary>
    /// These defaults apply when a fixture file omits the video size.
    /// </summary>
    public int VideoWidth { get; set; } = 720;
    public int VideoHeight { get; set; } = 480;
    public List<FixtureButton> Buttons { get; set; } = new();
    /// <summary>
    /// Replayed OCR boxes are in image pixels, recorded separately from the video size.
    /// </summary>
    public int ImageWidth { get; set; }
    public int ImageHeight { get; set; }
    public List<FixtureLine> Lines { get; set; } = new();

    /// <summary>
    /// Layouts whose OCR came back unusable (e.g. no words). These have no lines worth
    /// replaying; the expectation is that no titles are invented from them.
    /// </summary>
    public bool ExpectRejected { get; set; }

    /// <summary>
    /// Whether the expectations of this fixture were checked by a human rather than
    /// taken from whatever the algorithm currently produces.
    /// `Expected` is specific (this button must get this title); `ExpectRejected` is the
    /// weaker statement that no such title should be invented from this OCR.
    /// </summary>
    public bool Verified { get; set; }
    public string Notes { get; set; } = "";

    /// <summary>
    /// KNOWN ISSUES: buttons whose label is currently wrong or absent. Keyed by button
    /// number, value is a short note describing the issue.
    /// </summary>
    public Dictionary<int, string> KnownIssues { get; set; } = new();

    /// <summary>button number -> exact expected title, for when a menu is authored.</summary>
    public Dictionary<int, string> Expected { get; set; } = new();

    public IReadOnlyList<DvdButton> DvdButtons() =>
        Buttons.Select(b => new DvdButton
        {
            Number = b.Number, X0 = b.X0, Y0 = b.Y0, X1 = b.X1, Y1 = b.Y1, AutoAction = b.AutoAction
        }).ToList();

    public VideoAttributes Video() => new() { Width = VideoWidth, Height = VideoHeight };

    public OcrPageResult Page()
    {
        var page = new OcrPageResult
        {
            Provider = "fixture",
            ImageWidth = ImageWidth,
            ImageHeight = ImageHeight,
        };
        // Lines saved without words get an empty word list, and a missing Level stays null rather
        // than becoming an empty rectangle.
        foreach (var l in Lines)
            page.Lines.Add(new OcrLine(l.Text, new PixelRect(l.X, l.Y, l.Width, l.Height))
            {
                Words = (l.Words ?? new()).Select(w => new OcrWord(w.Text, new PixelRect(w.X, w.Y, w.Width, w.Height))).ToList(),
                Level = l.Level is null ? null : new PixelRect(l.Level.X, l.Level.Y, l.Level.Width, l.Level.Height),
            });
        return page;
    }

/// <summary>
/// Level is stored as a FixtureWord with empty text because only its rectangle is kept; Page()
/// reads back just the geometry. Menu follows the "NAME [layout-key]" form.
/// </summary>
public static MenuFixture Capture(string disc, MenuNode menu, OcrPageResult page) => new()
    {
        Disc = disc,
        Menu = $"{menu.Name} [{menu.LayoutKey}]",
        VideoWidth = menu.Video.Width,
        VideoHeight = menu.Video.Height,
        Buttons = menu.Buttons.Select(b => new FixtureButton(
            b.Button.Number, b.Button.X0, b.Button.Y0, b.Button.X1, b.Button.Y1, b.Button.AutoAction)).ToList(),
        ImageWidth = page.ImageWidth,
        ImageHeight = page.ImageHeight,
        Lines = page.Lines.Select(l => new FixtureLine(
            l.Text, l.Box.X, l.Box.Y, l.Box.Width, l.Box.Height,
            l.Words.Select(w => new FixtureWord(w.Text, w.Box.X, w.Box.Y, w.Box.Width, w.Box.Height)).ToList(),
            l.Level is { } lv ? new FixtureWord("", lv.X, lv.Y, lv.Width, lv.Height) : null)).ToList(),
    };

    /// <summary>
    /// Never means null Words or Level and default values are still written, so every field appears
    /// in each fixture file.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        // Keeps non-ASCII text (such as `—`) readable in checked-in fixtures instead of `\uXXXX` escapes.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public void Save(string path)
    {
        // GetFullPath makes a bare file name resolve to the current directory, since
        // GetDirectoryName of a bare name gives an empty string, which CreateDirectory rejects.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>
    /// A file holding only the JSON literal null deserializes to null, which is reported as invalid
    /// data naming the path.
    /// </summary>
    public static MenuFixture Load(string path) =>
        JsonSerializer.Deserialize<MenuFixture>(File.ReadAllText(path), Json)
        ?? throw new InvalidDataException(path);

    public sealed record FixtureButton(int Number, int X0, int Y0, int X1, int Y1, bool AutoAction = false);

    public sealed record FixtureWord(string Text, int X, int Y, int Width, int Height);

    public sealed record FixtureLine(string Text, int X, int Y, int Width, int Height,
        List<FixtureWord>? Words = null, FixtureWord? Level = null);
}

/// <summary>
/// The labels recovered for one menu: text for every button, the menu's headings,
/// and whether the result was usable.
/// </summary>
public sealed class MenuLabels
{
    public Dictionary<int, string> ButtonText { get; } = new();

    public List<OcrLine> Headings { get; } = new();

    public bool Rejected { get; init; }

    /// <summary>
    /// Returns null, not an empty string, for a button with no recovered text.
    /// </summary>
    public string? For(int button) => ButtonText.TryGetValue(button, out var t) ? t : null;
}
