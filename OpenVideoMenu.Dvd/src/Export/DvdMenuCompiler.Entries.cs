using System.Linq;
using System.Text.Json;
using OpenVideoMenu.Dvd.Commands;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Export;

public sealed partial class DvdMenuCompiler
{
    private void RegisterKeys()
    {
        // Each menu is registered twice: once for the key pressed while a menu runs and once for
        // the key pressed during a title.
        foreach (bool titleKey in new[] { false, true })
        {
            KeyAction(DvdDomain.VmgMenu, 0, MenuType.Title, titleKey);
            foreach (var vtsn in _disc.TitleSets.Keys)
                foreach (var type in new[] {
                    MenuType.Root, MenuType.Audio, MenuType.Subpicture, MenuType.Angle, MenuType.Chapter })
                    KeyAction(DvdDomain.VtsMenu, vtsn, type, titleKey);
        }
    }

    private void CompileKey((string Name, DvdDomain Domain, int Vtsn, MenuType Type, bool Title) k)
    {
        var m = Root();
        m.Domain = k.Domain;
        m.Vtsn = k.Vtsn;
        // A key pressed during a title keeps the focused button in s8 and saves a resume point
        // before the menu is entered, and highlights can't be known there.
        if (k.Title) m.Hl = HlKind.Variable;
        var action = m.Out;
        if (k.Title) action.Add(OverlayFocusToS8());
        if (k.Title) action.Add(new SaveResumeAction());
        if (EnterMenuDomain(m, k.Domain, k.Vtsn, unit => _disc.FindMenuPgc(k.Domain, k.Vtsn, k.Type, unit)))
            Go(m);
        // A key that leads nowhere still needs an action, so it sets _none.
        Actions[k.Name] = Normalize(Finish(action), false) ?? Set(Use("_none"), 0);
    }

    private static RunAction? Run(string? name) => name == null ? null : new RunAction { Action = name };
    private static MenuAction Nothing() => new SetAction { Var = "_none", Value = 0 };

    /// <summary>The actions the disc-level menu keys run: either one of the
    /// registered key programs or nothing.</summary>
    public MenuKeys ManifestKeys => new()
    {
        Title = Run(_keyActions.GetValueOrDefault((DvdDomain.VmgMenu, 0, MenuType.Title))) ?? Nothing(),
        Menu = Run(_keyActions.GetValueOrDefault((DvdDomain.VmgMenu, 0, MenuType.Title))) ?? Nothing(),
    };

    /// <summary>The same, for one title set's own menu: whichever of its
    /// kinds it carries become movements, the rest of them don't. Null when
    /// the set has no menu at all.</summary>
    public MenuKeys? KeysFor(DvdDomain domain, int vtsn)
    {
        var groups = domain == DvdDomain.Title ? _titleKeyActions : _keyActions;
        var titleMenuKey = groups.GetValueOrDefault((DvdDomain.VmgMenu, 0, MenuType.Title));
        // The disc menu and set 0 have no title-set menu of their own.
        if (domain == DvdDomain.VmgMenu || vtsn == 0) return null;
        string? KeyActionOf(MenuType t) => groups.GetValueOrDefault((DvdDomain.VtsMenu, vtsn, t));
        // During a title, the disc's title menu alone is enough to give the keys.
        if (KeyActionOf(MenuType.Root) == null && KeyActionOf(MenuType.Audio) == null && KeyActionOf(MenuType.Subpicture) == null
            && KeyActionOf(MenuType.Angle) == null && KeyActionOf(MenuType.Chapter) == null
            && (domain != DvdDomain.Title || titleMenuKey == null)) return null;
        return new MenuKeys
        {
            Menu = Run(KeyActionOf(MenuType.Root) ?? titleMenuKey) ?? Nothing(),
            Title = domain == DvdDomain.Title ? Run(titleMenuKey) ?? Nothing() : null,
            AudioMenu = Run(KeyActionOf(MenuType.Audio)),
            SubtitleMenu = Run(KeyActionOf(MenuType.Subpicture)),
            AngleMenu = Run(KeyActionOf(MenuType.Angle)),
            ChapterMenu = Run(KeyActionOf(MenuType.Chapter)),
        };
    }

    /// <summary>
    /// Fills in the saved positions a player resumes at: each save whose
    /// follow-on runs a compiled resume gets that resume's play item, with its
    /// time moved onto the item's clock where the media allows it.
    /// </summary>
    public void FillResumeItems(Func<IEnumerable<MenuAction>> all,
        IReadOnlyDictionary<string, MediaEntry>? media = null)
    {
        // Repeats until no save is left to resolve.
        int passes = 0;
        bool any = true;
        while (any)
        {
            any = false;
            // A resume item whose own play saves a resume can refill saves forever;
            // MaxGlobalValues caps the passes, and the loop then stops with a loss.
            if (++passes > MaxGlobalValues)
            {
                ResumeLosses.Add(new ResumeLoss(
                    "Resume items nest without end (a resumed title saves itself as its own resume point).",
                    [], true));
                break;
            }
            // all() is called again on each pass because cloned items can carry saves that only
            // now need resolving.
            foreach (var sr in all().OfType<SaveResumeAction>().ToList())
            {
                if (sr.Media == null || sr.After is not RunAction { Action: { } after }) continue;
                if (!_resumeItems.TryGetValue(after, out var item)) continue;
                // Each save gets its own copy, so a later change to one save's item can't reach
                // the shared resume item or other saves.
                sr.Item = CloneItem(item);
                if (sr.At is { } rAt && media != null && OnClockOf(media, item.Media, sr.Media, rAt) is { } onClock)
                    sr.At = onClock;
                sr.Media = null;  // now named: not still resolvable against the save's media
                any = true;
            }
        }
    }

    /// <summary>Where <paramref name="at"/> — seconds in item <paramref name="from"/>
    /// — falls on <paramref name="to"/>'s clock, found by walking the segments of
    /// <paramref name="to"/>. Null when there is no such point.</summary>
    private static double? OnClockOf(IReadOnlyDictionary<string, MediaEntry> media, string to, string from, double at)
    {
        // When the save and the item use the same media, the time already lies on the right clock,
        // and null leaves it unchanged.
        if (to == from || !media.TryGetValue(to, out var toMedia) || toMedia.Segments == null) return null;
        double offset = 0;
        foreach (var seg in toMedia.Segments)
        {
            double start = seg.Start ?? 0;
            double? end = seg.End ?? (media.TryGetValue(seg.Media, out var em) ? em.Duration : null);
            // One segment without an end or a known duration breaks the running offset for every
            // later segment, so the whole lookup gives up.
            if (end is not { } e) return null;            // clock-less source: no seconds clock to name
            // Times within 0.001 s of a segment's start or end are allowed for rounding. For
            // example, with segments A 0–10 then B 5–15, at = 7 in B gives 10 + (7 − 5) = 12.
            if (seg.Media == from && at >= start - 0.001 && at < e - 0.001)
                return Math.Round(offset + Math.Max(0, at - start), 3);
            offset += e - start;
        }
        return null;
    }

    private static PlayItem CloneItem(PlayItem item) =>
        JsonSerializer.Deserialize<PlayItem>(JsonSerializer.Serialize(item, DeepJson), DeepJson)!;

    private void SaveWithMedia(SaveResumeAction save, string media, double at, PlayedCellRef cell)
    {
        save.Media = media;
        save.At = at;
        // Each played cell gets one follow-on name. The first save for a cell queues it for
        // compiling, and later saves reuse the name.
        if (!_resumeAfters.TryGetValue(cell, out var after))
        {
            after = $"vts{cell.Vtsn}-title-pgc{cell.Pgcn}-resume-c{cell.Cell}";
            _resumeAfters[cell] = after;
            _pendingResumes.Enqueue((after, cell));
        }
        save.After = new RunAction { Action = after };
    }

    /// <summary>
    /// One resume's follow-on: the title is followed from the resumed cell, its
    /// leading sets are dropped, its first play becomes the resume's play item
    /// and what follows that play becomes the named action.
    /// </summary>
    private void CompileResumeAfter((string Name, PlayedCellRef Cell) e)
    {
        var (vtsn, pgcn, cell) = e.Cell;
        var m = Root();
        m.Domain = DvdDomain.Title;
        m.Vtsn = vtsn;
        m.Pgcn = pgcn;
        m.Cell = cell;
        m.Pgn = _disc.GetPgc(DvdDomain.Title, vtsn, pgcn)?.ProgramOfCell(cell) ?? 1;
        TitleRegisters(m);
        m.Hl = HlKind.Variable;
        m.NamedStart = true;
        m.EndRunAtPost = true;
        m.Phase = Phase.PlayCell;
        var steps = Follow(m);
        string what = $"Resuming VTS {vtsn} title PGC {pgcn} at cell {cell}";
        // The title's leading register sets run before its first play, and a resume jumps straight
        // to that play, so they are stripped off here and reported as lost.
        var drops = steps.TakeWhile(x => x is SetAction { Then: null }).Cast<SetAction>().ToList();
        PlayAction? play = null;
        var after = SplitPlay(Block(steps.Skip(drops.Count).ToList()), ref play, out var tied);
        if (tied && play != null)
        {
            // s4–s7 and position flags are left out of the loss report; only the title's other
            // sets count as values a resume skips.
            var lost = drops.Select(x => x.Var).Distinct()
                .Where(v => v is not ("s4" or "s5" or "s6" or "s7") && !v.StartsWith(PositionFlag, StringComparison.Ordinal))
                .ToList();
            if (lost.Count > 0)
                ResumeLosses.Add(new ResumeLoss(
                    $"{what}: the title's own sets as it starts don't run on a resume ({string.Join(", ", lost)}).",
                    [.. lost], false));
            _resumeItems[e.Name] = new PlayItem
            {
                Media = play.Media, Start = play.Start, End = play.End,
                Cues = play.Cues, Holds = play.Holds, Keys = play.Keys,
                Prohibits = play.Prohibits, ProhibitsAt = play.ProhibitsAt,
            };
        }
        else
        {
            after = null;
            if (steps.Count > 0)
                ResumeLosses.Add(new ResumeLoss(
                    $"{what}: doesn't start with one play: {JsonSerializer.Serialize<MenuAction>(Block(steps), DeepJson)}.",
                    [], true));
        }
        Actions[e.Name] = Normalize(after, fallToNone: true) ?? Set(Use("_none"), 0);
    }

    /// <summary>
    /// Splits <paramref name="a"/> into its leading play and what the chain goes
    /// on to do once it returns, cutting through a branch's two arms; clears
    /// <paramref name="ok"/> when the arms don't begin with the same play.
    /// </summary>
    private static MenuAction? SplitPlay(MenuAction? a, ref PlayAction? play, out bool ok)
    {
        ok = true;
        switch (a)
        {
            case PlayAction p:
                // Plays are compared by their serialized JSON with After and ProhibitsAt left out,
                // so two arms that differ only in what follows still count as the same leading
                // play.
                var same = JsonSerializer.Serialize<MenuAction>(new PlayAction
                {
                    Media = p.Media, Start = p.Start, End = p.End,
                    Cues = p.Cues, Holds = p.Holds, Keys = p.Keys,
                    Prohibits = p.Prohibits,
                }, DeepJson);
                if (play != null && JsonSerializer.Serialize<MenuAction>(new PlayAction
                {
                    Media = play.Media, Start = play.Start, End = play.End,
                    Cues = play.Cues, Holds = play.Holds, Keys = play.Keys,
                    Prohibits = play.Prohibits,
                }, DeepJson) != same) ok = false;
                // The first play met becomes the resume's play; later arms are only checked
                // against it.
                play ??= p;
                return p.After;
            case IfAction iff:
                var then = SplitPlay(iff.Then, ref play, out var thenOk);
                var el = SplitPlay(iff.Else, ref play, out var elseOk);
                ok = thenOk && elseOk;
                // An arm left with nothing after its play still needs an action, so it becomes a
                // no-op set on _none.
                return new IfAction { Test = iff.Test, Then = then ?? new SetAction { Var = "_none", Value = 0 }, Else = el };
            case DoAction d when d.Steps is [var only]:
                // A block of exactly one step is looked through; any longer block falls to the
                // default and clears ok.
                return SplitPlay(only, ref play, out ok);
            default:
                ok = false;
                return null;
        }
    }

    private void CompileNamed(NamedEntry e)
    {
        _options.Trace?.Invoke($"  named {e.Name}");
        var m = Root();
        m.Domain = e.Domain; m.Vtsn = e.Vtsn; m.Unit = e.Unit; m.Pgcn = e.Pgcn; m.Pgn = e.Pgn;
        m.Hl = e.Hl; m.LeadIn = new(e.LeadIn);
        m.NamedStart = true;
        m.Phase = e.Start;
        if (e.Start is Phase.Pre or Phase.Post)
        {
            m.NamedStart = false;
            m.Line = e.Line;
            if (e.Start == Phase.Pre && m.Domain == DvdDomain.Title) TitleRegisters(m);
        }
        else if (e.Start != Phase.EnableButtons)
        {
            m.Cell = e.Cell;
            if (m.Domain == DvdDomain.Title) TitleRegisters(m);
        }
        var compiled = Finish(Follow(m)) ?? Set(Use("_none"), 0);
        // A program that would only run itself again goes to its first cell's
        // menu instead, held there.
        if (compiled is RunAction back && back.Action == e.Name)
        {
            // Title-domain program chains take no language unit, so -1 is passed instead of
            // e.Unit.
            var pgc = _disc.GetPgc(e.Domain, e.Vtsn, e.Pgcn, e.Domain == DvdDomain.Title ? -1 : e.Unit);
            // Only menu chains with cells can be held on their first cell; otherwise the self-run
            // is kept.
            if (e.Domain != DvdDomain.Title && pgc is { CellCount: > 0 })
            {
                var held = MenuFor(new MenuCellKey(e.Domain, e.Vtsn, e.Pgcn, 1, e.Unit), new HighlightInfo());
                held.Holds = true;
                compiled = new GotoAction { Menu = held.Id };
            }
        }
        Actions[e.Name] = compiled;
    }

    /// <summary>The menus a menu key can enter: the disc's title menu and each
    /// title set's root menu, where the disc carries them.</summary>
    private IEnumerable<(DvdDomain Domain, int Vtsn, MenuType Type)> MenuKeyEntries()
    {
        // FindMenuPgc gives a positive chain number only when the menu exists.
        if (_disc.FindMenuPgc(DvdDomain.VmgMenu, 0, MenuType.Title) > 0)
            yield return (DvdDomain.VmgMenu, 0, MenuType.Title);
        foreach (var vtsn in _disc.TitleSets.Keys.OrderBy(k => k))
            if (_disc.FindMenuPgc(DvdDomain.VtsMenu, vtsn, MenuType.Root) > 0)
                yield return (DvdDomain.VtsMenu, vtsn, MenuType.Root);
    }

    /// <summary>
    /// Looks down DoAction steps and SetAction follow-ons only; branches are not searched.
    /// </summary>
    private static GotoAction? FirstGoto(MenuAction a) => a switch
    {
        GotoAction g => g,
        DoAction d => d.Steps.Select(FirstGoto).FirstOrDefault(x => x != null),
        SetAction s => FirstGoto(s.Then),
        _ => null,
    };

    private void CompileMenu(CompiledMenu menu)
    {
        MenuAction CompileButton(DvdButton button)
        {
            var m = AtMenu(menu);
            SetHighlightKnown(m, button.Number);
            m.Phase = Phase.Button;
            m.Instruction = DvdCommands.Decode(button.Command);
            return Normalize(Finish(Follow(m)), fallToNone: false) ?? Set(Use("_none"), 0);
        }

        var key = menu.Key;
        var pgc = _disc.GetPgc(key.Domain, key.Vtsn, key.Pgcn, key.Unit)!;
        // Cell numbers start at 1.
        var playback = pgc.Cells[key.Cell - 1];

        foreach (var button in menu.Highlight.Buttons)
            menu.Buttons[button.Number] = CompileButton(button);

        // Highlight levels whose buttons differ from the still become timed
        // button windows.
        var highlights = _disc.MenuCellHighlights(key.Domain, key.Vtsn, key.Pgcn, key.Cell, key.Unit);
        var still = ButtonSignature(menu.Highlight);
        var compiled = new Dictionary<string, MenuAction>();
        for (int i = 0; i < highlights.Count; i++)
        {
            var level = highlights[i];
            var sig = ButtonSignature(level);
            double? endSec = level.ButtonsUntil?.TotalSeconds;
            // Consecutive levels with the same buttons are merged into one window that ends where
            // the last copy ends.
            while (i + 1 < highlights.Count && ButtonSignature(highlights[i + 1]) == sig) // keep the last copy of a level
                endSec = highlights[++i].ButtonsUntil?.TotalSeconds;
            // A window ends no later than the next level starts. For example, a level lasting
            // until 8.0 s followed by one starting at 6.5 s closes at 6.5 s.
            if (i + 1 < highlights.Count)
                endSec = Math.Min(endSec ?? double.MaxValue, highlights[i + 1].ButtonsAt.TotalSeconds);
            // This check comes after the merge and end-time steps so that skipping a level still
            // moves i past its copies.
            if (sig == still) continue;              // same buttons (or none at all) as the still
            var buttons = new Dictionary<int, MenuAction>();
            foreach (var button in level.Buttons)
            {
                var sameAsStill = menu.Highlight.Get(button.Number) is { } s
                    && s.Command.SequenceEqual(button.Command);
                // Buttons are keyed by command bytes and number, so an identical button in several
                // levels compiles once.
                var newKey = Convert.ToHexString(button.Command) + ":" + button.Number;
                if (!compiled.TryGetValue(newKey, out var inst))
                    compiled[newKey] = inst = sameAsStill ? menu.Buttons[button.Number] : CompileButton(button);
                // Each window gets its own copy, so changing one window's button leaves the others
                // alone.
                buttons[button.Number] = Clone(inst);
            }
            // A level with no end time and nothing after it gives an open window (null end).
            menu.Windows.Add(new MenuButtonWindow(Math.Round(level.ButtonsAt.TotalSeconds, 3), endSec is < double.MaxValue ? Math.Round(endSec.Value, 3) : null, level, buttons));
        }

        // The cell's still time ends in the cell commands' move, unless the
        // still is infinite or the menu holds.
        if (playback.StillTime != 255 && !menu.Holds)
        {
            var m = AtMenu(menu);
            // A still with no buttons leaves no highlight to know, so the highlight is treated as
            // variable.
            if (menu.Highlight.Buttons.Count == 0) m.Hl = HlKind.Variable;
            m.Phase = Phase.CellCommand;
            var go = Normalize(Finish(Follow(m)), fallToNone: false);
            // A move back to this same menu is no move when it has buttons.
            if (go is GotoAction stale && stale.Menu == menu.Id && menu.Highlight.Buttons.Count > 0) go = null;
            if (go is GotoAction loopsTo)
            {
                var target = _menus.Values.FirstOrDefault(x => x.Id == loopsTo.Menu);
                // A timeout into a menu with buttons at the same places is recorded as a loop, so
                // the same screen goes on.
                if (target != null && SameButtons(menu, target))
                    menu.LoopsInto = target.Key;
            }
            if (go != null)
            {
                menu.Timeout = go;
                // The timeout counts the cell's play time plus its still. For example, 12.4 s of
                // video and a 10 s still give 22.4 s.
                menu.TimeoutAfter = Math.Round(playback.Duration.TotalSeconds + playback.StillTime, 1);
            }
        }

        // The program chain's go-up link.
        if (pgc.GoUpPgc > 0)
        {
            var m = AtMenu(menu);
            var list = m.Out;
            // The go-up link is followed from a fresh state at this menu. If the link leads
            // nowhere, GoUp is whatever Finish makes of the empty list.
            if (ApplyLink(m, new DvdLink(LinkCmd.LinkGoUpPGC, 0, 0, 0))) Go(m);
            menu.GoUp = Normalize(Finish(list), fallToNone: false);
        }
    }

    /// <summary>What makes one highlight level of a cell different from the
    /// still: its forced selection, and its buttons — which one is selected
    /// does not enter into it.</summary>
    private static string ButtonSignature(HighlightInfo h) =>
        $"{h.ForcedSelect}/{h.ForcedActivate}:" + string.Join(";",
        h.Buttons.Select(b => $"{b.Number},{b.X0},{b.Y0},{b.X1},{b.Y1},{b.Up},{b.Down},{b.Left},{b.Right},{b.AutoAction},{Convert.ToHexString(b.Command)}"));

    /// <summary>Whether two menus have buttons at the same places.</summary>
    private static bool SameButtons(CompiledMenu a, CompiledMenu b) =>
        a.Highlight.Buttons.Count == b.Highlight.Buttons.Count &&
        a.Highlight.Buttons.Zip(b.Highlight.Buttons).All(p =>
            p.First.X0 == p.Second.X0 && p.First.Y0 == p.Second.Y0
            && p.First.X1 == p.Second.X1 && p.First.Y1 == p.Second.Y1);

    // A fresh machine state: new shared state and a copy of the global registers.
    private DvdMenuCompiler.PathState Root()
    {
        // Each root replaces _shared, so earlier machines stop sharing state with the new one.
        _shared = new Shared();
        return new PathState { Shared = _shared, G = (ushort[][])_globalG.Clone(), Global = _globalG };
    }

    private PathState AtMenu(CompiledMenu menu)
    {
        var m = Root();
        m.Domain = menu.Key.Domain;
        m.Vtsn = menu.Key.Vtsn;
        m.Pgcn = menu.Key.Pgcn;
        m.Cell = menu.Key.Cell;
        m.Unit = menu.Key.Unit;
        m.Pgn = _disc.GetPgc(menu.Key.Domain, menu.Key.Vtsn, menu.Key.Pgcn, menu.Key.Unit)!.ProgramOfCell(menu.Key.Cell);
        return m;
    }

    /// <summary>Where the graph is standing: the program being followed, and
    /// which of its entry points is running.</summary>
    private static ProgramPoint PointOf(PathState m) => new(m.Domain, m.Vtsn, m.Pgcn,
        m.Phase, m.Phase == Phase.EnableButtons ? 0 : m.Phase == Phase.PlayCell ? m.Cell : m.Line, m.Pgn, m.Phase == Phase.EnableButtons ? 0 : m.Cell);
}
