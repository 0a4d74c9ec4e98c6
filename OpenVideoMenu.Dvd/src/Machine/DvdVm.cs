using OpenVideoMenu.Dvd.Commands;
using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Machine;

/// <summary>
/// Runs a disc's navigation commands the way a player does, without playing any video: from
/// first play, a menu PGC, a button press, the end of a still or a title, a title jump or the
/// Menu key, until a menu with buttons shows, a title starts playing, or the run settles
/// otherwise. The map builder and the menu tracker learn from it where things really go.
/// </summary>
/// <remarks>Each run works on its own copy of the state it is given and stops after
/// <see cref="StepBudget"/> commands and cells, so looping discs end in
/// <see cref="VmStopKind.StepLimit"/>.</remarks>
public sealed class DvdVm
{
    private readonly Dictionary<(DvdDomain, int, int, int), HighlightInfo?> _highlights = new();

    /// <summary>A VM over <paramref name="disc"/>, seeded with <paramref name="settings"/> (the defaults when null).</summary>
    public DvdVm(DvdDisc disc, DvdPlayerSettings? settings = null)
    {
        Disc = disc;
        Settings = settings ?? DvdPlayerSettings.Default;
    }

    /// <summary>The disc whose commands run.</summary>
    public DvdDisc Disc { get; }

    /// <summary>The player preferences a fresh state starts with.</summary>
    public DvdPlayerSettings Settings { get; }

    /// <summary>Commands and cells one run may take before it gives up.</summary>
    public int StepBudget { get; init; } = 10_000;

    // ==================================================================
    //  Entry points
    // ==================================================================

    /// <summary>Starts the disc: first play (or, without one, the title menu or title 1), following
    /// any titles played on the way (<see cref="VmResult.TitlesPassed"/>) until a menu shows.</summary>
    /// <returns>A Menu result; a Title result for the first title when no menu ever shows.</returns>
    public VmResult StartFromFirstPlay()
    {
        var c = new Run { S = new VmState(Settings), FollowTitles = true };
        Phase p;
        if (Disc.Vmg.FirstPlay is { } fp && fp.PreCommands.Count + fp.PostCommands.Count + fp.Cells.Count > 0)
            p = EnterPgc(c, DvdDomain.FirstPlay, 0, 1, 1);
        else if (Disc.FindMenuPgc(DvdDomain.VmgMenu, 0, MenuType.Title) > 0)
            p = EnterMenu(c, DvdDomain.VmgMenu, 0, MenuType.Title);
        else if (Disc.Vmg.Titles.Count > 0)
            p = EnterTitle(c, 1, 1);
        else
            p = Stop(c, VmStopKind.NoDisc, "the disc has no first play, title menu or titles");
        var r = Go(c, p);
        // Playback that never reaches a menu is reported as the title it started with.
        if (r.Kind is not (VmStopKind.Menu or VmStopKind.Title) && c.Passed.Count > 0)
            r = new VmResult
            {
                Kind = VmStopKind.Title, Landing = c.Passed[0], State = r.State, Detail = r.Detail,
                TitlesPassed = c.Passed, LeadInCells = c.LeadIn, OffersResume = c.OffersResume,
            };
        return r;
    }

    /// <summary>Enters a PGC of a menu domain (or first play) with a fresh state, as a jump to it would.</summary>
    public VmResult EnterMenuPgc(DvdDomain domain, int vtsn, int pgcn)
    {
        var c = new Run { S = new VmState(Settings) };
        return Go(c, EnterPgc(c, domain, vtsn, pgcn, 1));
    }

    /// <summary>Presses <paramref name="button"/> in a menu state: highlights it and runs its command.</summary>
    /// <returns>Where the command leads; <see cref="VmStopKind.NoNavigation"/> when it only sets registers.</returns>
    public VmResult ActivateButton(VmState state, DvdButton button)
    {
        var c = new Run { S = state.Clone() };
        c.S.HighlightedButton = button.Number;
        c.Steps++;
        var r = DvdCommands.Evaluate(button.Command, c.S);
        var p = r.Kind == EvalKind.Link ? Apply(c, CurrentPgc(c), r.Link) : null;
        return Go(c, p ?? Stop(c, VmStopKind.NoNavigation, "the button changes registers only"));
    }

    /// <summary>Lets a menu's still run out: the cell's command, the next cells, the post commands.</summary>
    /// <returns>NoNavigation when the still is infinite (the menu waits for a key).</returns>
    public VmResult ContinueAfterStill(VmState state)
    {
        var c = new Run { S = state.Clone() };
        return Go(c, CurrentPgc(c) is null ? Stop(c, VmStopKind.Unresolved, $"{c.S} does not exist") : Phase.AfterCell);
    }

    /// <summary>Plays a title out from its current cell: cell commands, post commands, and on to
    /// wherever they lead (usually back to a menu).</summary>
    public VmResult ContinueAfterTitle(VmState state)
    {
        var c = new Run { S = state.Clone() };
        if (c.S.Domain != DvdDomain.Title || CurrentPgc(c) is null)
            return Go(c, Stop(c, VmStopKind.Unresolved, $"{c.S} is not in a title"));
        return Go(c, Phase.AfterCell);
    }

    /// <summary>Jumps to a chapter of a title as the remote's title search does.</summary>
    /// <param name="state">The state to jump from (its registers carry over); null for a fresh one.</param>
    public VmResult JumpToTitle(int ttn, int chapter, VmState? state = null)
    {
        var c = new Run { S = state?.Clone() ?? new VmState(Settings) };
        return Go(c, EnterTitle(c, ttn, chapter));
    }

    /// <summary>The Menu key: from a title it saves the resume point and calls the title set's root
    /// menu; without one (or outside a title set) the disc's title menu.</summary>
    public VmResult MenuCall(VmState state)
    {
        var c = new Run { S = state.Clone() };
        var s = c.S;
        if (s.Domain == DvdDomain.Title) Save(c, 0);
        Phase p;
        if (s.Domain is DvdDomain.Title or DvdDomain.VtsMenu && Disc.FindMenuPgc(DvdDomain.VtsMenu, s.Vtsn, MenuType.Root) > 0)
            p = EnterMenu(c, DvdDomain.VtsMenu, s.Vtsn, MenuType.Root);
        else if (Disc.FindMenuPgc(DvdDomain.VmgMenu, 0, MenuType.Title) > 0)
            p = EnterMenu(c, DvdDomain.VmgMenu, 0, MenuType.Title);
        else
            p = Stop(c, VmStopKind.Unresolved, "the disc has no menu to call");
        return Go(c, p);
    }

    // ==================================================================
    //  The run
    // ==================================================================

    /// <summary>Where in a PGC the run is.</summary>
    private enum Phase { Pre, Cell, AfterCell, Post, Stop }

    /// <summary>One run's state and what it has seen.</summary>
    private sealed class Run
    {
        public VmState S = null!;
        public int Steps;
        /// <summary>The PGC was just entered, so its first title cell is a landing.</summary>
        public bool Fresh;
        public bool FollowTitles;
        public bool OffersResume;
        public TimeSpan Played;
        public readonly List<MenuCellRef> LeadIn = [];
        public readonly List<TitleLanding> Passed = [];
        public VmResult? Result;
    }

    private Pgc? CurrentPgc(Run c) => Disc.GetPgc(c.S.Domain, c.S.Vtsn, c.S.Pgcn);

    private VmResult Go(Run c, Phase phase)
    {
        while (phase != Phase.Stop)
        {
            if (++c.Steps > StepBudget)
            {
                phase = Stop(c, VmStopKind.StepLimit, $"no stop within {StepBudget} steps (last at {c.S})");
                break;
            }
            if (CurrentPgc(c) is not { } pgc)
            {
                phase = Stop(c, VmStopKind.Unresolved, $"{c.S} does not exist");
                break;
            }
            phase = phase switch
            {
                Phase.Pre => Commands(c, pgc, pgc.PreCommands, () => StartProgram(c, pgc)),
                Phase.Cell => PlayCell(c, pgc),
                Phase.AfterCell => AfterCell(c, pgc),
                _ => Post(c, pgc),
            };
        }
        return c.Result!;
    }

    private Phase Stop(Run c, VmStopKind kind, string? detail = null, HighlightInfo? highlight = null, TitleLanding? landing = null)
    {
        c.Result = new VmResult
        {
            Kind = kind,
            Detail = detail,
            Highlight = highlight,
            Landing = landing!,
            State = c.S,
            LeadInCells = c.LeadIn,
            TitlesPassed = c.Passed,
            MenuVideoPlayed = c.Played + (highlight?.ButtonsAt ?? TimeSpan.Zero),
            OffersResume = c.OffersResume,
        };
        return Phase.Stop;
    }

    /// <summary>Runs a command list from line 1; goto moves within it, break or its end go on with <paramref name="otherwise"/>.</summary>
    private Phase Commands(Run c, Pgc pgc, IReadOnlyList<byte[]> list, Func<Phase> otherwise)
    {
        var line = 1;
        while (line >= 1 && line <= list.Count)
        {
            if (++c.Steps > StepBudget) return Stop(c, VmStopKind.StepLimit, $"no stop within {StepBudget} steps (commands of {c.S})");
            var r = DvdCommands.Evaluate(list[line - 1], c.S);
            switch (r.Kind)
            {
                case EvalKind.Goto:
                    line = r.Line;
                    break;
                case EvalKind.Break:
                    return otherwise();
                case EvalKind.Link when Apply(c, pgc, r.Link) is { } next:
                    return next;
                default:
                    line++;
                    break;
            }
        }
        return otherwise();
    }

    private static Phase StartProgram(Run c, Pgc pgc)
    {
        var s = c.S;
        if (pgc.Cells.Count == 0) return Phase.Post;
        s.Pgn = Math.Clamp(s.Pgn, 1, Math.Max(1, pgc.ProgramMap.Count));
        s.Cell = s.Pgn <= pgc.ProgramMap.Count ? pgc.ProgramMap[s.Pgn - 1] : 1;
        return Phase.Cell;
    }

    private Phase PlayCell(Run c, Pgc pgc)
    {
        var s = c.S;
        if (s.Cell < 1 || s.Cell > pgc.Cells.Count) return Phase.Post;
        var cell = pgc.Cells[s.Cell - 1];
        s.Pgn = pgc.ProgramOfCell(s.Cell);
        var fresh = c.Fresh;
        c.Fresh = false;
        if (s.Domain == DvdDomain.Title)
        {
            if (!fresh) return Phase.AfterCell;
            var landing = Land(c, pgc);
            if (!c.FollowTitles || c.Passed.Count >= 16) return Stop(c, VmStopKind.Title, landing: landing);
            c.Passed.Add(landing);
            return Phase.AfterCell;
        }

        var key = (s.Domain, s.Vtsn, s.Pgcn, s.Cell);
        if (!_highlights.TryGetValue(key, out var hl))
            _highlights[key] = hl = Disc.GetHighlight(s.Domain, s.Vtsn, s.Pgcn, s.Cell, -1);
        if (hl is { Buttons.Count: > 0 })
        {
            if (hl.ForcedSelect > 0) s.HighlightedButton = hl.ForcedSelect;
            if (s.HighlightedButton < 1 || s.HighlightedButton > hl.Buttons.Count) s.HighlightedButton = 1;
            return Stop(c, VmStopKind.Menu, highlight: hl);
        }
        // A menu cell without buttons plays on the way to the menu.
        c.LeadIn.Add(new MenuCellRef(s.Domain, s.Vtsn, s.Pgcn, s.Cell, Disc.DefaultMenuUnit(s.Domain, s.Vtsn)));
        c.Played += cell.Duration + TimeSpan.FromSeconds(cell.StillTime == 0xFF ? 0 : cell.StillTime);
        return Phase.AfterCell;
    }

    private Phase AfterCell(Run c, Pgc pgc)
    {
        var s = c.S;
        if (s.Cell < 1 || s.Cell > pgc.Cells.Count) return Phase.Post;
        var cell = pgc.Cells[s.Cell - 1];
        if (cell.StillTime == 0xFF && s.Domain != DvdDomain.Title)
            return Stop(c, VmStopKind.NoNavigation, "waits on an infinite still");
        if (cell.CellCommandNumber > 0 && cell.CellCommandNumber <= pgc.CellCommands.Count)
        {
            c.Steps++;
            var r = DvdCommands.Evaluate(pgc.CellCommands[cell.CellCommandNumber - 1], s);
            if (r.Kind == EvalKind.Link && Apply(c, pgc, r.Link) is { } next) return next;
        }
        return NextCell(c, pgc);
    }

    /// <summary>The next cell, skipping the other angles of an angle block (angle 1 plays).</summary>
    private static Phase NextCell(Run c, Pgc pgc)
    {
        var s = c.S;
        var next = s.Cell + 1;
        while (next <= pgc.Cells.Count && pgc.Cells[next - 1].IsAngleBlock && pgc.Cells[next - 1].BlockMode != (int)CellBlockMode.First)
            next++;
        if (next > pgc.Cells.Count) return Phase.Post;
        s.Cell = next;
        return Phase.Cell;
    }

    private Phase Post(Run c, Pgc pgc)
    {
        var s = c.S;
        if (pgc.StillTime == 0xFF && pgc.Cells.Count > 0 && s.Domain != DvdDomain.Title)
            return Stop(c, VmStopKind.NoNavigation, "waits on the PGC's infinite still");
        return Commands(c, pgc, pgc.PostCommands, () => pgc.NextPgc > 0
            ? EnterPgc(c, s.Domain, s.Vtsn, pgc.NextPgc, 1)
            : Stop(c, VmStopKind.Unresolved, $"playback stops at the end of {s}"));
    }

    // ==================================================================
    //  Links
    // ==================================================================

    /// <summary>Carries out a link, jump or call.</summary>
    /// <returns>The phase to go on with; null when the link does nothing (a resume without a resume point).</returns>
    private Phase? Apply(Run c, Pgc? pgc, DvdLink link)
    {
        var s = c.S;
        void Button(int b)
        {
            if (b > 0) s.HighlightedButton = b;
        }
        Phase Related(int pgcn, string which) => pgcn > 0
            ? EnterPgc(c, s.Domain, s.Vtsn, pgcn, 1)
            : Stop(c, VmStopKind.Unresolved, $"{s} has no {which} PGC");

        if (pgc is null && link.Cmd is > LinkCmd.NoLink and <= LinkCmd.LinkTailPGC or LinkCmd.LinkPGN or LinkCmd.LinkCN)
            return Stop(c, VmStopKind.Unresolved, $"{link} outside a PGC");
        switch (link.Cmd)
        {
            case LinkCmd.LinkTopC:
                Button(link.Data1);
                return Phase.Cell;
            case LinkCmd.LinkNextC:
                Button(link.Data1);
                return NextCell(c, pgc!);
            case LinkCmd.LinkPrevC:
                Button(link.Data1);
                s.Cell = Math.Max(1, s.Cell - 1);
                return Phase.Cell;
            case LinkCmd.LinkTopPG:
                Button(link.Data1);
                return StartProgram(c, pgc!);
            case LinkCmd.LinkNextPG:
                Button(link.Data1);
                if (s.Pgn + 1 > pgc!.ProgramCount) return Phase.Post;
                s.Pgn++;
                return StartProgram(c, pgc);
            case LinkCmd.LinkPrevPG:
                Button(link.Data1);
                s.Pgn = Math.Max(1, s.Pgn - 1);
                return StartProgram(c, pgc!);
            case LinkCmd.LinkTopPGC:
                Button(link.Data1);
                return EnterPgc(c, s.Domain, s.Vtsn, s.Pgcn, 1);
            case LinkCmd.LinkNextPGC:
                Button(link.Data1);
                return Related(pgc!.NextPgc, "next");
            case LinkCmd.LinkPrevPGC:
                Button(link.Data1);
                return Related(pgc!.PrevPgc, "previous");
            case LinkCmd.LinkGoUpPGC:
                Button(link.Data1);
                return Related(pgc!.GoUpPgc, "go-up");
            case LinkCmd.LinkTailPGC:
                Button(link.Data1);
                return Phase.Post;
            case LinkCmd.LinkRSM:
                Button(link.Data1);
                c.OffersResume = true;
                return Resume(c);
            case LinkCmd.LinkPGCN:
                return EnterPgc(c, s.Domain, s.Vtsn, link.Data1, 1);
            case LinkCmd.LinkPTTN:
                Button(link.Data2);
                if (s.Domain != DvdDomain.Title || Disc.GetPtt(s.Vtsn, s.GetSprm(5), link.Data1) is not { } ptt)
                    return Stop(c, VmStopKind.Unresolved, $"{link} has no chapter to go to from {s}");
                s.SetSprm(7, (ushort)link.Data1);
                return EnterPgc(c, DvdDomain.Title, s.Vtsn, ptt.Pgcn, ptt.Pgn);
            case LinkCmd.LinkPGN:
                Button(link.Data2);
                s.Pgn = link.Data1;
                return StartProgram(c, pgc!);
            case LinkCmd.LinkCN:
                Button(link.Data2);
                s.Cell = link.Data1;
                return Phase.Cell;
            case LinkCmd.Exit:
                return Stop(c, VmStopKind.Unresolved, "Exit: playback stops");
            case LinkCmd.JumpTT:
                return EnterTitle(c, link.Data1, 1);
            case LinkCmd.JumpVTS_TT:
                return EnterTitle(c, Disc.FindTtn(s.Vtsn, link.Data1), 1);
            case LinkCmd.JumpVTS_PTT:
                return EnterTitle(c, Disc.FindTtn(s.Vtsn, link.Data1), link.Data2);
            case LinkCmd.JumpSS_FP:
                return EnterPgc(c, DvdDomain.FirstPlay, 0, 1, 1);
            case LinkCmd.JumpSS_VMGM_MENU:
                return EnterMenu(c, DvdDomain.VmgMenu, 0, (MenuType)(byte)link.Data1);
            case LinkCmd.JumpSS_VTSM:
            {
                var vtsn = link.Data1 > 0 ? link.Data1 : s.Vtsn;
                if (link.Data2 > 0)
                {
                    s.SetSprm(4, (ushort)Disc.FindTtn(vtsn, link.Data2));
                    s.SetSprm(5, (ushort)link.Data2);
                }
                return EnterMenu(c, DvdDomain.VtsMenu, vtsn, (MenuType)(byte)link.Data3);
            }
            case LinkCmd.JumpSS_VMGM_PGC:
                return EnterPgc(c, DvdDomain.VmgMenu, 0, link.Data1, 1);
            case LinkCmd.CallSS_FP:
                Save(c, link.Data1);
                return EnterPgc(c, DvdDomain.FirstPlay, 0, 1, 1);
            case LinkCmd.CallSS_VMGM_MENU:
                Save(c, link.Data2);
                return EnterMenu(c, DvdDomain.VmgMenu, 0, (MenuType)(byte)link.Data1);
            case LinkCmd.CallSS_VTSM:
                Save(c, link.Data2);
                return EnterMenu(c, DvdDomain.VtsMenu, s.Vtsn, (MenuType)(byte)link.Data1);
            case LinkCmd.CallSS_VMGM_PGC:
                Save(c, link.Data2);
                return EnterPgc(c, DvdDomain.VmgMenu, 0, link.Data1, 1);
            default:
                return null;
        }
    }

    private Phase EnterPgc(Run c, DvdDomain domain, int vtsn, int pgcn, int pgn)
    {
        var s = c.S;
        if (Disc.GetPgc(domain, vtsn, pgcn) is null)
            return Stop(c, VmStopKind.Unresolved, $"{domain} PGC {pgcn} of VTS {vtsn} does not exist");
        s.Domain = domain;
        s.Vtsn = domain is DvdDomain.FirstPlay or DvdDomain.VmgMenu ? 0 : vtsn;
        s.Pgcn = pgcn;
        s.Pgn = Math.Max(1, pgn);
        s.Cell = 1;
        if (domain == DvdDomain.Title) s.SetSprm(6, (ushort)pgcn);
        c.Fresh = true;
        return Phase.Pre;
    }

    private Phase EnterMenu(Run c, DvdDomain domain, int vtsn, MenuType type)
    {
        var pgcn = Disc.FindMenuPgc(domain, vtsn, type);
        return pgcn > 0
            ? EnterPgc(c, domain, vtsn, pgcn, 1)
            : Stop(c, VmStopKind.Unresolved, $"{(domain == DvdDomain.VmgMenu ? "the disc" : $"VTS {vtsn}")} has no {type} menu");
    }

    private Phase EnterTitle(Run c, int ttn, int chapter)
    {
        if (Disc.GetTitle(ttn) is not { } title)
            return Stop(c, VmStopKind.InvalidTitle, $"title {ttn} is not in the title table");
        chapter = Math.Max(1, chapter);
        if (Disc.GetPtt(title.Vtsn, title.VtsTtn, chapter) is not { } ptt)
            return Stop(c, VmStopKind.InvalidTitle, $"title {ttn} has no chapter {chapter}");
        c.S.SetSprm(4, (ushort)ttn);
        c.S.SetSprm(5, (ushort)title.VtsTtn);
        c.S.SetSprm(7, (ushort)chapter);
        return EnterPgc(c, DvdDomain.Title, title.Vtsn, ptt.Pgcn, ptt.Pgn);
    }

    /// <summary>A call from a title keeps where to come back to (the given cell, else the current one).</summary>
    private static void Save(Run c, int cell)
    {
        var s = c.S;
        if (s.Domain != DvdDomain.Title) return;
        s.Resume = new ResumePoint(s.Vtsn, s.Pgcn, cell > 0 ? cell : s.Cell, s.GetSprm(4), s.GetSprm(5), s.GetSprm(6), s.GetSprm(7));
    }

    private Phase? Resume(Run c)
    {
        var s = c.S;
        if (s.Resume is not { } r || Disc.GetPgc(DvdDomain.Title, r.Vtsn, r.Pgcn) is not { } pgc) return null;
        s.Domain = DvdDomain.Title;
        s.Vtsn = r.Vtsn;
        s.Pgcn = r.Pgcn;
        s.Cell = Math.Clamp(r.Cell, 1, Math.Max(1, pgc.Cells.Count));
        s.Pgn = pgc.ProgramOfCell(s.Cell);
        s.SetSprm(4, r.Ttn);
        s.SetSprm(5, r.VtsTtn);
        s.SetSprm(6, r.TtPgcn);
        s.SetSprm(7, r.Ptt);
        s.Resume = null;
        c.Fresh = true;
        return Phase.Cell;
    }

    /// <summary>The title, chapter and title PGC a title cell belongs to; title 0 for a PGC no title's chapters enter.</summary>
    private TitleLanding Land(Run c, Pgc pgc)
    {
        var s = c.S;
        var vts = Disc.TitleSets[s.Vtsn];
        int vtsTtn = s.GetSprm(5);
        if (vtsTtn < 1 || vtsTtn > vts.Ptts.Count || vts.Ptts[vtsTtn - 1].All(p => p.Pgcn != s.Pgcn))
            vtsTtn = Disc.FindVtsTtnForPgc(s.Vtsn, s.Pgcn);
        var ttn = vtsTtn > 0 ? Disc.FindTtn(s.Vtsn, vtsTtn) : 0;
        var chapter = 0;
        if (vtsTtn > 0)
        {
            var ptts = vts.Ptts[vtsTtn - 1];
            for (var i = 0; i < ptts.Count; i++)
                if (ptts[i].Pgcn == s.Pgcn && ptts[i].Pgn <= s.Pgn) chapter = i + 1;
        }
        if (ttn > 0)
        {
            s.SetSprm(4, (ushort)ttn);
            s.SetSprm(5, (ushort)vtsTtn);
            s.SetSprm(7, (ushort)chapter);
        }
        return new TitleLanding(ttn, s.Vtsn, vtsTtn, s.Pgcn, s.Pgn, chapter, pgc.Duration);
    }
}
