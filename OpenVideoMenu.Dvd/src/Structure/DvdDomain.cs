namespace OpenVideoMenu.Dvd.Structure;

/// <summary>Where the DVD VM is: each domain has its own program chains and menu tables, so a
/// PGC number only means something together with its domain (and title set).</summary>
public enum DvdDomain
{
    /// <summary>The first-play PGC of VIDEO_TS.IFO, run once when the disc starts.</summary>
    FirstPlay,

    /// <summary>A menu PGC of the video manager (VIDEO_TS.VOB): the disc's title menu and the like.</summary>
    VmgMenu,

    /// <summary>A menu PGC of a title set (VTS_nn_0.VOB): root, chapter, audio, sub-picture and angle menus.</summary>
    VtsMenu,

    /// <summary>A title PGC of a title set (VTS_nn_1.VOB and on): the content itself.</summary>
    Title,
}
