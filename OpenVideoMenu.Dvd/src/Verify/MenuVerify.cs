using OpenVideoMenu.Dvd.Export;
using OpenVideoMenu.Dvd.Machine;

namespace OpenVideoMenu.Dvd.Verify;

/// <summary>Settings for a player-model verification run over an exported disc.</summary>
public sealed class MenuVerifyOptions
{
    public VerifyExport Export { get; init; }
    public NavigatorStep Navigator { get; init; }
    public DvdPlayerSettings Player { get; init; }
    public Action<string>? WalkTrace { get; init; }
    public Action<VmStep>? VmTrace { get; init; }
    public Action<string>? CompileTrace { get; init; }
    /// <summary>
    /// Number of random walks made through the menus; each walk starts fresh from the first-play
    /// state.
    /// </summary>
    public int Walks { get; init; } = 300;
    public int Depth { get; init; } = 25;
    /// <summary>
    /// Seeds the random walk choices so the same export and options replay the same walks.
    /// </summary>
    public int Seed { get; init; } = 7;
    public string MenuLanguage { get; init; } = "en";
}

/// <summary>An exported disc to verify: its manifest, its media set, and an optional lookup
/// of the menu cell that belongs to a title.</summary>
public sealed record VerifyExport(Manifest Manifest, DvdMediaSet Media, Func<string, MenuCellKey?>? MenuCellOf = null);
