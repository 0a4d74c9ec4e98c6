/*
 * Drives Navigator.Step over the sample menus manifest, passing each returned state into the next
 * call. Each call gives back the next state plus the effects the player must carry out. The tests
 * cover start, focus moves, activation, the end of a play, resuming from a saved session, Back on
 * the root menu, and the search for the nearest button in a direction.
 */
namespace OpenVideoMenu.Tests;

public class NavigatorTests
{
    private static readonly Manifest Menus = Samples.Load(Samples.Menus);

    private static (NavState State, IReadOnlyList<Effect> Effects) Step(NavState state, NavEvent e) =>
        Navigator.Step(Menus, state, e);

    [Fact]
    public void StartMoveActivateAndEnd()
    {
        var (s, _) = Step(new NavState(), new NavEvent.Start());
        // Start opens the root menu with focus on its first button.
        Assert.Equal((NavMode.Menu, "main", "b1"), (s.Mode, s.Menu, s.Focus));

        (s, _) = Step(s, new NavEvent.Press(Key.Down));
        Assert.Equal("b2", s.Focus);
        (s, _) = Step(s, new NavEvent.Press(Key.Up));
        Assert.Equal("b1", s.Focus);

        (s, var effects) = Step(s, new NavEvent.Activate("b1"));
        Assert.Equal(NavMode.Playing, s.Mode);
        // The Play effect carries the media and a start position of 0.
        Assert.Contains(new Effect.Play("ep1", 0), effects);

        // The play's "after" opens the extras menu, with the title menu in the history.
        (s, _) = Step(s, new NavEvent.Ended());
        Assert.Equal((NavMode.Menu, "extras"), (s.Mode, s.Menu));
        (s, _) = Step(s, new NavEvent.Activate("back"));
        Assert.Equal("main", s.Menu);
    }

    [Fact]
    public void SessionResumesWhereItStopped()
    {
        var (s, _) = Step(new NavState(), new NavEvent.Start());
        (s, _) = Step(s, new NavEvent.Activate("b2"));
        (s, _) = Step(s, new NavEvent.Stopped(6));

        // The session goes to JSON and back, so only what it serialises reaches the resumed start.
        var session = NavSession.FromJson(NavSession.Of(s).ToJson());
        var (resumed, effects) = Step(new NavState(), new NavEvent.Start(Session: session, Resume: true));

        Assert.Equal(NavMode.Playing, resumed.Mode);
        // Resuming emits exactly one effect: a play at the saved position.
        Assert.Equal(new Effect.Play("ep1", 6), Assert.Single(effects));
        // The stop was in chapter 2 (4 s to 8 s).
        Assert.Equal(2, resumed.Player["@lastChapter"].Number);

        // A cue that saves the resume point and then goes back keeps the point it saved.
        var m = Samples.Load(Samples.Menus.Replace("""
            "chapter": 2}
            """, """
            "chapter": 2, "cues": [{"at": 5, "action": {"type": "do", "steps": [
              {"type": "saveResume", "media": "ep1", "at": 2}, {"type": "back"}]}}]}
            """));
        (s, _) = Navigator.Step(m, new NavState(), new NavEvent.Start());
        (s, _) = Navigator.Step(m, s, new NavEvent.Activate("b2"));
        (s, _) = Navigator.Step(m, s, new NavEvent.Cue("item/0"));
        // The edited sample adds a cue at 5 s to the chapter-2 play; the cue saves ep1 at 2 s and
        // then goes back. After cue item/0 fires, the last stop must be the saved 2 s, not the
        // point where Back left the title.
        Assert.Equal(("ep1", 2.0), (s.LastStop?.Media, s.LastStop?.Position));
    }

    [Fact]
    public void BackOnTheRootMenuExits()
    {
        var (s, _) = Step(new NavState(), new NavEvent.Start());
        var (_, effects) = Step(s, new NavEvent.Press(Key.Back));
        // Back with no menu history gives a single Exit effect.
        Assert.IsType<Effect.Exit>(Assert.Single(effects));
    }

    [Fact]
    public void AutoNavFindsTheNearestButtonThatWay()
    {
        // Builds a ten-by-ten button at the given corner.
        Button At(string id, double x, double y) => new() { Id = id, Rect = new Rect(x, y, 10, 10) };
        var from = At("a", 0, 0);
        var buttons = new List<Button> { from, At("far", 300, 0), At("off", 100, 40), At("near", 150, 0) };
        // To the right of a, near at x 150 beats far at x 300. off, though only 100 across, sits
        // 40 lower and is not chosen. Nothing lies to the left, so that search returns null.
        Assert.Equal("near", Navigator.NearestButton(buttons, from, Direction.Right)!.Id);
        Assert.Null(Navigator.NearestButton(buttons, from, Direction.Left));
    }
}
