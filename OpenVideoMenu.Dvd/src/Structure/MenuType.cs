namespace OpenVideoMenu.Dvd.Structure;

/// <summary>A menu's role, with the DVD menu-type IDs as values: the IFO's menu table and the
/// jump/call commands carry these numbers, and the code casts the raw bits to this type.</summary>
public enum MenuType : byte
{
    /// <summary>Not an entry PGC, or no menu type.</summary>
    None = 0,

    /// <summary>The title menu of the video manager (the disc's main title list).</summary>
    Title = 2,

    /// <summary>A title set's root menu, what the Menu key shows.</summary>
    Root = 3,

    /// <summary>The sub-picture (subtitle) menu.</summary>
    Subpicture = 4,

    /// <summary>The audio menu.</summary>
    Audio = 5,

    /// <summary>The angle menu.</summary>
    Angle = 6,

    /// <summary>The chapter (part-of-title) menu.</summary>
    Chapter = 7,
}
