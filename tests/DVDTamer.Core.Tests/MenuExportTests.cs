/*
 * Tests exporting the disc's menus over rips that already exist, and probing which tracks a file
 * or a HandBrake preset keeps. The export test names the start menu's jobs and copies one short
 * ffmpeg clip to each job's output path. It then attaches those files, writes the full menu bundle
 * and validates it, and checks how a media catalog shelves an extra numbered as a special. Both
 * tests need ffmpeg on the PATH. The class sits in the "Core settings" collection so it never runs
 * alongside the other tests in that collection.
 */
using System.Diagnostics;
using DVDTamer.Core.Menus;
using DVDTamer.Core.Naming;
using DVDTamer.Core.Ripping;
using OpenVideoMenu;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

[Collection("Core settings")]
public class MenuExportTests
{
    [Fact]
    public async Task MenusAreExportedOverExistingRipsAsAValidBundle()
    {
        using var disc = new DvdDisc(TestDisc.Root);
        var map = DiscMapBuilder.Build(disc);
        var planner = DiscPlanner.Create(map);
        // One job per proposal for each start-menu button; names are applied before the files
        // below are placed at each job's RelativePath.
        var jobs = map.StartMenu!.Buttons.SelectMany(b => planner.ProposeForButton(map.StartMenu, b)).ToList();
        planner.ApplyNames(jobs);
        // Files where the queue would have written them, made before this catalogue.
        var root = CoreTestEnvironment.NewFolder("rips");
        var clip = Path.Combine(root, "clip.mkv");
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        // A one-second 320x240 lavfi test pattern encoded as MPEG-2; "-v error" keeps stderr
        // short.
        foreach (var a in new[] { "-v", "error", "-f", "lavfi", "-i", "testsrc=d=1:s=320x240", "-c:v", "mpeg2video", clip })
            psi.ArgumentList.Add(a);
        // stderr is read to the end before WaitForExit, so ffmpeg cannot block on a full pipe.
        using (var p = Process.Start(psi)!) { p.StandardError.ReadToEnd(); p.WaitForExit(); }
        foreach (var job in jobs)
        {
            // The extension is swapped to .mkv, so each copy sits where an mkv rip of that job
            // would; the clip itself is deleted afterwards.
            var file = Path.Combine(root, Path.ChangeExtension(job.RelativePath, ".mkv"));
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.Copy(clip, file);
        }
        File.Delete(clip);

        // The duration callback answers null for every file; the test expects three notes back.
        var notes = await ExistingRip.AttachAsync(jobs, root, (_, _) => Task.FromResult<TimeSpan?>(null));
        Assert.Equal(3, notes.Count);
        // With nothing written, the joined warnings become the assertion's failure message.
        var result = await MenuExporter.ExportAsync(disc, map, planner, jobs, root, MenuExportLevel.Full, keepsDiscTracks: false);
        Assert.True(result.Written, string.Join(" ", result.Warnings));
        Assert.True(Bundle.Validate(result.BundlePath!).Ok);
        // Beside the files: in the season folder that holds their extras folder.
        Assert.StartsWith(Path.GetDirectoryName(result.BundlePath)! + "/", jobs[0].OutputFile);

        // An extra numbered as one of the show's specials is shelved with the specials.
        jobs[2].Role = ContentRole.Extra;
        jobs[2].SpecialEpisode = 1;
        // The catalog is built after the role change, so it sees the third job as an extra with
        // special episode 1; exactly one group labelled Specials, holding exactly one item, is
        // expected.
        var shelf = new MediaCatalog(map, planner, jobs, root).Fallback();
        Assert.Single(Assert.Single(shelf, g => g.Label == "Specials").Items);
    }

    [Fact]
    public async Task TrackCheckTellsWhichFilesAndPresetsKeepTheDiscTracks()
    {
        using var disc = new DvdDisc(TestDisc.Root);
        var vts = disc.TitleSets[1];
        // Probes the first title set's VOB with the located ffmpeg; default passes no
        // cancellation.
        var tracks = await TrackCheck.ProbeAsync(EncoderLocator.FindFfmpeg()!, Path.Combine(TestDisc.VideoTs, "VTS_01_1.VOB"), default);
        Assert.Equal("audio", Assert.Single(tracks!).Type);
        // Null means no mismatch between the file's single audio track and the title set; an empty
        // track list gives the text "0 of 1 audio tracks".
        Assert.Null(TrackCheck.Mismatch(vts, tracks!));
        Assert.Equal("0 of 1 audio tracks", TrackCheck.Mismatch(vts, []));
        // A preset with no audio selection drops nothing, while one keeping only French audio is
        // expected to report a drop for this disc.
        Assert.Null(TrackCheck.PresetDrops(vts, new HandBrakePreset("", "Keep", false, "av_mkv")));
        Assert.NotNull(TrackCheck.PresetDrops(vts, new HandBrakePreset("", "French", false, "av_mkv") { AudioSelection = "all", AudioLanguages = ["fra"] }));
    }
}
