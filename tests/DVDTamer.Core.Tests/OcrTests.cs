/*
 * Tests text recognition on the test disc's title menu, and the choice of OCR engine. The menu
 * frame is extracted once with ffmpeg and shared by both reading tests. Tesseract reads it and
 * MenuLabeler maps the lines to buttons and headings, while the Azure provider reads it from
 * StandIn.AzureEndpoint. OcrChoiceTests checks which engine Select returns under the tests' own
 * settings, or the reason it gives for none.
 */
using System.Diagnostics;
using DVDTamer.Core.Ocr;
using DVDTamer.Core.Services;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

[Collection("Stand-in services")]
public class OcrTests
{
    /// <summary>The test disc's title menu as a picture: its first frame, as ffmpeg decodes it.</summary>
    private static readonly Lazy<byte[]> MenuFrame = new(() =>
    {
        // Lazy runs the extraction once, on first use, for every test in the class; the PNG is
        // written to a fresh folder.
        var png = Path.Combine(CoreTestEnvironment.NewFolder("frame"), "menu.png");
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        // "-frames:v 1" keeps only the first decoded frame of the menu VOB.
        foreach (var a in new[] { "-v", "error", "-i", Path.Combine(TestDisc.VideoTs, "VIDEO_TS.VOB"), "-frames:v", "1", png })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // stderr is drained before WaitForExit, so ffmpeg cannot block on a full pipe.
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        return File.ReadAllBytes(png);
    });

    [Fact]
    public async Task TesseractReadsTheMenuAndTheLabelerNamesEachButton()
    {
        using var disc = new DvdDisc(TestDisc.Root);
        var menu = DiscMapBuilder.Build(disc).StartMenu!;
        var page = await new TesseractOcrProvider().RecognizeAsync(MenuFrame.Value);
        // The labeler gets each button, the menu's video and the recognised page; its ButtonText
        // is then ordered by key before the three episode names are compared.
        var labels = MenuLabeler.Assign(menu.Buttons.Select(b => b.Button).ToList(), menu.Video, page);
        Assert.Equal(["Episode One", "Episode Two", "Episode Three"], labels.ButtonText.OrderBy(b => b.Key).Select(b => b.Value));
        // The show's name is expected among the headings rather than as a button label.
        Assert.Contains(labels.Headings, h => h.Text == "Test Show");
    }

    [Fact]
    public async Task AzureReadsTheMenuThroughTheStandIn()
    {
        var azure = new AzureOcrProvider(StandIn.AzureEndpoint, "standin-key");
        var page = await azure.RecognizeAsync(MenuFrame.Value);
        // Provider names the engine that produced the page.
        Assert.Equal("Azure", page.Provider);
        var two = Assert.Single(page.Lines, l => l.Text == "Episode Two");
        // Boxes come back in the frame's own pixels, not the enlarged picture's.
        Assert.InRange(two.Box.Y, 230, 270);
        // A provider built on another endpoint and key is expected to report itself unavailable;
        // the reason text is ignored.
        Assert.False(new AzureOcrProvider("http://standin.cognitiveservices.azure.com/", "k").IsAvailable(out _));
    }
}

[Collection("Core settings")]
public class OcrChoiceTests
{
    [Fact]
    public void SelectFallsBackAsDocumentedWhenAnEngineIsMissing()
    {
        // No Azure endpoint is set in the tests' own settings: Auto falls back to the local engine.
        Assert.Equal("Tesseract", OcrProviders.Select(OcrProviderChoice.Auto, out _)?.Name);
        // The test expects null and this exact reason, so it assumes a host that is not Windows.
        Assert.Null(OcrProviders.Select(OcrProviderChoice.Windows, out var windows));
        Assert.Equal("Windows OCR is only available on Windows.", windows);
        Assert.Null(OcrProviders.Select(OcrProviderChoice.Azure, out var azure));
        Assert.Equal("Azure Vision endpoint or key is not set.", azure);
        // None is a deliberate choice, so null comes back and its message is not checked.
        Assert.Null(OcrProviders.Select(OcrProviderChoice.None, out _));
    }
}
