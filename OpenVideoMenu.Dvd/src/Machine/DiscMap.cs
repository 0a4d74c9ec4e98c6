using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Machine;

/// <summary>
/// Limits for building the disc map, so a disc with looping or very large menu structures stays
/// bounded.
/// </summary>
public sealed class DiscMapOptions
{
    /// <summary>Total menus.</summary>
    public int MaxMenus { get; init; } = 400;

    /// <summary>Variants per menu layout.</summary>
    public int MaxVariantsPerLayout { get; init; } = 4;

    /// <summary>Landings reachable within this time are followed through.</summary>
    public TimeSpan FollowThroughBelow { get; init; } = TimeSpan.FromSeconds(60);
}

/// <summary>The map of a disc: its menus, titles and the start-up.</summary>
public sealed class DiscMap
{
    public DvdDisc Disc { get; init; }
    public MenuNode? StartMenu { get; internal set; }
    public VmResult? Startup { get; internal set; }

    /// <summary>
    /// Returns null when no title has that number; with several matches, the first in list order is
    /// returned.
    /// </summary>
    public DvdTitleInfo? GetTitle(int ttn) => Titles.FirstOrDefault(t => t.Ttn == ttn);

    public IEnumerable<MenuNode> MenusWithLayout(string layoutKey) => Menus.Where(m => m.LayoutKey == layoutKey);

    public List<MenuNode> Menus { get; } = [];
    public List<DvdTitleInfo> Titles { get; } = [];
    public List<TitleLanding> OrphanPgcs { get; } = [];
    public DvdWarnings Warnings { get; } = new();
}
