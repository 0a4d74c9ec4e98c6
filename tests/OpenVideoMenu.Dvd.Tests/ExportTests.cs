/*
 * Exports the test disc's compiled manifest as an .ovmz bundle with DvdExport.ToBundleAsync. It
 * runs once with a decoder given no path and once with a decoder path that does not exist. Builder
 * writes a small file for each title into the temp folder so the bundle can carry it. Both tests
 * require the bundle to be written and to validate, and the second also expects an ArtDecoder
 * warning.
 */
using System.IO.Compression;
using OpenVideoMenu.Dvd.Art;
using OpenVideoMenu.Dvd.Export;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Tests;

/// <summary>A converted disc exported as an .ovmz bundle.</summary>
public class ExportTests
{
    static MenuManifestBuilder Builder(DvdDisc disc, string folder)
    {
        // The bundle carries the title files it plays, so they are made beside it.
        var set = DvdMedia.OneFilePerTitle(disc, t =>
        {
            // Writes a tiny file under each title's name, and returns that same name relative to
            // the folder.
            File.WriteAllText(Path.Combine(folder, $"Title {t}.mkv"), "video");
            return $"Title {t}.mkv";
        });
        return new MenuManifestBuilder(disc, DiscMapBuilder.Build(disc), set.Media, set.Index, new DvdManifestOptions { Title = "Test Show" });
    }

    [Fact]
    public async Task ExportWritesAValidBundleWithTheMenuArtInside()
    {
        using var disc = new DvdDisc(TestDisc.VideoTs);
        var folder = Directory.CreateTempSubdirectory("ovm-export-").FullName;
        try
        {
            var bundle = Path.Combine(folder, "Test Show.ovmz");
            var result = await DvdExport.ToBundleAsync(Builder(disc, folder), disc, bundle,
                new DvdArtOptions { Decoder = new FfmpegMenuDecoder(null), Kinds = MenuArtKinds.All });

            Assert.True(result.Written, string.Join("; ", result.Warnings.Messages()));
            // The test disc has one menu to convert.
            Assert.Equal(1, result.Menus);
            Assert.True(Bundle.Validate(bundle).Ok);
            using var zip = ZipFile.OpenRead(bundle);
            var names = zip.Entries.Select(e => e.FullName).ToList();
            Assert.Contains(names, n => n.StartsWith("menus/") && n.EndsWith(".jpg"));
            Assert.Contains(names, n => n.StartsWith("menus/") && n.EndsWith(".mp4"));
            // Six PNG files: a selected image and an activated image for each of the three
            // buttons.
            Assert.Equal(6, names.Count(n => n.StartsWith("menus/") && n.EndsWith(".png")));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task ADecoderThatFailsIsReportedAndTheBundleIsStillWritten()
    {
        using var disc = new DvdDisc(TestDisc.VideoTs);
        var folder = Directory.CreateTempSubdirectory("ovm-export-").FullName;
        try
        {
            var bundle = Path.Combine(folder, "Test Show.ovmz");
            // A decoder that cannot run must not stop the export; the art failure is reported as a
            // warning instead.
            var result = await DvdExport.ToBundleAsync(Builder(disc, folder), disc, bundle,
                new DvdArtOptions { Decoder = new FfmpegMenuDecoder("/nonexistent/ffmpeg"), Kinds = MenuArtKinds.All });

            Assert.True(result.Written);
            Assert.Contains(result.Warnings, w => w.Code == DvdWarningCode.ArtDecoder);
            Assert.True(Bundle.Validate(bundle).Ok);
        }
        finally { Directory.Delete(folder, true); }
    }
}
