using DVDTamer.Core.Sync;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

/// <summary>Following the test disc's title menu through the disc's own VM, and planning a walk of its menus.</summary>
public class SyncTests
{
    /// <summary>A BGRA capture of the menu with the highlight bar at the left of one button.</summary>
    static byte[] Frame(MenuNode menu, int button)
    {
        var frame = new byte[720 * 480 * 4];
        var b = menu.GetButton(button)!.Button;
        for (var y = b.Y0; y < b.Y0 + b.Height; y++)
            for (var x = b.X0; x < b.X0 + 30; x++)
            {
                frame[(y * 720 + x) * 4 + 2] = 255;
                frame[(y * 720 + x) * 4 + 3] = 255;
            }
        return frame;
    }

    [Fact]
    public void TrackerFollowsArrowsAndActivatesIntoTitle()
    {
        using var disc = new DvdDisc(TestDisc.Root);
        var map = DiscMapBuilder.Build(disc);
        var tracker = new MenuTracker(map);
        tracker.Reset();
        var menu = tracker.Menu!;
        Assert.Equal(1, tracker.Selected);

        // Button 1's down link is button 2, and the picture shows the bar moving there.
        Assert.True(tracker.ObserveNavigation(NavDirection.Down, FrameDiff.Compute(Frame(menu, 1), Frame(menu, 2), 720, 480)));
        Assert.Equal(2, tracker.Selected);
        Assert.Equal(TrackStatus.Confirmed, tracker.Status);
        // Button 1's up link wraps round to button 3.
        tracker.Restore(menu, menu.State, 1, "back to button 1");
        tracker.ObserveNavigation(NavDirection.Up, FrameDiff.Compute(Frame(menu, 1), Frame(menu, 3), 720, 480));
        Assert.Equal(3, tracker.Selected);

        tracker.Activate();
        Assert.Equal(TrackStatus.PlayingTitle, tracker.Status);
        Assert.Equal(3, tracker.PlayingTitle!.Ttn);
        // The title's end calls the title menu again.
        tracker.OnMenuShowing();
        Assert.Equal(menu.LayoutKey, tracker.Menu?.LayoutKey);
    }

    [Fact]
    public void WalkPlanReachesEveryMenu()
    {
        using var disc = new DvdDisc(TestDisc.Root);
        var map = DiscMapBuilder.Build(disc);

        var plan = MenuWalk.Plan(map);

        Assert.Contains(map.StartMenu!.LayoutKey, plan.Reachable);
        Assert.Empty(plan.Unreachable);
        // Already on the only wanted menu: no press leads anywhere new.
        Assert.Null(MenuWalk.NextStepTowards(map, map.StartMenu, plan.Reachable));
    }
}
