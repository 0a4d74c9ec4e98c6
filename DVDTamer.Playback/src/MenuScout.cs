using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DVDTamer.Core.Naming;
using DVDTamer.Core.Ocr;
using DVDTamer.Core.Sync;
using LibVLCSharp.Shared;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace DVDTamer.Playback;

/// <summary>
/// The scout drives a headless player around the disc and reads every menu it can reach.
/// Each move is one button press from wherever the player is, and every press's real effect —
/// stayed, moved, played a title, left the menu — decides where the walk believes it is.
/// A player that got lost is returned to a known menu by calling the menu again.
/// </summary>
public sealed class MenuScout
{
    private readonly DiscMap _map;
    private readonly IOcrProvider _ocr;
    private readonly ScoutOptions _options;
    private string _source = "";
    public MenuScout(DiscMap map, IOcrProvider ocr, ScoutOptions? options = null)
    { _map = map; _ocr = ocr; _options = options ?? new(); }

    public async Task<ScoutResult> RunAsync(string source,
        Func<MenuNode, MenuLabels, Task>? onMenuRead,
        IProgress<ScoutProgress>? progress, CancellationToken ct, Action<string>? echo = null)
    {
        var result = new ScoutResult();
        var plan = MenuWalk.Plan(_map, 30);
        var wanted = new HashSet<string>(plan.Reachable);
        result.Reachable = plan.Reachable.Count;
        result.Unreachable = plan.Unreachable.Count;
        var clock = Stopwatch.StartNew();
        using var log = new ScoutLog(source, echo);
        _source = source;
        log.Write($"plan: {plan.Reachable.Count} reachable screens, {plan.Unreachable.Count} unreachable "
                  + $"({string.Join(", ", plan.Unreachable)}); options recover={_options.Recover} trust={_options.TrustNavigation} ocr={_ocr?.Name ?? "off"}");
        if (wanted.Count == 0 || _map.StartMenu == null)
        { result.StopReason = "nothing to read"; return result; }
        using var player = new HeadlessPlayer();
        var tracker = new MenuTracker(_map) { FollowPredictionsOnly = _options.TrustNavigation };
        var sync = new MenuSyncService(player.Capture) { Log = log.Write };
        sync.Attach(player.Player, tracker);
        // watch VLC's own title notification as well
        player.Player.TitleChanged += (_, e) =>
        {
            log.Write($"player title changed to {e.Title}");
            sync.OnPlayerTitleChanged(e.Title);
        };
        var waited = TimeSpan.Zero;
        progress?.Report(new ScoutProgress(0, result.Reachable, "Reading the disc's menus..."));
        await BootAsync();
        // The budget is 60 seconds plus 20 per wanted screen, kept between 90 and 600: 2 screens
        // get 90s, 10 get 260s, 30 or more get 600s. Time spent waiting on boots, clips and timed
        // screens is taken back out through 'waited', so only walking counts against it.
        var budget = TimeSpan.FromSeconds(Math.Clamp(60 + 20 * wanted.Count, 90, 600));

        var attempts = new Dictionary<string, int>();
        var screenText = new Dictionary<string, string>();   // the words read on each screen actually reached
        var screenWords = new Dictionary<string, (MenuNode Node, HashSet<string> Words, OcrPageResult Page)>();
        (MenuNode Menu, VmState State, int Selected)? cameFrom = null;   // the page the last press was made on
        var stalls = 0;
        var guard = 0;          // total steps, against a walk that can oscillate
        string? lastStepTarget = null;   // what the last step meant to reach, so a no-op press can be charged to its target
        var presses = new Dictionary<(string From, string To, int Button), int>();   // presses already spent, per route
        var restarts = 0;       // how many times the disc has been started over to get back on the route
        var secondPass = false;
        while (true) // the first lap walks the wanted screens; after it, anything missed gets one more try
        {
            ct.ThrowIfCancellationRequested();
            if (wanted.Count == 0)
            {
                // The second pass needs at least 30 seconds of budget left, runs at most once and
                // only with recovery on, so a disc that keeps missing screens can't loop here.
                if (secondPass || !_options.Recover || result.Missed.Count == 0
                    || clock.Elapsed - waited >= budget - TimeSpan.FromSeconds(30)) break;
                // screens missed on the first lap get one more try from a restarted disc
                secondPass = true;
                wanted.UnionWith(result.Missed);
                result.Missed.Clear();
                // Attempt and press counts from the first lap would give up on routes at once
                // after the restart, so both are cleared.
                attempts.Clear(); presses.Clear();   // every route the first lap believed it couldn't follow is worth another try now
                result.Recoveries++;
                log.Write($"second pass for {wanted.Count} missed screen(s): {string.Join(", ", wanted)}; restarting the disc");
                await BootAsync();
                continue;
            }
            if (clock.Elapsed - waited > budget)
            { result.StopReason = $"time budget {budget:m\\:ss} used"; break; }
            // Each lap needs a few steps per reachable screen plus slack for recoveries, so the
            // step cap grows with the plan: for 10 reachable screens the walk stops after 120
            // steps.
            if (++guard > 40 + 8 * plan.Reachable.Count)
            { result.StopReason = "step limit"; break; }

            // A title that started playing is blamed on the screen the last press aimed at, and
            // lastStepTarget is cleared so one playback is charged only once.
            if (tracker.Status == TrackStatus.PlayingTitle && lastStepTarget != null)
            {
                // the last step played a title instead of reaching its target; charge it to that target
                var charged = lastStepTarget;
                lastStepTarget = null;
                attempts[charged] = attempts.GetValueOrDefault(charged) + 1;
                // Giving up takes twice the per-target attempts, and the target is only moved to
                // Missed when it was still wanted, so it is never listed twice.
                if (attempts[charged] >= _options.AttemptsPerTarget * 2 && wanted.Remove(charged))
                {
                    result.Missed.Add(charged);
                    log.Write($"  giving up on {charged} (its route keeps playing a title)");
                }
                // a short clip may lead on to a menu by itself: let it play out
                var playing = tracker.PlayingTitle;
                // Only clips under 90 seconds are waited out; the wait ends 5 seconds after the
                // clip's length or as soon as the tracker leaves the title, whichever comes first.
                if (playing != null && playing.PgcDuration < TimeSpan.FromSeconds(90))
                {
                    log.Write($"title {playing.Ttn} is a {playing.PgcDuration.TotalSeconds:0}s clip; letting it play");
                    var clipStart = clock.Elapsed;
                    var until = clock.Elapsed + playing.PgcDuration + TimeSpan.FromSeconds(5);
                    while (clock.Elapsed < until && tracker.Status == TrackStatus.PlayingTitle)
                        await Task.Delay(500, ct);
                    await Task.Delay(1000, ct);
                    await sync.WaitUntilInteractiveAsync(ct);
                    await WaitForStillAsync(player, ct);
                    // the clip was spent waiting, not walking — charge it back to the walk's time budget
                    waited += clock.Elapsed - clipStart;
                    // If the clip left the player on a tracked menu the walk carries on from there
                    // without calling the menu; otherwise the recovery below takes over.
                    if (tracker.Status != TrackStatus.PlayingTitle && tracker.Menu != null)
                    {
                        log.Write($"  clip ended on {tracker.Menu.Name}");
                        continue;
                    }
                }
            }
            if (tracker.Status == TrackStatus.PlayingTitle || tracker.Menu == null)
            {
                log.Write(tracker.Status == TrackStatus.PlayingTitle ? "a title is playing; returning to the menu" : "lost track of the menu");
                if (!_options.Recover) { result.StopReason = "lost"; break; }
                await RecoverAsync(sync, player, log, result, ct);
                if (tracker.Menu != null) continue;
                // the player ended up on a screen we don't track — call the menu again a few
                // more times before giving up
                if (++stalls <= 3) continue;
                result.StopReason = "can't get back to a known menu"; break;
            }

            var menu = tracker.Menu;
            // The screen counts as reached as soon as the tracker names it; the checks below take
            // that back when the screen text says otherwise.
            var hadWanted = wanted.Remove(menu.LayoutKey);
            if (hadWanted)
            {
                result.Reached++;
                log.Write($"on {menu.Name} [{menu.LayoutKey}] ({tracker.Status})");
                if (_ocr != null)
                {
                    var read = await ReadAsync(player, menu, log, result, ct);
                    var text = read == null ? "" : Fingerprint(read.Value.Page);
                    // a screen that reads the same as the page the press was made on may be that page still
                    string? sameAs = null;
                    // Short readings (under 12 normalised characters) are too likely to match by
                    // chance, so they never prove the press did nothing.
                    if (text.Length >= 12 && cameFrom is { } back
                        && back.Menu.LayoutKey != menu.LayoutKey
                        && screenText.TryGetValue(back.Menu.LayoutKey, out var backText) && backText == text)
                        sameAs = back.Menu.LayoutKey;
                    // …unless the text fits this menu's buttons better, in which case the earlier read was this screen
                    if (sameAs != null && read != null && cameFrom is { } origin
                        && Fit(menu, read.Value.Page) > Fit(origin.Menu, read.Value.Page))
                    {
                        log.Write($"  this screen reads the same as {sameAs}, but its text fits this menu's buttons better: "
                                  + $"that earlier read was this screen; reading {sameAs} again");
                        screenText.Remove(sameAs); screenWords.Remove(sameAs);
                        wanted.Add(sameAs); result.Reached--; result.Read--;
                        if (onMenuRead != null) await onMenuRead(origin.Menu, new MenuLabels());
                        sameAs = null;
                    }
                    // The tracker is put back to the page and selection the press was made on, so
                    // the next step starts from where the player really is; the undone screen gets
                    // another attempt, up to the give-up limit.
                    if (sameAs != null)
                    {
                        result.Reached--; wanted.Add(menu.LayoutKey);
                        var came = cameFrom!.Value;
                        log.Write($"  this screen reads the same as {sameAs}; the player is still there");
                        tracker.Restore(came.Menu, came.State, came.Selected, "screen text matches the page we came from");
                        attempts[menu.LayoutKey] = attempts.GetValueOrDefault(menu.LayoutKey) + 1;
                        if (attempts[menu.LayoutKey] >= _options.AttemptsPerTarget * 2)
                        { wanted.Remove(menu.LayoutKey); result.Missed.Add(menu.LayoutKey); log.Write($"  giving up on {menu.LayoutKey}"); }
                        continue;
                    }
                    // an out-of-step player can also put up a screen that isn't the one being walked
                    // to at all but one already read
                    if (read != null && Elsewhere(menu, read.Value.Page, screenWords) is { } other)
                    {
                        result.Reached--;
                        wanted.Add(menu.LayoutKey);
                        log.Write($"  this screen reads like {other.Name} [{other.LayoutKey}], already read: the walk is out of step with the player; starting again from a known menu");
                        attempts[menu.LayoutKey] = attempts.GetValueOrDefault(menu.LayoutKey) + 1;
                        if (attempts[menu.LayoutKey] >= _options.AttemptsPerTarget * 2)
                        { wanted.Remove(menu.LayoutKey); result.Missed.Add(menu.LayoutKey); log.Write($"  giving up on {menu.LayoutKey}"); }
                        await RecoverAsync(sync, player, log, result, ct);
                        continue;
                    }
                    if (read != null)
                    {
                        var r = read.Value;
                        // An empty fingerprint is never stored, so a blank reading can't later
                        // match another blank screen.
                        if (text.Length > 0) screenText[menu.LayoutKey] = text;
                        screenWords[menu.LayoutKey] = (menu, DiscPlanner.Words(r.Page.Lines.Select(l => l.Text)), r.Page);
                        // an earlier reading that was really this screen is withdrawn and read again
                        foreach (var wrong in Misfiled(menu, screenWords))
                        {
                            log.Write($"  {wrong.Name} [{wrong.LayoutKey}] was read as this screen earlier; reading it again");
                            screenText.Remove(wrong.LayoutKey); screenWords.Remove(wrong.LayoutKey);
                            wanted.Add(wrong.LayoutKey); result.Reached--; result.Read--;
                            if (onMenuRead != null) await onMenuRead(wrong, new MenuLabels());
                        }
                        result.Read++;
                        if (onMenuRead != null) await onMenuRead(menu, r.Labels);
                    }
                }
                // Without OCR the progress counts screens reached; with it, screens actually read.
                progress?.Report(new ScoutProgress(_ocr == null ? result.Reached : result.Read, result.Reachable,
                    $"Read {(_ocr == null ? result.Reached : result.Read)} of {result.Reachable} menu screens"));
                if (wanted.Count == 0) continue;
            }

            // Take the next step toward whatever remains — but a button that has already
            // been tried here without winning a way out gets skipped in favour of another,
            // or the scout sits choosing the same unmarked button forever
            var failed = new HashSet<MenuButtonNode>();
            var moved = false;
            RawFrame? pageBefore = null;
            while (!moved)
            {
                var step = MenuWalk.NextStepTowards(_map, menu, wanted, failed);
                if (step == null) break;
                // a press that keeps coming back — after a few laps around it, try another way
                // instead of running out the guard
                var route = (menu.LayoutKey, step.Value.To, step.Value.Button.Button.Number);
                presses[route] = presses.GetValueOrDefault(route) + 1;
                if (presses[route] > 3)
                {
                    if (presses[route] == 4) log.Write($"  #{step.Value.Button.Button.Number} on {menu.Name} keeps going in circles toward {step.Value.To}; trying another way");
                    failed.Add(step.Value.Button);
                    continue;
                }
                log.Write($"from {menu.Name} #{tracker.Selected}: press #{step.Value.Button.Button.Number} toward {step.Value.To}");
                pageBefore = player.Capture();
                // The state is cloned so that a later Restore returns to this page even after the
                // tracker has moved on.
                cameFrom = (menu, tracker.State.Clone(), tracker.Selected);
                lastStepTarget = step.Value.To;
                if (MenuWalk.IsWait(step.Value.Button))
                {
                    var target = step.Value.Button.Target!.Menu;
                    // A timed screen is waited out for its timeout plus 2 seconds, at most 90, and
                    // the tracker is set to the target directly since no press is made.
                    var until = menu.TimeoutAfter + TimeSpan.FromSeconds(2);
                    if (until > TimeSpan.FromSeconds(90)) until = TimeSpan.FromSeconds(90); // sane cap for buggy VMG timeouts
                    log.Write($"  waiting {until.TotalSeconds:0}s for {menu.Name} to time out into {target.Name}");
                    await Task.Delay(until, ct);
                    waited += until;
                    tracker.Restore(target, target.State, target.InitialButton, "timed screen moved on");
                    moved = true;
                }
                else
                {
                    moved = await sync.GoToButtonAsync(step.Value.Button.Button.Number, activate: true);
                    // a menu change the tracker saw counts as a move too
                    if (tracker.Menu != menu) moved = true;
                    if (!moved)
                    {
                        failed.Add(step.Value.Button);
                        attempts[step.Value.To] = attempts.GetValueOrDefault(step.Value.To) + 1;
                        log.Write($"  couldn't take #{step.Value.Button.Button.Number} (attempt {attempts[step.Value.To]} toward {step.Value.To})");
                        if (attempts[step.Value.To] >= _options.AttemptsPerTarget * 2)
                        { wanted.Remove(step.Value.To); result.Missed.Add(step.Value.To); log.Write($"  giving up on {step.Value.To}"); }
                    }
                }
            }
            if (!moved)
            {
                if (!_options.Recover) { result.StopReason = $"no way out of {menu.Name}"; break; }
                // On the second stall in a row the disc is restarted, at most three times in all;
                // past four stalls the walk gives up, and the stall between those gets a menu call
                // instead.
                if (++stalls >= 2 && restarts < 3)
                {
                    // nowhere to go from here — start the disc over and take the route from a known screen instead
                    restarts++; stalls = 0; result.Recoveries++;
                    // Press counts are per route, and the restart puts the player back at the
                    // start, so old counts would wrongly skip routes.
                    presses.Clear();   // a route that was "in circles" from the screen we left may be sound on this pass
                    log.Write($"  no route from {menu.Name}; restarting the disc");
                    await BootAsync();
                    continue;
                }
                if (stalls > 3) { result.StopReason = $"stuck: no route from {menu.Name} even after restarting"; break; }
                await RecoverAsync(sync, player, log, result, ct);
                continue;
            }
            stalls = 0;
            await Task.Delay(1000, ct);
            await sync.WaitUntilInteractiveAsync(ct);
            await WaitForStillAsync(player, ct);
            // The change between the page before the press and after is only logged, and only when
            // both frames share a size, since the diff compares pixel for pixel.
            if (pageBefore is { } before)
            {
                var after = player.Capture();
                if (after != null && after.Width == before.Width && after.Height == before.Height)
                    log.Write($"  page change {FrameDiff.Compute(before.Bgra, after.Bgra, after.Width, after.Height).ChangedFraction:P1}");
            }
        }
        if (wanted.Count == 0 && string.IsNullOrEmpty(result.StopReason)) result.StopReason = "done";
        result.Missed.AddRange(wanted);
        result.Elapsed = clock.Elapsed;
        log.Write($"result: {result}");
        if (result.Missed.Count > 0) log.Write($"missed: {string.Join(", ", result.Missed)}");
        progress?.Report(new ScoutProgress(_ocr == null ? result.Reached : result.Read, result.Reachable,
            $"Read {(_ocr == null ? result.Reached : result.Read)} of {result.Reachable} menu screens"
            + (result.Unreachable > 0 ? $" ({result.Unreachable} need hidden buttons)" : "")));
        return result;

        // Start the disc, and once a picture is showing let it settle —
        // some discs appear near-black for a moment.
        async Task BootAsync()
        {
            var bootStart = clock.Elapsed;
            // Resetting before Play keeps a title from the last run from being taken as the
            // current state.
            tracker.Reset();   // a stale title would make the walk trust navigation that isn't there
            player.Play(source);
            while (clock.Elapsed - bootStart < TimeSpan.FromSeconds(90))
            {
                ct.ThrowIfCancellationRequested();
                await Task.Delay(500, ct);
                // The boot wait ends once no title is playing, the frame's mean luma is above 12
                // and at least 3 seconds have passed; otherwise it gives up after 90 seconds.
                if (player.Player.Title == 0)
                {
                    var f = player.Capture();
                    if (f != null && f.MeanLuma() > 12 && clock.Elapsed - bootStart > TimeSpan.FromSeconds(3))
                        break;
                }
            }
            await WaitForStillAsync(player, ct);
            waited += clock.Elapsed - bootStart;
            log.Write($"first menu showing after {clock.Elapsed - bootStart:m\\:ss}; expecting {tracker.Menu?.Name ?? "?"}");
        }
    }

    /// <summary>
    /// Back to a known screen: the menu is called, then the picture is given time to settle.
    /// </summary>
    private static async Task RecoverAsync(MenuSyncService sync, HeadlessPlayer player, ScoutLog log, ScoutResult result, CancellationToken ct)
    {
        result.Recoveries++;
        sync.MenuCall();
        // The fixed 2.5 second pause gives the menu call time to take effect before waiting on the
        // player.
        await Task.Delay(2500, ct);
        await sync.WaitUntilInteractiveAsync(ct);
        await WaitForStillAsync(player, ct);
        log.Write($"  recovered to {sync.Tracker?.Menu?.Name ?? "?"} ({sync.Tracker?.Status})");
    }

    /// <summary>
    /// The name a disc's fixtures are filed under: the folder holding the source, prefixed with
    /// the folder above it when it is only a "Disc N" folder.
    /// </summary>
    internal static string FixtureDiscName(string source)
    {
        var folder = Path.GetFileName(Path.GetDirectoryName(source)) ?? "";
        var parentFolder = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(source))) ?? "";
        // A folder named like "Disc 2", "DVD1" or "disk 3", any case, is prefixed with its parent,
        // as "Box Set - Disc 2"; with no folder name at all the source's file name without
        // extension is used.
        if (System.Text.RegularExpressions.Regex.IsMatch(folder, @"^(disc|disk|dvd)\s*\d+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            && parentFolder.Length > 0) return parentFolder + " - " + folder;
        return folder.Length > 0 ? folder : Path.GetFileNameWithoutExtension(source);
    }

    /// <summary>
    /// Save what a menu screen shows — the captured pixels, where its buttons sit, and what OCR read
    /// them as — so it can be tuned against later without the disc.
    /// </summary>
    private void SaveFixture(string dir, MenuNode menu, RawFrame frame, OcrPageResult page, ScoutLog log)
    {
        try
        {
            var disc = FixtureDiscName(_source);
            var discDir = Path.Combine(dir, TextTools.SafeFileName(disc, "Untitled"));
            // Colons in a layout key are replaced with dashes before the name is made safe for the
            // file system.
            var file = TextTools.SafeFileName(menu.LayoutKey.Replace(':', '-'), "Untitled");
            MenuFixture.Capture(disc, menu, page).Save(Path.Combine(discDir, file + ".json"));
            File.WriteAllBytes(Path.Combine(discDir, file + ".png"), frame.ToPng());
            log.Write($"  saved fixture {file}");
        }
        catch (Exception x)
        {
            // a fixture is a record for later, never worth stopping the sweep over
            log.Write($"  couldn't save fixture: {x.Message}");
        }
    }

    /// <summary>
    /// A screen's reading normalised for comparison with another's: lower case, letters and digits
    /// only, so a replaced symbol or spacing can't hide the words that stayed the same.
    /// </summary>
    private static string Fingerprint(OcrPageResult page)
    {
        var text = string.Join(" ", page.Lines.Select(l => l.Text)).ToLowerInvariant();
        return new string(text.Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// A menu already read whose words this page mostly shares, for where the player really landed
    /// — null when none does, and null when this menu's buttons fit what's written here at least as well.
    /// </summary>
    private static MenuNode? Elsewhere(MenuNode menu, OcrPageResult page,
        Dictionary<string, (MenuNode Node, HashSet<string> Words, OcrPageResult Page)> read)
    {
        var words = DiscPlanner.Words(page.Lines.Select(l => l.Text));
        // With fewer than three words, a 70% overlap would be too easy to reach by chance, so no
        // other screen is named.
        if (words.Count < 3) return null;
        // Menus with the same buttons can't be told apart by Fit, so they are never offered as the
        // other screen.
        var best = read.Where(r => r.Key != menu.LayoutKey && !DiscPlanner.SameButtons(r.Value.Node, menu))
            .Select(r => (r.Value.Node, Overlap: (double)words.Count(r.Value.Words.Contains) / words.Count))
            .OrderByDescending(r => r.Overlap).FirstOrDefault();
        // With nothing already read, the default tuple has an overlap of 0 and returns null here.
        if (best.Overlap < 0.7) return null;
        // A tie in fit keeps the screen as the menu being walked to.
        if (Fit(best.Node, page) <= Fit(menu, page)) return null;
        return best.Node;
    }

    /// <summary>
    /// Earlier readings filed under another menu that this screen's words contain and whose text
    /// fits this menu's buttons better.
    /// </summary>
    private static List<MenuNode> Misfiled(MenuNode menu,
        Dictionary<string, (MenuNode Node, HashSet<string> Words, OcrPageResult Page)> read)
    {
        // The overlap is measured over the earlier reading's words: at least 70% of them must
        // appear on this screen, and that reading needs at least three words.
        var mine = read[menu.LayoutKey].Words;
        return read.Where(r => r.Key != menu.LayoutKey
            && !DiscPlanner.SameButtons(r.Value.Node, menu)
            && r.Value.Words.Count >= 3
            && (double)r.Value.Words.Count(mine.Contains) / r.Value.Words.Count >= 0.7
            && Fit(menu, r.Value.Page) > Fit(r.Value.Node, r.Value.Page))
            .Select(r => r.Value.Node).ToList();
    }

    /// <summary>
    /// How many of a menu's buttons get a label from a page's recognized text.
    /// </summary>
    private static int Fit(MenuNode menu, OcrPageResult page) =>
        MenuLabeler.Assign(menu.Buttons.Select(b => b.Button).ToList(), menu.Video, page).ButtonText.Count;

    private async Task<(MenuLabels Labels, OcrPageResult Page)?> ReadAsync(HeadlessPlayer player,
        MenuNode menu, ScoutLog log, ScoutResult result, CancellationToken ct)
    {
        (MenuLabels Labels, OcrPageResult Page)? empty = null;
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            var frame = player.Capture();
            // A frame with mean luma at or below 12 counts as dark and uses up one of the three
            // attempts without calling OCR.
            if (frame == null || frame.MeanLuma() <= 12)
            { log.Write($"  screen is dark; waiting"); await Task.Delay(1500, ct); }
            else
            {
                try
                {
                    result.OcrCalls++;
                    var page = await _ocr.RecognizeAsync(frame.ToPng(), ct);
                    var labels = MenuLabeler.Assign(menu.Buttons.Select(b => b.Button).ToList(), menu.Video, page);
                    if (_options.FixtureDir is { } dir && page.Lines.Count > 0)
                        SaveFixture(dir, menu, frame, page, log);
                    // A rejected page is still returned, so the screen counts as read, just with
                    // no labels taken from it.
                    if (labels.Rejected)
                        log.Write($"  OCR: {page.Lines.Count} lines, a legal notice rather than {menu.Name}; nothing taken from it");
                    else
                        log.Write($"  OCR: {page.Lines.Count} lines, {labels.ButtonText.Count} buttons labeled: "
                                  + string.Join(" | ", labels.ButtonText.Values.Take(8)));
                    // a blank reading — look again later
                    if (page.Lines.Count == 0 && attempt < 3)
                    {
                        empty = (labels, page);
                        log.Write("  no text yet; looking again");
                        await Task.Delay(2500, ct);
                        continue;
                    }
                    return (labels, page);
                }
                catch (Exception x) when (x is not OperationCanceledException)
                {
                    result.OcrFailures++;
                    log.Write($"  OCR failed (attempt {attempt}): {x.Message}");
                    await Task.Delay(3000, ct);
                }
            }
        }
        // After three attempts with no usable reading, the last blank reading is returned, or null
        // if there was none.
        return empty;
    }

    private static async Task WaitForStillAsync(HeadlessPlayer player, CancellationToken ct)
    {
        // wait until two successive frames barely change, for at most 16 looks
        RawFrame? prev = null;
        var calm = 0;
        // The screen counts as still after two diffs in a row under 1%, which takes three
        // captures; a missing frame is skipped without breaking the run, and after 16 looks (about
        // 4 seconds) the wait ends either way.
        for (var i = 0; i < 16; i++)
        {
            await Task.Delay(250, ct);
            var f = player.Capture();
            if (f == null) continue;
            if (prev != null && prev.Width == f.Width && prev.Height == f.Height
                && FrameDiff.Compute(prev.Bgra, f.Bgra, f.Width, f.Height).ChangedFraction < 0.01)
            { if (++calm >= 2) return; }
            else calm = 0;
            prev = f;
        }
    }
}
