/*
 * Translates one DVD navigation command at a time into menu actions while tracking, in a
 * PathState, the possible values of general registers (G) and system registers (S). Apply
 * dispatches each op: register and stream ops go through SetGprm or SetSprm, and the first
 * jump-type op is handed back through `flow` for the caller to resolve with ApplyLink. SetGprm
 * folds known candidate sets through Compute so it can emit a constant. When no single value
 * results, it emits the operation itself with the player's clamping. ApplyLink moves the path's
 * domain, PGC, program, cell and phase, and returns false once EndRun has closed the path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenVideoMenu.Dvd.Commands;
using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Export;

public sealed partial class DvdMenuCompiler
{
    private void Apply(PathState m, DvdOp op, ref DvdOp? flow)
    {
        switch (op)
        {
            case SetGprmOp s:
                SetGprm(m, s);
                break;
            case SetStreamsOp t:
                // Each stream field is optional, so only the streams the command carries are
                // written.
                if (t.Audio is { } a) SetSprm(m, 1, a);
                if (t.Subpicture is { } sp) SetSprm(m, 2, sp);
                if (t.Angle is { } g)
                {
                    SetSprm(m, 3, g);
                }
                break;
            case SetNavTimerOp t:
                SetSprm(m, 9, t.Seconds);
                SetSprm(m, 10, Operand.Imm(t.Pgcn));
                NavTimer(m, t);
                break;
            case SetGprmModeOp gm:
                // The mode form is handled as a plain set (op 1); the counter flag only adds the
                // register's variable to Counters.
                SetGprm(m, new SetGprmOp(gm.Register, 1, gm.Value, 0));
                if (gm.Counter) Counters.Add(Use("g" + gm.Register));
                break;
            case SetKaraokeOp k:
                SetSprm(m, 11, k.Value);
                Emit(m, Set("@karaoke", ValueOf(m, k.Value)));
                break;
            case SetHighlightOp h:
                // A known highlight value keeps its button number above bit 10, e.g. 0x0C00 (3072)
                // >> 10 = 3.
                if (Known(m, h.Value) is { } hv)
                {
                    var b = hv >> 10;
                    SetHighlightKnown(m, b);
                    if (TitleSetsHighlight && m.Phase is Phase.Pre or Phase.CellCommand or Phase.Post) Emit(m, Set(Use("s8"), (int)hv));
                    if (m.Domain == DvdDomain.Title && m.Phase == Phase.CellCommand) Emit(m, Set("@focus", "b" + b));
                }
                else
                {
                    // With an unknown value, S[8] gets the full candidate set and the highlight
                    // kind becomes Variable instead of Known.
                    Emit(m, Set(Use("s8"), ValueOf(m, h.Value)));
                    if (m.Domain == DvdDomain.Title && m.Phase == Phase.CellCommand) Emit(m, S8ToFocus());
                    m.S[8] = Candidates(m, h.Value);
                    m.Hl = HlKind.Variable;
                }
                break;
            case SetParentalOp p:
                m.ParentalRequest = p.Level;
                break;
            case GotoOp or BreakOp or LinkOp:
                // `??=` keeps only the first Goto, Break or Link seen, so any later flow op in the
                // same pass is ignored.
                flow ??= op;
                break;
        }
    }

    private void NavTimer(PathState m, SetNavTimerOp t)
    {
        // Nothing is emitted for a dry pass, or when the timeout is not a single known value.
        if (m.Dry is not null) return;
        if (Known(m, t.Seconds) is not { } sec) return;
        if (sec == 0)
        {
            Emit(m, new CancelTimerAction()); // navigation timer disabled
            return;
        }
        // The timer body is built on a clone entering the target title PGC at program 1, with its
        // own Out list. Run is null, so Emit sends its actions to that list and not to the
        // caller's pending run.
        var sub = m.Clone();
        sub.Run = null;
        sub.Domain = DvdDomain.Title;
        sub.Pgcn = t.Pgcn;
        sub.Pgn = 1;
        sub.Phase = Phase.EnterPgc;
        sub.Out = new();
        // If following the clone yields no block, a harmless set of `_none` stands in so the timer
        // still has an action.
        var body = Block(Follow(sub)) ?? Set(Use("_none"), 0);
        Emit(m, new TimerAction { After = sec, Action = body });
    }

    private static void SetHighlightKnown(PathState m, int button)
    {
        // A button of 0 or less leaves S[8] and the highlight kind unchanged; otherwise button 3
        // is stored as 3 << 10 = 3072.
        if (button <= 0) return;
        m.S[8] = One(button << 10);
        m.Hl = HlKind.Known;
    }

    private void SetSprm(PathState m, int n, Operand source)
    {
        var src = Known(m, source);
        string name = "s" + n;
        // The write is skipped only when the new value is known and S[n] already holds exactly
        // that single value.
        if (!(src is not null && Single(m.S[n]) == src))
        {
            // only registers the disc reads are written out
            if (_sprmsRead.Contains(n)) Emit(m, Set(Use(name), ValueOf(m, source)));
            m.S[n] = Candidates(m, source);
            m.Run?.Written.Add(name);
        }
        // The angle marker is emitted on every set, even when the register write above was
        // skipped.
        if (n == 3) Emit(m, Set("@angle", ValueOf(m, source)));
        if (!_options.TrackChoices) return;
        switch (n)
        {
            case 1:
                if (src is { } a)
                {
                    // Audio stream numbers become 1-based, e.g. stream 2 sets `@audio` to 3; a
                    // known stream of 8 or more emits nothing.
                    if (a < 8) Emit(m, Set("@audio", a + 1));
                }
                else
                    Emit(m, Do(Set("@audio", ValueOf(m, source)), new SetAction { Var = "@audio", Op = "add", Value = 1 }));
                break;
            case 2:
                // bit 6 is the display flag, the low bits the stream: shown → stream + 1,
                // hidden → 0
                if (src is { } v)
                {
                    // Low six bits of 32 or more also give 0, e.g. shown with low bits 4 → 5.
                    Emit(m, Set("@subtitle", (v & MaxGlobalValues) != 0 && (v & 0x3F) < 32 ? (v & 0x3F) + 1 : 0));
                    break;
                }
                // For an unknown value the same mapping runs at play time: test the flag bit, mask
                // with 0x3F, add 1, else 0.
                string x = VarOf(m, source);
                Emit(m, new IfAction
                {
                    Test = new Test.Compare(x, "has", MaxGlobalValues),
                    Then = Do(Set("@subtitle", Value.Of(x)),
                              new SetAction { Var = "@subtitle", Op = "and", Value = 0x3F },
                              new SetAction { Var = "@subtitle", Op = "add", Value = 1 }),
                    Else = Set("@subtitle", 0),
                });
                break;
        }
    }

    private void SetGprm(PathState m, SetGprmOp s)
    {
        int r = s.Register;
        string name = Use("g" + r);
        var old = m.G[r];
        var srcSet = Candidates(m, s.Source);
        var knownSource = Single(srcSet);
        // The register counts as written by the current run even if no action ends up emitted.
        m.Run?.Written.Add(name);

        if (s.Op == 2)
        {
            // swap with another register
            string other = Use("g" + s.SwapWith);
            // The old value goes to `_swap` before the register is overwritten; the other register
            // then receives it, so these three steps must stay in this order.
            Emit(m, Set(Use("_swap"), Value.Of(name)));
            Emit(m, Set(name, ValueOf(m, s.Source)));
            Emit(m, Set(other, Value.Of("_swap")));
            // Either side's candidates fall back to the Global entry when unknown.
            m.G[s.SwapWith] = old ?? m.Global[s.SwapWith];
            m.G[r] = srcSet ?? m.Global[r];
            return;
        }

        ushort[]? set = null;
        if (srcSet is not null)
        {
            // Set (op 1) needs only the source candidates; the other ops except random also need
            // the register's current candidates, and they combine every old value with every
            // source value. For example, old {2,5} added to {3} gives {5,8}.
            if (s.Op == 1 || (s.Op != 8 && old is not null))
            {
                var folded = (s.Op == 1 ? (IEnumerable<ushort>)srcSet : old!.SelectMany(a => srcSet.Select(b => Compute(s.Op, a, b))));
                set = Union(folded.Select(v => One(v)));
            }
            else if (s.Op == 8 && knownSource is { } max and <= MaxCandidates)
                set = max == 0 ? One(1) : Enumerable.Range(1, max).Select(v => (ushort)v).ToArray();
        }
        if (Single(set) is { } value)
        {
            // The constant is emitted only if the register does not already hold that single
            // value.
            if (Single(m.G[r]) != value) Emit(m, Set(name, (int)value));
            m.G[r] = set;
            return;
        }
        // no single known result: emit the operation itself, clamped as the player clamps
        var data = ValueOf(m, s.Source);
        switch (s.Op)
        {
            case 1: // set
                Emit(m, Set(name, data));
                break;
            case 3: // add
                // Add and multiply cap at 65535, matching Compute.
                Emit(m, Do(Op(name, "add", data), Clamp(name, "gt", 65535, 65535)));
                break;
            case 4: // subtract
                Emit(m, Do(Op(name, "sub", data), Clamp(name, "lt", 0, 0)));
                break;
            case 5: // multiply
                Emit(m, Do(Op(name, "mul", data), Clamp(name, "gt", 65535, 65535)));
                break;
            case 6: // divide — a known-zero divisor yields 0xFFFF in the player (not a fault)
            case 7: // modulus — likewise
                string kop = s.Op == 6 ? "div" : "mod";
                // knownSource is compared with an unsigned zero, so a known divisor of 0 takes this branch
                // and stores 65535 without dividing.
                if (knownSource == 0ul)
                    Emit(m, Set(name, (Value)65535));
                else if (knownSource is not null)
                    Emit(m, Op(name, kop, data));
                else
                    Emit(m, new IfAction { Test = new Test.Compare(data.Var!, "eq", 0), Then = Set(name, 65535), Else = Op(name, kop, data) });
                break;
            case 8: // random — a zero range yields 1
                if (knownSource == 0ul)
                    Emit(m, Set(name, (Value)1));
                else if (knownSource is not null)
                    Emit(m, Op(name, "random", data));
                else
                    Emit(m, new IfAction { Test = new Test.Compare(data.Var!, "gt", 0), Then = Op(name, "random", data), Else = Set(name, 1) });
                break;
            case 9: // bitwise and
                Emit(m, Op(name, "and", data));
                break;
            case 10: // bitwise or
                Emit(m, Op(name, "or", data));
                break;
            case 11: // bitwise exclusive or
                Emit(m, Op(name, "xor", data));
                break;
        }
        // Without a known result the register's candidates fall back to the Global entry.
        m.G[r] = set ?? m.Global[r];
    }

    /// <summary>
    /// Mirrors the emitted arithmetic on known values, e.g. add 65000 + 1000 → 65535, subtract 5 −
    /// 7 → 0, divide by 0 → 65535. Unlisted ops (including 2 and 8) return the current value.
    /// </summary>
    private static ushort Compute(int op, int cur, int data) => (ushort)(op switch
    {
        1 => data,
        3 => Math.Min(cur + data, 65535),
        4 => Math.Max(cur - data, 0),
        5 => Math.Min(cur * data, 65535),
        6 => data == 0 ? 65535 : cur / data,
        7 => data == 0 ? 65535 : cur % data,
        9 => cur & data,
        10 => cur | data,
        11 => cur ^ data,
        _ => cur,
    });

    private static SetAction Set(string var, Value value) => new() { Var = var, Value = value };
    private static SetAction Op(string var, string op, Value value) => new() { Var = var, Op = op, Value = value };
    private static IfAction Clamp(string var, string test, int bound, int to) =>
        new() { Test = new Test.Compare(var, test, bound), Then = Set(var, to) };
    private static DoAction Do(params MenuAction[] steps) => new() { Steps = steps.ToList() };

    private string Use(string var)
    {
        if (!var.StartsWith('@')) _vars.Add(var); // markers are app state, not class variables
        // Returns its argument unchanged so it can wrap a name inline while recording it.
        return var;
    }


    private static void Emit(PathState m, MenuAction a, bool toOut = false)
    {
        // Inline paths always write straight to Out. Otherwise an action joins the run's Pending
        // list while the run has cells, unless `toOut` forces it to Out.
        if (m.Inline) m.Out.Add(a);
        else if (!toOut && m.Run is { Cells.Count: > 0 } run) run.Pending.Add(a);
        else m.Out.Add(a);
    }

    /// <summary>
    /// Returns true when the path continues from the new phase and position. Returns false after
    /// EndRun when the link exits or cannot be resolved.
    /// </summary>
    private bool ApplyLink(PathState m, DvdLink link)
    {
        var pgc = PgcOf(m);
        switch (link.Cmd)
        {
            case LinkCmd.NoLink:
                m.Phase = Phase.PlayCell;
                return true;
            case LinkCmd.LinkTopC:
                HighlightButton(link.Data1);
                m.Phase = Phase.PlayCell;
                m.LinkedInPgc = true;
                return true;
            case LinkCmd.LinkNextC:
                HighlightButton(link.Data1);
                m.Cell++;
                m.Phase = Phase.PlayCell;
                m.LinkedInPgc = true;
                return true;
            case LinkCmd.LinkPrevC:
                HighlightButton(link.Data1);
                // Previous cell and previous program stop at 1 rather than going to 0.
                m.Cell = Math.Max(1, m.Cell - 1);
                m.Phase = Phase.PlayCell;
                m.LinkedInPgc = true;
                return true;
            case LinkCmd.LinkTopPG:
                HighlightButton(link.Data1);
                m.Phase = Phase.PlayProgram;
                m.LinkedInPgc = true;
                return true;
            case LinkCmd.LinkNextPG:
                HighlightButton(link.Data1);
                m.Pgn++;
                m.Phase = Phase.PlayProgram;
                m.LinkedInPgc = true;
                return true;
            case LinkCmd.LinkPrevPG:
                HighlightButton(link.Data1);
                m.Pgn = Math.Max(1, m.Pgn - 1);
                m.Phase = Phase.PlayProgram;
                m.LinkedInPgc = true;
                return true;
            case LinkCmd.LinkTopPGC:
                HighlightButton(link.Data1);
                m.Pgn = 1;
                m.Phase = Phase.EnterPgc;
                return true;
            case LinkCmd.LinkNextPGC:
            case LinkCmd.LinkPrevPGC:
            case LinkCmd.LinkGoUpPGC:
                HighlightButton(link.Data1);
                int target = (link.Cmd == LinkCmd.LinkNextPGC ? pgc?.NextPgc
                    : link.Cmd == LinkCmd.LinkPrevPGC ? pgc?.PrevPgc
                    : pgc?.GoUpPgc) ?? 0;
                // A missing PGC or a zero link number ends the path.
                if (target == 0) { EndRun(m, false); return false; }
                m.Pgcn = target;
                m.Pgn = 1;
                m.Phase = Phase.EnterPgc;
                return true;
            case LinkCmd.LinkTailPGC:
                HighlightButton(link.Data1);
                ToPost(m);
                return true;
            // Unlike the other intra-domain links, a PGC-number link carries no button.
            case LinkCmd.LinkPGCN:
                m.Pgcn = link.Data1;
                m.Pgn = 1;
                m.Phase = Phase.EnterPgc;
                return true;
            case LinkCmd.LinkPTTN:
                // In title links with a target number in Data1, the button sits in Data2.
                HighlightButton(link.Data2);
                if (m.Domain != DvdDomain.Title) { m.Phase = Phase.PlayCell; return true; }
                // The title number comes from S[5] when that is a single known value; otherwise it
                // is looked up from the current title set and PGC.
                ushort vtsTtn = Single(m.S[5]) is { } knownTtn ? knownTtn : (ushort)_disc.FindVtsTtnForPgc(m.Vtsn, m.Pgcn);
                if (_disc.GetPtt(m.Vtsn, vtsTtn, link.Data1) is not { } ptt) { EndRun(m, false); return false; }
                m.Pgcn = ptt.Pgcn;
                m.Pgn = ptt.Pgn;
                // S[7] is set to the requested part number.
                StaticSprm(m, 7, link.Data1);
                m.Phase = Phase.PlayProgram;
                return true;
            case LinkCmd.LinkPGN:
                HighlightButton(link.Data2);
                m.Pgn = link.Data1;
                m.Phase = Phase.PlayProgram;
                m.LinkedInPgc = true;
                return true;
            case LinkCmd.LinkCN:
                HighlightButton(link.Data2);
                m.Cell = link.Data1;
                m.Phase = Phase.PlayCell;
                m.LinkedInPgc = true;
                return true;
            case LinkCmd.Exit:
                EndRun(m, false);
                // The exit action is added to Out directly, bypassing Emit and any pending run,
                // and only on a non-dry pass.
                if (m.Dry is null) m.Out.Add(new ExitAction());
                return false;
            case LinkCmd.JumpTT:
                return EnterTitle(m, link.Data1, 1);
            case LinkCmd.JumpVTS_TT:
            case LinkCmd.JumpVTS_PTT:
                int ttn = _disc.FindTtn(m.Vtsn, link.Data1);
                if (ttn == 0) { EndRun(m, false); return false; }
                // PTT jumps start at the part in Data2, with 0 treated as 1; title jumps always
                // start at part 1.
                return EnterTitle(m, ttn, link.Cmd == LinkCmd.JumpVTS_PTT ? Math.Max(1, link.Data2) : 1);
            case LinkCmd.JumpSS_FP:
            case LinkCmd.CallSS_FP:
                // The Call variants pass true to LeaveTitle and the Jump variants pass false.
                LeaveTitle(m, link.Cmd == LinkCmd.CallSS_FP, link.Data1);
                m.Domain = DvdDomain.FirstPlay;
                m.Vtsn = 0;
                m.Pgcn = 1;
                m.Pgn = 1;
                m.Phase = Phase.EnterPgc;
                return true;
            case LinkCmd.JumpSS_VMGM_MENU:
            case LinkCmd.CallSS_VMGM_MENU:
                // The menu is looked up with unit 0 and then with -1. If both return 0, the path
                // ends before the title is left.
                if (_disc.FindMenuPgc(DvdDomain.VmgMenu, 0, (MenuType)(byte)link.Data1, 0) == 0
                    && _disc.FindMenuPgc(DvdDomain.VmgMenu, 0, (MenuType)(byte)link.Data1, -1) == 0)
                { EndRun(m, false); return false; }
                LeaveTitle(m, link.Cmd == LinkCmd.CallSS_VMGM_MENU, link.Data2);
                return EnterMenuDomain(m, DvdDomain.VmgMenu, 0, unit => _disc.FindMenuPgc(DvdDomain.VmgMenu, 0, (MenuType)(byte)link.Data1, unit));
            case LinkCmd.JumpSS_VTSM:
            case LinkCmd.CallSS_VTSM:
                // A jump takes the title set from Data1 (0 means the current one) and the menu
                // from Data3. A call stays in the current title set and takes the menu from Data1.
                int vtsn = link.Cmd == LinkCmd.JumpSS_VTSM
                    ? (link.Data1 != 0 ? link.Data1 : m.Vtsn)
                    : m.Vtsn;
                int menu = link.Cmd == LinkCmd.JumpSS_VTSM ? link.Data3 : link.Data1;
                if (_disc.MenuUnits(DvdDomain.VtsMenu, vtsn).Count == 0) { EndRun(m, false); return false; }
                LeaveTitle(m, link.Cmd == LinkCmd.CallSS_VTSM, link.Data2);
                if (link.Cmd == LinkCmd.JumpSS_VTSM && link.Data1 != 0 && link.Data2 != 0)
                {
                    StaticSprm(m, 5, link.Data2); // the TT the VTS menu call's return lands in
                    int globalTtn = _disc.FindTtn(vtsn, link.Data2);
                    // S[4] is set only when the title-set title maps to a global title number
                    // above 0.
                    if (globalTtn > 0) StaticSprm(m, 4, globalTtn);
                }
                return EnterMenuDomain(m, DvdDomain.VtsMenu, vtsn, unit => _disc.FindMenuPgc(DvdDomain.VtsMenu, vtsn, (MenuType)menu, unit));
            case LinkCmd.JumpSS_VMGM_PGC:
            case LinkCmd.CallSS_VMGM_PGC:
                LeaveTitle(m, link.Cmd == LinkCmd.CallSS_VMGM_PGC, link.Data2);
                // Every menu unit resolves to the same PGC number, Data1.
                return EnterMenuDomain(m, DvdDomain.VmgMenu, 0, unit => link.Data1);
            default:
                EndRun(m, false);
                return false;
        }

        // A link's button field (0 = none) highlights that button where the link lands.
        void HighlightButton(int button)
        {
            // A button of 0 leaves the current highlight untouched.
            if (button != 0) SetHighlightKnown(m, button);
        }
    }

    /// <summary>
    /// Menu domains look the PGC up within the current unit; other domains pass -1.
    /// </summary>
    private Pgc? PgcOf(PathState m) => _disc.GetPgc(m.Domain, m.Vtsn, m.Pgcn,
        m.Domain is DvdDomain.VmgMenu or DvdDomain.VtsMenu ? m.Unit : -1);
}
