namespace OpenVideoMenu.Dvd.Export;

using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

/// <summary>One menu cell to compile: its location in the disc's structure.</summary>
public readonly record struct MenuCellKey(DvdDomain Domain, int Vtsn, int Pgcn, int Cell, int Unit = 0)
{
    /// <summary>
    /// The key string has the form "vmgm-u0-pgc1-c2" for the manager menu or "vts3-u0-pgc1-c2" for
    /// a title set, so Vtsn is left out whenever Domain is VmgMenu.
    /// </summary>
    public override string ToString() => $"{(Domain == DvdDomain.VmgMenu ? "vmgm" : $"vts{Vtsn}")}-u{Unit}-pgc{Pgcn}-c{Cell}";
}

/// <summary>One fully compiled menu.</summary>
public sealed class CompiledMenu
{
    public MenuCellKey Key { get; init; }

    public string Id { get; set; } = "";

    public MenuType MenuType { get; init; }

    public HighlightInfo Highlight { get; init; } = new();

    public VideoAttributes Video { get; init; } = new();

    /// <summary>Button number to the action it leads to.</summary>
    public Dictionary<int, MenuAction> Buttons { get; } = new();

    /// <summary>
    /// Each window covers From inclusive to To exclusive, with a null To running to the cell end.
    /// </summary>
    public List<MenuButtonWindow> Windows { get; } = new();

    public MenuAction? Timeout { get; set; }

    /// <summary>
    /// Timeout is given in seconds and read together with Timeout.
    /// </summary>
    public double TimeoutAfter { get; set; }

    public MenuAction? GoUp { get; set; }

    /// <summary>The cell the menu plays next, if it loops.</summary>
    public MenuCellKey? LoopsInto { get; set; }

    public bool Holds { get; set; }
}

/// <summary>One run over which a cell's button set does not change: From inclusive, To exclusive, To null the cell end.</summary>
public sealed record MenuButtonWindow(double From, double? To, HighlightInfo Highlight, Dictionary<int, MenuAction> Buttons);

public sealed class DvdCompileOptions
{
    public bool TrackChoices { get; init; }

    public bool Transitions { get; init; }

    public int? TitleButtonVobus { get; init; }

    /// <summary>Diagnostic sink for the run log; null disables it.</summary>
    public Action<string>? Trace { get; init; }

    /// <summary>Resolves a transition given the path of cells that led to it; the default resolves nothing.</summary>
    public Func<IReadOnlyList<MenuCellRef>, string?> Transition { get; init; } = _ => null;

    public double SkipUnrippedBelow { get; init; } = 300;

    /// <summary>
    /// Upper limit on interpreter steps for one compile run; the default is 300000.
    /// </summary>
    public int StepBudget { get; init; } = 300000;

    /// <summary>
    /// Upper limit on forked paths for one compile run; the default is 6000.
    /// </summary>
    public int ForkBudget { get; init; } = 6000;
}
