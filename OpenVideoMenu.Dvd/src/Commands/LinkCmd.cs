namespace OpenVideoMenu.Dvd.Commands;

/// <summary>
/// What a link, jump or call command does. The values 0-16 are the DVD link sub-codes (bits 4-0 of
/// a LinkSub), because the decoder casts those raw bits to this type; the link and jump commands
/// that have their own opcodes follow after them.
/// </summary>
public enum LinkCmd
{
    /// <summary>No link.</summary>
    NoLink = 0,

    /// <summary>Restart the current cell.</summary>
    LinkTopC = 1,

    /// <summary>Go to the next cell.</summary>
    LinkNextC = 2,

    /// <summary>Go to the previous cell.</summary>
    LinkPrevC = 3,

    /// <summary>Restart the current program.</summary>
    LinkTopPG = 5,

    /// <summary>Go to the next program.</summary>
    LinkNextPG = 6,

    /// <summary>Go to the previous program.</summary>
    LinkPrevPG = 7,

    /// <summary>Restart the current PGC, with its pre-commands.</summary>
    LinkTopPGC = 9,

    /// <summary>Go to the PGC's next PGC.</summary>
    LinkNextPGC = 10,

    /// <summary>Go to the PGC's previous PGC.</summary>
    LinkPrevPGC = 11,

    /// <summary>Go to the PGC's go-up PGC.</summary>
    LinkGoUpPGC = 12,

    /// <summary>Go to the PGC's post-commands.</summary>
    LinkTailPGC = 13,

    /// <summary>Resume the title the last call left.</summary>
    LinkRSM = 16,

    /// <summary>Go to a PGC of the current domain (Data1).</summary>
    LinkPGCN,

    /// <summary>Go to a chapter of the current title (Data1; Data2 = button).</summary>
    LinkPTTN,

    /// <summary>Go to a program of the current PGC (Data1; Data2 = button).</summary>
    LinkPGN,

    /// <summary>Go to a cell of the current PGC (Data1; Data2 = button).</summary>
    LinkCN,

    /// <summary>Stop playback.</summary>
    Exit,

    /// <summary>Jump to a title of the disc (Data1).</summary>
    JumpTT,

    /// <summary>Jump to a title of the current title set (Data1).</summary>
    JumpVTS_TT,

    /// <summary>Jump to a chapter (Data2) of a title of the current title set (Data1).</summary>
    JumpVTS_PTT,

    /// <summary>Jump to first play.</summary>
    JumpSS_FP,

    /// <summary>Jump to a VMGM menu (Data1 = menu type).</summary>
    JumpSS_VMGM_MENU,

    /// <summary>Jump to a title set's menu (Data1 = VTS, Data2 = VTS title, Data3 = menu type).</summary>
    JumpSS_VTSM,

    /// <summary>Jump to a VMGM PGC (Data1).</summary>
    JumpSS_VMGM_PGC,

    /// <summary>Call first play (Data1 = resume cell).</summary>
    CallSS_FP,

    /// <summary>Call a VMGM menu (Data1 = menu type, Data2 = resume cell).</summary>
    CallSS_VMGM_MENU,

    /// <summary>Call the title set's menu (Data1 = menu type, Data2 = resume cell).</summary>
    CallSS_VTSM,

    /// <summary>Call a VMGM PGC (Data1 = PGC, Data2 = resume cell).</summary>
    CallSS_VMGM_PGC,
}
