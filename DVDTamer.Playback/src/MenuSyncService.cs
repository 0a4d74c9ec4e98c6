using DVDTamer.Core.Sync;
using LibVLCSharp.Shared;

namespace DVDTamer.Playback;

/// <summary>Drives the VLC player that runs the disc's authored menu and reads back
/// where its buttons are, so the preview can draw them without the nav packets.</summary>
/// <remarks>libdvdnav is <b>fire-and-forget</b>: it accepts a navigation command
/// without confirming that the player acted on it, and a menu that has just come on
/// screen can swallow the next few. Every step here is therefore submitted, observed,
/// and submitted again if nothing moved. Interactivity only becomes available at the
/// end of the menu's lead-in, which this class waits out.</remarks>
public sealed class MenuSyncService
{
    private readonly Func<RawFrame?> _capture;
    private MediaPlayer? _player;

    /// <summary>The tracker that each observed navigation is reported to.</summary>
    public MenuTracker? Tracker { get; private set; }

    public Action<string>? Log { get; set; }

    /// <summary>One navigation submission at a time, so that each frame diff belongs
    /// to a single movement.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>When the lead-in that follows the last activation or menu call is
    /// expected to end. Keys sent earlier are not taken by the menu.</summary>
    private DateTime _interactiveAtUtc = DateTime.MinValue;

    public MenuSyncService(Func<RawFrame?> capture) => _capture = capture;

    private static readonly TimeSpan LeadInSlack = TimeSpan.FromMilliseconds(700);
    private static readonly TimeSpan MaxLeadIn = TimeSpan.FromSeconds(30);

    private void ExpectLeadIn()
    {
        // A tracker that reports no lead-in leaves the earlier deadline alone, and an overlong one
        // is capped at 30 s. For example, a 2 s lead-in makes the menu interactive 2.7 s from now.
        var wait = Tracker?.LeadIn ?? TimeSpan.Zero;
        if (wait <= TimeSpan.Zero) return;
        if (wait > MaxLeadIn) wait = MaxLeadIn;
        _interactiveAtUtc = DateTime.UtcNow + wait + LeadInSlack;
        Log?.Invoke($"  transition plays {wait.TotalSeconds:0.#}s before the menu takes keys");
    }

    /// <summary>Returns immediately once the current lead-in, if any, has passed.</summary>
    public async Task WaitUntilInteractiveAsync(CancellationToken ct = default)
    {
        // While the deadline is still MinValue (no activation or menu call yet), the wait is
        // negative and nothing is delayed.
        var wait = _interactiveAtUtc - DateTime.UtcNow;
        if (wait > TimeSpan.Zero) await Task.Delay(wait, ct);
    }

    /// <summary>Binds the player and the tracker that follows its menus.</summary>
    public void Attach(MediaPlayer player, MenuTracker tracker)
    {
        _player = player;
        Tracker = tracker;
    }

    public void Detach() => Tracker = null;

    /// <summary>Maps a direction to libvlc's navigation mode.</summary>
    private static uint Mode(OpenVideoMenu.Dvd.Structure.NavDirection d) => d switch
    {
        OpenVideoMenu.Dvd.Structure.NavDirection.Up => 1u,
        OpenVideoMenu.Dvd.Structure.NavDirection.Down => 2u,
        OpenVideoMenu.Dvd.Structure.NavDirection.Left => 3u,
        _ => 4u,
    };

    /// <summary>Sends one arrow key and reports the frame diff it caused to the tracker.</summary>
    public async Task NavigateAsync(OpenVideoMenu.Dvd.Structure.NavDirection dir)
    {
        if (_player is null) return;
        // Only one submission runs at a time, so a retry never interleaves its frames with another
        // key's.
        await _gate.WaitAsync();
        try { await NavigateCoreAsync(dir); }
        finally { _gate.Release(); }
    }

    private async Task NavigateCoreAsync(OpenVideoMenu.Dvd.Structure.NavDirection dir)
    {
        // A key sent while the menu is still in its lead-in is accepted and then swallowed.
        await WaitUntilInteractiveAsync();
        // Taken once, so a Detach during the waits cannot leave this method with a null tracker
        // halfway through.
        var tracker = Tracker;
        // Several frames on either side, not two, sampled about an eighth of a second
        // apart, so the tail of a transition into the menu does not read as every
        // button having changed.
        var befores = new List<byte[]>();
        RawFrame? last = null;
        // Three samples 40 ms apart. Frames that fail to capture are skipped, so the list may hold
        // fewer than three.
        for (int i = 0; i < 3; i++)
        {
            var frame = _capture();
            if (frame is not null) { befores.Add(frame.Bgra); last = frame; }
            await Task.Delay(40);
        }

        try { _player.Navigate(Mode(dir)); }
        catch (Exception e) { Log?.Invoke($"navigate {dir} failed: {e.Message}"); return; }
        // Without at least one frame from before the key there is nothing to diff against, so the
        // key is still sent but not reported.
        if (tracker is null || last is null) return;

        // Every later frame is compared against the pre-navigation burst, and any that
        // does not match its dimensions is skipped.
        await Task.Delay(260);
        var afters = new List<byte[]>();
        RawFrame? after = null;
        for (int i = 0; i < 3; i++)
        {
            await Task.Delay(40);
            var frame = _capture();
            if (frame is not null && frame.Width == last.Width && frame.Height == last.Height)
            { afters.Add(frame.Bgra); after = frame; }
        }

        // If every later frame was missing or changed size, the movement goes unreported.
        if (afters.Count == 0 || after is null) return;
        var diff = await Task.Run(() => FrameDiff.ComputeTemporal(befores, afters, after.Width, after.Height));

        // The tracker attributes the movement from the menu as it was before the key.
        var menuBefore = tracker.Menu;
        tracker.ObserveNavigation(dir, diff);

        if (Log is not null && menuBefore is not null && tracker.Status != TrackStatus.Unknown)
            Log("        buttons changed: " + string.Join(" ", [.. menuBefore.Buttons
                .Where(b => b.Button.HasArea)
                .Select(b => $"{b.Button.Number}:{diff.Changed(MenuTracker.Rect(menuBefore, b.Button.Number, diff))}")]));

        Log?.Invoke($"  {dir,-5} changed {diff.ChangedFraction:P1} -> {tracker.Status} {tracker.Menu?.Name ?? "?"} #{tracker.Selected} ({tracker.LastEvent})");
    }

    /// <summary>Activates the selected button and returns the target the tracker expects.</summary>
    public async Task<OpenVideoMenu.Dvd.Machine.ButtonTarget?> ActivateAsync()
    {
        if (_player is null) return null;
        await _gate.WaitAsync();
        try
        {
            await WaitUntilInteractiveAsync();
            // The tracker is asked before the key is sent, so the target reflects the button that
            // was selected when Enter went out.
            var target = Tracker?.Activate();
            // Mode 0 is activate; 1 to 4 are the arrows from Mode.
            _player.Navigate(0u);
            // Runs after Activate so it picks up the lead-in of the menu the tracker now expects.
            ExpectLeadIn();
            Log?.Invoke($"  Enter -> {Tracker?.Status} {Tracker?.Menu?.Name ?? "?"} ({Tracker?.LastEvent})");
            return target;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Walks the arrow path to a named button and optionally activates it.</summary>
    public async Task<bool> GoToButtonAsync(int button, bool activate)
    {
        var menu = Tracker?.Menu;
        // Read once, before any key is sent, from the menu that was showing at the start.
        bool autoActivate = menu?.GetButton(button)?.Button.AutoAction == true;

        // One arrow per pass, with the path recomputed each time from the current selection. This
        // bounds the walk at 24 moves.
        for (int attempt = 0; attempt < 24 && Tracker?.Selected != button; attempt++)
        {
            var path = Tracker?.PathTo(button);
            if (path is null or { Count: 0 })
            {
                Log?.Invoke($"  no arrow path from #{Tracker?.Selected} to #{button}");
                return false;
            }
            var dir = path[0];
            int? before = Tracker?.Selected;

            await NavigateAsync(dir);
            // Wait ever longer, pressing again each time nothing has moved.
            int[] settle = [400, 1500, 3000];
            // Up to three repeats after waits of 0.4, 1.5 and 3 s, about 4.9 s in all. It stops as
            // soon as the selection or the menu changes.
            for (int k = 0; k < settle.Length && Tracker?.Menu == menu && Tracker?.Selected == before; k++)
            {
                await Task.Delay(settle[k]);
                await NavigateAsync(dir);
            }

            // Still showing the picture it was given — retrying would only repeat
            // the failure.
            if (Tracker?.Menu == menu && Tracker?.Selected == before)
            {
                Log?.Invoke($"  the player ignores keys here; giving up on #{button}");
                return false;
            }
            // Leaving the menu counts as success when the button acts on selection, or when the
            // tracker recognised the new menu.
            if (Tracker?.Menu != menu) return autoActivate || Tracker?.Menu is not null;
        }
        if (Tracker?.Selected != button) return false;
        // A button with AutoAction acts as soon as it is selected, so pressing Enter would act
        // twice.
        if (activate && !autoActivate) await ActivateAsync();
        return true;
    }

    /// <summary>Asks the player for the disc's menu and waits out its lead-in.</summary>
    public void MenuCall()
    {
        if (_player is null) return;
        try
        {
            // The tracker is told first so that ExpectLeadIn reads the lead-in of the menu being
            // called.
            Tracker?.OnMenuCall();
            _player.Title = 0;
            ExpectLeadIn();
            Log?.Invoke($"  menu call -> expecting {Tracker?.Menu?.Name ?? "?"}");
        }
        catch (Exception e) { Log?.Invoke($"  menu call failed: {e.Message}"); }
    }

    /// <summary>Called by the view on LibVLCSharp's player events.</summary>
    public void OnPlayerTitleChanged(int title)
    {
        if (Tracker is null) return;
        // Title 0 is the menu domain; any positive title is playback.
        if (title > 0) Tracker.OnTitlePlaying(title);
        else Tracker.OnMenuShowing();
    }
}
