using System.Text.Json;
using OpenVideoMenu.Dvd.Commands;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Export;

/// <summary>
/// Compiles a disc's VM programs (first play, menu buttons, menu keys, title pre/post and cell
/// commands) into OpenVideoMenu actions: a symbolic run of the DVD VM in which every register
/// holds a set of candidate values, unknown conditions become <c>if</c> actions, title cells
/// become plays of the exported media and menu cells with buttons become menus.
/// </summary>
public sealed partial class DvdMenuCompiler
{
    /// <summary>The action that copies the player's focused button into SPRM 8.</summary>
    public const string FocusAction = "focus-to-s8";

    /// <summary>The same, only while a title overlay has the focus.</summary>
    public const string OverlayFocusAction = "overlay-focus-to-s8";

    /// <summary>The action that focuses the button SPRM 8 names.</summary>
    public const string S8FocusAction = "s8-to-focus";

    /// <summary>The action a player runs to publish its playback position into SPRMs 4-7.</summary>
    public const string PlayerPositionAction = "player-position";

    /// <summary>Prefix of the flags telling that SPRM 4-7 hold the player's position.</summary>
    public const string PositionFlag = "_pos";

    /// <summary>The most candidate values a register's set holds (and the number of GPRMs); more counts as unknown.</summary>
    private const int MaxCandidates = 16;

    /// <summary>Cap on repeated passes; also the sub-picture display flag (bit 6, 0x40) of SPRM 2.</summary>
    private const int MaxGlobalValues = 64;

    private readonly DvdDisc _disc;
    private readonly IPlaybackMapper _media;
    private readonly DvdCompileOptions _options;
    private readonly HashSet<int> _sprmsRead = [];
    private Shared _shared = new();
    private readonly ushort[][] _globalG = new ushort[16][];
    private readonly Dictionary<(DvdDomain, int, MenuType), string> _keyActions = [];
    private readonly Dictionary<(DvdDomain, int, MenuType), string> _titleKeyActions = [];
    private readonly Dictionary<string, PlayItem> _resumeItems = [];
    private readonly Dictionary<PlayedCellRef, string> _resumeAfters = [];
    private readonly Queue<(string Name, PlayedCellRef Cell)> _pendingResumes = new();
    private readonly HashSet<string> _vars = [];
    private readonly Dictionary<MenuCellKey, CompiledMenu> _menus = [];
    private readonly Queue<CompiledMenu> _pendingMenus = new();
    private readonly Queue<(string Name, DvdDomain Domain, int Vtsn, MenuType Type, bool Title)> _pendingKeys = new();
    private readonly Queue<NamedEntry> _pendingNamed = new();
    private readonly Dictionary<string, string> _namedByPoint = [];
    private readonly Dictionary<string, Shared> _reached = [];
    private readonly HashSet<(int Vts, int Pgcn)> _unrippedOrphans = [];

    /// <summary>Reads every program of the disc once, so the compile knows which registers matter.</summary>
    public DvdMenuCompiler(DvdDisc disc, IPlaybackMapper media, DvdCompileOptions options)
    {
        _disc = disc;
        _media = media;
        _options = options;
        ScanPrograms();
    }

    /// <summary>The named actions the compiled menus, keys and plays refer to.</summary>
    public Dictionary<string, MenuAction> Actions { get; } = [];

    /// <summary>Where a resume can't bring back what the disc would.</summary>
    public List<ResumeLoss> ResumeLosses { get; } = [];

    /// <summary>Registers the disc uses as counters (register mode), which count seconds by themselves.</summary>
    public HashSet<string> Counters { get; } = [];

    /// <summary>Holds, overlays and prohibited operations that belong to a media's own clock.</summary>
    public Dictionary<string, MediaCueSet> MediaCues { get; } = [];

    /// <summary>SPRM 4-7 positions by media and sector, where the disc reads them.</summary>
    public Dictionary<string, Dictionary<uint, TitlePosition>> MediaPositions { get; } = [];

    /// <summary>Titles a play needs that no exported media holds.</summary>
    public HashSet<int> MissingTitles { get; } = [];

    /// <summary>The SPRMs 4-7 the disc reads, so the player must publish its position.</summary>
    public HashSet<int> PositionRegisters { get; } = [];

    /// <summary>What the compiler had to leave out or cut short.</summary>
    public DvdWarnings Warnings { get; } = new();

    /// <summary>How many paths were cut at the step or fork budget.</summary>
    public int BudgetCuts { get; set; }

    /// <summary>Whether SPRM 8 writes must be kept as a variable (title overlays read the highlight).</summary>
    public bool TitleSetsHighlight { get; set; }

    /// <summary>What the disc does when it starts; null when first play leads nowhere.</summary>
    public MenuAction? FirstPlay { get; private set; }

    /// <summary>The compiled menus by their cell.</summary>
    public IReadOnlyDictionary<MenuCellKey, CompiledMenu> Menus => _menus;

    /// <summary>The variables the actions use (GPRMs, SPRMs kept as variables, helper flags).</summary>
    public IReadOnlyCollection<string> Vars => _vars;

    /// <summary>Title-set PGCs no title holds that a short played path needs but no media covers (title set, PGC).</summary>
    public IReadOnlyCollection<(int Vts, int Pgcn)> UnrippedOrphans => _unrippedOrphans;

    /// <summary>
    /// Runs the whole compile (once per compiler): the menu keys, first play, the given menus, then every
    /// menu, named program, key and resume follow-on they lead to, until nothing is left.
    /// </summary>
    public void Compile(IEnumerable<(MenuCellKey Key, HighlightInfo Highlight)> menus)
    {
        RegisterKeys();

        var fp = Root();
        fp.Domain = DvdDomain.FirstPlay;
        fp.Vtsn = 0;
        fp.Pgcn = 1;
        fp.Phase = Phase.EnterPgc;
        // GPRMs start at 0 and the SPRMs at the player's start-up values; player settings stay
        // unknown.
        for (var i = 0; i < 16; i++) fp.G[i] = One(0);
        for (var i = 0; i < 24; i++) fp.S[i] = PlayerSprms.Contains(i) ? null : One(SprmDefault(i));
        fp.Hl = HlKind.Known;
        FirstPlay = Normalize(Finish(Follow(fp)), fallToNone: false);

        foreach (var (key, hl) in menus)
            MenuFor(key, hl);

        while (true)
        {
            if (_pendingMenus.TryDequeue(out var menu)) CompileMenu(menu);
            else if (_pendingNamed.TryDequeue(out var named)) CompileNamed(named);
            else if (_pendingKeys.TryDequeue(out var k)) CompileKey(k);
            else if (_pendingResumes.TryDequeue(out var r)) CompileResumeAfter(r);
            else break;
        }
        if (PositionRegisters.Count > 0) PlayerPosition();
    }

    /// <summary>
    /// The action that puts the player's position into SPRMs 4-7 before the disc reads them:
    /// the title, title-set title, PGC and chapter of the media that played last.
    /// </summary>
    private void PlayerPosition()
    {
        var steps = new List<MenuAction>();
        foreach (var (media, positions) in MediaPositions.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (positions.Count == 0) continue;
            var first = positions.OrderBy(p => p.Key).First().Value;
            var sets = PositionRegisters.Order()
                .Where(n => n - 4 < first.S4to7.Count)
                .Select(n => (MenuAction)Set(Use($"s{n}"), n == 7 && first.Fine ? Value.Of("@lastChapter") : (int)first.S4to7[n - 4]))
                .ToList();
            if (sets.Count > 0)
                steps.Add(new IfAction { Test = new Test.Compare("@lastMedia", "eq", media), Then = Block(sets) });
        }
        Actions[PlayerPositionAction] = Block(steps) ?? Nothing();
    }

    /// <summary>
    /// The highlight levels of a menu cell that become timed button windows (as
    /// <see cref="CompileMenu"/> makes them): runs of one level kept once, the still's own left out.
    /// </summary>
    public static IReadOnlyList<HighlightInfo> WindowLevels(HighlightInfo still, IReadOnlyList<HighlightInfo> levels)
    {
        var result = new List<HighlightInfo>();
        var sig = ButtonSignature(still);
        for (var i = 0; i < levels.Count; i++)
        {
            var level = levels[i];
            var own = ButtonSignature(level);
            while (i + 1 < levels.Count && ButtonSignature(levels[i + 1]) == own) i++;
            if (own != sig) result.Add(level);
        }
        return result;
    }

    private static int SprmDefault(int n) => n switch
    {
        1 => 15, 2 => 62, 3 => 1, 4 => 1, 5 => 1, 6 => 1, 7 => 1, 8 => 1 << 10,
        _ => 0,
    };

    // ---- the disc's programs, read once ----------------------------------

    /// <summary>Every program chain of the disc with its domain, title set and language unit.</summary>
    private IEnumerable<(DvdDomain Domain, int Vtsn, int Unit, int Pgcn, Pgc Pgc)> AllPgcs()
    {
        if (_disc.Vmg.FirstPlay is { } fp) yield return (DvdDomain.FirstPlay, 0, -1, 1, fp);
        var vmgUnits = _disc.MenuUnits(DvdDomain.VmgMenu, 0);
        for (var u = 0; u < vmgUnits.Count; u++)
            for (var p = 0; p < vmgUnits[u].Pgcs.Count; p++)
                yield return (DvdDomain.VmgMenu, 0, u, p + 1, vmgUnits[u].Pgcs[p]);
        foreach (var (vtsn, vts) in _disc.TitleSets.OrderBy(v => v.Key))
        {
            var units = _disc.MenuUnits(DvdDomain.VtsMenu, vtsn);
            for (var u = 0; u < units.Count; u++)
                for (var p = 0; p < units[u].Pgcs.Count; p++)
                    yield return (DvdDomain.VtsMenu, vtsn, u, p + 1, units[u].Pgcs[p]);
            for (var p = 0; p < vts.TitlePgcs.Count; p++)
                yield return (DvdDomain.Title, vtsn, -1, p + 1, vts.TitlePgcs[p]);
        }
    }

    /// <summary>
    /// Reads every command of the disc once: which SPRMs it reads (only those are kept as
    /// variables) and which values each GPRM can ever take (its global candidate set; unknown
    /// when anything but a plain store of a number writes it).
    /// </summary>
    private void ScanPrograms()
    {
        var values = new SortedSet<ushort>?[16];
        for (var i = 0; i < 16; i++) values[i] = [0];
        void Read(Operand? o)
        {
            if (o is { Kind: OperandKind.Sprm } s) _sprmsRead.Add(s.Value);
        }
        void Scan(byte[] command)
        {
            var ins = DvdCommands.Decode(command);
            if (ins.Condition is { } c) { Read(c.Left); Read(c.Right); }
            foreach (var op in ins.AllOps())
                switch (op)
                {
                    case SetGprmOp g:
                        Read(g.Source);
                        if (g.Op == 1 && g.Source.Kind == OperandKind.Immediate)
                            values[g.Register]?.Add((ushort)g.Source.Value);
                        else
                        {
                            values[g.Register] = null;
                            if (g.Op == 2) values[g.SwapWith & 15] = null;
                        }
                        break;
                    case SetGprmModeOp gm:
                        Read(gm.Value);
                        values[gm.Register & 15] = null;
                        break;
                    case SetStreamsOp t: Read(t.Audio); Read(t.Subpicture); Read(t.Angle); break;
                    case SetNavTimerOp t: Read(t.Seconds); break;
                    case SetHighlightOp h: Read(h.Value); break;
                    case SetKaraokeOp k: Read(k.Value); break;
                }
        }
        foreach (var (domain, vtsn, unit, pgcn, pgc) in AllPgcs())
        {
            foreach (var c in pgc.PreCommands) Scan(c);
            foreach (var c in pgc.PostCommands) Scan(c);
            foreach (var c in pgc.CellCommands) Scan(c);
            if (domain is DvdDomain.VmgMenu or DvdDomain.VtsMenu)
                for (var cell = 1; cell <= pgc.Cells.Count; cell++)
                    foreach (var hl in _disc.MenuCellHighlights(domain, vtsn, pgcn, cell, unit))
                        foreach (var b in hl.Buttons)
                            Scan(b.Command);
        }
        for (var i = 0; i < 16; i++)
            _globalG[i] = values[i] is { Count: <= MaxCandidates } v ? [.. v] : null!;
    }

    // ---- keys ------------------------------------------------------------

    /// <summary>Names the program a menu key runs (while a menu runs, or during a title) and queues it, when the disc has that menu.</summary>
    private void KeyAction(DvdDomain domain, int vtsn, MenuType type, bool titleKey)
    {
        if (_disc.FindMenuPgc(domain, vtsn, type) <= 0) return;
        var name = $"key-{(domain == DvdDomain.VmgMenu ? "vmgm" : $"vts{vtsn}")}-{type.ToString().ToLowerInvariant()}{(titleKey ? "-in-title" : "")}";
        (titleKey ? _titleKeyActions : _keyActions)[(domain, vtsn, type)] = name;
        _pendingKeys.Enqueue((name, domain, vtsn, type, titleKey));
    }

    // ---- actions ---------------------------------------------------------

    /// <summary>
    /// Tidies an action tree in place: empty blocks go, nested blocks flatten, an <c>if</c> with
    /// nothing to do goes, and one whose <c>then</c> is empty is turned round (or, with
    /// <paramref name="fallToNone"/>, given a no-op <c>then</c>).
    /// </summary>
    internal static MenuAction? Normalize(MenuAction? a, bool fallToNone)
    {
        switch (a)
        {
            case null:
                return null;
            case DoAction d:
                var steps = new List<MenuAction>();
                foreach (var step in d.Steps)
                {
                    var n = Normalize(step, fallToNone);
                    if (n is DoAction inner) steps.AddRange(inner.Steps);
                    else if (n is not null) steps.Add(n);
                }
                if (steps.Count == 0) return null;
                if (steps.Count == 1) return steps[0];
                d.Steps = steps;
                return d;
            case IfAction i:
                i.Then = Normalize(i.Then, fallToNone);
                i.Else = Normalize(i.Else, fallToNone);
                if (i.Then is null && i.Else is null) return null;
                if (i.Then is null)
                {
                    if (fallToNone) i.Then = Nothing();
                    else
                    {
                        i.Test = Negate(i.Test);
                        i.Then = i.Else;
                        i.Else = null;
                    }
                }
                return i;
            case SetAction s:
                s.Then = Normalize(s.Then, fallToNone);
                return s;
            case PlayAction p:
                p.After = Normalize(p.After, fallToNone);
                foreach (var cue in p.Cues?.OfType<PointCue>() ?? [])
                    cue.Action = Normalize(cue.Action, fallToNone) ?? Nothing();
                return p;
            case PlayAllAction pa:
                pa.After = Normalize(pa.After, fallToNone);
                return pa;
            case ResumeAction r:
                r.Otherwise = Normalize(r.Otherwise, fallToNone);
                return r;
            case SaveResumeAction sr:
                sr.After = Normalize(sr.After, fallToNone);
                return sr;
            case RequestParentalAction rp:
                rp.Then = Normalize(rp.Then, fallToNone) ?? Nothing();
                rp.Else = Normalize(rp.Else, fallToNone);
                return rp;
            case TimerAction t:
                t.Action = Normalize(t.Action, fallToNone) ?? Nothing();
                return t;
            default:
                return a;
        }
    }

    /// <summary>A list of steps as one action: null when empty, the step itself when alone.</summary>
    private static MenuAction? Block(List<MenuAction> steps) => steps.Count switch
    {
        0 => null,
        1 => steps[0],
        _ => new DoAction { Steps = steps },
    };

    /// <summary>What a followed path compiled to, as one action.</summary>
    private MenuAction? Finish(List<MenuAction> steps)
    {
        var done = Block(steps);
        if (done is not null && _options.Trace is { } trace)
            trace("  => " + JsonSerializer.Serialize(done, DeepJson));
        return done;
    }

    /// <summary>A deep copy, so changing one use of an action leaves the others alone.</summary>
    private static MenuAction Clone(MenuAction a) =>
        JsonSerializer.Deserialize<MenuAction>(JsonSerializer.Serialize(a, DeepJson), DeepJson)!;

    /// <summary>The opposite test.</summary>
    private static Test Negate(Test t) => t switch
    {
        Test.Not n => n.Test,
        Test.Compare { Op: "eq" } c => c with { Op = "ne" },
        Test.Compare { Op: "ne" } c => c with { Op = "eq" },
        Test.Compare { Op: "lt" } c => c with { Op = "ge" },
        Test.Compare { Op: "ge" } c => c with { Op = "lt" },
        Test.Compare { Op: "gt" } c => c with { Op = "le" },
        Test.Compare { Op: "le" } c => c with { Op = "gt" },
        _ => new Test.Not(t),
    };

    /// <summary>A register set as part of a state key: "?" for unknown.</summary>
    private static string RegisterSetKey(ushort[][] rows) =>
        string.Join(",", rows.Select(r => r is null ? "?" : string.Join("|", r)));

    // ---- domains and titles ----------------------------------------------

    /// <summary>
    /// Enters a menu domain at the PGC <paramref name="pgcnOfUnit"/> gives for the language unit
    /// in use; false (and the run ended) when the domain has no such menu.
    /// </summary>
    private bool EnterMenuDomain(PathState m, DvdDomain domain, int vtsn, Func<int, int> pgcnOfUnit)
    {
        if (domain == DvdDomain.VmgMenu) vtsn = 0;
        var units = _disc.MenuUnits(domain, vtsn);
        var unit = m.Domain == domain && m.Vtsn == vtsn && m.Unit >= 0 && m.Unit < units.Count
            ? m.Unit
            : Math.Max(0, _disc.DefaultMenuUnit(domain, vtsn));
        var pgcn = units.Count == 0 ? 0 : pgcnOfUnit(unit);
        if (pgcn <= 0 || _disc.GetPgc(domain, vtsn, pgcn, unit) is null)
        {
            EndRun(m, false);
            return false;
        }
        m.Navigations++;
        if (m.Navigated is { } flag) flag.Set = true;
        m.Domain = domain;
        m.Vtsn = vtsn;
        m.Unit = unit;
        m.Pgcn = pgcn;
        m.Pgn = 1;
        m.Cell = 1;
        m.Phase = Phase.EnterPgc;
        return true;
    }

    /// <summary>Jumps to a title's chapter (a global title number); false (and the run ended) when the disc lacks it.</summary>
    private bool EnterTitle(PathState m, int ttn, int ptt)
    {
        var title = _disc.GetTitle(ttn);
        var entry = title is null ? null : _disc.GetPtt(title.Vtsn, title.VtsTtn, ptt) ?? _disc.GetPtt(title.Vtsn, title.VtsTtn, 1);
        if (title is null || entry is not { } e)
        {
            EndRun(m, false);
            return false;
        }
        m.Navigations++;
        if (m.Navigated is { } flag) flag.Set = true;
        m.Domain = DvdDomain.Title;
        m.Vtsn = title.Vtsn;
        m.Unit = 0;
        m.Pgcn = e.Pgcn;
        m.Pgn = e.Pgn;
        m.Cell = 1;
        m.Phase = Phase.EnterPgc;
        StaticSprm(m, 4, ttn);
        StaticSprm(m, 5, title.VtsTtn);
        StaticSprm(m, 7, Math.Max(1, ptt));
        return true;
    }

    /// <summary>
    /// Leaves the title domain. A call saves where the title resumes: the given cell (0 = the
    /// cell after the current one) on the media the run plays, or the cell's own media when no
    /// run is open.
    /// </summary>
    private void LeaveTitle(PathState m, bool call, int resumeCell)
    {
        if (m.Domain != DvdDomain.Title || m.Dry is not null) return;
        if (m.Run is { } run) run.LeftByCall = call;
        if (!call) return;
        var pgc = PgcOf(m);
        if (pgc is null || pgc.Cells.Count == 0) return;
        var cellNo = resumeCell > 0 ? resumeCell : m.Run is { Cells.Count: > 0 } ? m.Cell + 1 : Math.Max(1, m.Cell);
        if (cellNo > pgc.Cells.Count)
        {
            // Nothing is left to resume in this chain; the disc would go on to its post-commands.
            Emit(m, new SaveResumeAction());
            return;
        }
        var cell = pgc.Cells[cellNo - 1];
        var at = new PlayedCell(m.Vtsn, m.Pgcn, cellNo, cell.FirstSector, cell.LastSector, cell.Duration.TotalSeconds);
        string? media = null;
        double? start = null;
        if (m.Run is { Cells.Count: > 0 } open && _media.Map(open.Cells) is { } plan)
        {
            media = plan.Media;
            start = _media.StartOf(plan.Media, m.Vtsn, cell.FirstSector, cell.LastSector);
        }
        if (start is null && _media.Map([at]) is { } own)
        {
            media = own.Media;
            start = own.Start;
        }
        if (media is null || start is null) return;
        var save = new SaveResumeAction();
        SaveWithMedia(save, media, Math.Round(start.Value, 3), new PlayedCellRef(m.Vtsn, m.Pgcn, cellNo));
        Emit(m, save);
    }

    /// <summary>
    /// The title a title-domain PGC entry starts when it is the first PGC of a title other than
    /// the one the open run plays; -1 when the run simply chains on into it.
    /// </summary>
    private int InlineTitleEntries(PathState m)
    {
        var vtsTtn = _disc.FindVtsTtnForPgc(m.Vtsn, m.Pgcn);
        if (vtsTtn == 0 || m.Pgn > 1) return -1;
        var ttn = _disc.FindTtn(m.Vtsn, vtsTtn);
        if (m.Run is { Titles.Count: > 0 } run && run.Titles[^1].Ttn == ttn && run.Cells[^1].Pgcn != m.Pgcn)
            return -1;
        return ttn;
    }

    /// <summary>SPRMs 4-6 as a title-domain PGC sets them on entry.</summary>
    private void TitleRegisters(PathState m)
    {
        var vtsTtn = _disc.FindVtsTtnForPgc(m.Vtsn, m.Pgcn);
        if (vtsTtn > 0)
        {
            var ttn = _disc.FindTtn(m.Vtsn, vtsTtn);
            if (ttn > 0) StaticSprm(m, 4, ttn);
            StaticSprm(m, 5, vtsTtn);
        }
        StaticSprm(m, 6, m.Pgcn);
    }

    /// <summary>SPRM 7 (the chapter) when a title's program changes.</summary>
    private void SetChapter(PathState m)
    {
        var vtsTtn = Single(m.S[5]) is { } known ? known : _disc.FindVtsTtnForPgc(m.Vtsn, m.Pgcn);
        if (vtsTtn < 1 || !_disc.TitleSets.TryGetValue(m.Vtsn, out var vts) || vtsTtn > vts.Ptts.Count) return;
        var ptts = vts.Ptts[vtsTtn - 1];
        var index = ptts.FindIndex(p => p.Pgcn == m.Pgcn && p.Pgn == m.Pgn);
        if (index >= 0) StaticSprm(m, 7, index + 1);
    }

    /// <summary>
    /// A system register the player sets itself (title, chapter ...): known from here on, and
    /// written out when the disc reads it.
    /// </summary>
    private void StaticSprm(PathState m, int sprm, int value)
    {
        if (Single(m.S[sprm]) == value) return;
        m.S[sprm] = One(value);
        if (m.Dry is null && _sprmsRead.Contains(sprm) && sprm is not (>= 4 and <= 7))
            Emit(m, Set(Use($"s{sprm}"), value));
    }

    /// <summary>Whether a cell starts a chapter: the first cell of a program a PTT lists.</summary>
    private bool StartsChapter(int vtsn, int pgcn, Pgc pgc, int cell)
    {
        var pg = pgc.ProgramOfCell(cell);
        if (pg < 1 || pg > pgc.ProgramMap.Count || pgc.ProgramMap[pg - 1] != cell) return false;
        return _disc.TitleSets.TryGetValue(vtsn, out var vts)
            && vts.Ptts.Any(run => run.Any(p => p.Pgcn == pgcn && p.Pgn == pg));
    }

    /// <summary>The global titles a run of cells belongs to.</summary>
    private IEnumerable<int> TitlesOf(IEnumerable<PlayedCell> cells) => cells
        .Select(c => _disc.FindTtn(c.Vtsn, _disc.FindVtsTtnForPgc(c.Vtsn, c.Pgcn)))
        .Where(t => t > 0)
        .Distinct();

    /// <summary>SPRMs 4-7 as the player holds them at each cell of a run, by the cell's first sector.</summary>
    private IEnumerable<(uint Sector, TitlePosition Position)> TitlePositions(TitleRun run)
    {
        for (var i = 0; i < run.Cells.Count; i++)
        {
            var cell = run.Cells[i];
            var (ttn, vtsTtn) = i < run.Titles.Count ? run.Titles[i] : (0, 0);
            if (vtsTtn == 0) vtsTtn = _disc.FindVtsTtnForPgc(cell.Vtsn, cell.Pgcn);
            if (ttn == 0) ttn = _disc.FindTtn(cell.Vtsn, vtsTtn);
            var ptt = 0;
            if (vtsTtn > 0 && _disc.TitleSets.TryGetValue(cell.Vtsn, out var vts) && vtsTtn <= vts.Ptts.Count
                && _disc.GetPgc(DvdDomain.Title, cell.Vtsn, cell.Pgcn) is { } pgc)
            {
                var pg = pgc.ProgramOfCell(cell.Cell);
                ptt = vts.Ptts[vtsTtn - 1].FindLastIndex(p => p.Pgcn == cell.Pgcn && p.Pgn <= pg) + 1;
            }
            yield return (cell.FirstSector, new TitlePosition(ttn, vtsTtn, cell.Vtsn, cell.Pgcn, cell.Cell)
            {
                S4to7 = [(ushort)ttn, (ushort)vtsTtn, (ushort)cell.Pgcn, (ushort)ptt],
                Fine = ptt > 0,
            });
        }
    }

    // ---- runs of title cells ---------------------------------------------

    /// <summary>Adds a title cell to the open run (opening one); a cell the run already played ends it as a loop.</summary>
    private void PlayTitleCell(PathState m, Pgc pgc, CellPlayback cell)
    {
        if (m.Run is { } open && open.Cells.FindIndex(c => c.Vtsn == m.Vtsn && c.Pgcn == m.Pgcn && c.Cell == m.Cell) is var again and >= 0)
        {
            open.LoopsTo = again;
            EndRun(m, false);
            return;
        }
        var run = m.Run ??= new TitleRun();
        run.Cells.Add(new PlayedCell(m.Vtsn, m.Pgcn, m.Cell, cell.FirstSector, cell.LastSector,
            cell.Duration.TotalSeconds, StartsChapter(m.Vtsn, m.Pgcn, pgc, m.Cell)));
        run.Titles.Add((Single(m.S[4]) ?? 0, Single(m.S[5]) ?? 0));
        run.Seen.Add($"{m.Vtsn}:{m.Pgcn}:{m.Cell}");
    }

    /// <summary>Closes the open run before a fork, so each branch plays on from a clean break.</summary>
    private void SplitRun(PathState m)
    {
        if (m.Run is not { Cells.Count: > 0 } run) return;
        EndRun(m, trail: false);
        _options.Trace?.Invoke($"  split after {run.Cells.Count} cells");
    }

    /// <summary>
    /// Ends the open run of title cells: it becomes one play of the media that holds them, with
    /// its holds, prohibitions and keys, and what the machine does next goes after the play.
    /// <paramref name="trail"/> marks a run left by a call, which stops where the call leaves it
    /// and so waits out no still at its end.
    /// </summary>
    private void EndRun(PathState m, bool trail)
    {
        if (m.Run is not { } run) return;
        m.Run = null;
        if (m.Dry is not null) return;
        if (run.Cells.Count == 0)
        {
            m.Out.AddRange(run.Pending);
            return;
        }
        var plan = _media.Map(run.Cells);
        if (plan is null)
        {
            foreach (var t in TitlesOf(run.Cells)) MissingTitles.Add(t);
            foreach (var c in run.Cells.Where(c => _disc.FindVtsTtnForPgc(c.Vtsn, c.Pgcn) == 0))
                if (run.Cells.Sum(x => x.Seconds) < _options.SkipUnrippedBelow)
                    _unrippedOrphans.Add((c.Vtsn, c.Pgcn));
            m.Out.AddRange(run.Pending);
            return;
        }
        if (PositionRegisters.Count > 0) plan = RecordPositions(run, plan);
        var (prohibits, windows) = RunProhibits(run, plan);
        if (!MediaCues.TryGetValue(plan.Media, out var onMedia)) MediaCues[plan.Media] = onMedia = new();
        NavProhibits(run, plan, onMedia);

        double? EndOf(int cell) => cell >= 0 && cell < plan.CellEnds.Count ? plan.CellEnds[cell] : null;
        var holds = trail ? [] : run.Holds
            .Where(h => EndOf(h.Cell) is not null)
            .Select(h => new Hold { At = Math.Round(EndOf(h.Cell)!.Value, 3), For = h.Timing })
            .ToList();
        var cues = run.Cues
            .Where(c => EndOf(c.Record) is not null && c.Actions.Count > 0)
            .Select(c => (Cue)new PointCue { At = Math.Round(EndOf(c.Record)!.Value, 3), Action = Block(c.Actions)! })
            .ToList();
        var after = new List<MenuAction>();
        var play = new PlayAction
        {
            Media = plan.Media,
            Start = plan.Start > 0.0005 ? Math.Round(plan.Start, 3) : null,
            End = plan.End is { } end ? Math.Round(end, 3) : null,
            Holds = holds.Count > 0 ? holds : null,
            Cues = cues.Count > 0 ? cues : null,
            Prohibits = prohibits,
            ProhibitsAt = windows,
            Keys = KeysFor(DvdDomain.Title, run.Cells[0].Vtsn),
            After = new DoAction { Steps = after },
        };
        PlayerHasPosition(m);
        m.Out.Add(play);
        m.Out = after;
        m.Out.AddRange(run.Pending);
    }

    // ---- menus -----------------------------------------------------------

    /// <summary>The compiled menu of a cell, made (and queued for compiling) the first time it is asked for.</summary>
    private CompiledMenu MenuFor(MenuCellKey key, HighlightInfo highlight)
    {
        if (key.Domain == DvdDomain.VmgMenu) key = key with { Vtsn = 0 };
        if (key.Unit < 0) key = key with { Unit = Math.Max(0, _disc.DefaultMenuUnit(key.Domain, key.Vtsn)) };
        if (_menus.TryGetValue(key, out var known)) return known;
        var pgc = _disc.GetPgc(key.Domain, key.Vtsn, key.Pgcn, key.Unit);
        if (highlight.Buttons.Count == 0
            && _disc.GetHighlight(key.Domain, key.Vtsn, key.Pgcn, key.Cell, key.Unit) is { Buttons.Count: > 0 } onDisc)
            highlight = onDisc;
        var menu = new CompiledMenu
        {
            Key = key,
            Id = key.ToString(),
            MenuType = pgc is { IsEntry: true } ? pgc.MenuType : MenuType.None,
            Highlight = highlight,
            Video = _disc.MenuVideo(key.Domain, key.Vtsn),
        };
        _menus[key] = menu;
        _pendingMenus.Enqueue(menu);
        return menu;
    }

    /// <summary>
    /// The machine reached a menu cell: a cell without buttons that plays on by itself is a
    /// lead-in (with transitions on) and the path goes on; otherwise the path goes to the cell's
    /// menu, with the button the highlight names, through the transition the lead-in makes.
    /// </summary>
    private void StopAtMenu(PathState m, HighlightInfo hl)
    {
        var pgc = PgcOf(m);
        var cell = pgc?.Cells[m.Cell - 1];
        var here = new MenuCellRef(m.Domain, m.Vtsn, m.Pgcn, m.Cell, m.Unit);
        if (_options.Transitions && hl.Buttons.Count == 0 && cell is { StillTime: 0 } && !m.LeadIn.Contains(here))
        {
            m.LeadIn.Add(here);
            m.Phase = Phase.CellCommand;
            Go(m);
            return;
        }
        var menu = MenuFor(new MenuCellKey(m.Domain, m.Vtsn, m.Pgcn, m.Cell, m.Unit), hl);
        ButtonRef? button = null;
        if (hl.ForcedSelect > 0 && menu.Highlight.Get(hl.ForcedSelect) is not null)
            button = $"b{hl.ForcedSelect}";
        else if (m.Hl == HlKind.Known && Single(m.S[8]) is { } s8)
            button = menu.Highlight.Get(s8 >> 10) is not null ? $"b{s8 >> 10}" : null;
        else if (menu.Highlight.Buttons.Count > 0)
        {
            if (m.Hl == HlKind.Variable) m.Out.Add(S8ToFocus());
            button = ButtonRef.FromVar("@focus");
        }
        var transition = m.LeadIn.Count > 0 ? _options.Transition(m.LeadIn) : null;
        m.LeadIn = [];
        m.Out.Add(new GotoAction { Menu = menu.Id, Button = button, Transition = transition });
    }

    /// <summary>After a button's command when the highlight is a variable: the player focuses what SPRM 8 names.</summary>
    private void FocusFromRegister(PathState m) => Emit(m, S8ToFocus(), true);

    // ---- shared program points -------------------------------------------

    /// <summary>A program point as a key: a PGC's entry by its program, a command list by its line, a cell by its number.</summary>
    private static string EntryKey(PathState m) => $"{m.Domain}:{m.Vtsn}:{(m.Domain == DvdDomain.Title ? 0 : m.Unit)}:{m.Pgcn}:{m.Phase}:" + m.Phase switch
    {
        Phase.EnterPgc or Phase.PlayProgram => $"{m.Pgn}",
        Phase.Pre or Phase.Post => $"{m.Line}",
        _ => $"{m.Cell}",
    };

    /// <summary>
    /// Whether a PGC entry is a start point more than one compile root reaches: the first root
    /// compiles it in line, the later ones run it by name.
    /// </summary>
    private bool Shares(PathState m)
    {
        if (m.NamedStart || m.Inline || m.Joins.Count > 0 || m.Run is { Cells.Count: > 0 }) return false;
        var key = EntryKey(m);
        if (_reached.TryGetValue(key, out var first)) return first != m.Shared;
        if (m.Dry is null) _reached[key] = m.Shared;
        return false;
    }

    /// <summary>A link inside a PGC that lands on a point another root compiled already runs it by name.</summary>
    private bool SharedLinkTarget(PathState m)
    {
        if (!m.LinkedInPgc) return false;
        m.LinkedInPgc = false;
        if (m.Domain == DvdDomain.Title || !Shares(m)) return false;
        if (m.Dry is { } dry)
        {
            dry.Add(PointOf(m));
            return true;
        }
        m.Out.Add(new RunAction { Action = NamedFor(m) });
        return true;
    }

    /// <summary>The named action that runs the program from where the machine stands, queued for compiling the first time.</summary>
    private string NamedFor(PathState m)
    {
        // A named program starts without knowing the highlight: a known one is handed over in s8.
        var hl = m.Hl;
        if (hl == HlKind.Known && Single(m.S[8]) is { } s8)
        {
            Emit(m, Set(Use("s8"), (int)s8), true);
            hl = HlKind.Variable;
        }
        var key = EntryKey(m) + ":" + hl;
        if (_namedByPoint.TryGetValue(key, out var name)) return name;
        var place = m.Domain switch
        {
            DvdDomain.FirstPlay => "fp",
            DvdDomain.VmgMenu => $"vmgm-u{m.Unit}",
            DvdDomain.VtsMenu => $"vts{m.Vtsn}-u{m.Unit}",
            _ => $"vts{m.Vtsn}-title",
        };
        var at = m.Phase switch
        {
            Phase.EnterPgc => "",
            Phase.Pre => $"-pre{m.Line}",
            Phase.Post => $"-post{m.Line}",
            Phase.PlayProgram => $"-pg{m.Pgn}",
            _ => $"-c{m.Cell}",
        };
        name = $"{place}-pgc{m.Pgcn}{at}";
        for (var n = 2; Actions.ContainsKey(name) || _namedByPoint.ContainsValue(name); n++)
            name = $"{place}-pgc{m.Pgcn}{at}-{n}";
        _namedByPoint[key] = name;
        _pendingNamed.Enqueue(new NamedEntry
        {
            Name = name, Domain = m.Domain, Vtsn = m.Vtsn, Unit = m.Unit, Pgcn = m.Pgcn, Pgn = m.Pgn,
            Hl = hl, Cell = m.Cell, LeadIn = [.. m.LeadIn], Start = m.Phase, Line = m.Line,
        });
        return name;
    }
}
