namespace OpenVideoMenu;

/// <summary>The deterministic model: state + event -> state + effects.</summary>
public static class Navigator
{
    /// <remarks>Caps the actions run in one navigation step, so a looping route ends.</remarks>
    public const int StepBudget = 10000;

    public static (NavState State, IReadOnlyList<Effect> Effects) Step(Manifest manifest,
        NavState state, NavEvent navEvent)
    {
        var s = new Working(state);
        var effects = new List<Effect>();

        // Now is set before handling, so counters and timers in this step read the event's time.
        if (navEvent.Time is { } t)
            s.Now = t;

        switch (navEvent)
        {
            case NavEvent.Start start:
                s.History.Clear();
                s.Playing = null;
                // Session variables override the manifest's.
                var vars = new Dictionary<string, Scalar>(manifest.Vars ?? new Dictionary<string, Scalar>());
                foreach (var (key, value) in start.Session?.Vars ?? new Dictionary<string, Scalar>())
                    vars[key] = value;

                s.Vars = vars;
                // each counter starts counting now
                s.Counters = manifest.Counters is { Count: > 0 } counters
                    ? counters.Distinct().ToDictionary(c => c, _ => s.Now ?? 0)
                    : null;
                s.NavTimer = null;
                foreach (var (key, value) in start.Session?.Player ?? new Dictionary<string, Scalar>())
                    s.Player[key] = value;
                // Values given with the start override the session's.
                foreach (var (key, value) in start.Player ?? new Dictionary<string, Scalar>())
                    s.Player[key] = value;
                if (start.Session is { } session)
                    s.LastStop = session.LastStop;
                if (start.Seed is { } seed)
                    s.Seed = seed;

                // LastStop may come from the session or carry over from the previous state.
                if (start.Resume && s.LastStop is not null)
                    Run(manifest, s, new ResumeAction(), effects, pushHistory: false);
                else if (manifest.FirstPlay is { } firstPlay)
                    Run(manifest, s, firstPlay, effects, pushHistory: false);
                else
                    OpenRoot(manifest, s, effects);

                break;

            case NavEvent.Press or NavEvent.Select or NavEvent.Activate:
                // a hover changes nothing during a transition or before the buttons are ready
                if ((s.Mode == NavMode.Transition ||
                     (s.Mode == NavMode.Menu && !s.ButtonsReady)) && navEvent is NavEvent.Select)
                    break;
                // A press or activate during a transition only ends it; the key itself is not
                // acted on.
                if (s.Mode == NavMode.Transition)
                {
                    EndTransition(manifest, s, effects);
                    break;
                }

                // Taken before handling, so the timer restarts only when input left the same menu
                // up. A restart is skipped when handling already started a timer, for example by
                // entering a menu, or exited. RestartOnInput left null counts as on.
                var menuAtEntry = s.Mode == NavMode.Menu ? s.Menu : null;
                // The first press or activate during an intro skips the intro and is used up by
                // that. The buttons take input from the next one.
                if (s.Mode == NavMode.Menu && !s.ButtonsReady)
                {
                    s.ButtonsReady = true;
                    effects.Add(new Effect.SkipIntro(s.Menu!));
                }
                else
                {
                    HandleInput(manifest, s, navEvent, effects);
                }

                // input restarts the menu's timer while the same menu stays up
                if (menuAtEntry is not null && s.Mode == NavMode.Menu && s.Menu == menuAtEntry &&
                    !effects.Any(e => e is Effect.StartTimer or Effect.Exit) &&
                    MenuOf(manifest, menuAtEntry).Timeout is { RestartOnInput: not false } restart)
                    effects.Add(new Effect.StartTimer(menuAtEntry, restart.After));

                break;

            // A timeout for a menu no longer shown is dropped.
            case NavEvent.Timeout timeout when s.Mode == NavMode.Menu && s.Menu == timeout.Menu:
                if (MenuOf(manifest, s.Menu).Timeout is { } menuTimeout)
                    Run(manifest, s, menuTimeout.Action, effects, pushHistory: false, up: true);
                break;

            case NavEvent.ButtonsReady when s.Mode == NavMode.Menu:
                // buttonsAt elapsed: the buttons now take input
                s.ButtonsReady = true;
                break;

            case NavEvent.TransitionEnded when s.Mode == NavMode.Transition:
                EndTransition(manifest, s, effects);
                break;

            case NavEvent.Ended when s.Mode == NavMode.Playing && s.Playing is not null:
                // the next queued item plays
                if (s.Playing.Queue.Count > 0)
                {
                    var rest = s.Playing.Queue[0];
                    s.Playing = s.Playing with {Item = rest, Queue = s.Playing.Queue.Skip(1).ToList()};
                    s.Overlay = null;
                    effects.Add(StartItem(manifest, s, rest));
                    break;
                }

                FinishPlayback(manifest, s, effects, completed: true, stoppedAt: null);
                break;

            case NavEvent.PlayerChanged player:
                // the player's values replace the ones held
                foreach (var (key, value) in player.Values)
                    s.Player[key] = value;
                break;

            case NavEvent.Stopped {Position: var position} when s.Mode == NavMode.Playing:
                FinishPlayback(manifest, s, effects, completed: false, stoppedAt: position);
                break;

            case NavEvent.Cue c when s.Mode == NavMode.Playing && s.Playing is not null:
                if (CueById(manifest, s.Playing.Item, c.Id) is PointCue point)
                {
                    // the cue's position is where the cue lies
                    PlayedTo(manifest, s, point.At, before: true);
                    Run(manifest, s, point.Action, effects, pushHistory: false, cueAt: point.At);
                }
                else if (CueById(manifest, s.Playing.Item, c.Id) is Overlay overlay)
                {
                    s.Overlay = new OverlayFocus(c.Id,
                        ResolveButton(s, overlay.Buttons, overlay.DefaultButton) ?? overlay.Buttons[0].Id);
                }

                break;

            case NavEvent.CueEnd c when s.Overlay?.Cue == c.Id:
                s.Overlay = null;
                break;

            case NavEvent.Parental answer when s.Parental is { } p:
                s.Parental = null;
                // a granted request raises the level
                if (answer.Granted)
                    s.Player["@parentalLevel"] = p.Level;
                // once playback has gone, a cue's answer runs as from the menu
                if ((answer.Granted ? p.Then : p.Else) is { } routed)
                {
                    // The route runs with up and no cueAt, so it goes up the history and records
                    // no resume point.
                    if (p.CueAt is not null && s.Mode != NavMode.Playing)
                        Run(manifest, s, routed, effects, pushHistory: false, up: true);
                    else
                        Run(manifest, s, routed, effects, p.PushHistory, p.Up, p.CueAt);
                }

                break;

            case NavEvent.NavTimer timer when s.NavTimer is { } pending:
                s.NavTimer = null;
                if (s.Mode == NavMode.Playing && s.Playing is { } playing)
                {
                    if (timer.Position is { } at)
                        PlayedTo(manifest, s, at, before: false);
                    Run(manifest, s, pending.Action, effects, pushHistory: false,
                        cueAt: timer.Position ?? StartTime(manifest, playing.Item));
                }
                else
                {
                    Run(manifest, s, pending.Action, effects, pushHistory: false, up: true);
                }

                break;

            case NavEvent.ButtonSetChanged set when s.Mode == NavMode.Menu && s.Menu is not null:
            {
                // A null index goes back to the menu's plain buttons.
                var menu = MenuOf(manifest, s.Menu);
                // an index that doesn't name a set, or the one already shown, changes nothing
                if ((set.Index is { } n && (menu.ButtonSets is null || n < 0 || n >= menu.ButtonSets.Count)) ||
                    set.Index == s.ButtonSet)
                    break;
                // The slot is taken from the set still shown, before ButtonSet changes.
                var from = Shown(manifest, s).Buttons.FindIndex(b => b.Id == s.Focus);
                s.ButtonSet = set.Index;
                var now = Shown(manifest, s);
                // the wanted focus is consumed once a set shows it
                var wanted = s.FocusWanted is { } w && FindButton(now.Buttons, w) is not null ? w : null;
                if (wanted is not null)
                    s.FocusWanted = null;
                // Example: focus on the fifth button (index 4) and a new set of three buttons: the
                // third button takes focus.
                s.Focus = wanted
                          ?? (s.Focus is not null && FindButton(now.Buttons, s.Focus) is not null
                              ? s.Focus
                              : // visible, focus kept
                              from >= 0 && now.Buttons.Count > 0
                                  ? // same slot, like a list that repaints
                                  now.Buttons[Math.Min(from, now.Buttons.Count - 1)].Id
                                  : ResolveButton(s, now.Buttons, now.DefaultButton) ?? now.Buttons.FirstOrDefault()?.Id);
                break;
            }
        }

        // An event that matches no case, or fails its guard, leaves the state unchanged apart from
        // Now.
        return (s.ToState(), effects);
    }

    // ----- pieces -----

    /// <summary>
    /// Where playback begins: the item's start, or for an item that names a chapter, the start of that chapter
    /// (0 when the media has no such chapter).
    /// </summary>
    public static double StartTime(Manifest manifest, PlayItem item) =>
        item.Chapter is not { } n ? item.Start ?? 0
        : manifest.Media.TryGetValue(item.Media, out var media) && media.Chapters is { } chapters && n >= 1 && n <= chapters.Count
            ? chapters[n - 1].Time
            : 0;

    /// <summary>A remote key beyond navigation: the item's, its media's, the menu's or the manifest's action for it; the menu keys fall back to the root menu.</summary>
    private static void MenuKey(Manifest manifest, Working s, Key key, double? position, List<Effect> effects)
    {
        MenuAction? fallback = key is Key.Menu or Key.Title && manifest.RootMenu is { } root
            ? new GotoAction {Menu = root}
            : null;
        if (s.Mode == NavMode.Playing && s.Playing is { } playing)
        {
            var item = playing.Item;
            var action = item.Keys?.For(key)
                         ?? manifest.Media.GetValueOrDefault(item.Media)?.Keys?.For(key)
                         ?? manifest.Keys?.For(key)
                         ?? fallback;
            if (action is null)
                return;
            if (position is { } at)
                PlayedTo(manifest, s, at, before: false);
            Run(manifest, s, action, effects, pushHistory: false, cueAt: position ?? StartTime(manifest, item));
            return;
        }

        if (s.Mode == NavMode.Menu && s.Menu is not null)
        {
            var action = MenuOf(manifest, s.Menu).Keys?.For(key) ?? manifest.Keys?.For(key) ?? fallback;
            if (action is not null)
                Run(manifest, s, action, effects, pushHistory: false, up: true);
        }
    }

    /// <summary>Remote input: presses, hovers and direct activations, on menus and over playback.</summary>
    private static void HandleInput(Manifest manifest, Working s, NavEvent navEvent, List<Effect> effects)
    {
        switch (navEvent)
        {
            case NavEvent.Press press:
                // Every key from Menu upward is a non-navigation key. Below Menu come only Enter,
                // Back and the directions.
                if (press.Key >= Key.Menu)
                {
                    MenuKey(manifest, s, press.Key, press.Position, effects);
                    return;
                }

                if (s.Mode == NavMode.Playing)
                {
                    // Back stops with no position. No resume point is written and @lastChapter is
                    // kept; an interrupting playback goes back to the one it interrupted.
                    if (press.Key == Key.Back)
                        FinishPlayback(manifest, s, effects, completed: false, stoppedAt: null);
                    else if (s.Overlay is not null && press.Key == Key.Enter)
                        ActivateOverlay(manifest, s, s.Overlay.Focus, effects);
                    else if (s.Overlay is not null)
                        MoveOverlay(manifest, s, (Direction)press.Key, effects);
                    return;
                }

                // Transitions are handled above; idle and fallback modes ignore presses.
                if (s.Mode != NavMode.Menu)
                    return;
                // any key but back takes over a clip: its timeout action runs now
                if (press.Key != Key.Back && IsClip(MenuOf(manifest, s.Menu!)))
                {
                    // A clip without a timeout ignores the key.
                    if (MenuOf(manifest, s.Menu!).Timeout is { } timeout)
                        Run(manifest, s, timeout.Action, effects, pushHistory: false, up: true);
                    return;
                }

                switch (press.Key)
                {
                    case Key.Enter:
                        if (s.Focus is not null)
                            Activate(manifest, s, s.Focus, effects);
                        break;
                    case Key.Back:
                        RemoteBack(manifest, s, effects);
                        break;
                    default:
                        // The cast needs the direction keys to share Direction's numeric values.
                        Move(manifest, s, (Direction)press.Key, effects);
                        break;
                }

                return;

            case NavEvent.Select select:
                // Hovering the button already focused changes nothing, so its auto-action doesn't
                // fire again.
                if (s.Mode == NavMode.Playing && s.Overlay is not null)
                {
                    if (OverlayOf(manifest, s) is { } overlay && select.Button != s.Overlay.Focus &&
                        FindButton(overlay.Buttons, select.Button) is not null)
                        s.Overlay = s.Overlay with {Focus = select.Button};
                }
                else if (s.Mode == NavMode.Menu && select.Button != s.Focus &&
                         FindButton(Shown(manifest, s).Buttons, select.Button) is { } button)
                {
                    FocusButton(manifest, s, button, effects);
                }

                return;

            case NavEvent.Activate activate:
                if (s.Mode == NavMode.Playing && s.Overlay is not null)
                {
                    if (OverlayOf(manifest, s) is { } overlay &&
                        FindButton(overlay.Buttons, activate.Button) is not null)
                        ActivateOverlay(manifest, s, activate.Button, effects);
                }
                else if (s.Mode == NavMode.Menu &&
                         FindButton(Shown(manifest, s).Buttons, activate.Button) is not null)
                {
                    // Unlike a hover, this acts even on the button already focused.
                    s.Focus = activate.Button;
                    Activate(manifest, s, activate.Button, effects);
                }

                return;
        }
    }

    /// <summary>
    /// Every menu id reached (root, go-to target, history entry, return point) must be in the
    /// manifest, or this throws.
    /// </summary>
    private static Menu MenuOf(Manifest manifest, string id) =>
        (manifest.Menus is not null && manifest.Menus.TryGetValue(id, out var menu))
            ? menu
            : throw new InvalidOperationException($"No menu \"{id}\"");

    private static Button? FindButton(Menu menu, string id) => FindButton(menu.Buttons, id);

    /// <summary>
    /// The buttons on screen for a menu's current set. A menu with nothing stored, or
    /// without sets, reads as its plain buttons.
    /// </summary>
    public static ButtonView ButtonsShown(Manifest manifest, NavState state) =>
        Shown(manifest, state.Menu!, state.ButtonSet);

    private static ButtonView Shown(Manifest manifest, Working s) => Shown(manifest, s.Menu!, s.ButtonSet);

    private static ButtonView Shown(Manifest manifest, string menuId, int? set)
    {
        var menu = MenuOf(manifest, menuId);
        // A set index past the sets reads as the plain buttons.
        if (set is { } idx && menu.ButtonSets is { } sets && idx < sets.Count)
            return new ButtonView(sets[idx].Buttons, sets[idx].DefaultButton, sets[idx].AutoNav);
        return new ButtonView(menu.Buttons, menu.DefaultButton, menu.AutoNav);
    }

    /// <summary>A button by id within any button list.</summary>
    private static Button? FindButton(IEnumerable<Button> buttons, string id) =>
        buttons.FirstOrDefault(b => b.Id == id);

    /// <summary>Every cue an item has, in order, each with the id it's addressed by: media/i, item/j.</summary>
    private static IEnumerable<(string Id, Cue Cue)> CuesOf(Manifest manifest, PlayItem item)
    {
        var media = manifest.Media.TryGetValue(item.Media, out var m) ? m.Cues ?? [] : [];
        // Media cues come first; both counts start at 0.
        return media.Select((c, i) => ($"media/{i}", c))
            .Concat((item.Cues ?? []).Select((c, i) => ($"item/{i}", c)));
    }

    /// <summary>The cue with this id on this item: <c>media/2</c> is the media's third cue, <c>item/0</c> its own first.</summary>
    private static Cue? CueById(Manifest manifest, PlayItem item, string id) =>
        CuesOf(manifest, item).Where(c => c.Id == id).Select(c => c.Cue).FirstOrDefault();

    private static Overlay? OverlayOf(Manifest manifest, Working s) =>
        s.Overlay is not null && s.Playing is not null
        && CueById(manifest, s.Playing.Item, s.Overlay.Cue) is Overlay o
            ? o
            : null;

    /// <summary>Move the overlay's own focus; auto-nav is the same rule the menus use.</summary>
    private static void MoveOverlay(Manifest manifest, Working s, Direction dir, List<Effect> effects)
    {
        if (OverlayOf(manifest, s) is not { } overlay || s.Overlay is null)
            return;
        // The overlay's focus must be one of its buttons.
        var from = FindButton(overlay.Buttons, s.Overlay.Focus)!;
        var target = from.Nav?[dir];
        if (string.IsNullOrEmpty(target) && overlay.AutoNav == true)
            target = NearestButton(overlay.Buttons, from, dir)?.Id;
        if (string.IsNullOrEmpty(target) || target == from.Id)
            return;
        s.Overlay = s.Overlay with {Focus = target};
        if (FindButton(overlay.Buttons, target)!.AutoAction == true)
            ActivateOverlay(manifest, s, target, effects);
    }

    /// <summary>Activate an overlay button: its action runs at the end of the overlay's window.</summary>
    private static void ActivateOverlay(Manifest manifest, Working s, string buttonId,
        List<Effect> effects)
    {
        if (OverlayOf(manifest, s) is not { } overlay || s.Overlay is null)
            return;
        var button = FindButton(overlay.Buttons, buttonId);
        if (button is null)
            return;
        s.Overlay = s.Overlay with {Focus = button.Id};
        effects.Add(new Effect.OverlayActivated(s.Overlay.Cue, button.Id));
        // the playhead counts as at the end of the overlay's window
        PlayedTo(manifest, s, overlay.To, before: true);
        Run(manifest, s, button.Action, effects, pushHistory: false, cueAt: overlay.To);
    }

    private static void OpenRoot(Manifest manifest, Working s, List<Effect> effects)
    {
        // With no root or no menus there is nothing to show: fallback mode, with no menu or focus.
        if (manifest.RootMenu is null || manifest.Menus is null)
        {
            s.Mode = NavMode.Fallback;
            s.Menu = s.Focus = null;
            return;
        }

        EnterMenu(manifest, s, manifest.RootMenu, null, intro: true, effects);
    }

    private static string? ResolveButton(Working s, Menu menu, ButtonRef? r) => ResolveButton(s, menu.Buttons, r);

    private static string? ResolveButton(Working s, IEnumerable<Button> buttons, ButtonRef? r)
    {
        if (r is null)
            return null;
        // A variable reference uses the variable's text as the id. An id not shown gives null, so
        // the caller tries its next choice.
        var id = r.Id ?? s.Read(r.Var!).ToString();
        return FindButton(buttons, id) is not null ? id : null;
    }

    private static void EnterMenu(Manifest manifest, Working s, string menuId, ButtonRef? buttonId,
        bool intro, List<Effect> effects)
    {
        var menu = MenuOf(manifest, menuId);
        s.Mode = NavMode.Menu;
        s.Menu = menuId;
        // Seq marks each entry; do-routes read a change as navigation.
        s.Seq++;
        s.ButtonSet = null;
        s.Focus = ResolveButton(s, menu, buttonId)
                  ?? ResolveButton(s, menu, menu.DefaultButton)
                  ?? menu.Buttons.FirstOrDefault()?.Id;
        // a go-to may name a set's button to show the set with; nothing named, or a button no set has, changes nothing
        var asked = buttonId?.Var is { } v ? s.Read(v).ToString() : buttonId?.Id;
        // Kept only when some set has the button and the menu's own focus isn't it already; a
        // later set change then focuses it.
        s.FocusWanted = asked is { } w && w != s.Focus &&
                        menu.ButtonSets?.Any(set => FindButton(set.Buttons, w) is not null) is true
            ? asked
            : null;
        s.Intro = intro;
        // With buttonsAt null or 0 the buttons are ready at once. Re-entries from history or
        // playback never wait.
        s.ButtonsReady = !intro || !(menu.ButtonsAt > 0); // only an intro waits for buttonsAt
        s.TransitionTo = null;

        if (menu.Timeout is { } timeout)
            effects.Add(new Effect.StartTimer(menuId, timeout.After));
    }

    private static void EndTransition(Manifest manifest, Working s, List<Effect> effects)
    {
        // Set whenever the mode is Transition, since only a transitioning go-to enters that mode.
        var (to, button) = s.TransitionTo!.Value;
        EnterMenu(manifest, s, to, button, intro: true, effects);
    }

    /// <summary>Focus a button; if it has auto-action it acts too.</summary>
    private static void FocusButton(Manifest manifest, Working s, Button button, List<Effect> effects)
    {
        s.Focus = button.Id;
        if (button.AutoAction == true)
            Activate(manifest, s, button.Id, effects);
    }

    private static void Move(Manifest manifest, Working s, Direction dir, List<Effect> effects)
    {
        var view = Shown(manifest, s);
        // nothing focused on screen: the press does nothing
        if (s.Focus is null || FindButton(view.Buttons, s.Focus) is not { } from)
            return;
        var target = from.Nav?[dir];
        // auto-nav fills the gaps the explicit links leave
        if (string.IsNullOrEmpty(target) && view.AutoNav == true)
            target = NearestButton(view.Buttons, from, dir)?.Id;
        if (string.IsNullOrEmpty(target) || target == from.Id)
            return;
        FocusButton(manifest, s, FindButton(view.Buttons, target)!, effects);
    }

    private static void Activate(Manifest manifest, Working s, string buttonId, List<Effect> effects)
    {
        var button = FindButton(Shown(manifest, s).Buttons, buttonId)!;
        effects.Add(new Effect.Activated(s.Menu!, button.Id));
        Run(manifest, s, button.Action, effects, pushHistory: true);
    }

    /// <summary>Hardware back: the menu's own back action, with fallbacks beneath it.</summary>
    private static void RemoteBack(Manifest manifest, Working s, List<Effect> effects)
    {
        var menu = MenuOf(manifest, s.Menu!);
        if (menu.Back is null)
        {
            BackWithoutTarget(manifest, s, effects);
            return;
        }

        var was = s.Menu;
        // When the back action opens a transition, playback or another menu, no fallback runs.
        Run(manifest, s, menu.Back, effects, pushHistory: false, up: true); // runs up the history, not deeper into it
        // the back action left us on the same menu: fall back
        if (s.Mode == NavMode.Menu && s.Menu == was)
            BackWithoutTarget(manifest, s, effects);
    }

    /// <summary>At the root, exit; elsewhere go back through the history.</summary>
    private static void BackWithoutTarget(Manifest manifest, Working s, List<Effect> effects)
    {
        if (s.Menu == manifest.RootMenu)
            effects.Add(new Effect.Exit());
        else
            GoBack(manifest, s, effects);
    }

    private static void GoBack(Manifest manifest, Working s, List<Effect> effects)
    {
        if (s.History.Count == 0)
        {
            effects.Add(new Effect.Exit());
            return;
        }

        var prev = s.History[^1];
        s.History.RemoveAt(s.History.Count - 1);
        // No intro on the way back, and the focus saved in history returns.
        EnterMenu(manifest, s, prev.Menu, prev.Focus, intro: false, effects);
    }

    /// <summary>A menu with no buttons in itself or any set is a clip.</summary>
    public static bool IsClip(Menu menu) =>
        menu.Buttons.Count == 0 && (menu.ButtonSets is not {Count: > 0});

    /// <summary>Playing from a clip returns past it, to the history's last entry, not onto the clip itself.</summary>
    private static MenuPosition? ClipReturn(Manifest manifest, Working s)
    {
        // Takes the history entry, so the playback's return point replaces it rather than it being
        // kept twice.
        if (s.Mode != NavMode.Menu || s.Menu is null || !IsClip(MenuOf(manifest, s.Menu)) || s.History.Count == 0)
            return null;
        var from = s.History[^1];
        s.History.RemoveAt(s.History.Count - 1);
        return from;
    }

    /// <summary>The on-screen menu and its focus, or null when no menu is up.</summary>
    private static MenuPosition? CurrentPosition(Working s)
    {
        // A clip has no focus, so it gives null here.
        return s.Mode == NavMode.Menu && s.Menu is not null && s.Focus is not null
            ? new MenuPosition(s.Menu, s.Focus)
            : null;
    }

    /// <summary>
    /// Runs an action and whatever it hands on to. <paramref name="cueAt"/> is the playhead a cue's action runs at;
    /// when set during playback, leaving the playback records the resume point there.
    /// </summary>
    private static void Run(Manifest manifest, Working s, MenuAction? first, List<Effect> effects,
        bool pushHistory, bool up = false, double? cueAt = null)
    {
        // actions that hand on to a next one run in this loop
        var next = first;
        while (next is not null)
        {
            if (s.StepsLeft <= 0)
            {
                if (s.StepsLeft == 0)
                    effects.Add(new Effect.BudgetExceeded());
                // Once spent, StepsLeft stays at -1. BudgetExceeded is then added only once, every
                // enclosing do-route sees StepsLeft < 0 and stops, and later Run calls in this
                // Step return at once. The budget covers the whole Step call, not each Run.
                s.StepsLeft = -1; // spent: enclosing routes unwind
                return;
            }

            s.StepsLeft--;
            var action = next;
            next = null;
            // Only an action run with a playhead while playback is still on counts as a cue's
            // action.
            var cuePlayback = cueAt is not null && s.Mode == NavMode.Playing && s.Playing is not null;
            switch (action)
            {
                case GotoAction goTo:
                    if (cuePlayback)
                        LeavePlayback(manifest, s, at: cueAt!.Value);
                    var here = CurrentPosition(s);
                    if (up)
                    {
                        // Example: history A, B, C going up to B leaves A. A target not in history
                        // leaves it alone.
                        var level = s.History.FindLastIndex(h => h.Menu == goTo.Menu);
                        if (level >= 0)
                            s.History.RemoveRange(level, s.History.Count - level);
                    }
                    else if (pushHistory && here is not null && goTo.History != "replace")
                    {
                        // up takes precedence over pushHistory.
                        s.History.Add(here);
                    }

                    if (!string.IsNullOrEmpty(goTo.Transition))
                    {
                        s.Mode = NavMode.Transition;
                        // The button is resolved now, so a variable is read when the transition
                        // starts, not when it ends.
                        s.TransitionTo = (goTo.Menu, ResolveButton(s, MenuOf(manifest, goTo.Menu), goTo.Button));
                        effects.Add(new Effect.Transition(goTo.Transition));
                    }
                    else
                    {
                        EnterMenu(manifest, s, goTo.Menu, goTo.Button, intro: true, effects);
                    }

                    break;

                case BackAction:
                    // Stops at the cue's playhead with fromCue, so the resume point is set there
                    // and @lastChapter is kept.
                    if (cuePlayback)
                        FinishPlayback(manifest, s, effects, completed: false, stoppedAt: cueAt, fromCue: true);
                    else
                        GoBack(manifest, s, effects);
                    break;

                case PlayAction play:
                    StartPlayback(manifest, s, [play.ToItem()], play.After, effects, cueAt);
                    break;

                case PlayAllAction playAll:
                    StartPlayback(manifest, s, PlayOrder(s, playAll), playAll.After, effects, cueAt);
                    break;

                case ExitAction:
                    s.Playing = null;
                    s.Overlay = null;
                    s.Mode = NavMode.Idle;
                    s.Menu = s.Focus = null;
                    effects.Add(new Effect.Exit());
                    break;

                case ResumeAction resume:
                    var stop = s.LastStop;
                    if (stop is not null)
                    {
                        // the item from the stop, then anything that was queued behind it
                        var resumed = new PlayItem
                        {
                            Media = stop.Media,
                            Start = stop.Position,
                            End = stop.Item?.End,
                            Cues = stop.Item?.Cues,
                            Keys = stop.Item?.Keys,
                            Prohibits = stop.Item?.Prohibits,
                            ProhibitsAt = stop.Item?.ProhibitsAt,
                            Holds = stop.Item?.Holds,
                            Extensions = stop.Item?.Extensions
                        };
                        // untilUsed spends the point on resume
                        if (manifest.ResumePoint == "untilUsed")
                            s.LastStop = null;
                        // untilUsed clears the point before playback starts, so it can't be
                        // resumed twice.
                        StartPlayback(manifest, s,
                            [resumed, .. stop.Queue ?? Array.Empty<PlayItem>()],
                            stop.After, effects, cueAt);
                        // the chapter the stop was in holds until the next chapter begins
                        if (stop.Chapter is { } lastChapter &&
                            lastChapter != ChapterAt(manifest, stop.Media, stop.Position))
                        {
                            // This has to come after StartPlayback, because StartItem clears any
                            // hold and sets @lastChapter from the start position.
                            var nextChapter = manifest.Media.GetValueOrDefault(stop.Media)?.Chapters
                                ?.FirstOrDefault(c => c.Time > stop.Position);
                            s.Player["@lastChapter"] = lastChapter;
                            // Example: chapters at 0, 90 and 180, and a stop at 95 recorded in
                            // chapter 1. ChapterAt gives 2, so @lastChapter stays 1 until the
                            // playhead passes 180. With no later chapter the hold never ends.
                            s.ChapterHeld = new ChapterHold(stop.Media, nextChapter?.Time ?? double.PositiveInfinity);
                        }
                    }
                    else
                    {
                        // nothing to resume: the fallback runs
                        next = resume.Otherwise;
                    }

                    break;

                case SaveResumeAction save:
                    // a named media sets the point outright; a chapter puts it at that chapter's start
                    if ((save.Item?.Media ?? save.Media) is { } targetMedia)
                    {
                        // A chapter wins over At, and At defaults to 0. The point records
                        // @lastChapter as it is now.
                        s.LastStop = new LastStop(targetMedia,
                            save.Chapter is { } inChapter
                                ? StartTime(manifest, new PlayItem {Media = targetMedia, Chapter = inChapter})
                                : save.At ?? 0, save.Item, save.Queue is { Count: > 0 } queued ? queued : null, save.After, ChapterNow(s));
                    }
                    else if (s.Mode == NavMode.Playing && s.Playing is { } playing)
                    {
                        s.LastStop = ResumePointOf(playing,
                            save.Chapter is { } inChapter
                                ? StartTime(manifest, new PlayItem {Media = playing.Item.Media, Chapter = inChapter})
                                : save.At ?? cueAt ?? 0, ChapterNow(s));
                    }

                    // Set even when nothing was saved, so leaving playback later in this step
                    // doesn't overwrite the point.
                    s.ResumeSet = true;
                    break;

                case ClearResumeAction:
                    s.LastStop = null;
                    s.ResumeSet = true;
                    break;

                case TimerAction timer:
                    // Without Now, no end time is stored and @navTimer reads 0. A new timer
                    // replaces any pending one.
                    s.NavTimer = new NavTimerState(timer.Action, s.Now is { } now ? now + timer.After : null);
                    effects.Add(new Effect.StartNavTimer(timer.After));
                    break;

                case CancelTimerAction:
                    if (s.NavTimer is not null)
                        effects.Add(new Effect.CancelNavTimer());
                    s.NavTimer = null;
                    break;

                case RequestParentalAction request:
                    // The answer later runs with this same history, up and playhead context.
                    s.Parental = new ParentalRequest(request.Level, request.Then, request.Else, pushHistory, up, cueAt);
                    effects.Add(new Effect.AskParental(request.Level));
                    break;

                // Outside a cue's playback no case matches and a seek does nothing.
                case SeekAction seek when cuePlayback:
                    var seekMedia = s.Playing!.Item.Media;
                    var target = seek.Chapter is { } seekChapter ? StartTime(manifest, new PlayItem {Media = seekMedia, Chapter = seekChapter}) : seek.At ?? 0;
                    // a seek drops the overlay and starts a fresh sequence
                    s.Overlay = null;
                    // The Seq change also ends an enclosing do-route.
                    s.Seq++;
                    s.ChapterHeld = null;
                    s.Player["@lastChapter"] = ChapterAt(manifest, seekMedia, target);
                    effects.Add(new Effect.Seek(target));
                    break;

                case SetAction set:
                    var value = set.Value!.Var is { } fromVar ? s.Read(fromVar) : set.Value.Literal!.Value;
                    var seed = s.Seed;
                    // The seed goes back into the state, so random operations replay the same from
                    // the same state.
                    var result = Logic.Apply(ref seed, s.Read(set.Var!), set.Op ?? "set", value);
                    s.Seed = seed;
                    // A null result assigns nothing, but Then still runs.
                    if (result is { } applied)
                    {
                        if (set.Var == "@focus")
                        {
                            // the overlay's buttons during playback, else the buttons shown; an id not shown changes nothing
                            if (s.Mode == NavMode.Playing && s.Overlay is not null
                                && OverlayOf(manifest, s) is { } overlayMenu)
                            {
                                if (FindButton(overlayMenu.Buttons, applied.ToString()) is not null)
                                    s.Overlay = s.Overlay with {Focus = applied.ToString()};
                            }
                            else if (s.Mode == NavMode.Menu && s.Menu is not null
                                && FindButton(Shown(manifest, s).Buttons, applied.ToString()) is not null)
                                s.Focus = applied.ToString();
                        }
                        else if (set.Var.StartsWith('@'))
                        {
                            // player variables; during a cue's playback a track change reaches the player
                            s.Player[set.Var] = applied;
                            if (cuePlayback)
                                LiveTrack(manifest, s, set.Var, applied, cueAt!.Value, effects);
                        }
                        else
                        {
                            // Vars may be the very dictionary the incoming state holds, so a write
                            // builds a new one rather than changing it in place.
                            s.Vars = new Dictionary<string, Scalar>(s.Vars) { [set.Var!] = applied };
                            // Setting a counter restarts its count from now, so later reads add
                            // only the time since this set.
                            if (s.Counters?.ContainsKey(set.Var!) == true)
                                s.Counters[set.Var!] = s.Now ?? 0;
                        }
                    }

                    next = set.Then;
                    break;

                case IfAction cond:
                    next = Logic.Eval(cond.Test, s.Read) ? cond.Then : cond.Else;
                    break;

                case DoAction route:
                {
                    // a step that navigates, exits, asks or spends the budget ends the route; the last step runs in this loop
                    var last = route.Steps.Count - 1;
                    for (var i = 0; i < last; i++)
                    {
                        var before = s.Seq;
                        var mode = s.Mode;
                        var mark = effects.Count;
                        Run(manifest, s, route.Steps[i], effects, pushHistory, up, cueAt);
                        // A step has navigated when it bumped Seq (menu entry, playback start,
                        // seek), changed the mode, or added an exit, transition or parental
                        // question after mark. The rest of the route is then dropped.
                        if (s.Seq != before || s.Mode != mode ||
                            effects.Skip(mark).Any(e => e is Effect.Exit or Effect.Transition or Effect.AskParental) ||
                            s.StepsLeft < 0)
                            return;
                    }

                    // An empty route runs nothing.
                    next = last >= 0 ? route.Steps[last] : null;
                    break;
                }

                case ActivateAction activate:
                    // activates a button of the menu on screen
                    var highlighted = s.Menu is null
                        ? null
                        : FindButton(Shown(manifest, s).Buttons, activate.Button);
                    // With no menu or no such button shown, nothing happens and the chain ends.
                    if (highlighted is null)
                        break;
                    s.Focus = highlighted.Id;
                    effects.Add(new Effect.Activated(s.Menu!, highlighted.Id));
                    // The button's action continues in this loop with the same history, up and
                    // playhead context.
                    next = highlighted.Action;
                    break;

                case RunAction run:
                    // a name the manifest doesn't hold runs nothing
                    next = manifest.Actions?.GetValueOrDefault(run.Action);
                    break;
            }
        }
    }

    /// <summary>The items of a play-all in the order they play.</summary>
    private static List<PlayItem> PlayOrder(Working s, PlayAllAction playAll)
    {
        var items = playAll.Items;
        var seed = s.Seed;
        List<PlayItem> order;
        if (playAll.Order == "shuffle")
        {
            // Fisher-Yates with the shared seed
            order = items.ToList();
            for (var i = order.Count - 1; i > 0; i--)
            {
                // j falls in 0..i, so each swap partner is drawn from the items not yet fixed.
                var j = Logic.NextRandom(ref seed, i + 1) - 1;
                (order[i], order[j]) = (order[j], order[i]);
            }
        }
        else if (playAll.Order == "random") // count draws, repeats allowed
        {
            order = [];
            // count defaults to the number of items.
            for (var i = 0; i < (playAll.Count ?? items.Count); i++)
                order.Add(items[Logic.NextRandom(ref seed, items.Count) - 1]);
        }
        else
        {
            // The manifest's own list, in its order.
            order = items;
        }

        s.Seed = seed;
        return order;
    }

    /// <summary>
    /// Start playing items. From a cue's action during playback the current playback is interrupted and taken up again
    /// where it was when the new one finishes; otherwise playback returns to the menu it left.
    /// </summary>
    private static void StartPlayback(Manifest manifest, Working s, IReadOnlyList<PlayItem> items, MenuAction? after,
        List<Effect> effects, double? cueAt = null)
    {
        // Only a cue's action during playback interrupts. items must hold at least one item.
        var outer = cueAt is not null && s.Mode == NavMode.Playing ? s.Playing : null;
        // with replace, a cue's playback takes over, keeping the same return
        if (outer is not null && manifest.CuePlayback == "replace")
        {
            // Replace keeps the outer ReturnTo but drops its queue, after-action and place. The
            // new after-action runs when the new playback completes.
            s.Playing = new Playback(items[0], items.Skip(1).ToList(), after, outer.ReturnTo, ResumeTo: null);
            s.Mode = NavMode.Playing;
            s.Overlay = null;
            s.Seq++;
            effects.Add(StartItem(manifest, s, items[0]));
            return;
        }
        // A cue's playback that interrupts keeps no after-action of its own. Interrupted carries
        // the outer playback and cueAt, so FinishPlayback takes it up there. Otherwise ReturnTo is
        // the on-screen menu. Only when there is none is ClipReturn called, and that pops the
        // history.
        s.Playing = outer is not null
            ? new Playback(items[0], items.Skip(1).ToList(), null, outer.ReturnTo,
                new Interrupted(outer, cueAt!.Value))
            : new Playback(items[0], items.Skip(1).ToList(), after,
                CurrentPosition(s) ?? ClipReturn(manifest, s), null);
        s.Mode = NavMode.Playing;
        s.Overlay = null;
        s.Seq++;
        effects.Add(StartItem(manifest, s, items[0]));
    }

    /// <summary>
    /// A cue's action leaves the current playback at <paramref name="at"/>: the resume point is set there,
    /// unless this navigation already set or cleared it.
    /// </summary>
    private static void LeavePlayback(Manifest manifest, Working s, double at)
    {
        if (!s.ResumeSet)
            s.LastStop = ResumePointOf(s.Playing, at, ChapterNow(s));
        s.ChapterHeld = null;
        s.Playing = null;
        s.Overlay = null;
    }

    /// <summary>
    /// Setting @audio (above 0), @subtitle or @angle during playback switches the player's track. An angle is only
    /// switched when the media has more than one, and a number out of range picks the first.
    /// </summary>
    private static void LiveTrack(Manifest manifest, Working s, string name, Scalar value,
        double at, List<Effect> effects)
    {
        if (value.Number is not { } n)
            return;
        // Audio 0 or below is ignored; subtitle 0 is passed on. Example: 3 angles and @angle 5
        // switches to angle 1.
        if (name == "@audio" && n > 0)
            effects.Add(new Effect.Tracks(at, n, null, null));
        else if (name == "@subtitle")
            effects.Add(new Effect.Tracks(at, null, n, null));
        else if (name == "@angle" && AngleCount(manifest, s.Playing!.Item.Media) is {} angles and > 1)
            effects.Add(new Effect.Tracks(at, null, null, n >= 1 && n <= angles ? n : 1));
    }

    /// <summary>The chapter an item ends in: the chapters before its end, or all of them without one.</summary>
    private static int ChapterAtEnd(Manifest manifest, PlayItem item)
    {
        var chapters = manifest.Media.GetValueOrDefault(item.Media)?.Chapters ?? [];
        // Example: chapters at 0, 90 and 180 with End 180 gives 2.
        return item.End is not { } end ? chapters.Count : chapters.Count(c => c.Time < end);
    }

    /// <summary>A resume point in the playing item: media, position, item, queue and after-action, and the chapter it was in.</summary>
    private static LastStop ResumePointOf(Playback playing, double at, int? chapter) =>
        new(playing.Item.Media, at, playing.Item, playing.Queue.Count > 0 ? playing.Queue : null, playing.After, chapter);

    /// <summary>The current @lastChapter, if it is a number.</summary>
    private static int? ChapterNow(Working s) => s.Player.TryGetValue("@lastChapter", out var c) ? c.Number : null;

    /// <summary>Whether finishing an item clears the resume point: never with "untilUsed", otherwise when the point is in the item's media.</summary>
    private static bool ForgetsOnEnd(Manifest manifest, Working s, Playback playing) =>
        manifest.ResumePoint != "untilUsed" && s.LastStop?.Media == playing.Item.Media;

    /// <summary>
    /// Hand an item to the player and record it in @lastMedia, @lastNumber and @lastChapter.
    /// </summary>
    private static Effect.Play StartItem(Manifest manifest, Working s, PlayItem item, double? from = null)
    {
        // Built first so @lastChapter uses the start actually played, including from.
        var effect = PlayEffect(manifest, item, s, from);
        s.ChapterHeld = null;
        s.Player["@lastMedia"] = item.Media;
        s.Player["@lastNumber"] = manifest.Media.GetValueOrDefault(item.Media)?.Number ?? 0;
        s.Player["@lastChapter"] = ChapterAt(manifest, item.Media, effect.Start);
        return effect;
    }

    /// <summary>
    /// The playhead has reached <paramref name="at"/>: @lastChapter follows it, unless a held chapter still applies.
    /// With <paramref name="before"/>, a chapter starting exactly at the position doesn't count yet.
    /// </summary>
    private static void PlayedTo(Manifest manifest, Working s, double at, bool before)
    {
        if (s.Playing is not { } playing)
            return;
        var media = playing.Item.Media;
        // a held chapter stays until the playhead passes the hold
        if (s.ChapterHeld is { } held && held.Media == media)
        {
            // With before, reaching exactly the hold's end still keeps it.
            if (before ? at <= held.Until : at < held.Until)
                return;
        }
        // Example with chapters at 0, 90 and 180: at 90, before gives 1 and otherwise 2. At 0
        // ChapterAt always applies.
        s.ChapterHeld = null;
        // arriving before a point counts only the chapters strictly before it
        s.Player["@lastChapter"] = before && at > 0
            ? manifest.Media.GetValueOrDefault(media)?.Chapters is { } chapters
                ? chapters.Count(c => c.Time < at)
                : 0
            : ChapterAt(manifest, media, at);
    }

    /// <summary>The most angles any part of a media offers; 1 for an unknown media.</summary>
    public static int AngleCount(Manifest manifest, string media) =>
        manifest.Media.TryGetValue(media, out var m)
            ? m.Segments is { } segments
                ? segments.Select(s => manifest.Media.TryGetValue(s.Media, out var seg) && seg.Segments is null ? seg.AngleCount : 1).Append(1).Max()
                : m.AngleCount
            : 1;

    /// <summary>The chapter (from 1) a position falls in; 0 before the first or without chapters.</summary>
    public static int ChapterAt(Manifest manifest, string media, double seconds)
    {
        var chapters = manifest.Media.TryGetValue(media, out var m) ? m.Chapters ?? [] : [];
        var inside = 0;
        // Chapter times must ascend. Example: chapters at 0, 90 and 180 give 2 at 95 and 3 at 180.
        for (var i = 0; i < chapters.Count; i++)
            if (chapters[i].Time <= seconds)
                inside = i + 1;
        return inside;
    }

    /// <summary>
    /// Playback ended or stopped. An interrupted playback is taken up again where it was; otherwise the menu it
    /// left comes back (or the root), and on completion its after-action runs.
    /// </summary>
    private static void FinishPlayback(Manifest manifest, Working s, List<Effect> effects, bool completed,
        double? stoppedAt, bool fromCue = false)
    {
        var playing = s.Playing!;
        s.Playing = null;
        s.Overlay = null;
        // The interrupted playback resumes where it was left. StartItem recomputes @lastChapter,
        // and no stop position is recorded.
        if (playing.ResumeTo is { } resume)
        {
            if (completed && ForgetsOnEnd(manifest, s, playing))
                s.LastStop = null;
            s.Playing = resume.Playing;
            s.Mode = NavMode.Playing;
            s.Seq++;
            effects.Add(StartItem(manifest, s, resume.Playing.Item, resume.At));
            return;
        }

        // A hold on another media doesn't apply.
        var held = s.ChapterHeld?.Media == playing.Item.Media ? s.ChapterHeld : null;
        s.ChapterHeld = null;
        if (completed)
        {
            if (ForgetsOnEnd(manifest, s, playing))
                s.LastStop = null;
            // an end inside a held chapter keeps it
            if (held is null || (playing.Item.End ?? double.PositiveInfinity) > held.Until)
                s.Player["@lastChapter"] = ChapterAtEnd(manifest, playing.Item);
        }
        else if (stoppedAt is { } at)
        {
            // A stop from a cue keeps @lastChapter, as does a stop still before the hold's end.
            if (!fromCue && (held is null || !(at < held.Until)))
                s.Player["@lastChapter"] = ChapterAt(manifest, playing.Item.Media, at);
            if (!s.ResumeSet)
                s.LastStop = ResumePointOf(playing, at, ChapterNow(s));
        }

        // Returning shows no intro, so the buttons take input at once.
        if (playing.ReturnTo is { } back)
            EnterMenu(manifest, s, back.Menu, back.Focus, intro: false, effects);
        else
            OpenRoot(manifest, s, effects);

        // The after-action runs only on completion, after the menu is entered, pushing that menu
        // onto history.
        if (completed && playing.After is not null)
            Run(manifest, s, playing.After, effects, pushHistory: true);
    }

    /// <summary>
    /// What the player is told to play: start, tracks (the item's own, else the player's current ones), the angle
    /// when the media has several, the cues to watch and the media's and item's prohibitions and holds.
    /// </summary>
    private static Effect.Play PlayEffect(Manifest manifest, PlayItem item, Working s, double? from = null)
    {
        // An item's own tracks win. The player's audio counts only above 0, while its subtitle
        // counts as it is.
        var audio = item.Audio?.Resolve(s.Read)
                    ?? (s.Player.TryGetValue("@audio", out var audioNow) && audioNow.Number > 0 ? audioNow.Number : null);
        var subtitle = item.Subtitle?.Resolve(s.Read)
                       ?? (s.Player.TryGetValue("@subtitle", out var subtitleNow) ? subtitleNow.Number : null);
        int? angle = null;
        var angles = AngleCount(manifest, item.Media);
        if (angles > 1)
        {
            var wanted = item.Angle?.Resolve(s.Read)
                         ?? (s.Player.TryGetValue("@angle", out var angleNow) ? angleNow.Number : null)
                         ?? 1;
            angle = wanted >= 1 && wanted <= angles ? wanted : 1;
        }

        var cues = CuesOf(manifest, item)
            .Select(c => c.Cue is PointCue point
                ? new CueWatch(c.Id, point.At, null, null)
                : new CueWatch(c.Id, null, ((Overlay)c.Cue).From, ((Overlay)c.Cue).To))
            .ToList();
        var entry = manifest.Media.GetValueOrDefault(item.Media);
        // Media entries come before item entries. Prohibitions are deduplicated, holds and windows
        // sorted by time, and empty lists sent as null.
        var prohibits = (entry?.Prohibits ?? []).Concat(item.Prohibits ?? []).Distinct().ToList();
        var holds = (entry?.Holds ?? []).Concat(item.Holds ?? []).OrderBy(h => h.At).ToList();
        var windows = (entry?.ProhibitsAt ?? []).Concat(item.ProhibitsAt ?? []).OrderBy(w => w.From).ToList();

        return new Effect.Play(item.Media, from ?? StartTime(manifest, item), audio, subtitle, angle, item.End,
            cues.Count > 0 ? cues : null,
            prohibits.Count > 0 ? prohibits : null,
            holds.Count > 0 ? holds : null,
            windows.Count > 0 ? windows : null);
    }

    /// <summary>The nearest button in a direction from another on a menu.</summary>
    public static Button? NearestButton(Menu menu, Button from, Direction dir) => NearestButton(menu.Buttons, from, dir);

    /// <summary>The nearest button in a direction within any button list, preferring aligned ones.</summary>
    public static Button? NearestButton(IReadOnlyList<Button> buttons, Button from, Direction dir)
    {
        var (ox, oy) = (from.Rect.CentreX, from.Rect.CentreY);
        Button? best = null;
        var bestScore = double.PositiveInfinity;
        foreach (var b in buttons)
        {
            if (b.Id == from.Id)
                continue;
            var dx = b.Rect.CentreX - ox;
            var dy = b.Rect.CentreY - oy;
            var along = dir switch {Direction.Left => -dx, Direction.Right => dx, Direction.Up => -dy, _ => dy};
            var across = dir is Direction.Left or Direction.Right ? Math.Abs(dy) : Math.Abs(dx);
            if (along <= 0)
                continue; // must be that way
            // Example, moving right: a button 100 across and 30 off-line scores 160, so one 150
            // across and aligned (150) wins.
            var score = along + 2 * across; // prefer aligned targets
            // On a tie the earlier button in the list wins.
            if (score < bestScore)
            {
                bestScore = score;
                best = b;
            }
        }

        return best;
    }

    private sealed class Working
    {
        /// <summary>
        /// History, Player and Counters are copied, so the incoming state is never written to; Vars
        /// is replaced on write.
        /// </summary>
        public Working(NavState from)
        {
            Mode = from.Mode;
            Menu = from.Menu;
            Focus = from.Focus;
            Intro = from.Intro;
            ButtonsReady = from.ButtonsReady;
            TransitionTo = from.TransitionTo;
            History = [.. from.History];
            Playing = from.Playing;
            Overlay = from.Overlay;
            ButtonSet = from.ButtonSet;
            FocusWanted = from.FocusWanted;
            ChapterHeld = from.ChapterHeld;
            Now = from.Now;
            Counters = from.Counters is null ? null : new Dictionary<string, double>(from.Counters);
            NavTimer = from.NavTimer;
            Parental = from.Parental;
            LastStop = from.LastStop;
            Vars = from.Vars;
            Player = new Dictionary<string, Scalar>(from.Player);
            Seed = from.Seed;
            Seq = from.Seq;
            // Each Step starts with a full budget.
            StepsLeft = StepBudget;
        }

        public NavMode Mode {get; set;}
        public string? Menu {get; set;}
        public string? Focus {get; set;}
        public bool Intro { get; set; }
        public bool ButtonsReady { get; set; }
        public (string To, string? Button)? TransitionTo { get; set; }
        public List<MenuPosition> History { get; }
        public Playback? Playing { get; set; }
        public OverlayFocus? Overlay { get; set; }
        public int? ButtonSet { get; set; }
        public string? FocusWanted { get; set; }
        public ChapterHold? ChapterHeld { get; set; }
        public double? Now { get; set; }
        public Dictionary<string, double>? Counters { get; set; }
        public NavTimerState? NavTimer { get; set; }
        public ParentalRequest? Parental { get; set; }
        public LastStop? LastStop { get; set; }
        public IReadOnlyDictionary<string, Scalar>? Vars { get; set; }
        public Dictionary<string, Scalar> Player { get; }
        public long Seed { get; set; }
        public int Seq { get; set; }

        /// <summary>Actions left in this navigation step's budget; -1 once spent.</summary>
        public int StepsLeft { get; set; }

        /// <summary>Whether this navigation set or cleared the resume point; leaving playback then keeps it.</summary>
        public bool ResumeSet { get; set; }

        /// <summary>
        /// Examples: a navigation timer ending at 10.2 read at 7.5 gives ceil(2.7) = 3. A counter
        /// holding 5, set at 100 and read at 112.7, gives 5 + 12 = 17. Without Now the counter adds
        /// nothing.
        /// </summary>
        public Scalar Read(string name)
        {
            if (name == "@resumeMedia")
                return LastStop?.Media ?? "";
            // whole seconds left on the navigation timer
            if (name == "@navTimer")
                return NavTimer?.Ends is { } ends && Now is { } now
                    ? (int)Math.Max(0, Math.Ceiling(ends - now))
                    : 0;
            // a counter adds the whole seconds since it was last set
            if (Counters is not null && Counters.TryGetValue(name, out var started) &&
                Vars!.TryGetValue(name, out var current) && current.Number is { } n)
                return n + (int)Math.Floor(Math.Max(0, (Now ?? started) - started));

            // During playback the focus read is the overlay's, or empty without one.
            return Logic.Read(Vars!, Player, Mode == NavMode.Playing ? Overlay?.Focus ?? "" : Focus!, name);
        }

        public NavState ToState() =>
            new()
            {
                Mode = Mode,
                Menu = Menu,
                Focus = Focus,
                Intro = Intro,
                ButtonsReady = ButtonsReady,
                TransitionTo = TransitionTo,
                History = History,
                Playing = Playing,
                Overlay = Overlay,
                ButtonSet = ButtonSet,
                FocusWanted = FocusWanted,
                ChapterHeld = ChapterHeld,
                Now = Now,
                Counters = Counters,
                NavTimer = NavTimer,
                Parental = Parental,
                LastStop = LastStop,
                Vars = Vars,
                Player = Player,
                Seed = Seed,
                Seq = Seq
            };
    }

    /// <summary>The buttons on screen for one set, with its own defaults - what every step of navigation reads.</summary>
    public sealed record ButtonView(List<Button> Buttons, ButtonRef? DefaultButton, bool? AutoNav);
}
