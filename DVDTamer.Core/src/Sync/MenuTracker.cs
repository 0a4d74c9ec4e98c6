using DVDTamer.Core.Ocr;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;
using DvdNavDirection = OpenVideoMenu.Dvd.Structure.NavDirection;

namespace DVDTamer.Core.Sync;

/// <summary>
/// Tracks which menu the real player is on and which button is highlighted, starting
/// from the first menu state the disc reported and following every button press.
/// </summary>
public sealed class MenuTracker
{
    private readonly DiscMap _map;
    private readonly DvdVm _vm;
    private readonly Dictionary<string, MenuNode> _transient = new();   // menus reached via live play that we haven't pre-mapped

    public MenuTracker(DiscMap map)
    {
        _map = map;
        _vm = new DvdVm(map.Disc);
    }

    public MenuNode? Menu { get; private set; }
    public VmState? State { get; private set; }

    /// <summary>The highlighted button number (0 when nothing is highlighted).</summary>
    public int Selected { get; private set; }
    public TrackStatus Status { get; private set; }
    public string LastEvent { get; private set; } = "";
    public event Action? Changed;

    /// <summary>The current menu's node for the highlighted button, if it has one.</summary>
    public MenuButtonNode? SelectedButton => Menu?.GetButton(Selected);

    /// <summary>The title the disc is currently in (set when a title starts playing out of a menu).</summary>
    public TitleLanding? PlayingTitle { get; private set; }

    /// <summary>How much menu video played before the menu now showing.</summary>
    public TimeSpan LeadIn { get; private set; }

    /// <summary>Fewest changed pixels that count as a highlight change.</summary>
    public int HighlightThreshold { get; set; } = 30;

    /// <summary>When a menu is known, follow the disc's own navigation instead of recognizing menus from the picture.</summary>
    public bool FollowPredictionsOnly { get; set; }

    /// <summary>Back at the disc's first screen.</summary>
    public void Reset()
    {
        var start = _map.StartMenu;
        if (start != null)
            Enter(start, start.State.Clone(), start.InitialButton, TrackStatus.Expected, "disc started");
        else
            Set(null, null, 0, TrackStatus.Unknown, "disc has no menu");
    }

    /// <summary>A title started: remember it; we can't follow playback inside it.</summary>
    public void OnTitlePlaying(int ttn)
    {
        // Repeat reports for the same title are ignored so the landing and state are not rebuilt.
        if (Status == TrackStatus.PlayingTitle && PlayingTitle?.Ttn == ttn) return;
        // keep the landing we already have when our own state is inside this title;
        // otherwise look the title up on the disc
        PlayingTitle = State is { Domain: DvdDomain.Title } && PlayingTitle?.Ttn == ttn
            ? PlayingTitle
            : _map.GetTitle(ttn) is { } info
                ? new TitleLanding(ttn, info.Vtsn, info.VtsTtn, info.Pgcns.FirstOrDefault(), 1, 1, info.Duration)
                : null;
        // Only a state outside the title domain is moved into the title; if the jump does not
        // land, the old state is kept.
        if (State is not { Domain: DvdDomain.Title })
        {
            var r = _vm.JumpToTitle(ttn, 1, State);
            State = r.Kind == VmStopKind.Title ? r.State : State;
        }
        Status = TrackStatus.PlayingTitle;
        Menu = null;
        LastEvent = $"playing title {ttn}";
        Changed?.Invoke();
    }

    /// <summary>The title stopped and the player is back at a menu. Ride the disc's own return path.</summary>
    public void OnMenuShowing()
    {
        // Without a tracked title there is no return path to replay; a missing menu falls back to
        // the disc's first screen.
        if (Status != TrackStatus.PlayingTitle || State == null)
        {
            if (Menu == null) Reset();
            return;
        }
        var r = _vm.ContinueAfterTitle(State);
        LeadIn = r.MenuVideoPlayed;
        if (r.Kind == VmStopKind.Menu)
            Enter(NodeFor(r), r.State, r.State.HighlightedButton, TrackStatus.Expected, "title ended");
        else
            Set(null, null, 0, TrackStatus.Unknown, "returned to a menu we couldn't predict");
    }

    /// <summary>Jump straight to a known menu (from a screenshot's saved state).</summary>
    public void Restore(MenuNode node, VmState state, int selected, string why)
        => Enter(node, state.Clone(), selected, TrackStatus.Expected, why);

    /// <summary>Give up tracking; we'll take whatever the next screen says.</summary>
    public void Lost(string why) => Set(null, null, 0, TrackStatus.Unknown, why);

    /// <summary>
    /// Menu key pressed. The disc's own menu-call handling decides which menu comes up;
    /// when it shows none, we start over from the disc's first screen.
    /// </summary>
    public void OnMenuCall()
    {
        // Cloned so a menu call that shows nothing leaves the tracked state untouched before
        // Reset.
        var state = State?.Clone() ?? new VmState();   // no state yet: start from a fresh one
        var r = _vm.MenuCall(state);
        LeadIn = r.MenuVideoPlayed;
        if (r.Kind == VmStopKind.Menu)
            Enter(NodeFor(r), r.State, r.State.HighlightedButton, TrackStatus.Expected, "menu call");
        else
            Reset();
    }

    /// <summary>
    /// Works out whether the picture change after an arrow key means "the highlight moved".
    /// Returns true when the move is confirmed, false when it needs to be verified later.
    /// </summary>
    public bool ObserveNavigation(DvdNavDirection dir, FrameDiff diff)
    {
        if (Status == TrackStatus.PlayingTitle) return false;   // keys inside a title do something else
        int? predicted = null;
        if (Menu != null)
        {
            var here = Menu.GetButton(Selected);
            if (here != null)
            {
                var to = here.Button.Neighbor(dir);
                // Out-of-range neighbours and neighbours pointing at the same button mean the key
                // does not move the highlight.
                if (to >= 1 && to <= Menu.Buttons.Count && to != Selected)
                {
                    // A button that activates itself (a skip button on a chapter menu) asks
                    // the disc to run its command when the cursor *lands on it*, so taking
                    // the picture now would miss the change entirely. Move on.
                    if (Menu.GetButton(to)!.Button.AutoAction)
                    {
                        MoveTo(to, TrackStatus.Expected, $"{dir}: button {to} activates itself");
                        return false;
                    }
                    if (PairScore(Menu, Selected, to, diff).Confirmed)
                    {
                        MoveTo(to, TrackStatus.Confirmed, $"{dir}: button {to}");
                        return true;
                    }
                    predicted = to;           // believed but not confirmed; fall through to re-reading
                }
                else if (MaxButtonChange(Menu, diff) < HighlightThreshold)
                {
                    // still on the screen we think we're on, and nothing changed: the keypress hit the wall/edge
                    LastEvent = $"{dir}: highlight stays on button {Selected}";
                    Changed?.Invoke();
                    // A bumped edge keeps the current belief, reporting it as confirmed only if it
                    // already was.
                    return Status == TrackStatus.Confirmed;
                }
            }
        }

        // Before guessing, see whether the picture shows which button is really highlighted:
        // that is normally the one that changed, and after a sub-picture menu loads the
        // highlight isn't where the disc last left it either, so the newly highlighted
        // button is what the picture says rather than what we predicted.
        if (Menu != null && Resync(Menu, dir, diff) is ({ } was, { } now) re && re.now != predicted)
        {
            MoveTo(re.now, TrackStatus.Confirmed, $"{dir}: button {re.now} (highlight was on {re.was}, not {Selected})");
            return true;
        }
        // Working out which menu we're on by looking is only worthwhile when we have nothing
        // else to go on. Once a move has been predicted from the disc's own navigation, letting
        // the screenshots decide can do nothing but disagree with it.
        Match? seen = FollowPredictionsOnly && Menu != null ? null : Identify(dir, diff);
        // A recognized match only wins when it disagrees with what is already believed: no menu
        // yet, another layout, or another target button.
        if (seen is { } s && (Menu == null || s.Node.LayoutKey != Menu.LayoutKey || s.To != predicted))
        {
            var node = s.Node;
            // Staying on the same layout keeps the live registers; a different layout starts from
            // that node's saved state.
            var state = (Menu != null && Menu.LayoutKey == node.LayoutKey && State != null ? State : node.State).Clone();
            state.HighlightedButton = s.To;
            Enter(node, state, s.To, TrackStatus.Confirmed, $"{dir}: recognized {node.Name}, button {s.To}");
            // Enter does not trigger self-activation, so a recognized landing on such a button
            // must run its command here.
            AutoActivateIfNeeded();
            return true;
        }
        if (predicted is { } guessed)
        {
            // The pixels may be drowned out by the scene playing in the menu background,
            // but the disc still knows what its own navigation commands decided: trust that.
            if (Menu is { } here)
            {
                var b = here.GetButton(guessed)!.Button;
                // The prediction is trusted when the picture cannot show the move: a
                // self-activating target, a button under 64 source pixels in area, or any change
                // in the frame or on a button.
                if (b.AutoAction || b.Width * b.Height < 64
                    || diff.ChangedFraction > 0 || MaxButtonChange(Menu, diff) > 0)
                {
                    MoveTo(guessed, TrackStatus.Expected, $"{dir}: button {guessed} (not visible in the picture; following the disc's navigation)");
                    return false;
                }
                // No pixel changed at all, so the key most likely went unread; the selection is
                // left where it was.
                LastEvent = $"{dir}: the player didn't react (menu not ready?)";
                Changed?.Invoke();
                return false;
            }
        }
        LastEvent = Menu == null
            ? $"{dir}: menu not recognized yet"
            : $"{dir}: no move expected";
        Changed?.Invoke();
        return false;
    }

    private void MoveTo(int button, TrackStatus status, string why)
    {
        Selected = button;
        // State must be non-null here; every caller reaches MoveTo only with a Menu set, and Menu
        // and State are always assigned together by Set.
        State!.HighlightedButton = button;
        // A Confirmed status is only kept by another confirmation; an Expected move from a
        // Confirmed state downgrades to Expected, and any other status is replaced by the one
        // passed in.
        Status = status == TrackStatus.Confirmed || Status != TrackStatus.Confirmed ? status : TrackStatus.Expected;
        LastEvent = why;
        AutoActivateIfNeeded();
        Changed?.Invoke();
    }


    // ---------- picture -> menu ----------

    /// <summary>
    /// Finds the menu and button move, for this key, that best match the picture;
    /// null when nothing matches or the match is ambiguous.
    /// </summary>
    private Match? Identify(DvdNavDirection dir, FrameDiff diff)
    {
        var menus = _map.Menus
            .GroupBy(m => m.LayoutKey).Select(g => g.First())                     // same layout counts once
            .ToList();
        var matches = new List<Match>();
        foreach (var node in menus)
        {
            foreach (var from in node.Buttons)
            {
                var to = from.Button.Neighbor(dir);
                if (to < 1 || to > node.Buttons.Count || to == from.Button.Number) continue;
                var (ok, score) = PairScore(node, from.Button.Number, to, diff);
                if (ok) matches.Add(new Match(node, from.Button.Number, to, score));
            }
        }
        if (matches.Count == 0) return null;
        // The menu already being tracked gets a 0.5 bonus, so a close tie resolves toward staying
        // put.
        matches = matches.OrderByDescending(m => m.Score + (Menu != null && m.Node.LayoutKey == Menu.LayoutKey ? 0.5 : 0)).ToList();
        var top = matches[0];
        // when a different candidate scores nearly as well, the picture is ambiguous;
        // the top match is only trusted then if it is the menu we're already on.
        var runner = matches.FirstOrDefault(m => m.Node.LayoutKey != top.Node.LayoutKey || m.To != top.To);
        // A runner-up above 85% of the top score makes the picture ambiguous, unless the top match
        // is the current menu.
        if (runner.Node != null && runner.Score > top.Score * 0.85 && (Menu == null || top.Node.LayoutKey != Menu.LayoutKey))
            return null;
        return top;
    }

    /// <summary>
    /// Reads from the picture which button the highlight left and which it reached: the two
    /// buttons that changed most, ordered by the disc's navigation for this direction.
    /// </summary>
    private (int was, int now)? Resync(MenuNode node, DvdNavDirection dir, FrameDiff diff)
    {
        var scored = node.Buttons.Where(b => b.Button.HasArea && !b.Button.AutoAction)
            .Select(b => (b: b.Button.Number, score: diff.Changed(Rect(node, b.Button.Number, diff))))
            .OrderByDescending(x => x.score).ToList();
        // Two buttons with area are needed to have both a 'from' and a 'to'.
        if (scored.Count < 2) return null;
        var (now, nowScore) = scored[0];            // the button that changed most
        var (was, wasScore) = scored[1];            // the button that changed second most
        var rest = scored.Skip(2).Select(x => x.score).ToList();
        int restMax = rest.Count > 0 ? rest[0] : 0, restMid = rest.Count > 0 ? rest[rest.Count / 2] : 0;
        int weakerScore = Math.Min(nowScore, wasScore);
        // Both of the top two must clear the threshold and stand well above the rest: three times
        // the median of the others plus 10, and twice the largest of the others plus 10. With the
        // others at 5 and 20, each of the two needs at least 60.
        if (weakerScore < HighlightThreshold || weakerScore < 3 * (restMid + 10) || weakerScore < 2 * (restMax + 10))
            return null;
        // Of the two buttons, the one whose neighbour in this direction is the other
        // is where the cursor came from.
        var nowNeighbor = node.GetButton(now)!.Button.Neighbor(dir);
        var wasNeighbor = node.GetButton(was)!.Button.Neighbor(dir);
        // Exactly one of the two must point at the other in this direction; if both or neither do,
        // the order cannot be told and nothing is returned.
        bool nowPointsAtWas = nowNeighbor == was, wasPointsAtNow = wasNeighbor == now;
        if (nowPointsAtWas == wasPointsAtNow) return null;
        // When 'now' points back at 'was', the cursor came from 'now', so the roles swap.
        return nowPointsAtWas ? (now, was) : (was, now);
    }

    /// <summary>Did the picture change the way "cursor moved from A to B" looks, and how hard?</summary>
    private (bool Confirmed, double Score) PairScore(MenuNode node, int from, int to, FrameDiff diff)
    {
        var a = Rect(node, from, diff);
        var b = Rect(node, to, diff);
        if (a.Area == 0 || b.Area == 0) return (false, 0);
        var ca = diff.Changed(a); var cb = diff.Changed(b);
        // how much do the other buttons change when "nothing" changes? Use the median as the noise floor.
        var others = node.Buttons.Where(x => x.Button.Number != from && x.Button.Number != to && x.Button.HasArea)
            .Select(x => diff.Changed(Rect(node, x.Button.Number, diff))).OrderBy(x => x).ToList();
        // Median of the other buttons' changed-pixel counts, so one busy background area does not
        // raise the floor; with no other buttons the floor is 0.
        int noise = others.Count > 0 ? others[others.Count / 2] : 0;
        // the overall amount changed elsewhere in the frame vs around the two buttons
        double totalChanged = diff.ChangedFraction * diff.Width * diff.Height;
        int local = ca + cb;
        // When nothing changed anywhere the ratio is 0, so the pair can never be confirmed.
        double ratio = totalChanged > 0 ? local / totalChanged : 0;
        int min = Math.Min(ca, cb);
        // The score grows with how far the weaker button stands above the noise and with how
        // concentrated the change is, e.g. min 60, noise 10, ratio 0.5 gives 60/20 * 1.0 = 3.0.
        var score = (min / (double)(noise + 10)) * (0.5 + ratio);
        // All three tests must pass: at least HighlightThreshold pixels in each button, at least
        // three times the noise floor plus 10, and at least 35% of the frame's change inside the
        // two buttons. With noise 4, min must reach 42 even when the threshold is 30.
        return (min >= HighlightThreshold && min >= 3 * (noise + 10) && ratio >= 0.35, score);
    }

    private static int MaxButtonChange(MenuNode node, FrameDiff diff)
        => node.Buttons.Where(b => b.Button.HasArea).Select(b => diff.Changed(Rect(node, b.Button.Number, diff))).DefaultIfEmpty(0).Max();

    /// <summary>A button's rectangle in a given capture's pixels.</summary>
    public static PixelRect Rect(MenuNode node, int button, FrameDiff diff)
        => Rect(node, button, diff.Width, diff.Height);

    public static PixelRect Rect(MenuNode node, int button, int frameWidth, int frameHeight)
    {
        var b = node.GetButton(button)?.Button;
        // Buttons without area get an empty rectangle, which PairScore treats as unmatched.
        if (b == null || !b.HasArea) return default;
        // Button coordinates are in the menu video's pixels and are scaled to the capture, e.g.
        // 720 wide to a 1440 capture doubles x.
        double sx = frameWidth / (double)node.Video.Width, sy = frameHeight / (double)node.Video.Height;
        return new PixelRect(b.X0, b.Y0, b.Width, b.Height).Scale(sx, sy);
    }

    /// <summary>Activates the highlighted button via the disc's own command.</summary>
    public ButtonTarget? Activate()
    {
        if (Menu == null || State == null) return null;
        var b = Menu.GetButton(Selected);
        if (b == null) return null;
        var r = _vm.ActivateButton(State, b.Button);
        ApplyResult(r, $"activated button {Selected}");
        return b.Target;
    }

    /// <summary>
    /// When the highlight lands on a button that activates itself, its command runs
    /// right away without the user pressing anything.
    /// </summary>
    private void AutoActivateIfNeeded()
    {
        var b = SelectedButton?.Button;
        if (b is { AutoAction: true } && State != null && Menu != null)
        {
            var r = _vm.ActivateButton(State, SelectedButton!.Button);
            ApplyResult(r, $"button {Selected} activates itself");
        }
    }

    private void ApplyResult(VmResult r, string what)
    {
        switch (r.Kind)
        {
            case VmStopKind.Menu:
                LeadIn = r.MenuVideoPlayed;
                var node = NodeFor(r);
                // The new menu stays Confirmed only when it keeps the same layout and the old one
                // was confirmed, since the picture would not change.
                bool sameLayout = Menu != null && node.LayoutKey == Menu.LayoutKey && Status == TrackStatus.Confirmed;
                Enter(node, r.State, r.State.HighlightedButton,
                      sameLayout ? TrackStatus.Confirmed : TrackStatus.Expected, what);
                break;
            case VmStopKind.Title:
                State = r.State; PlayingTitle = r.Landing; Status = TrackStatus.PlayingTitle; Menu = null;
                LastEvent = $"{what}: plays title {r.Landing?.Ttn}";
                Changed?.Invoke();
                break;
            case VmStopKind.NoNavigation:
                State = r.State; LastEvent = what + ": changes a setting"; Changed?.Invoke();
                break;
            default:
                Set(null, null, 0, TrackStatus.Unknown, what + ": " + r.Detail);
                break;
        }
    }

    /// <summary>Breadth-first route between buttons in the current menu (arrow keys only; for driving manually).</summary>
    public List<DvdNavDirection>? PathTo(int target)
    {
        if (Menu == null) return null;
        if (target == Selected) return [];
        var prev = new Dictionary<int, (int from, DvdNavDirection dir)>();
        var q = new Queue<int>();
        // Selected is the root; its entry only marks it visited, and route building stops before
        // reading it.
        q.Enqueue(Selected); prev[Selected] = (0, DvdNavDirection.Up /*unused*/);
        while (q.Count > 0)
        {
            var cur = q.Dequeue();
            var b = Menu.GetButton(cur)?.Button;
            if (b == null) continue;
            foreach (var dir in new[] { DvdNavDirection.Up, DvdNavDirection.Down, DvdNavDirection.Left, DvdNavDirection.Right })
            {
                var to = b.Neighbor(dir);
                if (to < 1 || to > Menu.Buttons.Count || prev.ContainsKey(to)) continue;
                // A self-activating button is only allowed as the final target, because passing
                // over it would run its command.
                if (to != target && Menu.GetButton(to)!.Button.AutoAction) continue;   // never sit on a self-activating button while sightseeing
                prev[to] = (cur, dir);
                if (to == target)
                {
                    var route = new List<DvdNavDirection>();
                    int at = to;
                    // Walks the predecessor links back from the target, then reverses them into
                    // key order.
                    while (at != Selected) { route.Add(prev[at].dir); at = prev[at].from; }
                    route.Reverse();
                    return route;
                }
                q.Enqueue(to);
            }
        }
        return null;
    }

    // ---------- predicted menus ----------

    /// <summary>The predicted node for wherever the disc just put us, reusing the disc map when we have it.</summary>
    private MenuNode NodeFor(VmResult r)
    {
        var layout = DiscMapBuilder.LayoutKey(r.State);
        // Menus are keyed by layout plus registers, since one layout can behave differently with
        // different register values.
        string key = layout + "|" + r.State.RegisterKey();
        if (_map.Menus.FirstOrDefault(m => m.Key == key) is { } known) return known;
        if (_transient.TryGetValue(key, out var t)) return t;

        var pgc = _map.Disc.GetPgc(r.State.Domain, r.State.Vtsn, r.State.Pgcn);
        var node = new MenuNode
        {
            Id = -(_transient.Count + 1), Key = key, LayoutKey = layout,
            Domain = r.State.Domain, Vtsn = r.State.Vtsn, Pgcn = r.State.Pgcn, Cell = r.State.Cell,
            MenuType = pgc?.MenuType ?? default,
            State = r.State.Clone(),
            Highlight = r.Highlight,
            Video = _map.Disc.MenuVideo(r.State.Domain, r.State.Vtsn),
            ReachedVia = "live navigation",
            InitialButton = Math.Max(1, r.State.HighlightedButton),
        };
        foreach (var b in r.Highlight.Buttons)
            node.Buttons.Add(new MenuButtonNode { Button = b });
        var opts = new DiscMapOptions();
        foreach (var a in node.Buttons)
            a.Target = DiscMapBuilder.Resolve(_vm, node, a.Button, opts,
                res => _map.Menus.FirstOrDefault(m => m.LayoutKey == DiscMapBuilder.LayoutKey(res.State)));
        // Arrow reachability is borrowed from a mapped menu with the same layout, matched by
        // button number.
        if (_map.Menus.FirstOrDefault(m => m.LayoutKey == layout) is { } sibling)
            foreach (var a in node.Buttons)
                if (sibling.GetButton(a.Button.Number) is { } s) a.ReachableByArrows = s.ReachableByArrows;
        // Cached so revisiting the same state returns the same node.
        _transient[key] = node;
        return node;
    }

    private void Enter(MenuNode node, VmState state, int selected, TrackStatus status, string why)
    {
        // An out-of-range selection, 0 included, falls back to the highlight's forced select,
        // otherwise to the initial button capped at the button count.
        if (selected < 1 || selected > node.Buttons.Count)
            selected = node.Highlight.ForcedSelect > 0 ? node.Highlight.ForcedSelect : Math.Min(node.InitialButton, node.Buttons.Count);
        state.HighlightedButton = selected;
        Set(node, state, selected, status, why);
    }

    private void Set(MenuNode? node, VmState? state, int selected, TrackStatus status, string why)
    {
        Menu = node; State = state; Selected = selected; Status = status;
        // Leaving title playback clears the remembered title.
        if (status != TrackStatus.PlayingTitle) PlayingTitle = null;
        LastEvent = why;
        Changed?.Invoke();
    }

    private readonly record struct Match(MenuNode Node, int From, int To, double Score);
}
