using System.Text;
using OpenVideoMenu.Dvd.Export;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Verify;

/// <summary>
/// Checks an exported manifest against the disc it was made from: seeded random walks press the
/// same remote keys on the disc's own VM and on the manifest's navigator, side by side, and every
/// place where the two land apart becomes a problem in the report.
/// </summary>
public static class MenuVerifier
{
    /// <summary>What one walk step does, on both sides.</summary>
    private enum Input { Up, Down, Left, Right, Enter, Wait, MenuKey, PlayOut }

    private static readonly Input[] AtMenu = [Input.Up, Input.Down, Input.Left, Input.Right, Input.Enter, Input.Wait, Input.MenuKey];
    private static readonly Input[] InTitle = [Input.PlayOut, Input.MenuKey];

    /// <summary>
    /// Runs <see cref="MenuVerifyOptions.Walks"/> walks of up to <see cref="MenuVerifyOptions.Depth"/>
    /// steps, each from first play, so an export can be trusted to go where the disc goes.
    /// </summary>
    /// <param name="disc">The disc the export was made from.</param>
    /// <param name="options">The export and how to walk it; without an export the disc is exported
    /// here, one media per title, with <see cref="MenuVerifyOptions.CompileTrace"/> as the compiler's log.</param>
    public static MenuVerifyReport Run(DvdDisc disc, MenuVerifyOptions options)
    {
        var export = options.Export ?? ExportOf(disc, options.CompileTrace);
        var manifest = export.Manifest;
        var report = new MenuVerifyReport { Menus = manifest.Menus?.Count ?? 0 };
        foreach (var error in manifest.Validate().Errors)
            report.ValidationErrors.Add(error.ToString());
        var actions = ActionTidy.AllActions(manifest).ToList();
        report.ActionNodes = actions.Count;
        report.UsesRandom = actions.Any(a => a is SetAction { Op: "random" } or PlayAllAction { Order: "shuffle" or "random" });
        report.ManifestBytes = Encoding.UTF8.GetByteCount(DvdExport.CompactJson(manifest));

        var walker = new Walker(disc, export, options, report);
        for (var walk = 1; walk <= options.Walks; walk++)
            walker.Walk(walk);
        report.Buttons = walker.Pressed.Count;
        return report;
    }

    /// <summary>The disc exported the plain way (one media per title), for a run given no export.</summary>
    private static VerifyExport ExportOf(DvdDisc disc, Action<string>? trace)
    {
        var set = DvdMedia.OneFilePerTitle(disc, ttn => $"t{ttn}");
        var builder = new MenuManifestBuilder(disc, DiscMapBuilder.Build(disc), set.Media, set.Index,
            new DvdManifestOptions { CompileTrace = trace });
        return new VerifyExport(builder.Build(), set);
    }

    /// <summary>Where the navigator is between steps, and the play it last started.</summary>
    private sealed record NavAt(NavState State, Effect.Play? Play, bool Exited);

    private sealed class Walker(DvdDisc disc, VerifyExport export, MenuVerifyOptions options, MenuVerifyReport report)
    {
        // The navigator's player values come from the same settings (see PlayerOf).
        private readonly DvdVm _vm = new(disc, (options.Player ?? DvdPlayerSettings.Default) with { MenuLanguage = options.MenuLanguage });
        private readonly NavigatorStep _step = options.Navigator ?? Navigator.Step;
        private readonly Manifest _manifest = export.Manifest;
        private readonly Random _random = new(options.Seed);
        private readonly HashSet<string> _problems = [];

        /// <summary>The (menu, button) pairs activated so far: the buttons the walks exercised.</summary>
        public HashSet<string> Pressed { get; } = [];

        public void Walk(int walk)
        {
            var disc0 = _vm.StartFromFirstPlay();
            Trace(disc0);
            if (!TryNav(null, new NavEvent.Start(PlayerOf(_vm.Settings), options.Seed), "first play", out var nav))
                return;
            // The titles first play runs on the way are played out on the navigator's side in turn.
            var passed = disc0.TitlesPassed;
            for (var i = 0; i < passed.Count; i++)
            {
                if (!Same(EntryOf(passed[i]), nav, out var navIs))
                {
                    Problem("first play", $"the disc plays {Describe(passed[i])}, the manifest {navIs}");
                    return;
                }
                report.Matches++;
                if (!TryPlayOut(nav, i + 1 < passed.Count ? EntryOf(passed[i + 1]) : null, "first play", out nav))
                    return;
            }
            // Without a menu the disc's state is past the titles it played, so the walk ends with them.
            if (disc0.Kind != VmStopKind.Menu && passed.Count > 0 || Stopped(disc0, "first play"))
                return;
            var at = disc0;
            if (!Compare("first play", at, nav, walk, 0))
                return;

            for (var depth = 1; depth <= options.Depth; depth++)
            {
                var choices = at.Kind == VmStopKind.Menu ? AtMenu : InTitle;
                var input = choices[_random.Next(choices.Length)];
                var where = $"{Where(at)}, {Name(input)}";
                report.Steps++;
                var next = DiscStep(at, input);
                if (Stopped(next, where) ||
                    !NavStep(nav, input, next, where, out nav) ||
                    !Compare(where, next, nav, walk, depth) ||
                    next.Kind is not (VmStopKind.Menu or VmStopKind.Title))
                    return;
                at = next;
            }
        }

        // ------------------------------------------------------------------
        //  The disc's side
        // ------------------------------------------------------------------

        /// <summary>A VM that runs out of steps tells nothing about the export: the walk ends with a warning.</summary>
        private bool Stopped(VmResult r, string where)
        {
            if (r.Kind != VmStopKind.StepLimit) return false;
            report.Warnings.Add(DvdWarningCode.PathStopped, $"{where}: {r.Detail}");
            return true;
        }

        /// <summary>The disc's answer to one input, from the menu or title <paramref name="at"/> shows.</summary>
        private VmResult DiscStep(VmResult at, Input input)
        {
            var s = at.State;
            VmResult r;
            switch (input)
            {
                case Input.Enter when at.Highlight?.Get(s.HighlightedButton) is { } button:
                    Pressed.Add($"{MenuIdOf(s)} b{button.Number}");
                    r = _vm.ActivateButton(s, button);
                    break;
                case Input.Up or Input.Down or Input.Left or Input.Right:
                {
                    var from = at.Highlight?.Get(s.HighlightedButton);
                    var to = from is null ? null : at.Highlight!.Get(from.Neighbor(Enum.Parse<NavDirection>(input.ToString())));
                    if (to is null || to == from) return at;
                    var moved = s.Clone();
                    moved.HighlightedButton = to.Number;
                    if (!to.AutoAction)
                        return new VmResult { Kind = VmStopKind.Menu, State = moved, Highlight = at.Highlight };
                    Pressed.Add($"{MenuIdOf(s)} b{to.Number}");
                    r = _vm.ActivateButton(moved, to);
                    break;
                }
                case Input.Wait:
                    r = _vm.ContinueAfterStill(s);
                    break;
                case Input.MenuKey:
                    r = _vm.MenuCall(s);
                    break;
                case Input.PlayOut:
                    r = _vm.ContinueAfterTitle(s);
                    break;
                default:
                    return at;
            }
            Trace(r);
            // A setting (or a still that waits for a key) leaves the disc where it was, with the registers it set.
            return r.Kind == VmStopKind.NoNavigation
                ? new VmResult { Kind = at.Kind, State = r.State, Highlight = at.Highlight, Landing = at.Landing }
                : r;
        }

        /// <summary>Hands a menu or title the VM stopped at to <see cref="MenuVerifyOptions.VmTrace"/>.</summary>
        private void Trace(VmResult r)
        {
            if (options.VmTrace is not { } trace) return;
            if (r.Kind == VmStopKind.Menu) trace(new VmStep(VmStepKind.Render, r.State));
            else if (r.Kind == VmStopKind.Title) trace(new VmStep(VmStepKind.Land, r.State));
        }

        /// <summary>A disc menu by the id the manifest builder gives it (the menu cell's key).</summary>
        private string MenuIdOf(VmState s) =>
            new MenuCellKey(s.Domain, s.Domain == DvdDomain.VmgMenu ? 0 : s.Vtsn, s.Pgcn, s.Cell,
                Math.Max(0, disc.DefaultMenuUnit(s.Domain, s.Vtsn))).ToString();

        /// <summary>The entry cell a title landing plays first.</summary>
        private (int Vtsn, uint First, uint Last)? EntryOf(TitleLanding l) =>
            CellOf(l.Vtsn, l.Pgcn, disc.GetPgc(DvdDomain.Title, l.Vtsn, l.Pgcn) is { } pgc && l.Pgn >= 1 && l.Pgn <= pgc.ProgramMap.Count ? pgc.ProgramMap[l.Pgn - 1] : 1);

        private (int Vtsn, uint First, uint Last)? CellOf(int vtsn, int pgcn, int cell) =>
            disc.GetPgc(DvdDomain.Title, vtsn, pgcn) is { } pgc && cell >= 1 && cell <= pgc.Cells.Count
                ? (vtsn, pgc.Cells[cell - 1].FirstSector, pgc.Cells[cell - 1].LastSector)
                : null;

        // ------------------------------------------------------------------
        //  The navigator's side
        // ------------------------------------------------------------------

        /// <summary>The player values the navigator starts with, from the same settings the VM uses.</summary>
        private static Dictionary<string, Scalar> PlayerOf(DvdPlayerSettings p) => new()
        {
            ["@menuLanguage"] = p.MenuLanguage,
            ["@audioLanguage"] = p.AudioLanguage,
            ["@subtitleLanguage"] = p.SubtitleLanguage,
            ["@country"] = p.ParentalCountry,
            // The DVD's 15 means no limit; the manifest's levels stop at 8.
            ["@parentalLevel"] = Math.Min(p.ParentalLevel, 8),
            ["@region"] = p.Region,
        };

        /// <summary>The same input on the navigator's side; playing out stops where the disc's title starts.</summary>
        private bool NavStep(NavAt nav, Input input, VmResult disc, string where, out NavAt next)
        {
            switch (input)
            {
                case Input.Enter:
                    return TryNav(nav, new NavEvent.Press(Key.Enter), where, out next);
                case Input.Up or Input.Down or Input.Left or Input.Right:
                    return TryNav(nav, new NavEvent.Press(Enum.Parse<Key>(input.ToString())), where, out next);
                case Input.Wait:
                    return TryNav(nav, new NavEvent.Timeout(nav.State.Menu), where, out next);
                case Input.MenuKey:
                    return TryNav(nav, new NavEvent.Press(Key.Menu), where, out next);
                default:
                    var target = disc.Kind == VmStopKind.Title ? CellOf(disc.State.Vtsn, disc.State.Pgcn, disc.State.Cell) : null;
                    return TryPlayOut(nav, target, where, out next);
            }
        }

        /// <summary>Plays the current media out as a player would: its point cues in time order, then its end,
        /// until the navigator leaves playback or starts a play of <paramref name="target"/>.</summary>
        private bool TryPlayOut(NavAt nav, (int, uint, uint)? target, string where, out NavAt next)
        {
            next = nav;
            var sent = new HashSet<string>();
            for (var n = 0; n < 64 && next.State.Mode == NavMode.Playing && !next.Exited; n++)
            {
                var play = next.Play;
                var cue = play?.Cues?.Where(c => c.At is { } t && t >= play.Start && (play.End is null || t < play.End) && !sent.Contains(c.Id))
                    .OrderBy(c => c.At).FirstOrDefault();
                if (cue is not null) sent.Add(cue.Id);
                if (!TryNav(next, cue is null ? new NavEvent.Ended() : new NavEvent.Cue(cue.Id), where, out var after))
                    return false;
                if (!ReferenceEquals(after.Play, next.Play))
                {
                    sent.Clear();
                    if (target is not null && after.State.Mode == NavMode.Playing && Same(target, after, out _))
                    {
                        next = after;
                        return true;
                    }
                }
                next = after;
            }
            return true;
        }

        /// <summary>One navigator event, then what a host does on its own (end transitions, ready buttons,
        /// run clips out, grant parental requests); a navigator that throws is a problem.</summary>
        private bool TryNav(NavAt? nav, NavEvent first, string where, out NavAt next)
        {
            NavEvent? e = first;
            var state = nav?.State ?? new NavState();
            var play = nav?.Play;
            var exited = false;
            try
            {
                for (var n = 0; n < 16 && e is not null; n++)
                {
                    var (s, effects) = _step(_manifest, state, e);
                    state = s;
                    play = effects.OfType<Effect.Play>().LastOrDefault() ?? play;
                    exited |= effects.Any(x => x is Effect.Exit);
                    e = state.Mode switch
                    {
                        NavMode.Transition => new NavEvent.TransitionEnded(),
                        NavMode.Menu when !state.ButtonsReady => new NavEvent.ButtonsReady(),
                        NavMode.Menu when _manifest.Menus?.GetValueOrDefault(state.Menu) is { Timeout: not null } m && Navigator.IsClip(m)
                            => new NavEvent.Timeout(state.Menu),
                        _ => effects.Any(x => x is Effect.AskParental) ? new NavEvent.Parental(true) : null,
                    };
                }
            }
            catch (InvalidOperationException ex)
            {
                Problem(where, "the manifest's navigator fails: " + ex.Message);
                next = new NavAt(state, play, true);
                return false;
            }
            if (state.Mode == NavMode.Menu) report.MenusVisited.Add(state.Menu);
            next = new NavAt(state, state.Mode == NavMode.Playing ? play : null, exited);
            return true;
        }

        // ------------------------------------------------------------------
        //  Comparing
        // ------------------------------------------------------------------

        /// <summary>Whether the navigator plays the disc cell <paramref name="cell"/>, by where its play starts on the media.</summary>
        private bool Same((int Vtsn, uint First, uint Last)? cell, NavAt nav, out string navIs)
        {
            navIs = Describe(nav);
            return cell is not null && nav.State.Mode == NavMode.Playing && nav.Play is { } p
                && export.Media.Index.CellAt(p.Media, p.Start) is { } at && at == cell.Value;
        }

        /// <summary>Whether the navigator shows what the disc shows (a report match), else a problem; traced either way.</summary>
        private bool Compare(string where, VmResult r, NavAt nav, int walk, int depth)
        {
            bool same;
            string discIs;
            string navIs = Describe(nav);
            switch (r.Kind)
            {
                case VmStopKind.Menu:
                {
                    var id = MenuIdOf(r.State);
                    report.MenusReachedByDisc.Add(id);
                    var focus = $"b{r.State.HighlightedButton}";
                    discIs = $"menu {id} on {focus}";
                    // A disc button the manifest leaves out can't hold the navigator's focus, so only the menu counts then.
                    same = nav.State.Mode == NavMode.Menu && !nav.Exited
                        && (export.MenuCellOf?.Invoke(nav.State.Menu)?.ToString() ?? nav.State.Menu) == id
                        && (nav.State.Focus == focus || Navigator.ButtonsShown(_manifest, nav.State).Buttons.All(b => b.Id != focus));
                    break;
                }
                case VmStopKind.Title:
                    discIs = Describe(r.Landing);
                    same = Same(CellOf(r.State.Vtsn, r.State.Pgcn, r.State.Cell), nav, out _);
                    break;
                default:
                    discIs = $"a stop ({r.Kind}{(r.Detail is null ? "" : ": " + r.Detail)})";
                    same = nav.Exited || nav.State.Mode is not (NavMode.Menu or NavMode.Playing);
                    break;
            }
            options.WalkTrace?.Invoke($"walk {walk} step {depth}: {where} -> disc {discIs}, manifest {navIs}");
            if (same)
                report.Matches++;
            else
                Problem(where, $"the disc goes to {discIs}, the manifest to {navIs}");
            return same;
        }

        /// <summary>Each divergence is reported once, however many walks run into it.</summary>
        private void Problem(string where, string what)
        {
            var text = $"{where}: {what}";
            if (_problems.Add(text)) report.Problems.Add(text);
        }

        private string Where(VmResult at) => at.Kind == VmStopKind.Menu
            ? $"at menu {MenuIdOf(at.State)} on b{at.State.HighlightedButton}"
            : $"in {Describe(at.Landing)}";

        private static string Describe(TitleLanding? l) => l is null ? "no title" : $"title {l.Ttn} chapter {l.Chapter}";

        private static string Describe(NavAt nav) =>
            nav.Exited ? "an exit"
            : nav.State.Mode == NavMode.Menu ? $"menu {nav.State.Menu} on {nav.State.Focus}"
            : nav.State.Mode == NavMode.Playing && nav.Play is { } p ? $"{p.Media} at {p.Start:0.###}s"
            : nav.State.Mode.ToString();

        private static string Name(Input input) => input switch
        {
            Input.Wait => "waiting",
            Input.MenuKey => "the Menu key",
            Input.PlayOut => "playing to the end",
            _ => input.ToString(),
        };
    }
}
