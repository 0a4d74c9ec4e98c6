/*
 * Packs an 8-byte DVD navigation command into a big-endian 64-bit word and reads every field by
 * bit position, with bits 63-61 choosing the instruction family. Three paths share the decoders.
 * Evaluate reads and changes the VmState at once and returns the first goto, break or link.
 * Disassemble renders the word as text. Decode builds a DvdInstruction of Before, Condition,
 * Guarded and After lists, which Execute later runs against a state. The link and jump decoders
 * are called with a true condition when only the shape of the link is wanted, and SetOp holds the
 * register arithmetic for both Evaluate and Execute.
 */
using System;
using System.Collections.Generic;

namespace OpenVideoMenu.Dvd.Commands;

/// <summary>
/// Evaluates, decodes and disassembles a single 64-bit DVD-Video navigation
/// command. A command whose condition does not hold yields no result.
/// </summary>
public static class DvdCommands
{
    /// <summary>
    /// Only the first eight bytes are read, so callers must check the length first, as the public
    /// entry points do.
    /// </summary>
    static ulong Word(byte[] c)
    {
        // big-endian 64-bit
        return ((ulong)c[0] << 56) | ((ulong)c[1] << 48) | ((ulong)c[2] << 40) | ((ulong)c[3] << 32) |
               ((ulong)c[4] << 24) | ((ulong)c[5] << 16) | ((ulong)c[6] << 8) | c[7];
    }

    /// <summary>
    /// start is the highest bit of the field and count runs downward from it. For example, Bits(w,
    /// 54, 3) shifts right by 52 and masks with 0x7, giving bits 54-52.
    /// </summary>
    static int Bits(ulong w, int start, int count) => (int)((w >> (start - count + 1)) & ((1UL << count) - 1));

    /// <summary>
    /// A register byte with bit 7 clear names a GPRM by its low 4 bits; with bit 7 set it names an
    /// SPRM by its low 5 bits. For example, 0x03 gives GPRM 3 and 0x85 gives SPRM 5.
    /// </summary>
    static ushort Reg(Machine.VmState s, int r) => (r & 0x80) == 0 ? s.Gprm[r & 0x0F] : s.GetSprm(r & 0x1F);

    /// <summary>
    /// An immediate is the 16-bit field ending at start. Otherwise the register byte is the low
    /// byte of that same field. With start 31, the data is bits 31-16 and the register byte is bits
    /// 23-16.
    /// </summary>
    static int RegOrData(Machine.VmState s, ulong w, bool immediate, int start) =>
        immediate ? Bits(w, start, 16) : Reg(s, Bits(w, start - 8, 8));

    /// <summary>
    /// Op 1 tests for shared set bits rather than equality. An op of 0, or one outside 1-7, counts
    /// as holding, though the If helpers return early on 0 before calling this.
    /// </summary>
    static bool Compare(int op, int a, int b) => op switch
    {
        1 => (a & b) != 0,
        2 => a == b,
        3 => a != b,
        4 => a >= b,
        5 => a > b,
        6 => a <= b,
        7 => a < b,
        _ => true,
    };

    // condition 1: bits 54-52 op, 55 immediate, 39-32 reg1, 31-16 data
    static bool If1(Machine.VmState s, ulong w)
    {
        int op = Bits(w, 54, 3);
        // A zero comparison op means the command is unconditional.
        if (op == 0) return true;
        return Compare(op, Reg(s, Bits(w, 39, 8)), RegOrData(s, w, Bits(w, 55, 1) != 0, 31));
    }

    // condition 2: bits 54-52 op, 15-8 reg1, 7-0 reg2
    static bool If2(Machine.VmState s, ulong w)
    {
        int op = Bits(w, 54, 3);
        if (op == 0) return true;
        // Both operands are full register bytes, so either side may be a GPRM or an SPRM.
        return Compare(op, Reg(s, Bits(w, 15, 8)), Reg(s, Bits(w, 7, 8)));
    }

    // condition 3: bits 54-52 op, 55 immediate, 43-40 reg (GPRM), 15-0 data
    static bool If3(Machine.VmState s, ulong w)
    {
        int op = Bits(w, 54, 3);
        if (op == 0) return true;
        // The left operand is always a GPRM here, taken straight from the 4-bit field without the
        // register-byte encoding.
        return Compare(op, s.Gprm[Bits(w, 43, 4)], RegOrData(s, w, Bits(w, 55, 1) != 0, 15));
    }

    // condition 4: bits 54-52 op, 55 immediate, 51-48 reg, 31-16 data
    static bool If4(Machine.VmState s, ulong w)
    {
        int op = Bits(w, 54, 3);
        if (op == 0) return true;
        return Compare(op, s.Gprm[Bits(w, 51, 4)], RegOrData(s, w, Bits(w, 55, 1) != 0, 31));
    }

    // condition 5/6 share the layout; bit 60 selects a register/register comparison
    static bool If5(Machine.VmState s, ulong w)
    {
        int op = Bits(w, 54, 3);
        if (op == 0) return true;
        // With bit 60 clear this is the condition-1 layout; with it set, two register bytes at
        // bits 31-24 and 23-16 are compared.
        if (Bits(w, 60, 1) == 0)
            return Compare(op, Reg(s, Bits(w, 39, 8)), RegOrData(s, w, Bits(w, 55, 1) != 0, 31));
        return Compare(op, Reg(s, Bits(w, 31, 8)), Reg(s, Bits(w, 23, 8)));
    }

    // set-type 1: op b59-56, immediate b60, val b35-32, operand b31-16, reg2 b19-16
    static void SetOp(Machine.VmState s, int op, int reg, int reg2, int data)
    {
        // The masks keep both indices inside the 16 GPRMs whatever the caller passes.
        reg &= 0xF; reg2 &= 0xF;
        int v = s.Gprm[reg];
        switch (op)
        {
            case 1: s.Gprm[reg] = (ushort)data; break;
            // Swap-style set: reg2 receives reg's previous value and reg receives data.
            case 2: s.Gprm[reg2] = (ushort)v; s.Gprm[reg] = (ushort)data; break;
            // The sum saturates, so 0xFFF0 + 0x20 stores 0xFFFF rather than wrapping.
            case 3: s.Gprm[reg] = (ushort)Math.Min(v + data, 0xFFFF); break;
            // Subtraction stops at 0 instead of wrapping to a large unsigned value.
            case 4: s.Gprm[reg] = (ushort)Math.Max(v - data, 0); break;
            // The product is widened to long, since 0xFFFF * 0xFFFF exceeds the int range, and is
            // then capped at 0xFFFF.
            case 5: s.Gprm[reg] = (ushort)Math.Min((long)v * data, 0xFFFF); break;
            // Division by zero stores 0xFFFF instead of throwing; case 7 does the same for modulo.
            case 6: s.Gprm[reg] = (ushort)(data != 0 ? v / data : 0xFFFF); break;
            case 7: s.Gprm[reg] = (ushort)(data != 0 ? v % data : 0xFFFF); break;
            // A positive bound draws from the state's random source; a zero bound stores 1.
            case 8: s.Gprm[reg] = (ushort)(data > 0 ? (s.NextRandom(data)) : 1); break;
            case 9: s.Gprm[reg] = (ushort)(v & data); break;
            case 10: s.Gprm[reg] = (ushort)(v | data); break;
            case 11: s.Gprm[reg] = (ushort)(v ^ data); break;
        }
    }

    /// <summary>
    /// The source value is read even when the condition fails. That only reads state, so nothing
    /// changes unless cond holds and the op is non-zero.
    /// </summary>
    static void Set1(Machine.VmState s, ulong w, bool cond)
    {
        int op = Bits(w, 59, 4);
        int data = RegOrData(s, w, Bits(w, 60, 1) != 0, 31);
        if (cond && op != 0) SetOp(s, op, Bits(w, 35, 4), Bits(w, 19, 4), data);
    }

    /// <summary>
    /// Set layout of families 4-6: the target GPRM is at bits 51-48, the swap partner at 35-32, and
    /// the 16-bit source ends at bit 47.
    /// </summary>
    static void Set2(Machine.VmState s, ulong w, bool cond)
    {
        int op = Bits(w, 59, 4);
        int data = RegOrData(s, w, Bits(w, 60, 1) != 0, 47);
        if (cond && op != 0) SetOp(s, op, Bits(w, 51, 4), Bits(w, 35, 4), data);
    }

    // LinkSub: b15-10 button, b4-0 link subcommand
    static EvalResult LinkSub(ulong w, bool cond)
    {
        // button holds bits 15-10 and becomes the link's first data value; the 5-bit field at bits 4-0
        // selects the link command.
        int button = Bits(w, 15, 6);
        int subCommand = Bits(w, 4, 5);
        // These subcommand values give no result whatever the condition, so a false condition and
        // an unknown subcommand look the same to callers.
        if (subCommand is 0 or 4 or 8 or 14 or 15 or > 16) return EvalResult.Nothing;
        // Only the button number is carried; the second and third data values are zero.
        return cond ? new EvalResult(EvalKind.Link, 0, new DvdLink((LinkCmd)subCommand, button, 0, 0)) : EvalResult.Nothing;
    }

    // link instruction (condition 1; type 1, b60=0): link commands with
    // their data
    static EvalResult LinkInstr(ulong w, bool cond)
    {
        // Bits 51-48 choose the link form. Case 1 passes cond on to LinkSub, which applies it
        // itself.
        int cmd = Bits(w, 51, 4);
        switch (cmd)
        {
            case 1: return LinkSub(w, cond);
            case 4: if (!cond) return EvalResult.Nothing; return Link(LinkCmd.LinkPGCN, Bits(w, 14, 15));
            // The PTTN field is bits 9-0, and the button at bits 15-10 goes along as the second
            // value; cases 6 and 7 differ only in the width of the target field.
            case 5: if (!cond) return EvalResult.Nothing; return Link(LinkCmd.LinkPTTN, Bits(w, 9, 10), Bits(w, 15, 6));
            case 6: if (!cond) return EvalResult.Nothing; return Link(LinkCmd.LinkPGN, Bits(w, 6, 7), Bits(w, 15, 6));
            case 7: if (!cond) return EvalResult.Nothing; return Link(LinkCmd.LinkCN, Bits(w, 7, 8), Bits(w, 15, 6));
            // Link forms 0, 2, 3 and 8-15 give no result.
            default: return EvalResult.Nothing;
        }
    }

    // jump instruction (condition 2, b60=1)
    static EvalResult JumpInstr(ulong w, bool cond)
    {
        // The condition is checked before any field is read, so a false condition never reaches
        // the switch.
        if (!cond) return EvalResult.Nothing;
        // Forms 6 and 8 use bits 23-22 to choose among four targets, and form 8 also passes bits
        // 31-24 as an extra value.
        int cmd = Bits(w, 51, 4);
        return cmd switch
        {
            1 => Link(LinkCmd.Exit),
            2 => Link(LinkCmd.JumpTT, Bits(w, 22, 7)),
            3 => Link(LinkCmd.JumpVTS_TT, Bits(w, 22, 7)),
            5 => Link(LinkCmd.JumpVTS_PTT, Bits(w, 22, 7), Bits(w, 41, 10)),
            6 => Bits(w, 23, 2) switch
            {
                0 => Link(LinkCmd.JumpSS_FP),
                1 => Link(LinkCmd.JumpSS_VMGM_MENU, Bits(w, 19, 4)),
                2 => Link(LinkCmd.JumpSS_VTSM, Bits(w, 31, 8), Bits(w, 39, 8), Bits(w, 19, 4)),
                _ => Link(LinkCmd.JumpSS_VMGM_PGC, Bits(w, 46, 15)),
            },
            8 => Bits(w, 23, 2) switch
            {
                0 => Link(LinkCmd.CallSS_FP, Bits(w, 31, 8)),
                1 => Link(LinkCmd.CallSS_VMGM_MENU, Bits(w, 19, 4), Bits(w, 31, 8)),
                2 => Link(LinkCmd.CallSS_VTSM, Bits(w, 19, 4), Bits(w, 31, 8)),
                _ => Link(LinkCmd.CallSS_VMGM_PGC, Bits(w, 46, 15), Bits(w, 31, 8)),
            },
            _ => EvalResult.Nothing,
        };
    }

    /// <summary>
    /// Link results carry 0 in the goto-line slot.
    /// </summary>
    static EvalResult Link(LinkCmd c, int d1 = 0, int d2 = 0, int d3 = 0) => new(EvalKind.Link, 0, new DvdLink(c, d1, d2, d3));

    // set-system command (condition 2): set with S1-S3 stream numbers,
    // then the optional link instruction (0 means none)
    static EvalResult SystemSet(Machine.VmState s, ulong w, bool cond)
    {
        bool imm = Bits(w, 60, 1) != 0;
        // Bits 59-56 choose which system value to set; values 5 and 7-15 set nothing but still
        // fall through to the optional link.
        int set = Bits(w, 59, 4);
        switch (set)
        {
            case 1:
                for (int i = 1; i <= 3; i++)
                {
                    // For i = 1, 2 and 3 this reads the bytes ending at bits 39, 31 and 23. Bit 7
                    // of each byte marks the stream as present, and the value goes to SPRM i.
                    int stream = Bits(w, 63 - (2 + i) * 8, 8);
                    if ((stream & 0x80) == 0) continue;
                    // As an immediate the low 7 bits are the stream number; otherwise the low 4
                    // bits name a GPRM whose value is copied.
                    int value = imm ? stream & 0x7F : s.Gprm[stream & 0x0F];
                    if (cond) s.SetSprm(i, (ushort)value);
                }
                break;
            case 2:
                {
                    // The timer value goes to SPRM 9 and the PGC number in bits 15-0 goes to SPRM
                    // 10, in the same guarded step.
                    int time = RegOrData(s, w, imm, 47);
                    int pgcn = Bits(w, 15, 16);
                    if (cond) { s.SetSprm(9, (ushort)time); s.SetSprm(10, (ushort)pgcn); }
                    break;
                }
            case 3:
                {
                    int d = RegOrData(s, w, imm, 47);
                    if (cond) s.Gprm[Bits(w, 19, 4)] = (ushort)d;
                    break;
                }
            case 4:
                {
                    int d = RegOrData(s, w, imm, 31);
                    if (cond) s.SetSprm(11, (ushort)d);
                    break;
                }
            case 6:
                {
                    int d = RegOrData(s, w, imm, 31);
                    if (cond) s.SetSprm(8, (ushort)d);
                    break;
                }
        }
        // Bits 51-48 both mark the link as present and, inside LinkInstr, choose its form.
        int opt = Bits(w, 51, 4);
        if (opt == 0) return EvalResult.Nothing;
        return LinkInstr(w, cond);
    }

    /// <summary>
    /// Runs one command against s, writing registers as a side effect, and returns the goto, break
    /// or link it produces, or Nothing.
    /// </summary>
    public static EvalResult Evaluate(byte[] cmd, Machine.VmState s)
    {
        // Null or short input is treated as a no-op rather than an error.
        if (cmd == null || cmd.Length < 8) return EvalResult.Nothing;
        ulong w = Word(cmd);
        int special = Bits(w, 63, 3);
        switch (special)
        {
            case 0: // goto instruction
                bool c0 = If1(s, w);
                switch (Bits(w, 51, 4))
                {
                    // The goto target is the line number in bits 7-0.
                    case 1: return c0 ? new EvalResult(EvalKind.Goto, Bits(w, 7, 8)) : EvalResult.Nothing;
                    case 2: return c0 ? new EvalResult(EvalKind.Break) : EvalResult.Nothing;
                    case 3:
                        if (!c0) return EvalResult.Nothing;
                        // SPRM 13 takes the level in bits 11-8 before the goto is returned, so the
                        // write happens even though control moves on.
                        s.SetSprm(13, (ushort)Bits(w, 11, 4));
                        return new EvalResult(EvalKind.Goto, Bits(w, 7, 8));
                }
                // Sub-forms 0 and 4-15 of the goto family give no result.
                return EvalResult.Nothing;
            case 1: // link or jump instruction
                // Link and jump forms read their conditions from different bits, so the condition
                // helper must match bit 60.
                if (Bits(w, 60, 1) == 0) return LinkInstr(w, If1(s, w));
                return JumpInstr(w, If2(s, w));
            case 2: // system set instruction
                return SystemSet(s, w, If2(s, w));
            case 3: // set instruction
                bool c3 = If3(s, w);
                // The set runs under the condition even when no link follows.
                Set1(s, w, c3);
                if (Bits(w, 51, 4) == 0) return EvalResult.Nothing;
                return LinkInstr(w, c3);
            case 4: // set instruction + link
                // The set runs unconditionally and before If4 reads its register, so the
                // comparison sees the value just written.
                Set2(s, w, true);
                return LinkSub(w, If4(s, w));
            case 5: // compare instruction + link
                {
                    // The condition is taken before the set, and both the set and the link depend
                    // on it.
                    bool c5 = If5(s, w);
                    Set2(s, w, c5);
                    return LinkSub(w, c5);
                }
            case 6: // set instruction + compare instruction + link
                {
                    // Here the condition guards only the set; the link is returned whatever the
                    // comparison gives.
                    bool c6 = If5(s, w);
                    Set2(s, w, c6);
                    return LinkSub(w, true);
                }
        }
        // Family 7 has no meaning here.
        return EvalResult.Nothing;
    }

    /// <summary>
    /// Indexed by the 3-bit comparison op; entry 0 is empty because op 0 means no condition.
    /// </summary>
    static readonly string[] CmpOps = ["", "&", "==", "!=", ">=", ">", "<=", "<"];
    /// <summary>
    /// Indexed by the set op from SetOp; entry 0 is unused.
    /// </summary>
    static readonly string[] SetOps = ["", "=", "<->", "+=", "-=", "*=", "/=", "%=", "rnd", "&=", "|=", "^="];

    public static string Disassemble(byte[] cmd)
    {
        if (cmd == null || cmd.Length < 8) return "(invalid)";
        ulong w = Word(cmd);
        // The hex prefix covers the whole array, including any bytes past the eighth.
        string raw = BitConverter.ToString(cmd).Replace("-", "");
        var sb = new System.Text.StringBuilder();
        int op = Bits(w, 54, 3);
        // The operand texts are lambdas, so they are built only when op is non-zero.
        string Cond(Func<string> lhs, Func<string> rhs) => op != 0 ? $"if ({lhs()} {CmpOps[op]} {rhs()}) " : "";
        string ThenLink()
        {
            // The decoders run with a true condition, so the link is shown whether or not it would
            // fire.
            var r = Bits(w, 60, 1) != 0 ? JumpInstr(w, true) : LinkInstr(w, true);
            return r.Kind == EvalKind.Link ? r.Link.ToString() : "?link";
        }

        int type = Bits(w, 63, 3);
        string RoD(bool imm, int start) => imm ? $"{Bits(w, start, 16)}" : RegName(Bits(w, start - 8, 8));
        switch (type)
        {
            case 0:
                sb.Append(Cond(() => RegName(Bits(w, 39, 8)), () => RoD(Bits(w, 55, 1) != 0, 31)));
                sb.Append(Bits(w, 51, 4) switch
                {
                    0 => "Nop",
                    1 => $"Goto {Bits(w, 7, 8)}",
                    2 => "Break",
                    3 => $"SetTmpPML {Bits(w, 11, 4)}, Goto {Bits(w, 7, 8)}",
                    _ => "?special"
                });
                break;
            case 1:
                // Bit 60 selects the same condition layout that Evaluate uses for this family.
                if (Bits(w, 60, 1) != 0)
                    sb.Append(Cond(() => RegName(Bits(w, 15, 8)), () => RegName(Bits(w, 7, 8))));
                else
                    sb.Append(Cond(() => RegName(Bits(w, 39, 8)), () => RoD(Bits(w, 55, 1) != 0, 31)));
                sb.Append(ThenLink());
                break;
            case 2:
                sb.Append(Cond(() => RegName(Bits(w, 15, 8)), () => RegName(Bits(w, 7, 8))));
                bool imm = Bits(w, 60, 1) != 0;
                // SetSTN prints no stream numbers; the other forms print the same fields SystemSet
                // reads.
                sb.Append(Bits(w, 59, 4) switch
                {
                    1 => "SetSTN",
                    2 => $"SetNVTMR {RoD(imm, 47)} pgc {Bits(w, 15, 16)}",
                    3 => $"SetGPRMMD g{Bits(w, 19, 4)} = {RoD(imm, 47)}",
                    4 => "SetAMXMD " + RoD(imm, 31),
                    6 => "SetHL_BTNN " + RoD(imm, 31),
                    _ => "?sysset"
                });
                if (Bits(w, 51, 4) != 0)
                {
                    var r = LinkInstr(w, true);
                    if (r.Kind == EvalKind.Link) sb.Append("; ").Append(r.Link);
                }
                break;
            case 3:
                sb.Append(Cond(() => $"g{Bits(w, 43, 4)}", () => RoD(Bits(w, 55, 1) != 0, 15)));
                if (Bits(w, 59, 4) != 0)
                    sb.Append($"g{Bits(w, 35, 4)} {SetOps[Math.Min(Bits(w, 59, 4), 11)]} {RoD(Bits(w, 60, 1) != 0, 31)}");
                if (Bits(w, 51, 4) != 0)
                {
                    var r = LinkInstr(w, true);
                    if (r.Kind == EvalKind.Link) sb.Append("; ").Append(r.Link);
                }
                break;
            case 4:
            case 5:
            case 6:
                if (Bits(w, 59, 4) != 0)
                    sb.Append($"g{Bits(w, 51, 4)} {SetOps[Math.Min(Bits(w, 59, 4), 11)]} {RoD(Bits(w, 60, 1) != 0, 47)}; ");
                // Output order follows execution order: the set, then the condition, then the
                // link.
                sb.Append(type == 4 ? Cond(() => $"g{Bits(w, 51, 4)}", () => RoD(Bits(w, 55, 1) != 0, 31)) :
                    Cond(() => Bits(w, 60, 1) != 0 ? RegName(Bits(w, 31, 8)) : RegName(Bits(w, 39, 8)),
                        () => Bits(w, 60, 1) != 0 ? RegName(Bits(w, 23, 8)) : RoD(Bits(w, 55, 1) != 0, 31)));
                var l = LinkSub(w, true);
                sb.Append(l.Kind == EvalKind.Link ? $"{l.Link}" : "");
                break;
            default:
                sb.Append("?unknown");
                break;
        }
        // Trim drops the trailing "; " or space left when nothing follows a set or a condition.
        return raw + "  " + sb.ToString().Trim();
    }

    /// <summary>
    /// Uses the same bit-7 rule as Reg.
    /// </summary>
    static string RegName(int r) => (r & 0x80) == 0 ? $"g{r & 0xF}" : $"s{r & 0x1F}";

    // ---- structured decoding -----------------------------------------
    //
    // The same 64-bit instruction expressed as a condition and lists of
    // operations run before, under and after it.

    static Operand RegOrDataOperand(ulong w, bool immediate, int start) =>
        immediate ? Operand.Imm(Bits(w, start, 16)) : Operand.Reg(Bits(w, start - 8, 8));

    /// <summary>
    /// Returns null for op 0, which Holds treats as always true.
    /// </summary>
    static DvdCondition Cond(ulong w, Operand left, Operand right)
    {
        int op = Bits(w, 54, 3);
        return op == 0 ? null : new DvdCondition(left, op, right);
    }

    static DvdCondition Cond1(ulong w) =>
        Cond(w, Operand.Reg(Bits(w, 39, 8)), RegOrDataOperand(w, Bits(w, 55, 1) != 0, 31));

    static DvdCondition Cond2(ulong w) => Cond(w, Operand.Reg(Bits(w, 15, 8)), Operand.Reg(Bits(w, 7, 8)));

    /// <summary>
    /// Uses the same bit-60 choice as If5.
    /// </summary>
    static DvdCondition Cond5(ulong w)
    {
        return Bits(w, 60, 1) == 0
            ? Cond(w, Operand.Reg(Bits(w, 39, 8)), RegOrDataOperand(w, Bits(w, 55, 1) != 0, 31))
            : Cond(w, Operand.Reg(Bits(w, 31, 8)), Operand.Reg(Bits(w, 23, 8)));
    }

    /// <summary>
    /// Non-link results become null, which Ops then drops.
    /// </summary>
    static DvdOp LinkOpOf(EvalResult r) => r.Kind != EvalKind.Link ? null : new LinkOp(r.Link);

    static DvdOp Set1Op(ulong w)
    {
        int op = Bits(w, 59, 4);
        // Op 0 means no set; SwapWith comes from bits 19-16 and is only used by op 2.
        return op == 0 ? null
            : new SetGprmOp(Bits(w, 35, 4), op, RegOrDataOperand(w, Bits(w, 60, 1) != 0, 31), Bits(w, 19, 4));
    }

    static DvdOp Set2Op(ulong w)
    {
        int op = Bits(w, 59, 4);
        return op == 0 ? null
            : new SetGprmOp(Bits(w, 51, 4), op, RegOrDataOperand(w, Bits(w, 60, 1) != 0, 47), Bits(w, 35, 4));
    }

    /// <summary>
    /// Skips null entries, so the lists may be empty but hold no nulls.
    /// </summary>
    static List<DvdOp> Ops(params DvdOp[] ops)
    {
        var list = new List<DvdOp>(ops.Length);
        foreach (var o in ops) if (o != null) list.Add(o);
        return list;
    }

    static DvdOp SystemSetOp(ulong w)
    {
        bool imm = Bits(w, 60, 1) != 0;
        Operand? Stream(int i)
        {
            // Reads the same three stream bytes as SystemSet; a clear bit 7 leaves that stream
            // null, so Execute does not touch it.
            int stream = Bits(w, 63 - (2 + i) * 8, 8);
            return (stream & 0x80) == 0 ? null : imm ? Operand.Imm(stream & 0x7F) : Operand.G(stream & 0x0F);
        }
        switch (Bits(w, 59, 4))
        {
            case 1: return new SetStreamsOp(Stream(1), Stream(2), Stream(3));
            case 2: return new SetNavTimerOp(RegOrDataOperand(w, imm, 47), Bits(w, 15, 16));
            // Bit 23 is passed as a mode flag, which Execute does not act on.
            case 3: return new SetGprmModeOp(Bits(w, 19, 4), RegOrDataOperand(w, imm, 47), Bits(w, 23, 1) != 0);
            case 4: return new SetKaraokeOp(RegOrDataOperand(w, imm, 31));
            case 6: return new SetHighlightOp(RegOrDataOperand(w, imm, 31));
        }
        // System-set forms 5 and 7-15 give no operation.
        return null;
    }

    /// <summary>
    /// Produces the same work as Evaluate, split by whether it runs before, under or after the
    /// condition, without touching any state.
    /// </summary>
    public static DvdInstruction Decode(byte[] cmd)
    {
        // Null or short input decodes to DvdInstruction.Nop.
        if (cmd == null || cmd.Length < 8) return DvdInstruction.Nop;
        ulong w = Word(cmd);
        int special = Bits(w, 63, 3);
        switch (special)
        {
            case 0: // goto instruction: the goto itself is the only guarded part
            {
                DvdOp seq = Bits(w, 51, 4) switch
                {
                    1 => new GotoOp(Bits(w, 7, 8)),
                    2 => new BreakOp(),
                    3 => null, // parental + goto handled below
                    _ => null,
                };
                // For sub-form 3 the parental write comes before the goto, which keeps Evaluate's
                // order.
                var guarded = Bits(w, 51, 4) == 3
                    ? Ops(new SetParentalOp(Bits(w, 11, 4)), new GotoOp(Bits(w, 7, 8)))
                    : Ops(seq);
                // Sub-forms 0 and 4-15 keep a condition but have an empty Guarded list.
                return new DvdInstruction { Condition = Cond1(w), Guarded = guarded };
            }
            case 1: // link or jump instruction
                if (Bits(w, 60, 1) == 0)
                    return new DvdInstruction { Condition = Cond1(w), Guarded = Ops(LinkOpOf(LinkInstr(w, true))) };
                return new DvdInstruction { Condition = Cond2(w), Guarded = Ops(LinkOpOf(JumpInstr(w, true))) };
            case 2: // system set instruction: set, then the optional link
                return new DvdInstruction
                {
                    Condition = Cond2(w),
                    Guarded = Ops(SystemSetOp(w), Bits(w, 51, 4) != 0 ? LinkOpOf(LinkInstr(w, true)) : null),
                };
            case 3: // set instruction
                return new DvdInstruction
                {
                    Condition = Cond(w, Operand.G(Bits(w, 43, 4)), RegOrDataOperand(w, Bits(w, 55, 1) != 0, 15)),
                    Guarded = Ops(Set1Op(w), Bits(w, 51, 4) != 0 ? LinkOpOf(LinkInstr(w, true)) : null),
                };
            case 4: // set instruction + link
                return new DvdInstruction
                {
                    Before = Ops(Set2Op(w)),
                    Condition = Cond(w, Operand.G(Bits(w, 51, 4)), RegOrDataOperand(w, Bits(w, 55, 1) != 0, 31)),
                    Guarded = Ops(LinkOpOf(LinkSub(w, true))),
                };
            case 5: // compare instruction + link
                return new DvdInstruction
                {
                    Condition = Cond5(w),
                    Guarded = Ops(Set2Op(w), LinkOpOf(LinkSub(w, true))),
                };
            case 6: // set + compare + link
                return new DvdInstruction
                {
                    Condition = Cond5(w),
                    Guarded = Ops(Set2Op(w)),
                    After = Ops(LinkOpOf(LinkSub(w, true))),
                };
        }
        return DvdInstruction.Nop;
    }

    /// <summary>
    /// Immediates pass through unchanged and GPRM indices are masked to 0-15; any other kind reads
    /// the SPRM named by Value.
    /// </summary>
    public static int ValueOf(Operand o, Machine.VmState s) => o.Kind switch
    {
        OperandKind.Immediate => o.Value,
        OperandKind.Gprm => s.Gprm[o.Value & 0x0F],
        _ => s.GetSprm(o.Value),
    };

    /// <summary>
    /// A null condition always holds.
    /// </summary>
    public static bool Holds(DvdCondition c, Machine.VmState s) =>
        c == null || Compare(c.Op, ValueOf(c.Left, s), ValueOf(c.Right, s));

    /// <summary>
    /// Runs Before, then Guarded only if the condition holds at that moment, then After. The
    /// condition therefore sees every register Before wrote.
    /// </summary>
    public static EvalResult Execute(DvdInstruction ins, Machine.VmState s)
    {
        var result = EvalResult.Nothing;
        void Run(DvdOp op)
        {
            switch (op)
            {
                case SetGprmOp o:
                    // The source is read at run time, so it sees any earlier writes in the same
                    // instruction.
                    SetOp(s, o.Op, o.Register, o.SwapWith, ValueOf(o.Source, s));
                    break;
                case SetStreamsOp o:
                    if (o.Audio != null) s.SetSprm(1, (ushort)ValueOf(o.Audio.Value, s));
                    if (o.Subpicture != null) s.SetSprm(2, (ushort)ValueOf(o.Subpicture.Value, s));
                    if (o.Angle != null) s.SetSprm(3, (ushort)ValueOf(o.Angle.Value, s));
                    break;
                case SetNavTimerOp o:
                    s.SetSprm(9, (ushort)ValueOf(o.Seconds, s));
                    s.SetSprm(10, (ushort)o.Pgcn);
                    break;
                case SetGprmModeOp o:
                    // Counter mode is not simulated: the register just takes the value.
                    s.Gprm[o.Register] = (ushort)ValueOf(o.Value, s);
                    break;
                case SetHighlightOp o:
                    s.SetSprm(8, (ushort)ValueOf(o.Value, s));
                    break;
                case SetKaraokeOp o:
                    s.SetSprm(11, (ushort)ValueOf(o.Value, s));
                    break;
                case SetParentalOp o:
                    s.SetSprm(13, (ushort)o.Level);
                    break;
                case GotoOp o:
                    // The first goto, break or link wins; later control ops are ignored, but state
                    // ops after them still run.
                    if (result.Kind == EvalKind.Nothing) result = new EvalResult(EvalKind.Goto, o.Line);
                    break;
                case BreakOp:
                    if (result.Kind == EvalKind.Nothing) result = new EvalResult(EvalKind.Break);
                    break;
                case LinkOp o:
                    if (result.Kind == EvalKind.Nothing) result = new EvalResult(EvalKind.Link, 0, o.Link);
                    break;
            }
        }
        foreach (var op in ins.Before) Run(op);
        if (Holds(ins.Condition, s)) foreach (var op in ins.Guarded) Run(op);
        foreach (var op in ins.After) Run(op);
        return result;
    }

    /// <summary>
    /// A command whose link subcommand is 16: a resume of the interrupted
    /// playback rather than a plain link.
    /// </summary>
    public static bool IsResumeLink(byte[] cmd)
    {
        if (cmd == null || cmd.Length < 8) return false;
        ulong w = Word(cmd);
        int special = Bits(w, 63, 3);
        // link instruction (special 1, b60=0), system set (special 2) and
        // set (special 3) carry their link in bits 51-48; specials 4-6
        // always end in a link subcommand
        bool guarded = special == 1 && Bits(w, 60, 1) == 0 || special == 2 || special == 3;
        // The link-carrying families must use link form 1, where a subcommand sits in bits 4-0.
        // Families 4-6 always carry a subcommand, and jump forms and family 0 never match.
        if (guarded ? Bits(w, 51, 4) != 1 : special is not (4 or 5 or 6)) return false;
        // The condition is not evaluated, so this checks only the shape of the command.
        return Bits(w, 4, 5) == (int)LinkCmd.LinkRSM;
    }
}
