/*
 * Runs MenuVerifier on the disc root against the exported manifest, walking the disc and the
 * manifest side by side. Export builds one media file per title and pairs the compiled manifest
 * with that media set. One test expects no problems and the same figures when a seeded run is
 * repeated. The other points a button at the wrong title and expects exactly one problem that says
 * where it happened.
 */
using OpenVideoMenu.Dvd.Export;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;
using OpenVideoMenu.Dvd.Verify;

namespace OpenVideoMenu.Dvd.Tests;

/// <summary>An exported manifest checked against the disc by walking both side by side.</summary>
public class VerifyTests
{
    static VerifyExport Export(DvdDisc disc)
    {
        var set = DvdMedia.OneFilePerTitle(disc, t => $"Title {t}.mkv");
        var builder = new MenuManifestBuilder(disc, DiscMapBuilder.Build(disc), set.Media, set.Index,
            new DvdManifestOptions { Title = "Test Show" });
        return new VerifyExport(builder.Build(), set);
    }

    [Fact]
    public void TheTestDiscsExportGoesWhereTheDiscGoes()
    {
        using var disc = new DvdDisc(TestDisc.Root);
        // Forty walks of up to twelve steps each; the fixed seed makes repeated runs comparable.
        var options = new MenuVerifyOptions { Export = Export(disc), Walks = 40, Depth = 12, Seed = 3 };

        var report = MenuVerifier.Run(disc, options);

        Assert.Empty(report.Problems);
        Assert.Empty(report.ValidationErrors);
        Assert.NotEmpty(report.MenusReachedByDisc);
        // The set of menus visited in the manifest must equal the set the disc reaches.
        Assert.Equal(report.MenusReachedByDisc, report.MenusVisited);
        Assert.True(report.Matches > 0);
        Assert.Equal(3, report.Buttons);
        Assert.True(report.ActionNodes > 0 && report.ManifestBytes > 0 && !report.UsesRandom);

        // The same options and seed must give the same steps, matches and button count.
        var again = MenuVerifier.Run(disc, options);
        Assert.Equal((report.Steps, report.Matches, report.Buttons), (again.Steps, again.Matches, again.Buttons));
    }

    [Fact]
    public void AButtonPointedAtTheWrongTitleIsReported()
    {
        using var disc = new DvdDisc(TestDisc.Root);
        var export = Export(disc);
        var root = export.Manifest.Menus![export.Manifest.RootMenu!];
        // The second button now does what the third does: it plays title 3, where the disc plays title 2.
        root.Buttons[1].Action = root.Buttons[2].Action;

        // Even without a seed, the one wrong button must yield exactly one problem.
        var report = MenuVerifier.Run(disc, new MenuVerifyOptions { Export = export, Walks = 40, Depth = 12 });

        var problem = Assert.Single(report.Problems);
        // The problem names the menu, the button and the key pressed, and the title the disc
        // played.
        Assert.Contains($"menu {export.Manifest.RootMenu} on b2, Enter", problem);
        Assert.Contains("title 2", problem);
    }
}
