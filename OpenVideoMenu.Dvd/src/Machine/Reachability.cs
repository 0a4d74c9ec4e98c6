namespace OpenVideoMenu.Dvd.Machine;

/// <summary>How a title can be reached by someone using the disc's menus, for naming it and for
/// deciding whether it is worth ripping.</summary>
public enum Reachability
{
    /// <summary>Nothing on the disc reaches it.</summary>
    Orphaned,

    /// <summary>A visible menu button plays it.</summary>
    Lives,

    /// <summary>Only hidden buttons (no area, or not reachable with the arrows) play it.</summary>
    Hidden,

    /// <summary>It only plays on the way somewhere (at disc start, before or after another title).</summary>
    OffMenu,
}
