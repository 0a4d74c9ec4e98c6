using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Machine;

/// <summary>One cell of the disc's playback (a PGC plays its cells in order). The
/// identity (Vtsn/Pgcn/Cell) and the disc location (first/last sector) and the
/// authored Duration.</summary>
public sealed record DvdCellRef(int Vtsn, int Pgcn, int Cell,
    uint FirstSector, uint LastSector, TimeSpan Duration);

/// <summary>A title of the disc: its place, length, chapters and cells, and how it is reached.</summary>
public sealed class DvdTitleInfo
{
    public int Ttn { get; init; }
    public int Vtsn { get; init; }
    public int VtsTtn { get; init; }
    public int ChapterCount { get; init; }
    public int AngleCount { get; init; }
    public TimeSpan Duration { get; init; }
    public IReadOnlyList<TimeSpan> ChapterStarts { get; init; } = [];

    /// <summary>The title's PGC numbers.</summary>
    public IReadOnlyList<int> Pgcns { get; init; } = [];

    /// <summary>
    /// The title's cells in playback order, each with its disc extent
    /// (FirstSector/LastSector). Empty while not assigned.
    /// </summary>
    public IReadOnlyList<DvdCellRef> OwnCells { get; internal set; } = [];

    /// <summary>
    /// Three seconds is the length limit used by the junk rule.
    /// </summary>
    public static readonly TimeSpan JunkBelow = TimeSpan.FromSeconds(3);

    public TimeSpan ChapterStart(int chapter)
        => chapter < 1 || chapter > ChapterStarts.Count ? TimeSpan.Zero : ChapterStarts[chapter - 1];

    public TimeSpan ChapterEnd(int chapter)
        => chapter < 1 || chapter >= ChapterStarts.Count ? Duration : ChapterStarts[chapter];

    /// <summary>How the title is reached.</summary>
    public Reachability Reach { get; internal set; } = Reachability.Orphaned;

    public List<string> Sources { get; } = [];

    public SortedSet<int> TargetedChapters { get; } = [];

    /// <summary>A near-duplicate of another title that has cells of its own.</summary>
    public bool IsNearDuplicate => DuplicateOf.HasValue && OwnCells.Count > 0;

    /// <summary>The title this one nearly duplicates; null when none.</summary>
    public int? DuplicateOf { get; internal set; }

    /// <summary>Why the title is taken for junk; null when it isn't.</summary>
    public string? JunkReason { get; internal set; }
}
