/*
 * Rips the test disc with ffmpeg and HandBrakeCLI and checks the results with ffprobe. It covers
 * whole titles, chapter ranges and single cells through DvdRipper, and queued jobs in three output
 * formats through RipQueueRunner. It also covers cancellation mid-run, importing HandBrake presets
 * and locating the tools from settings. Helpers open the disc, read ffprobe's JSON for duration
 * and chapters, write a one-preset presets file, and build jobs under the test show's season
 * folder. The class is in the "Core settings" collection because its tests change
 * SettingsService.Current and set it back.
 */
using System.Diagnostics;
using System.Text.Json;
using DVDTamer.Core.Ripping;
using DVDTamer.Core.Services;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

/// <summary>Ripping the test disc with the real ffmpeg and HandBrakeCLI: the ripper, the queue, presets and tools.</summary>
[Collection("Core settings")]
public class RipTests
{
    /// <summary>
    /// Returns the disc with its map; the caller owns the disc and disposes it, as each test does
    /// with "using var _".
    /// </summary>
    static (DvdDisc Disc, DiscMap Map) Open()
    {
        var disc = new DvdDisc(TestDisc.Root);
        return (disc, DiscMapBuilder.Build(disc));
    }

    /// <summary>ffprobe's view of a file: duration, streams with language tags, chapters.</summary>
    static JsonElement Probe(string file)
    {
        // Only stdout is redirected; the JSON holds format.duration, each stream's codec_type and
        // language tag, and a chapters array.
        var psi = new ProcessStartInfo("ffprobe") { RedirectStandardOutput = true };
        foreach (var a in new[] { "-v", "error", "-show_entries", "format=duration:stream=codec_type:stream_tags=language",
                     "-show_chapters", "-of", "json", file })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Reading all of stdout before WaitForExit keeps a long JSON answer from filling the pipe
        // and stalling ffprobe.
        var json = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return JsonDocument.Parse(json).RootElement;
    }

    /// <summary>
    /// ffprobe writes the duration as a string, parsed with the invariant culture so a locale that
    /// uses a decimal comma cannot break it.
    /// </summary>
    static double Seconds(JsonElement probe) => double.Parse(probe.GetProperty("format").GetProperty("duration").GetString()!,
        System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The number of entries in the chapters array is the file's chapter count.
    /// </summary>
    static int Chapters(JsonElement probe) => probe.GetProperty("chapters").GetArrayLength();

    /// <summary>A presets file with one small, fast preset, in a folder, as HandBrake writes them.</summary>
    static string PresetFile()
    {
        var file = Path.Combine(CoreTestEnvironment.NewFolder("presets"), "presets.json");
        // The import test expects this child to come back as a user preset named "Test Small" in
        // folder Tests; ultrafast x264 at 320x240 with 64 kbps AAC keeps the HandBrake rip short.
        File.WriteAllText(file, """
            { "PresetList": [ { "Folder": true, "PresetName": "Tests", "ChildrenArray": [
                { "PresetName": "Test Small", "Type": 1, "FileFormat": "av_mkv", "VideoEncoder": "x264",
                  "VideoPreset": "ultrafast", "VideoQualityType": 2, "VideoQualitySlider": 35,
                  "PictureWidth": 320, "PictureHeight": 240,
                  "AudioList": [ { "AudioEncoder": "av_aac", "AudioBitrate": 64, "AudioMixdown": "stereo" } ] } ] } ],
              "VersionMajor": 47, "VersionMinor": 0, "VersionMicro": 0 }
            """);
        return file;
    }

    /// <summary>
    /// A title missing from the map gives a default TitleDuration instead of throwing, which the
    /// job for title 9 relies on; the end chapter is passed through as given, null included.
    /// </summary>
    static RipJob Job(DiscMap map, int title, string name, int start = 1, int? end = null) => new()
    {
        DvdTitle = title, StartChapter = start, EndChapter = end,
        TitleDuration = map.GetTitle(title)?.Duration ?? default,
        RelativePath = Path.Combine("TV Shows", "Test Show", "Season 01", name + ".mkv"),
    };

    [Fact]
    public async Task RipsTitleChapterRangeAndCellsToMkv()
    {
        var (disc, map) = Open();
        using var _ = disc;
        var dir = CoreTestEnvironment.NewFolder("rip");
        var ripper = DvdRipper.Create();
        var title = map.GetTitle(1)!;

        // All of title 1 is expected to give three chapters, about 12 seconds, and one audio
        // stream tagged eng.
        var whole = await ripper.RipAsync(disc, title, Path.Combine(dir, "whole.mkv"), dir);
        var probe = Probe(whole.File);
        Assert.Equal(3, Chapters(probe));
        Assert.Equal(12, Seconds(probe), 0.5);
        var audio = probe.GetProperty("streams").EnumerateArray().Single(s => s.GetProperty("codec_type").GetString() == "audio");
        Assert.Equal("eng", audio.GetProperty("tags").GetProperty("language").GetString());

        // Start and end chapter both 2 give one chapter of about 4 seconds out of the title's 12.
        var range = await ripper.RipAsync(disc, title, Path.Combine(dir, "ch2.mkv"), dir, startChapter: 2, endChapter: 2);
        probe = Probe(range.File);
        Assert.Equal(1, Chapters(probe));
        Assert.Equal(4, Seconds(probe), 0.5);

        // Only the last cell (8 s to the end) of the title's program chain; the disc's audio runs a
        // little past its video there.
        var pgcn = title.Pgcns[0];
        // Cells are numbered from 1, so the cell count is also the number of the last cell;
        // onlyCells holds (program chain, cell) pairs.
        var cells = disc.GetPgc(DvdDomain.Title, title.Vtsn, pgcn)!.Cells.Count;
        var cell = await ripper.RipAsync(disc, title, Path.Combine(dir, "cell.mkv"), dir,
            onlyCells: new HashSet<(int, int)> { (pgcn, cells) });
        // The wider one-second tolerance covers the audio that runs past the video in this cell.
        Assert.Equal(4, Seconds(Probe(cell.File)), 1.0);
    }

    [Fact]
    public async Task QueueRipsMkvMp4AndHandBrakePresetToLibraryPaths()
    {
        var (disc, map) = Open();
        using var _ = disc;
        var root = CoreTestEnvironment.NewFolder("library");
        // Turned on so the queue writes its output log, and turned off again at the end of the
        // test.
        SettingsService.Current.WriteOutputLog = true;
        // The import makes "Test Small" findable by name for OutputFormats.ForPreset below.
        HandBrakePresets.Import(PresetFile());

        var mkv = Job(map, 2, "Test Show - s01e02");
        // Title 9 is not on the disc; it is queued first, and its failure must not stop the mkv
        // job after it.
        var missing = Job(map, 9, "Test Show - s01e09");
        await new RipQueueRunner(disc, map, OutputFormats.Mkv).RunAsync([missing, mkv], root, null, null, default);
        var mp4 = Job(map, 1, "Test Show - s01e01", 2, 2);
        // Only chapter 2 of title 1, so about 4 seconds.
        await new RipQueueRunner(disc, map, OutputFormats.BuiltInMp4).RunAsync([mp4], root, null, null, default);
        var hb = Job(map, 3, "Test Show - s01e03");
        await new RipQueueRunner(disc, map, OutputFormats.ForPreset("Test Small")).RunAsync([hb], root, null, null, default);

        // Expected lengths: title 2 about 8 seconds, chapter 2 of title 1 about 4, title 3 about
        // 10; each output keeps its RelativePath but takes its format's extension.
        foreach (var (job, ext, seconds) in new[] { (mkv, ".mkv", 8), (mp4, ".mp4", 4), (hb, ".mkv", 10) })
        {
            Assert.Equal(RipJobStatus.Done, job.Status);
            Assert.Equal(Path.Combine(root, Path.ChangeExtension(job.RelativePath, ext)), job.OutputFile);
            Assert.Equal(seconds, Seconds(Probe(job.OutputFile!)), 0.6);
        }
        // The ffmpeg rip is expected to set Layout, unlike the HandBrake rip checked next.
        Assert.NotNull(mkv.Layout);
        // HandBrake's scan found the whole title as long as the disc says, so it read the disc itself.
        Assert.Null(hb.Layout);
        Assert.Equal(RipJobStatus.Failed, missing.Status);
        // The failure message names the missing title.
        Assert.Contains("Title 9", missing.Message);
        // One line per finished job, failed ones included, beside the outputs.
        var log = Path.Combine(root, "TV Shows", "Test Show", "Season 01", RipQueueRunner.OutputLogName);
        // Four lines: three done jobs plus the failed one, all under the same season folder, so
        // they share one log.
        Assert.Equal(4, File.ReadAllLines(log).Length);
        SettingsService.Current.WriteOutputLog = false;
    }

    [Fact]
    public async Task CancellingStopsTheRun()
    {
        var (disc, map) = Open();
        using var _ = disc;
        var root = CoreTestEnvironment.NewFolder("cancel");
        using var cts = new CancellationTokenSource();
        var first = Job(map, 1, "first");
        var second = Job(map, 2, "second");

        // The progress callback cancels the token the first time a job reports progress above
        // zero, so the run stops partway through a rip.
        var run = new RipQueueRunner(disc, map, OutputFormats.Mkv).RunAsync([first, second], root, null,
            j => { if (j.Progress > 0) cts.Cancel(); }, cts.Token);

        // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        // After cancelling, the job that was ripping goes back to Queued rather than Failed, and
        // the second, not yet started, stays Queued.
        Assert.Equal(RipJobStatus.Queued, first.Status);
        Assert.Equal(RipJobStatus.Queued, second.Status);
        // No partial .mkv is left anywhere under the root.
        Assert.Empty(Directory.EnumerateFiles(root, "*.mkv", SearchOption.AllDirectories));
    }

    [Fact]
    public void ImportsPresetsAndFindsToolsHonouringSettings()
    {
        var file = PresetFile();
        // Import returns the preset list and records the source file's path in the settings.
        var presets = HandBrakePresets.Import(file);
        Assert.Contains(presets, p => p is { Name: "Test Small", Folder: "Tests", IsUser: true });
        Assert.Equal("mkv", HandBrakePresets.Find("Test Small")!.Extension);
        Assert.Equal(file, SettingsService.Current.HandBrakePresetsImportedFrom);

        // A file without presets is refused and leaves the imported copy as it was.
        var empty = Path.Combine(Path.GetDirectoryName(file)!, "empty.json");
        File.WriteAllText(empty, """{ "PresetList": [] }""");
        // An empty PresetList throws InvalidDataException, and the preset from the earlier import
        // stays findable.
        Assert.Throws<InvalidDataException>(() => HandBrakePresets.Import(empty));
        Assert.NotNull(HandBrakePresets.Find("Test Small"));

        // A settings path wins (a folder holding the tool, or the tool itself); a stale one is passed over.
        var tools = CoreTestEnvironment.NewFolder("tools");
        // Empty files are enough here: the test checks only which path comes back and never runs
        // the tools.
        File.WriteAllText(Path.Combine(tools, "ffmpeg"), "");
        File.WriteAllText(Path.Combine(tools, "HandBrakeCLI"), "");
        // FfmpegPath is given as the folder and HandBrakeCliPath as the file itself; both are
        // expected to resolve to the tool inside the folder.
        SettingsService.Current.FfmpegPath = tools;
        SettingsService.Current.HandBrakeCliPath = Path.Combine(tools, "HandBrakeCLI");
        try
        {
            Assert.Equal(Path.Combine(tools, "ffmpeg"), EncoderLocator.FindFfmpeg());
            Assert.Equal(Path.Combine(tools, "HandBrakeCLI"), EncoderLocator.FindHandBrakeCli());
            // A path that does not exist is passed over, and the search finds an ffmpeg outside
            // the tools folder.
            SettingsService.Current.FfmpegPath = Path.Combine(tools, "gone");
            Assert.Equal("ffmpeg", Path.GetFileName(EncoderLocator.FindFfmpeg()));
            Assert.NotEqual(tools, Path.GetDirectoryName(EncoderLocator.FindFfmpeg()));
        }
        finally
        {
            // Reset in finally, so later tests in the collection see no tool paths even if an
            // assertion above fails.
            SettingsService.Current.FfmpegPath = null;
            SettingsService.Current.HandBrakeCliPath = null;
        }
        // With no setting, HandBrakeCLI is expected at /usr/bin, so the test assumes a host where
        // it is installed there.
        Assert.Equal("/usr/bin/HandBrakeCLI", EncoderLocator.FindHandBrakeCli());
    }
}
