/*
 * Checks three behaviours. SettingsService saves settings to its file and loads them back. A
 * damaged file gives a load warning and default values, and a copy of that file is set aside.
 * LocalWork copies the test disc into a local temp folder, then moves a staged output folder into
 * a destination. SettingsService.Current is shared static state, so each test sets the values it
 * reads, and the copy test clears TempRoot again in its finally block.
 */
using DVDTamer.Core.Services;

/// <summary>The settings file and the local work folder, both under the test home.</summary>
[Collection("Core settings")]
public class SettingsTests
{
    [Fact]
    public void SavesAndLoadsSettings()
    {
        SettingsService.Current.OutputFormat = "builtin-mp4";
        SettingsService.Current.SeenTips = ["queue"];
        Assert.True(SettingsService.Save(), SettingsService.SaveError);
        // The in-memory value is changed after saving, so the checks below can only pass if Load
        // reads the value back from the file.
        SettingsService.Current.OutputFormat = "mkv";

        SettingsService.Load();

        // A null warning means the file was read without trouble; the damaged-file test below
        // expects the opposite.
        Assert.Null(SettingsService.LoadWarning);
        Assert.Equal("builtin-mp4", SettingsService.Current.OutputFormat);
        Assert.Equal(["queue"], SettingsService.Current.SeenTips);
    }

    [Fact]
    public void DamagedSettingsFileGivesWarningAndDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsService.SettingsPath)!);
        // The object is never closed, so the file holds text that cannot be parsed as JSON.
        File.WriteAllText(SettingsService.SettingsPath, """{ "OutputFormat": "builtin-mp4", """);

        SettingsService.Load();

        Assert.NotNull(SettingsService.LoadWarning);
        // After the failed load, OutputFormat is "mkv", which this test takes to be the default.
        Assert.Equal("mkv", SettingsService.Current.OutputFormat);
        // The damaged file is kept aside before defaults can be saved over it.
        Assert.NotEmpty(Directory.GetFiles(Path.GetDirectoryName(SettingsService.SettingsPath)!, "settings.json.corrupt-*.bak"));
    }

    [Fact]
    public async Task CopiesDiscLocallyAndOutputBack()
    {
        // Points local copies at a fresh folder so the copy and staging folders can be checked and
        // removed.
        SettingsService.Current.TempRoot = CoreTestEnvironment.NewFolder("temp");
        try
        {
            // No progress sink and no cancellation are passed.
            var copy = await LocalWork.CopyDiscAsync(TestDisc.Root, null, default);
            Assert.NotNull(copy);
            Assert.True(LocalWork.IsLocalCopy(copy));
            // Each file in the disc's VIDEO_TS folder must reappear with the same length under
            // VIDEO_TS in the copy.
            foreach (var file in Directory.GetFiles(TestDisc.VideoTs))
                Assert.Equal(new FileInfo(file).Length,
                    new FileInfo(Path.Combine(copy, "VIDEO_TS", Path.GetFileName(file))).Length);

            // A staged output comes back beside what is already there, and the job logs are joined.
            var stage = LocalWork.NewStagingFolder();
            var dest = CoreTestEnvironment.NewFolder("dest");
            Directory.CreateDirectory(Path.Combine(stage, "Show"));
            Directory.CreateDirectory(Path.Combine(dest, "Show"));
            File.WriteAllText(Path.Combine(stage, "Show", "ep.mkv"), "new");
            File.WriteAllText(Path.Combine(stage, "Show", "dvdtamer-log.jsonl"), "{\"b\":2}\n");
            File.WriteAllText(Path.Combine(dest, "Show", "ep.mkv"), "old");
            File.WriteAllText(Path.Combine(dest, "Show", "dvdtamer-log.jsonl"), "{\"a\":1}\n");

            var moved = await LocalWork.CopyBackAsync(stage, dest, null, default);

            // The staged ep.mkv clashes with the existing ep.mkv, so it is renamed "ep (2).mkv"
            // instead of overwriting. The returned map goes from each staged path to its final
            // path.
            Assert.Equal(Path.Combine(dest, "Show", "ep (2).mkv"), moved[Path.Combine(stage, "Show", "ep.mkv")]);
            Assert.Equal("new", File.ReadAllText(Path.Combine(dest, "Show", "ep (2).mkv")));
            // Two lines: the existing log's {"a":1} line, plus the staged {"b":2} line added to
            // it.
            Assert.Equal(2, File.ReadAllLines(Path.Combine(dest, "Show", "dvdtamer-log.jsonl")).Length);
            // The staging folder is gone once its contents have been moved back.
            Assert.False(Directory.Exists(stage));

            LocalWork.DeleteCopy(copy);
            Assert.False(Directory.Exists(copy));
        }
        finally
        {
            // Cleared in finally so later tests do not keep using this test's temp folder.
            SettingsService.Current.TempRoot = null;
        }
    }
}
