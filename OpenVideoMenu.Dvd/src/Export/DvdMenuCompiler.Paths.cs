/*
 * Turns a DVD navigation structure into menu actions by stepping a path machine (PathState)
 * through program chains, one phase at a time. Go drives the machine through EnterPgc, Pre,
 * PlayProgram, PlayCell, CellCommand, NextCell, Post and AfterPost, plus Button for a forced
 * activation, and Execute runs one decoded instruction. Where a condition's value is unknown, the
 * machine is cloned into two outcomes whose outputs become an IfAction; ConditionalSet, TrySkip
 * and TryJoin try cheaper shapes first. Dry clones record program points in Dry instead of writing
 * output, and TryJoin compares them. Join points catch machines in Arrived so their states can be
 * merged. Step, fork and entry counters and the cut flag live in m.Shared and are common to every
 * clone of one path.
 */
using OpenVideoMenu;
using OpenVideoMenu.Dvd.Commands;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;
using System.Collections.Immutable;

namespace OpenVideoMenu.Dvd.Export;

/// <summary>Symbolically runs a hand-authored DVD Video menu structure and
/// returns the OpenVideoMenu description of the menu the disc author wrote.</summary>
public sealed partial class DvdMenuCompiler
{
    // ---- running one path -------------------------------------------------

    /// <summary>Runs a machine to its end and returns what it appended.</summary>
    private List<MenuAction> Follow(PathState m)
    {
        // The output list is captured before running, so the caller gets the list the machine held
        // when it started.
        List<MenuAction> done = m.Out;
        Go(m);
        return done;
    }

    /// <summary>
    /// Each loop pass handles one phase; both `continue` and a `break` out of the switch start the
    /// next pass, and the method ends only through a `return`.
    /// </summary>
    private void Go(PathState m)
    {
        while (true)
        {
            _options.Trace?.Invoke($"  [{m.GetHashCode():x8}] {m.Domain} vts{m.Vtsn} pgc{m.Pgcn} pg{m.Pgn} c{m.Cell} {m.Phase} L{m.Line} run={m.Run?.Cells.Count}");
            // Dry runs do not count toward the step budget; real steps are counted in m.Shared, so
            // all forks of a path draw on one budget.
            if (m.Dry is null && ++m.Shared.Steps > _options.StepBudget)
            {
                Cut(m, "too many steps");
                return;
            }
            // A machine pointing at no program chain ends its current run where it is.
            Pgc? pgc = PgcOf(m);
            if (pgc is null)
            {
                EndRun(m, false);
                return;
            }

            switch (m.Phase)
            {
                case Phase.EnterPgc:
                    // a run with cells ends on entering a menu, or a title whose
                    // entries are taken inline
                    bool ends = m.Run?.Cells is { Count: > 0 } && !m.Inline
                                && (m.Domain is DvdDomain.FirstPlay or DvdDomain.VmgMenu or DvdDomain.VtsMenu
                                    || (m.Domain == DvdDomain.Title && InlineTitleEntries(m) >= 0));
                    // In a dry run, the point where a run would end is recorded as its last point,
                    // and the dry run stops there.
                    if (ends && m.Dry is not null)
                    {
                        m.Dry.Add(PointOf(m));
                        return;
                    }
                    // A real machine ends the cell run here, keeping whether that run was left by
                    // a call.
                    if (ends && m.Run is { } ending)
                        EndRun(m, ending.LeftByCall);
                    // A machine reaching a pending join point parks itself in that point's Arrived
                    // list and stops; the code that set the join picks it up from there.
                    if (m.Joins.Count > 0
                        && m.Joins.FirstOrDefault(j => j.Matches(m)) is { } leader)
                    {
                        leader.Arrived.Add(m);
                        return;
                    }
                    // An entry that Shares reports is not followed again: a dry run records the
                    // point, and a real run emits a RunAction naming it.
                    if (m.Dry is not null && Shares(m))
                    {
                        m.Dry.Add(PointOf(m));
                        return;
                    }
                    if (Shares(m))
                    {
                        m.Out.Add(new RunAction { Action = NamedFor(m) });
                        return;
                    }
                    m.NamedStart = false;
                    // The visit key holds the location and both register sets, so re-entering in
                    // exactly the same state is treated as a loop and ends the run.
                    var key = $"{m.Domain}:{m.Vtsn}:{m.Unit}:{m.Pgcn}:{m.Pgn}:{RegisterSetKey(m.G)}:{RegisterSetKey(m.S)}:{m.Hl}";
                    // This key leaves out the registers and counts every entry to the chain, so a
                    // loop that bumps a register on each pass (which gives a new visit key each
                    // time) still ends after 500 entries.
                    var pgcKey = $"{m.Domain}:{m.Vtsn}:{m.Pgcn}";
                    m.Visits[pgcKey] = m.Visits.TryGetValue(pgcKey, out int visits) ? visits + 1 : 1;
                    if (!m.Seen.Add(key) || m.Visits[pgcKey] > 500)
                    {
                        EndRun(m, false);
                        return;
                    }

                    // a title's own registers are set at its entry
                    if (m.Domain == DvdDomain.Title)
                    {
                        TitleRegisters(m);
                    }

                    // Entry gives each chain entry a number unique across the shared state;
                    // TrySkip uses it to tie a join point to this entry.
                    m.Entry = ++m.Shared.Entries;
                    m.Phase = Phase.Pre;
                    m.Line = 1;
                    m.LineGuard = 0;
                    continue;
                // Each pass runs at most one line of the pre or post list through Execute, then
                // loops to run the next one.
                case Phase.Pre:
                case Phase.Post:
                {
                    // the pending end of a title run waits for its post-commands
                    if (m.EndRunAtPost && m.Run is { Cells.Count: > 0 } && m.Dry is null
                        && m.Joins.Count == 0)
                    {
                        m.EndRunAtPost = false;
                        EndRun(m, false);
                    }
                    // a title run reaching its post-commands ends there and names
                    // the run that carries on
                    if (m.Phase == Phase.Post && m.Line == 1 && m.Domain == DvdDomain.Title
                        && m.Run is { Cells.Count: > 0 } && !m.Inline && !m.NamedStart
                        && pgc.PostCommands.Count > 0)
                    {
                        // A dry run stops at the point where the real run would end and name its
                        // continuation.
                        if (m.Dry is not null)
                        {
                            m.Dry.Add(PointOf(m));
                            return;
                        }
                        if (m.Joins.Count == 0)
                        {
                            EndRun(m, false);
                            m.Out.Add(new RunAction { Action = NamedFor(m) });
                            return;
                        }
                    }
                    if (m.Joins.Count > 0
                        && m.Joins.FirstOrDefault(j => j.Matches(m)) is { } join)
                    {
                        join.Arrived.Add(m);
                        return;
                    }
                    if (m.Dry is { } dry)
                    {
                        // A dry run stops after 400 recorded points and keeps the points it has,
                        // so a looping list cannot grow the list without limit.
                        if (dry.Count > 400)
                            return;
                        dry.Add(PointOf(m));
                    }

                    var script = m.Phase == Phase.Pre ? pgc.PreCommands : pgc.PostCommands;
                    // Lines are numbered from 1. LineGuard allows up to 256 lines per list entry,
                    // so a backward jump that keeps looping, or a line number outside the list,
                    // drops through to the phase change below.
                    if (m.Line >= 1 && m.Line <= script.Count && ++m.LineGuard <= 256)
                    {
                        // A false result means the machine stopped or was handed on (fork, skip or
                        // join), so this pass ends.
                        if (!Execute(m, DvdCommands.Decode(script[m.Line - 1]), CommandSource.Inline))
                            return;
                        break;
                    }

                    if (m.Phase == Phase.Pre)
                    {
                        // A program number below 1 is raised to 1. A chain with no cells or no
                        // programs goes straight to its post list, with the line counters reset.
                        if (m.Pgn < 1)
                            m.Pgn = 1;
                        m.Phase = pgc.CellCount == 0 || pgc.ProgramCount == 0 ? Phase.Post : Phase.PlayProgram;
                        if (m.Phase == Phase.Post)
                        {
                            m.Line = 1;
                            m.LineGuard = 0;
                        }
                    }
                    else
                    {
                        // After the post list, AfterPost decides whether the chain links on or the
                        // path ends.
                        m.Phase = Phase.AfterPost;
                    }
                    continue;
                }
                case Phase.PlayProgram:
                {
                    if (SharedLinkTarget(m))
                        return;
                    m.NamedStart = false;
                    // a title PGC in random or shuffle playback plays its programs
                    // as a set
                    if (m.Domain == DvdDomain.Title && pgc.PlaybackMode != 0 && m.Dry is null
                        && m.Joins.Count == 0)
                    {
                        PlayRandomPrograms(m, pgc);
                        ToPost(m);
                        break;
                    }
                    // A program number outside the program map sends the chain to its post list.
                    if (m.Pgn < 1 || m.Pgn > pgc.ProgramMap.Count)
                    {
                        ToPost(m);
                        break;
                    }

                    // ProgramMap holds the entry cell of each program, indexed from program 1.
                    m.Cell = pgc.ProgramMap[m.Pgn - 1];
                    if (m.Domain == DvdDomain.Title)
                        SetChapter(m);
                    m.Phase = Phase.PlayCell;
                    continue;
                }
                case Phase.PlayCell:
                {
                    if (SharedLinkTarget(m))
                        return;
                    m.NamedStart = false;
                    if (m.Joins.Count > 0
                        && m.Joins.FirstOrDefault(j => j.Matches(m)) is { } meeting)
                    {
                        meeting.Arrived.Add(m);
                        return;
                    }
                    // A dry run never goes past a played cell: it records title cells only, and
                    // stops at any cell.
                    if (m.Dry is { } dry)
                    {
                        if (m.Domain == DvdDomain.Title)
                            dry.Add(PointOf(m));
                        return;
                    }
                    // A cell number out of range sends the chain to its post list.
                    if (m.Cell < 1 || m.Cell > pgc.Cells.Count)
                    {
                        ToPost(m);
                        break;
                    }

                    // The program number is worked out again from the cell, so a jump straight to
                    // a cell keeps Pgn in step.
                    m.Pgn = pgc.ProgramOfCell(m.Cell);
                    var cell = pgc.Cells[m.Cell - 1];

                    // a title reached with a pending seek seeks into its clip
                    // instead of playing it from the start
                    if (m.Domain == DvdDomain.Title && m.Run is null && m.SeekMedia is { } seekMedia
                        && m.Pgcn == m.SeekPgcn)
                    {
                        double? into = _media.StartOf(seekMedia, m.Vtsn, cell.FirstSector, cell.LastSector);
                        if (into is { } at && at < (m.SeekEnd ?? double.MaxValue) - 0.001)
                        {
                            m.Out.Add(new SeekAction { At = Math.Round(at, 3) });
                            return;
                        }
                    }

                    if (m.Domain == DvdDomain.Title)
                    {
                        // a title's cells chain into one run
                        PlayTitleCell(m, pgc, cell);
                        // A null Run after PlayTitleCell means the title cell stopped the machine.
                        if (m.Run is null)
                            return;
                        m.Phase = Phase.CellCommand;
                        break;
                    }

                    // outside a title every cell ends the previous run
                    if (m.Run is { } runEnding)
                        EndRun(m, runEnding.LeftByCall);

                    // a cell with buttons stops at its menu, unless a button is
                    // activated by force
                    var hl = _disc.GetHighlight(m.Domain, m.Vtsn, m.Pgcn, m.Cell, m.Unit);
                    if (hl is { Buttons.Count: > 0 })
                    {
                        // A forced activation needs a button number above 0 that exists in the
                        // highlight. The button's command runs in the Button phase on the next
                        // pass.
                        if (hl.ForcedActivate > 0
                            && hl.Get(hl.ForcedActivate) is { } forced)
                        {
                            SetHighlightKnown(m, forced.Number);
                            m.Phase = Phase.Button;
                            m.Instruction = DvdCommands.Decode(forced.Command);
                            break;
                        }
                        StopAtMenu(m, hl);
                        return;
                    }

                    // a cell with a duration or a still time stops as a menu too
                    if (cell.Duration.TotalSeconds >= 0.05 || cell.StillTime != 0)
                    {
                        StopAtMenu(m, new HighlightInfo());
                        return;
                    }

                    m.Phase = Phase.CellCommand;
                    continue;
                }
                case Phase.CellCommand:
                {
                    // The cell number is clamped into range. NextCell is set before the command
                    // runs, so a command that does not jump falls through to the following cell.
                    // CellCommandNumber is counted from 1, and 0 means no command.
                    var current = pgc.Cells[Math.Clamp(m.Cell, 1, pgc.Cells.Count) - 1];
                    m.Phase = Phase.NextCell;
                    if (current.CellCommandNumber >= 1
                        && current.CellCommandNumber <= pgc.CellCommands.Count
                        && !Execute(m, DvdCommands.Decode(pgc.CellCommands[current.CellCommandNumber - 1]), CommandSource.Cell))
                    {
                        return;
                    }
                    break;
                }
                case Phase.NextCell:
                {
                    if (m.Cell < 1 || m.Cell > pgc.Cells.Count)
                    {
                        ToPost(m);
                        break;
                    }
                    var cell = pgc.Cells[m.Cell - 1];
                    int next = m.Cell + 1;
                    // Take cells 3 to 5 as an angle block with cell 5 marked Last, and start at
                    // cell 3. Cell 3 is not Last and cell 4 is in the block, so next becomes 5.
                    // Cell 4 is not Last and cell 5 is in the block, so next becomes 6. Cell 5 is
                    // Last, so the loop stops at 6.
                    if (cell.IsAngleBlock)
                    {
                        // skip the rest of the angle block
                        while (next <= pgc.Cells.Count
                               && (pgc.Cells[next - 2].BlockMode != (int)CellBlockMode.Last
                                   && pgc.Cells[next - 1].IsAngleBlock))
                        {
                            next++;
                        }
                    }
                    if (next > pgc.Cells.Count)
                    {
                        ToPost(m);
                        break;
                    }
                    m.Cell = next;
                    int program = pgc.ProgramOfCell(next);
                    // Passing into a new program updates Pgn and, in a title, the chapter.
                    if (program != m.Pgn)
                    {
                        m.Pgn = program;
                        if (m.Domain == DvdDomain.Title)
                            SetChapter(m);
                    }
                    m.Phase = Phase.PlayCell;
                    continue;
                }
                case Phase.AfterPost:
                {
                    // A title chain's still time becomes a hold on the last cell of the open run:
                    // 255 means wait for input, and any other value is taken as seconds.
                    if (m.Domain == DvdDomain.Title && pgc.StillTime != 0 && m.Run is { Cells.Count: > 0 } runHolding)
                    {
                        runHolding.Holds.Add((runHolding.Cells.Count - 1,
                            pgc.StillTime == 255 ? HoldTime.Input : (HoldTime)(double)pgc.StillTime));
                    }
                    if (pgc.StillTime == 255 && m.Domain is DvdDomain.VtsMenu or DvdDomain.VmgMenu)
                    {
                        // a menu that waits for a key without offering buttons
                        EndRun(m, false);
                        return;
                    }
                    // The next-chain link is followed from every domain except first play, and
                    // playback starts again at program 1.
                    if (pgc.NextPgc != 0 && m.Domain != DvdDomain.FirstPlay)
                    {
                        m.Pgcn = pgc.NextPgc;
                        m.Pgn = 1;
                        m.Phase = Phase.EnterPgc;
                    }
                    else
                    {
                        // With no next chain the path ends; only a real, non-inline machine emits
                        // an ExitAction.
                        EndRun(m, false);
                        if (m.Dry is null && !m.Inline)
                            m.Out.Add(new ExitAction());
                        return;
                    }
                    break;
                }
                case Phase.Button:
                {
                    // The instruction is cleared and the phase reset to PlayCell before the
                    // command runs, so a command that does not move the machine returns it to the
                    // same cell.
                    var instruction = m.Instruction;
                    m.Instruction = null;
                    m.Phase = Phase.PlayCell;
                    if (!Execute(m, instruction!, CommandSource.Button))
                        return;
                    break;
                }
            }
        }
    }

    private static void ToPost(PathState m)
    {
        m.Phase = Phase.Post;
        m.Line = 1;
        m.LineGuard = 0;
    }

    private void Cut(PathState m, string why)
    {
        // Only the first cut on a shared state counts and warns, and warnings stop being added at
        // 200. The run is ended every time.
        if (!m.Shared.Cut)
        {
            m.Shared.Cut = true;
            BudgetCuts++;
            if (Warnings.Count < 200)
                Warnings.Add(DvdWarningCode.PathStopped, $"Stopped following a path at {m.Domain} vts{m.Vtsn} pgc{m.Pgcn}: {why}.");
        }
        EndRun(m, false);
    }

    // ---- program controls (PGC pre/post lists) ----------------------------

    private bool Execute(PathState m, DvdInstruction ins, CommandSource source)
    {
        // An instruction's ops run in the order Before, condition, Guarded, After. Apply may set
        // flow to the op that moves control, and Continue then acts on it.
        DvdOp? flow = null;

        foreach (DvdOp op in ins.Before)
            Apply(m, op, ref flow);

        if (ins.Condition is { } condition)
        {
            bool? value = Evaluate(m, condition);
            // A dry run cannot fork, so it stops at an unknown condition.
            if (value is null && m.Dry is not null)
                return false;

            if (value is null)
            {
                // the fork
                if (_options.ForkBudget < ++m.Shared.Forks)
                {
                    Cut(m, "too many conditions");
                    return false;
                }

                // a condition that guards nothing but register stores
                if (flow is null && ins.Guarded.All(IsPlainSet))
                    return ConditionalSet(m, condition, ins, source);

                // a list's condition that stores and then jumps ahead over lines
                // of the same list
                if (flow is null && source == CommandSource.Inline && ins.Guarded.Count > 0
                    && ins.Guarded[^1] is GotoOp skipGoto
                    && ins.Guarded.Take(ins.Guarded.Count - 1).All(IsPlainSet)
                    && ins.After.Count == 0 && m.Run is not { Cells.Count: > 0 }
                    && TrySkip(m, condition, ins, skipGoto.Line))
                    return false;

                // both paths meeting again at a later point of the same code
                if (TryJoin(m, condition, ins, flow, source))
                    return false;

                // An open cell run is split before the fork, so that each outcome starts its own
                // run.
                if (m.Run is { Cells.Count: > 0 })
                    SplitRun(m);

                var test = TestFor(m, condition);

                // Both clones get After, but only the then clone gets Guarded, and each refines
                // the register knowledge to its own outcome.
                var thenMachine = m.Clone();
                var elseMachine = m.Clone();
                Refine(thenMachine, condition, true);
                Refine(elseMachine, condition, false);

                var thenFlow = flow;
                var elseFlow = flow;

                foreach (DvdOp op in ins.Guarded)
                    Apply(thenMachine, op, ref thenFlow);
                foreach (DvdOp op in ins.After)
                {
                    Apply(thenMachine, op, ref thenFlow);
                    Apply(elseMachine, op, ref elseFlow);
                }

                // The output lists are captured before running, and the fork ends this machine:
                // its own output receives only the IfAction built from both.
                var thenOut = thenMachine.Out;
                var elseOut = elseMachine.Out;
                if (Continue(thenMachine, thenFlow, source))
                    Go(thenMachine);
                if (Continue(elseMachine, elseFlow, source))
                    Go(elseMachine);
                m.Out.Add(new IfAction { Test = test, Then = Block(thenOut), Else = Block(elseOut) });
                return false;
            }

            // A condition known to be false skips only Guarded; After still runs.
            if (value.Value)
            {
                foreach (DvdOp op in ins.Guarded)
                    Apply(m, op, ref flow);
            }
        }
        else
        {
            foreach (DvdOp op in ins.Guarded)
                Apply(m, op, ref flow);
        }
        foreach (DvdOp op in ins.After)
            Apply(m, op, ref flow);

        return Continue(m, flow, source);
    }

    /// <summary>A command that stores into a register and does nothing else.</summary>
    private static bool IsPlainSet(DvdOp op)
        => op is SetGprmOp or SetGprmModeOp or SetStreamsOp or SetNavTimerOp or SetParentalOp;

    /// <summary>A conditional that guards nothing but plain register stores becomes one
    /// `if` around those stores, and the machine carries on without forking.</summary>
    private bool ConditionalSet(PathState m, DvdCondition c, DvdInstruction ins, CommandSource source)
    {
        // The store is run on an inline clone where the condition holds, while m takes the false
        // outcome. Merge then folds both states back into m, and no fork is counted beyond the one
        // already taken.
        var test = TestFor(m, c);
        var set = m.Clone();
        set.Inline = true;
        Refine(set, c, true);
        // Guarded holds only plain stores here, so the flow they give is not used, and After
        // starts with a fresh flow.
        DvdOp? setFlow = null;
        foreach (var op in ins.Guarded)
            Apply(set, op, ref setFlow);
        Refine(m, c, false);
        Merge(m, [set, m]);

        if (set.Out.Count > 0)
            Emit(m, new IfAction { Test = test, Then = Block(set.Out) }, false);
        DvdOp? afterFlow = null;
        foreach (var op in ins.After)
            Apply(m, op, ref afterFlow);
        return Continue(m, afterFlow, source);
    }

    /// <summary>Runs ahead over the lines a list's condition jumps past: they must not
    /// break and must not jump outside the skipped region.</summary>
    private bool TrySkip(PathState m, DvdCondition c, DvdInstruction ins, int join)
    {
        var pgc = PgcOf(m);
        var script = m.Phase == Phase.Pre ? pgc?.PreCommands
                      : m.Phase == Phase.Post ? pgc?.PostCommands : null;
        int from = m.Line + 1;
        if (script is null || join <= from || join > script.Count + 1)
            return false;
        // Any break, or any jump leaving the range from the next line to the target, makes the
        // skip unusable.
        for (int at = from; at < join; at++)
            foreach (var op in DvdCommands.Decode(script[at - 1]).AllOps())
                if (op is BreakOp || op is GotoOp jump && (jump.Line < from || jump.Line > join))
                    return false;

        // the path that jumps: the condition's work, as a machine of its own
        var skipped = m.Clone();
        Refine(skipped, c, true);
        DvdOp? flow = null;
        foreach (var op in ins.Guarded)
            Apply(skipped, op, ref flow);
        if (skipped.Out.Count > 0)
            return false;   // the skipped line stored — that is what the jump is FOR
        // The lead takes the false outcome from the next line, with a join placed at the target
        // line in this same entry. Follow returns the output of the skipped lines.
        var lead = m.Clone();
        Refine(lead, c, false);
        lead.Line = from;
        var join0 = new JoinPoint(m.Entry, new ProgramPoint(m.Domain, m.Vtsn, m.Pgcn, m.Phase, join, m.Pgn, m.Cell), m.Navigations, false);
        lead.Joins = m.Joins.Add(join0);
        var lines = Follow(lead);
        // The jumping clone and every machine arriving at the target are the states merged at the
        // target.
        var resumed = join0.Arrived.Prepend(skipped).ToList();

        // All of them must agree on the highlight kind, and on S[8] when the highlight is known;
        // otherwise the machine forks fully.
        if (resumed.Any(a => a.Hl != skipped.Hl || (a.Hl == HlKind.Known && !Same(a.S[8], skipped.S[8]))))
            return false;
        var test = TestFor(m, c);
        // The skipped lines run only when the condition is false, so they are emitted under the
        // negated test.
        if (Block(lines) is { } path)
            m.Out.Add(new IfAction { Test = Negate(test), Then = path });
        // m resumes at the target line with the merged state and runs on from there. The true
        // result makes Execute return false, since the path has already been followed.
        Merge(m, resumed);
        m.Line = join;
        Go(m);
        return true;
    }

    /// <summary>Follows both outcomes of a condition to the first point the code
    /// reaches either way; when both paths arrive there, they meet and the machine
    /// carries on from that point.</summary>
    private bool TryJoin(PathState m, DvdCondition c, DvdInstruction ins, DvdOp? flow, CommandSource source)
    {
        // Both outcomes are first run dry, and the meeting point is the earliest point of the
        // taken path that the other path also reaches.
        var here = Points(taken: true);
        var there = Points(taken: false).ToHashSet();
        if (here.Count == 0 || there.Count == 0)
            return false;

        ProgramPoint? meet = null;
        foreach (var p in here)
            if (there.Contains(p))
            {
                meet = p;
                break;
            }
        _options.Trace?.Invoke($"  join? {c} at {PointOf(m)}: yes {here.Count} pts, no {there.Count} pts, meet {meet}");
        if (meet is not { } at)
            return false;

        bool inRun = m.Run is { Cells.Count: > 0 };
        // Inside an open run, both branches share one NavigationFlag and run inline; if either one
        // navigates, the join is given up.
        var atEnd = new JoinPoint(0, at, m.Navigations, inRun);
        var navigated = new NavigationFlag();
        var then = Branch(taken: true, out var thenFlow);
        var else_ = Branch(taken: false, out var elseFlow);

        // Both branches carry the new join, so each parks itself on arrival rather than running
        // past it.
        then.Joins = else_.Joins = m.Joins.Add(atEnd);
        if (inRun)
        {
            then.Inline = else_.Inline = true;
            then.Navigated = else_.Navigated = navigated;
        }

        var thenLines = then.Out;
        var elseLines = else_.Out;
        var test = TestFor(m, c);
        if (Continue(then, thenFlow, source))
            Go(then);
        if (Continue(else_, elseFlow, source))
            Go(else_);

        var arrivals = atEnd.Arrived;
        // Inside a run with no arrivals, or after a navigation, false is returned and Execute
        // forks fully instead.
        if (inRun && (arrivals.Count == 0 || navigated.Set))
            return false;
        // If nothing arrived, or an arrival has an Old run, the paths are treated as apart. Each
        // arrival drops the join and goes on alone, and an empty then branch is filled with a
        // store to `_none`.
        if (arrivals.Count == 0 || arrivals.Any(a => a.Run is { Old: not null }))
        {
            // the paths do not meet: each arrival carries on by itself
            if (inRun)
                return false;
            foreach (var a in arrivals)
            {
                a.Joins = m.Joins;
                Go(a);
            }
            m.Out.Add(new IfAction
            {
                Test = test,
                Then = Block(thenLines) ?? Set(Use("_none"), (Value)0),
                Else = Block(elseLines),
            });
            return true;
        }

        var branch = new IfAction { Test = test, Then = Block(thenLines) ?? Set(Use("_none"), (Value)0), Else = Block(elseLines) };
        if (inRun)
            Emit(m, branch, false);
        else
            m.Out.Add(branch);
        // The open run takes the call status of the first arrival, and the Written and Seen sets
        // of every arrival.
        if (inRun && m.Run is { } sought)
        {
            sought.LeftByCall = arrivals[0].Run?.LeftByCall ?? sought.LeftByCall;
            foreach (var a in arrivals)
            {
                if (a.Run is null)
                    continue;
                sought.Written.UnionWith(a.Run!.Written);
                sought.Seen.UnionWith(a.Run!.Seen);
            }
        }
        // the first arrival carries on for all of them
        var joined = arrivals[0];
        // m takes the first arrival's position and lead-in, then merges all arrivals' states
        // before carrying on.
        m.Domain = joined.Domain;
        m.Vtsn = joined.Vtsn;
        m.Pgcn = joined.Pgcn;
        m.Pgn = joined.Pgn;
        m.Cell = joined.Cell;
        m.Phase = joined.Phase;
        m.Line = joined.Line;
        m.Entry = joined.Entry;
        m.LeadIn = new List<MenuCellRef>(joined.LeadIn);
        Merge(m, arrivals);
        Go(m);
        return true;

        // A dry run of one outcome: the program points it passes, in order, up to where it ends.
        List<ProgramPoint> Points(bool taken)
        {
            // The dry clone records every point it passes in its Dry list and stops at the limits
            // Go sets for dry runs.
            var dry = m.Clone();
            dry.Dry = [];
            var points = dry.Dry;
            Refine(dry, c, taken);
            DvdOp? f = flow;
            if (taken)
                foreach (DvdOp op in ins.Guarded)
                    Apply(dry, op, ref f);
            foreach (DvdOp op in ins.After)
                Apply(dry, op, ref f);
            if (Continue(dry, f, source))
                Go(dry);
            return points;
        }

        // The real machine for one outcome, with that outcome's stores applied.
        PathState Branch(bool taken, out DvdOp? f)
        {
            // The real clone for one outcome has Guarded applied only when the outcome is the
            // taken one, and After applied always.
            var e = m.Clone();
            Refine(e, c, taken);
            f = flow;
            if (taken)
                foreach (DvdOp op in ins.Guarded)
                    Apply(e, op, ref f);
            foreach (DvdOp op in ins.After)
                Apply(e, op, ref f);
            return e;
        }
    }
}
