namespace OpenVideoMenu.Dvd;

/// <summary>What a <see cref="DvdWarning"/> is about, stable so tooling can sort or filter
/// warnings without parsing their messages.</summary>
public enum DvdWarningCode
{
    /// <summary>An IFO table or a disc file could not be read or parsed; what was read still counts.</summary>
    DiscRead,

    /// <summary>First play ends somewhere other than a menu.</summary>
    FirstPlayNoMenu,

    /// <summary>A title points at a title set or chapter table that is not on the disc.</summary>
    MissingTitleSet,

    /// <summary>The menu video decoder failed on one piece of menu art.</summary>
    ArtDecoder,

    /// <summary>No menu video decoder is available, so menus get plain backgrounds.</summary>
    NoDecoder,

    /// <summary>A menu cell's video could not be read from the disc.</summary>
    MenuVideoUnreadable,

    /// <summary>A menu's still picture could not be made.</summary>
    MenuPictureFailed,

    /// <summary>The manifest validator reported a warning.</summary>
    ManifestWarning,

    /// <summary>The manifest validator reported an error.</summary>
    ManifestInvalid,

    /// <summary>Packing the bundle reported a problem.</summary>
    BundleProblem,

    /// <summary>The packed bundle did not validate.</summary>
    BundleInvalid,

    /// <summary>A compiled navigation path was cut short (budget or an unsupported construct).</summary>
    PathStopped,

    /// <summary>A cell command depends on random playback, so its outcome is only one of several.</summary>
    RandomCellCommand,

    /// <summary>A shuffled program chain could be compiled only in part.</summary>
    ShufflePartial,
}
