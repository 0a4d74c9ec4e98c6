using OpenVideoMenu.Dvd.Export;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Tests;

/// <summary>The test disc's menus compiled into a manifest, and that manifest run by OpenVideoMenu's Navigator.</summary>
public class CompileTests
{
    internal static Manifest Compile(DvdDisc disc, ManifestPasses passes = ManifestPasses.All)
    {
        var set = DvdMedia.OneFilePerTitle(disc, t => $"Title {t}.mkv");
        var builder = new MenuManifestBuilder(disc, DiscMapBuilder.Build(disc), set.Media, set.Index,
            new DvdManifestOptions { Title = "Test Show", Passes = passes });
        return builder.Build();
    }

    /// <summary>The plays and menu moves an action leads to, following named actions.</summary>
    static List<MenuAction> Reached(Manifest m, MenuAction? a) =>
        ActionTree.WalkRuns(a, m.Actions ?? []).Where(x => x is PlayAction or GotoAction).ToList();

    [Fact]
    public void MenusCompileToAManifestWhoseButtonsPlayTheirTitlesAndReturn()
    {
        using var disc = new DvdDisc(TestDisc.VideoTs);
        var m = Compile(disc);

        var result = m.Validate();
        Assert.True(result.Ok, string.Join("; ", result.Errors.Select(e => e.Path + ": " + e.Message)));
        var root = m.Menus![m.RootMenu!];
        Assert.Equal(["b1", "b2", "b3"], root.Buttons.Select(b => b.Id));
        Assert.Equal("b2", root.Buttons[0].Nav!.Down);
        for (var n = 1; n <= 3; n++)
        {
            var play = Assert.IsType<PlayAction>(Reached(m, root.Buttons[n - 1].Action)[0]);
            Assert.Equal($"t{n}", play.Media);
            // When the title ends its post-commands call the disc's menu.
            Assert.Contains(Reached(m, play.After), a => a is GotoAction g && g.Menu == m.RootMenu);
        }
    }

    [Fact]
    public void NavigatorPlaysTheSecondTitleFromTheSecondButton()
    {
        using var disc = new DvdDisc(TestDisc.VideoTs);
        var m = Compile(disc);

        var (s, _) = Navigator.Step(m, new NavState(), new NavEvent.Start());
        Assert.Equal(m.RootMenu, s.Menu);
        (s, _) = Navigator.Step(m, s, new NavEvent.Press(Key.Down));
        Assert.Equal("b2", s.Focus);
        var (_, effects) = Navigator.Step(m, s, new NavEvent.Press(Key.Enter));
        Assert.Equal("t2", Assert.Single(effects.OfType<Effect.Play>()).Media);
    }

    [Fact]
    public void WithoutTidyingTheRawCompileIsValidToo()
    {
        // The passes only tidy: the compiler's own output must already be a valid manifest.
        using var disc = new DvdDisc(TestDisc.VideoTs);
        var m = Compile(disc, ManifestPasses.None);
        var result = m.Validate();
        Assert.True(result.Ok, string.Join("; ", result.Errors.Select(e => e.Path + ": " + e.Message)));
        // A menu key during a title saves where it stopped before it enters the menu.
        var key = m.Media["t1"].Keys?.Title ?? Assert.IsType<PlayAction>(Reached(m, m.Menus![m.RootMenu!].Buttons[0].Action)[0]).Keys!.Title;
        var steps = ActionTree.WalkRuns(key, m.Actions!).ToList();
        Assert.True(steps.FindIndex(x => x is SaveResumeAction) < steps.FindIndex(x => x is GotoAction));
    }
}
