/*
 * Holds one DVD link or jump command with up to three numeric operands and renders it as readable
 * text, showing only the operands each command uses.
 */
using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Commands;

public readonly record struct DvdLink(LinkCmd Cmd, int Data1 = 0, int Data2 = 0, int Data3 = 0)
{
    /// <summary>
    /// Menu operands are cast through byte, so only their low 8 bits pick the MenuType: Data1 = 259
    /// prints as (MenuType)3. Commands without a case print their enum name, with Data1 shown as a
    /// button.
    /// </summary>
    public override string ToString() => Cmd switch
    {
        LinkCmd.LinkPGCN => $"LinkPGCN {Data1}",
        LinkCmd.LinkPTTN => $"LinkPTTN {Data1}{Btn(Data2)}",
        LinkCmd.LinkPGN => $"LinkPGN {Data1}{Btn(Data2)}",
        LinkCmd.LinkCN => $"LinkCN {Data1}{Btn(Data2)}",
        LinkCmd.JumpTT => $"JumpTT {Data1}",
        LinkCmd.JumpVTS_TT => $"JumpVTS_TT {Data1}",
        LinkCmd.JumpVTS_PTT => $"JumpVTS_PTT {Data1}:{Data2}",
        LinkCmd.JumpSS_VMGM_MENU => $"JumpSS VMGM menu {(MenuType)(byte)Data1}",
        LinkCmd.JumpSS_VTSM => $"JumpSS VTSM vts {Data1} ttn {Data2} menu {(MenuType)(byte)Data3}",
        LinkCmd.JumpSS_VMGM_PGC => $"JumpSS VMGM PGC {Data1}",
        LinkCmd.CallSS_FP => $"CallSS FP rsm {Data1}",
        LinkCmd.CallSS_VMGM_MENU => $"CallSS VMGM menu {(MenuType)(byte)Data1} rsm {Data2}",
        LinkCmd.CallSS_VTSM => $"CallSS VTSM menu {(MenuType)(byte)Data1} rsm {Data2}",
        LinkCmd.CallSS_VMGM_PGC => $"CallSS VMGM PGC {Data1} rsm {Data2}",
        _ => Cmd + Btn(Data1),
    };

    /// <summary>
    /// Zero means no button, so LinkPGN with Data1 = 3 and Data2 = 0 prints "LinkPGN 3", and with
    /// Data2 = 2 prints "LinkPGN 3 (button 2)".
    /// </summary>
    private static string Btn(int b) => b == 0 ? "" : $" (button {b})";
}
