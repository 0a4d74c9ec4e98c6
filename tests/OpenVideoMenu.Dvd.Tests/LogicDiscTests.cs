using System.Diagnostics;
using OpenVideoMenu.Dvd.Export;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Tests;

/// <summary>The compiler on a disc whose menus keep state in a register and whose title ends on a two-line post-command list.</summary>
public class LogicDiscTests
{
    static readonly Lazy<string> Disc = new(() =>
    {
        var out_ = Directory.CreateTempSubdirectory("dvd-logic-").FullName;
        var psi = new ProcessStartInfo("bash") { RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(Path.GetDirectoryName(Here())!, "make-logic-disc.sh"));
        psi.ArgumentList.Add(out_);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
        return Path.Combine(out_, "LOGIC");
    });

    static string Here([System.Runtime.CompilerServices.CallerFilePath] string path = "") => path;

    [Fact]
    public void RegistersSetByAButtonDecideWhatTheTitleDoesAtItsEnd()
    {
        using var disc = new DvdDisc(Disc.Value);
        var m = CompileTests.Compile(disc);
        Assert.True(m.Validate().Ok);

        NavState Press(NavState s, params NavEvent[] events)
        {
            foreach (var e in events) s = Navigator.Step(m, s, e).State;
            return s;
        }
        var menu = Navigator.Step(m, new NavState(), new NavEvent.Start()).State;

        // Button 1 sets g2 = 1: title 1's end plays title 2.
        var s = Press(menu, new NavEvent.Press(Key.Enter));
        var (after1, effects) = Navigator.Step(m, s, new NavEvent.Ended());
        Assert.Equal("t2", Assert.Single(effects.OfType<Effect.Play>()).Media);
        Assert.Equal(NavMode.Menu, Press(after1, new NavEvent.Ended()).Mode);

        // Button 2 sets g2 = 0: title 1's end goes straight back to the menu.
        s = Press(menu, new NavEvent.Press(Key.Down), new NavEvent.Press(Key.Enter));
        (s, effects) = Navigator.Step(m, s, new NavEvent.Ended());
        Assert.Empty(effects.OfType<Effect.Play>());
        Assert.Equal((NavMode.Menu, m.RootMenu), (s.Mode, s.Menu));
    }
}
