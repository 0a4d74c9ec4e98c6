namespace DVDTamer.Core.Menus;

/// <summary>How closely the exported menus follow the disc's own.</summary>
public enum MenuExportLevel
{
    Off,

    /// <summary>
    /// Levels are listed from least to most detailed.
    /// </summary>
    Basic,

    Still,

    Faithful,

    Full,
}
