using DVDTamer.Core.Ocr;
using DVDTamer.Core.Sync;
using DVDTamer.Ocr.Windows;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace DVDTamer.Playback.Tests;

/// <summary>The playback and Windows OCR jobs on the test disc, through the real Debian libVLC 3 and Tesseract.
/// One class, so only one libVLC instance plays at a time.</summary>
public class PlaybackTests
{
    public PlaybackTests()
    {
        SystemLibVlc.UseVersionedNames();
        // Tesseract's OpenMP threads spin for minutes on a loaded machine (parallel test runs);
        // one thread reads the menu in well under a second. Child processes inherit this.
        Environment.SetEnvironmentVariable("OMP_THREAD_LIMIT", "1");
    }

    [Fact]
    public async Task HeadlessPlayerShowsTheDiscMenuWithoutAWindow()
    {
        using var player = new HeadlessPlayer();
        player.Play(TestDisc.Root);

        var frame = await Until(() => player.Player.Title == 0 && player.Capture() is { } f && f.MeanLuma() > 6 ? f : null);

        Assert.Equal((720, 480), (frame.Width, frame.Height));
    }

    [Fact]
    public async Task MenuSyncDownDownEnterPlaysTitle3AndTheMenuCallBringsTheMenuBack()
    {
        using var disc = new DvdDisc(TestDisc.Root);
        var map = DiscMapBuilder.Build(disc);
        var tracker = new MenuTracker(map);
        using var player = new HeadlessPlayer();
        var sync = new MenuSyncService(player.Capture);
        sync.Attach(player.Player, tracker);
        player.Player.TitleChanged += (_, e) => sync.OnPlayerTitleChanged(e.Title);
        tracker.Reset();
        player.Play(TestDisc.Root);
        await Until(() => player.Player.Title == 0 && player.Capture() is { } f && f.MeanLuma() > 6 ? f : null);
        await Task.Delay(1000);

        await sync.NavigateAsync(NavDirection.Down);
        await sync.NavigateAsync(NavDirection.Down);
        Assert.Equal(3, tracker.Selected);
        var target = await sync.ActivateAsync();

        Assert.Equal(3, target?.Landing?.Ttn);
        await Until(() => player.Player.Title == 3 ? "" : null);
        Assert.Equal(TrackStatus.PlayingTitle, tracker.Status);
        Assert.Equal(3, tracker.PlayingTitle?.Ttn);

        sync.MenuCall();
        Assert.Equal(map.StartMenu!.LayoutKey, tracker.Menu?.LayoutKey);
        await Until(() => player.Player.Title == 0 ? "" : null);
    }

    [Fact]
    public async Task MenuScoutReadsEachButtonLabelWithTesseract()
    {
        using var disc = new DvdDisc(TestDisc.Root);
        var scout = new MenuScout(DiscMapBuilder.Build(disc), new TesseractOcrProvider());
        var labels = new SortedDictionary<int, string>();
        var reports = new Reports();

        var result = await scout.RunAsync(TestDisc.Root,
            (_, read) => { foreach (var (button, text) in read.ButtonText) labels[button] = text; return Task.CompletedTask; },
            reports, CancellationToken.None);

        Assert.Equal("done", result.StopReason);
        Assert.Equal(["Episode One", "Episode Two", "Episode Three"], labels.Values);
        Assert.Contains(reports.Seen, p => p.Read == 1 && p.Total == 1);
    }

    [Fact]
    public async Task MenuScoutStopsWhenCancelled()
    {
        using var disc = new DvdDisc(TestDisc.Root);
        var scout = new MenuScout(DiscMapBuilder.Build(disc), new TesseractOcrProvider());
        // Cancelled while the player is starting the disc, before any screen is read.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));
        var read = 0;

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => scout.RunAsync(TestDisc.Root,
            (_, _) => { read++; return Task.CompletedTask; }, null, cts.Token));
        Assert.Equal(0, read);
    }

    [Fact]
    public void WindowsOcrIsUnavailableOffWindowsAndLocalOcrFallsBackToTesseract()
    {
        var windows = new WindowsOcrProvider();
        OcrProviders.Register(windows);

        Assert.False(windows.IsAvailable(out var reason));
        Assert.False(string.IsNullOrWhiteSpace(reason));
        Assert.Equal("Tesseract", OcrProviders.Local?.Name);
    }

    /// <summary>Polls until the probe returns a value, for at most 20 seconds.</summary>
    private static async Task<T> Until<T>(Func<T?> probe) where T : class
    {
        for (var waited = 0; waited < 20_000; waited += 200)
        {
            if (probe() is { } value) return value;
            await Task.Delay(200);
        }
        throw new TimeoutException("the player never got there");
    }

    /// <summary>Records progress reports as they are made (Progress&lt;T&gt; would post them later).</summary>
    private sealed class Reports : IProgress<ScoutProgress>
    {
        public List<ScoutProgress> Seen { get; } = [];

        public void Report(ScoutProgress value)
        {
            lock (Seen) Seen.Add(value);
        }
    }
}
