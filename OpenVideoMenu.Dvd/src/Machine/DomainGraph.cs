using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Machine;

/// <summary>A button's jump: what it reaches and through what.</summary>
public sealed class ButtonTarget
{
    public TargetKind Kind { get; init; }
    public TitleLanding? Landing { get; internal set; }
    public MenuNode? Menu { get; internal set; }
    public string? Detail { get; init; }
    public VmState? ResultState { get; init; }
    public bool Resumes { get; init; }

    /// <summary>Titles played on the way to the target. Empty when there are none.</summary>
    public IReadOnlyList<TitleLanding> PassedThrough { get; internal set; } = [];

    /// <summary>Titles that play after the landing.</summary>
    public IReadOnlyList<TitleLanding> FollowedBy { get; internal set; } = [];

    /// <summary>The menu cells played on the way in.</summary>
    public IReadOnlyList<MenuCellRef> LeadIn { get; init; } = [];

    public override string ToString()
    {
        // A resuming target is shown with the resume first, then the target that applies
        // otherwise.
        var r = Resumes ? "resume, else " : "";
        var body = Kind switch
        {
            TargetKind.Title => Landing + (PassedThrough.Count > 0 ? " via " + string.Join(", ", PassedThrough.Select(p => $"title {p.Ttn}")) : "")
                                        + (FollowedBy.Count > 0 ? " then " + string.Join(", ", FollowedBy.Select(p => $"title {p.Ttn}")) : ""),
            TargetKind.Menu => "-> " + (Menu?.Name ?? "menu") + (PassedThrough.Count > 0 ? " via " + string.Join(", ", PassedThrough.Select(p => $"title {p.Ttn}")) : ""),
            TargetKind.Setting => "setting" + (Detail == null ? "" : $" [{Detail}]"),
            _ => "unresolved: " + Detail,
        };
        return r + body;
    }
}

/// <summary>A button of a menu, with its target.</summary>
public sealed class MenuButtonNode
{
    /// <summary>Not reachable with the arrow keys, or without an area on screen.</summary>
    public bool IsHidden => !ReachableByArrows || !Button.HasArea;

    public DvdButton Button { get; init; } = new();
    public ButtonTarget Target { get; set; } = new() { Kind = TargetKind.Unresolved };
    public bool ReachableByArrows { get; set; } = true;
}

/// <summary>A menu reached on the disc: its place, highlight and buttons.</summary>
public sealed class MenuNode
{
    public int Id { get; init; }
    public DvdDomain Domain { get; init; }
    public int Vtsn { get; init; }
    public int Pgcn { get; init; }
    public int Cell { get; init; }
    public MenuType MenuType { get; init; }
    public int Depth { get; init; }
    public MenuButtonNode? Timeout { get; internal set; }
    public TimeSpan TimeoutAfter { get; internal set; }

    /// <summary>
    /// The name is built from the domain, the menu type when one is set, the PGC, and the cell when
    /// it is after the first.
    /// </summary>
    public string Name => string.Concat(
        Domain == DvdDomain.VtsMenu ? $"VTS {Vtsn} menu" : Domain == DvdDomain.VmgMenu ? "Disc menu" : "First-play menu",
        MenuType != default ? $" ({MenuType})" : "",
        $" PGC {Pgcn}",
        Cell > 1 ? $" cell {Cell}" : "");

    /// <summary>
    /// Button numbers start at 1, so number n is stored at index n - 1; any number out of range
    /// gives null.
    /// </summary>
    public MenuButtonNode? GetButton(int number)
        => number < 1 || number > Buttons.Count ? null : Buttons[number - 1];

    public string Key { get; init; } = "";
    public string LayoutKey { get; init; } = "";
    public int MenuUnit { get; init; } = -1;
    public VmState State { get; init; } = new();
    public HighlightInfo Highlight { get; init; } = new();
    public VideoAttributes Video { get; init; } = new();
    public List<MenuButtonNode> Buttons { get; } = [];
    public string ReachedVia { get; init; } = "";
    public int InitialButton { get; init; } = 1;
    internal string Signature { get; init; } = "";
}
