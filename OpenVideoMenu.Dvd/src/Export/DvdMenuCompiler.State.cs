/*
 * Defines the mutable state that DvdMenuCompiler carries while it follows DVD navigation paths.
 * Each PathState holds a position, register arrays and an optional TitleRun of played cells and
 * cues. It points to one Shared counter object and, through Joins, to JoinPoints that gather paths
 * reaching the same ProgramPoint. PathState.Clone copies some state and shares the rest by
 * reference, so a copy can diverge without disturbing its source. Static tables turn comparison
 * codes and user-operation indexes into names.
 */
using System.Collections.Immutable;
using System.Text.Json;
using OpenVideoMenu.Dvd.Commands;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Export;

/// <summary>Evidence-gated exact-menu synthesis. It does not compose metadata-only pages.</summary>
public sealed partial class DvdMenuCompiler
{
    private sealed class NamedEntry
    {
        public string Name = "";
        public DvdDomain Domain;
        public int Vtsn;
        public int Unit;
        public int Pgcn;
        public int Pgn;
        public HlKind Hl;
        public int Cell;
        public List<MenuCellRef> LeadIn = [];
        public Phase Start;
        /// <summary>
        /// Line numbering starts at 1, matching the PathState default.
        /// </summary>
        public int Line = 1;
    }

    /// <summary>
    /// Clone passes this instance on by reference, so these counters and the Cut flag add up across
    /// every copy made from one PathState.
    /// </summary>
    private sealed class Shared
    {
        public int Steps, Forks, Entries;
        public bool Cut;
    }

    private sealed class TitleRun
    {
        public List<PlayedCell> Cells = [];
        public List<(int Ttn, int VtsTtn)> Titles = [];
        public List<(int Record, List<MenuAction> Actions)> Cues = [];
        public List<MenuAction> Pending = [];
        public HashSet<string> Written = [];
        public HashSet<string> Seen = [];
        public bool LeftByCall;
        public List<(int Cell, HoldTime Timing)> Holds = [];
        public int? LoopsTo;
        /// <summary>The run this one was split from, while the split is still open.</summary>
        public TitleRun? Old;
        /// <summary>
        /// Each list, set and cue action list is copied, so changing the copy leaves this run
        /// alone; Old is kept by reference.
        /// </summary>
        public TitleRun Clone() => new TitleRun
        {
            Cells = new(Cells),
            Titles = new(Titles),
            Cues = Cues.Select(c => (c.Record, new List<MenuAction>(c.Actions))).ToList(),
            Pending = new(Pending),
            Written = new(Written),
            Seen = new(Seen),
            LeftByCall = LeftByCall,
            Holds = new(Holds),
            LoopsTo = LoopsTo,
            Old = Old,
        };
    }

    /// <summary>
    /// Indexed by comparison code 0 to 7; code 0 has no operator name.
    /// </summary>
    private static readonly string[] TestOps = ["", "has", "eq", "ne", "ge", "gt", "le", "lt"];

    /// <summary>
    /// The same codes with ordering reversed, so a test still holds once its operands are swapped:
    /// code 4 reads ge in TestOps and le here, because a &gt;= b means b &lt;= a.
    /// </summary>
    private static readonly string[] Mirrored = ["", "has", "eq", "ne", "le", "lt", "ge", "gt"];

    /// <summary>
    /// Entry i names user operation i; indexes 0 and 5 both give seek.
    /// </summary>
    private static readonly string[] UopNames =
    [
        "seek", "chapterJump", "titleJump", "stop", "back", "seek", "previous", "next", "fastForward", "rewind",
        "titleKey", "menuKey", "subtitleMenuKey", "audioMenuKey", "angleMenuKey", "chapterMenuKey",
        "resume", "buttons", "endHold", "pause", "audioChange", "subtitleChange", "angleChange", "karaokeChange",
        "displayModeChange",
    ];

    /// <summary>
    /// Takes Manifest.JsonOptions' settings, but allows nesting up to 4096 levels and writes
    /// compact output.
    /// </summary>
    public static readonly JsonSerializerOptions DeepJson = new(Manifest.JsonOptions) { MaxDepth = 4096, WriteIndented = false };

    private static readonly int[] PlayerSprms = [0, 12, 13, 14, 16, 18, 20];

    /// <summary>The state changes that can invalidate one saved continuation.</summary>
    public sealed record ResumeLoss(string Where, HashSet<string> Sets, bool Other);

    public sealed partial record TitlePosition(int Ttn, int VtsTtn, int Vtsn, int Pgcn, int Cell);

    /// <summary>
    /// Record struct equality compares all seven fields, so two paths are at one point only when
    /// domain, VTS, PGC, phase, line, program and cell all agree.
    /// </summary>
    private readonly record struct ProgramPoint(DvdDomain Domain, int Vtsn, int Pgcn, Phase Phase, int Line, int Pgn, int Cell);

    private sealed class JoinPoint(int entry, ProgramPoint at, int navigations, bool duringPlayback = false)
    {
        /// <summary>
        /// Entry 0 accepts any entry. Otherwise the path must have the same entry, point and
        /// navigation count and no Dry list. With duringPlayback it must be Inline; without it, it
        /// must have no open Run.
        /// </summary>
        public bool Matches(PathState m) =>
            (entry == 0 || m.Entry == entry) && PointOf(m) == at && m.Dry == null && m.Navigations == navigations &&
            (duringPlayback ? m.Inline : m.Run == null);

        public readonly List<PathState> Arrived = [];
    }

    /// <summary>
    /// A class rather than a bool, so every clone holding this reference sees the same Set value.
    /// </summary>
    private sealed class NavigationFlag { public bool Set; }

    private sealed class PathState
    {
        public Shared Shared = null!;
        public int Pgcn = 1, Pgn = 1, Cell = 1, Line = 1;
        public DvdDomain Domain;
        public int? ParentalRequest;
        public int Vtsn;
        public int Unit;
        public Phase Phase;
        public DvdInstruction? Instruction;
        /// <summary>
        /// Clone copies only the outer arrays, so a clone shares each inner ushort[] until a slot
        /// is replaced; Global is not copied at all.
        /// </summary>
        public ushort[][] G = new ushort[16][];
        public ushort[][] S = new ushort[24][];
        public ushort[][] Global = new ushort[16][];
        public HlKind Hl;
        public List<MenuCellRef> LeadIn = [];
        public TitleRun? Run;
        public List<MenuAction> Out = [];
        public Dictionary<string, int> Visits = [];
        public HashSet<string> Seen = [];
        public int LineGuard;
        public int Entry;
        public bool NamedStart;
        public string? SeekMedia;
        public double? SeekEnd;
        public int SeekPgcn;
        public int Navigations;
        public List<ProgramPoint>? Dry;
        public bool Inline;
        public NavigationFlag Navigated = null!;
        public bool EndRunAtPost;
        public bool LinkedInPgc;
        public ImmutableList<JoinPoint> Joins = ImmutableList<JoinPoint>.Empty;
        /// <summary>
        /// Out starts empty in the copy. Shared, Global, Navigated and Joins stay shared, while Run
        /// is copied through TitleRun.Clone and Dry is copied when present.
        /// </summary>
        public PathState Clone() => new PathState
        {
            Shared = Shared, Domain = Domain, Vtsn = Vtsn, Pgcn = Pgcn, Pgn = Pgn, Cell = Cell,
            Unit = Unit, Phase = Phase, Line = Line, Instruction = Instruction, ParentalRequest = ParentalRequest,
            G = (ushort[][])G.Clone(), S = (ushort[][])S.Clone(), Global = Global, Hl = Hl,
            LeadIn = new(LeadIn), Run = Run?.Clone(), Out = [],
            Visits = new(Visits), Seen = new(Seen), LineGuard = LineGuard, NamedStart = NamedStart,
            SeekMedia = SeekMedia, SeekEnd = SeekEnd, SeekPgcn = SeekPgcn, EndRunAtPost = EndRunAtPost,
            LinkedInPgc = LinkedInPgc, Entry = Entry, Navigations = Navigations,
            Inline = Inline, Navigated = Navigated,
            Joins = Joins,
            Dry = Dry == null ? null : new(Dry)
        };
    }

    /// <summary>
    /// Each dictionary is keyed by play offset and kept in ascending order.
    /// </summary>
    public sealed class MediaCueSet
    {
        public SortedDictionary<double, Hold> Holds { get; } = new();
        public SortedDictionary<double, Overlay> Overlays { get; } = new();

        /// <summary>Identify cells exactly when duplicate rows land on one play offset.</summary>
        public HashSet<(int Vtsn, int Pgcn, int Cell, double? Start)> Cells { get; } = new();

        /// <summary>Prohibitions beginning at one play offset; the earliest begin wins.</summary>
        public SortedDictionary<double, ProhibitWindow> Windows { get; } = new();
        public HashSet<(int Vtsn, int Pgcn, int Cell, double Start)> UopCells { get; } = new();
    }
}
