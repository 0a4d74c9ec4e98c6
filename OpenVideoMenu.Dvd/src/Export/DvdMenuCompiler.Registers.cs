/*
 * Symbolic execution for the menu compiler: each path carries, for every register, a sorted set of
 * possible values, and null marks a register as unknown. Merge joins paths that arrive at the same
 * point, and Continue decides after each command whether the walk goes on, forks on a parental
 * request, or stops. Conditions are folded when every candidate pair agrees, and are otherwise
 * emitted as runtime tests that narrow the candidates on each branch through Refine. Focus and
 * SPRM 8 are kept in sync through shared generated actions. Random and shuffled PGCs become
 * PlayAll items, with their prohibited user ops as time windows on the media.
 */
using System.Runtime.CompilerServices;
using OpenVideoMenu.Dvd.Commands;
using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Export;

/// <summary>
/// Compiles a disc's menu commands to menu actions. Every register holds a set of
/// candidate values; a set of more than MaxCandidates values counts as unknown.
/// </summary>
public sealed partial class DvdMenuCompiler
{
    /// <summary>
    /// Joins the paths in arrivals into m. Each register gets the union of the arrivals'
    /// candidates, but a GPRM whose union is unknown falls back to m.Global, while an unknown SPRM
    /// stays null. Visit counts keep the highest count per key. The highlight state comes from the
    /// first arrival only. With no arrivals, m is left untouched.
    /// </summary>
    private static void Merge(PathState m, IReadOnlyList<PathState> arrivals)
    {
        if (arrivals.Count == 0) return;
        var first = arrivals[0];

        var g = new ushort[MaxCandidates][];
        for (var i = 0; i < MaxCandidates; i++)
            g[i] = Union(arrivals.Select(a => a.G[i])) ?? m.Global[i];

        var s = new ushort[24][];
        for (var i = 0; i < 24; i++)
            s[i] = Union(arrivals.Select(a => a.S[i]));

        m.G = g;
        m.S = s;
        m.Hl = first.Hl;

        foreach (var a in arrivals)
        {
            // For each key, the larger of the arriving count and the count m already holds is
            // kept, so a loop limit reached on any path still applies after the join.
            foreach (var (key, seen) in a.Visits)
                m.Visits[key] = Math.Max(seen, m.Visits.TryGetValue(key, out var kept) ? kept : 0);
            m.Seen.UnionWith(a.Seen);
            m.LineGuard = Math.Max(m.LineGuard, a.LineGuard);
            // Written registers are only pooled when both m and the arrival are inside a title
            // run.
            if (a.Run != null && m.Run != null)
                m.Run.Written.UnionWith(a.Run.Written);
        }
    }

    /// <summary>Walk on? A Link leaves; an unsatisfied `if` forks the run.</summary>
    private bool Continue(PathState m, DvdOp? flow, CommandSource source)
    {
        switch (flow)
        {
            case GotoOp g:
                {
                    // A pending parental request followed by an inline goto forks the walk in two.
                    // One path takes the goto with SPRM 13 set to the requested level, and the
                    // other falls through to the next line. The two outputs become the Then and
                    // Else blocks of a single RequestParentalAction, and this walk stops.
                    if (m.ParentalRequest is { } level && source == CommandSource.Inline && m.Dry is null)
                    {
                        m.ParentalRequest = null;
                        var allowed = m.Clone();
                        var blocked = m.Clone();
                        allowed.S[13] = One(level);
                        if (_sprmsRead.Contains(13)) allowed.Out.Add(Set(Use("s13"), level));
                        allowed.Line = g.Line;
                        blocked.Line++;
                        // The lists are taken before the forks are walked, so whatever the walks
                        // add to them lands in these blocks.
                        var then = allowed.Out; var @else = blocked.Out;
                        Go(allowed);
                        Go(blocked);
                        m.Out.Add(new RequestParentalAction
                        {
                            Level = level,
                            Then = Block(then) ?? Set(Use("_none"), 0),
                            Else = Block(@else)
                        });
                        return false;
                    }
                    m.ParentalRequest = null;
                    if (source == CommandSource.Inline)
                    {
                        var backwards = g.Line <= m.Line;
                        m.Line = g.Line;
                        // A backward jump in the Pre or Post phase of a plain path is a loop. A
                        // dry walk only records where it happens, and a real walk emits a call to
                        // the named action for this point instead of unrolling it.
                        if (backwards && m.Phase is Phase.Pre or Phase.Post
                            && !m.Inline && m.Run == null && m.Joins.Count == 0)
                        {
                            if (m.Dry is { } dry) { dry.Add(PointOf(m)); return false; }
                            m.Out.Add(new RunAction { Action = NamedFor(m) });
                            return false;
                        }
                    }
                    return true;
                }
            case BreakOp:
                // The rest of the inline region is a different story; stop compiling it.
                if (source == CommandSource.Inline) m.Line = int.MaxValue;
                return true;
            // A LinkRSM resumes playback, and its Data1 is the button to highlight; any other link
            // is handled by ApplyLink.
            case LinkOp l:
                if (l.Link.Cmd == LinkCmd.LinkRSM) return Resume(m, source, l.Link.Data1);
                return ApplyLink(m, l.Link);
            // No flow op means the command fell through. Inline code moves to the next line and
            // carries on, while a button command ends its run here.
            case null:
                if (source == CommandSource.Inline) m.Line++;
                if (source != CommandSource.Button) return true;
                // A single known SPRM 8 becomes a static focus: the button number is held from bit
                // 10 up, so 3072 gives b3.
                if (m.Hl is HlKind.Known && Single(m.S[8]) is { } focus)
                    m.Out.Add(Set("@focus", $"b{focus >> 10}"));
                else if (m.Hl is HlKind.Variable) FocusFromRegister(m);
                EndRun(m, trail: false);
                return false;
            default: return true;
        }
    }

    /// <summary>
    /// Resumes the playback the menu interrupted, with the button to highlight in SPRM 8.
    /// </summary>
    private bool Resume(PathState m, CommandSource source, int button)
    {
        // A dry walk emits nothing; it only takes the exit through Continue at the end.
        if (m.Dry is null)
        {
            // The button number is shifted into bits 10 and up, so button 2 writes 2048 to s8.
            // With no button given, a single known candidate is written instead, and an unknown
            // highlight is copied from the focus at runtime.
            if (button != 0)
                Emit(m, Set(Use("s8"), button << 10), false);
            else if (m.Hl is HlKind.Known && Single(m.S[8]) is { } known)
                Emit(m, Set(Use("s8"), known), false);
            else if (m.Hl is HlKind.Unknown) FocusToS8(m);
            if (m.Navigated is { } flag) flag.Set = true;
            EndRun(m, trail: false);
            // When SPRMs 4-7 are read, the position flags are cleared before resuming, but only if
            // @resumeMedia is not empty.
            if (TracksPosition)
                m.Out.Add(new IfAction
                {
                    Test = new Test.Compare("@resumeMedia", "ne", ""),
                    Then = Block(PlayerPositionFlags(0)) ?? Set(Use("_none"), 0)
                });
            m.Out.Add(new ResumeAction());
        }
        // Exits through the no-flow case of Continue, so inline code moves on a line and button
        // code ends its run as it does at its end.
        return Continue(m, null, source);
    }

    /// <summary>
    /// True when either side of the condition names a register the run has written; immediates have
    /// no name and never match.
    /// </summary>
    private bool ReadsWritten(TitleRun run, DvdCondition c)
    {
        var left = Name(c.Left);
        return left is not null && run.Written.Contains(left)
            || Name(c.Right) is { } right && run.Written.Contains(right);
    }

    // ------------------------------------------------------------------
    // Candidate sets.
    // ------------------------------------------------------------------

    private static string? Name(Operand o) => o.Kind switch
    {
        OperandKind.Gprm => $"g{o.Value}",
        OperandKind.Sprm => $"s{o.Value}",
        _ => null
    };

    private static ushort[] One(int v) => [(ushort)v];

    /// <summary>
    /// Yields a value only for a set of exactly one element; null, empty and larger sets all give
    /// null.
    /// </summary>
    private static ushort? Single(ushort[]? v) => v is [var x] ? x : null;

    /// <summary>
    /// Two unknowns count as equal. Otherwise the arrays are compared element by element, which
    /// works as a set comparison because Union returns them sorted.
    /// </summary>
    private static bool Same(ushort[]? a, ushort[]? b)
        => a is null ? b is null : b is not null && a.AsSpan().SequenceEqual(b);

    /// <summary>
    /// Sorted union of the sets. Any null input, or a union that grows past MaxCandidates, makes
    /// the result unknown. For example, {1,2} and {2,3} give [1,2,3].
    /// </summary>
    private static ushort[]? Union(IEnumerable<ushort[]?> sets)
    {
        var all = new SortedSet<ushort>();
        foreach (var s in sets)
        {
            if (s is null) return null;
            all.UnionWith(s);
            if (all.Count > MaxCandidates) return null;
        }
        return [.. all];
    }

    /// <summary>
    /// An immediate yields its own value, and a GPRM yields its stored set.
    /// </summary>
    private static ushort[]? Candidates(PathState m, Operand o) => o.Kind switch
    {
        OperandKind.Immediate => One(o.Value),
        OperandKind.Gprm => m.G[o.Value],

        // SPRM 8 is only known while the highlight is.
        _ when o.Value == 8 && m.Hl is not HlKind.Known => null,

        _ => (uint)o.Value < 24 ? m.S[o.Value] : One(0)
    };

    private ushort? Known(PathState m, Operand o) => Single(Candidates(m, o));

    /// <summary>
    /// Folds the condition over every pair of left and right candidates. It yields true or false
    /// only when all pairs agree, and null when either side is unknown, a set is empty, or the
    /// pairs disagree. For example, {1,2} &lt; {3} gives true, while {3,4} == {3} gives null.
    /// </summary>
    private bool? Evaluate(PathState m, DvdCondition c)
    {
        var a = Candidates(m, c.Left);
        var b = Candidates(m, c.Right);
        if (a is null || b is null) return null;

        bool? result = null;
        foreach (var x in a)
            foreach (var y in b)
            {
                var held = Holds(c.Op, x, y);
                if (result is null) result = held;
                else if (result != held) return null;
            }
        return result;
    }

    /// <summary>
    /// Op 1 is a bitwise AND test; op codes outside 1-7 always hold.
    /// </summary>
    private static bool Holds(int op, int a, int b) => op switch
    {
        1 => (a & b) != 0,
        2 => a == b,
        3 => a != b,
        4 => a >= b,
        5 => a > b,
        6 => a <= b,
        7 => a < b,
        _ => true
    };

    /// <summary>A known register compares as a number; an unknown one as its variable.</summary>
    private Value ValueOf(PathState m, Operand o)
        => Known(m, o) is { } k ? k : Value.Of(VarOf(m, o));

    // ------------------------------------------------------------------
    // Menu actions.
    // ------------------------------------------------------------------

    private void FocusToS8(PathState m)
    {
        // The shared focus-to-s8 action is built once. It starts with s8 = 1024, so a focus
        // matching none of the tests gives button 1. Then, for each of b2 to b36, it writes n *
        // 1024.
        if (!Actions.ContainsKey(FocusAction))
        {
            var step = new List<MenuAction> { Set("s8", 1024) };
            foreach (var n in Enumerable.Range(2, 35))
                step.Add(new IfAction
                {
                    Test = new Test.Compare("@focus", "eq", $"b{n}"),
                    Then = Set("s8", n * 1024)
                });
            Actions[FocusAction] = new DoAction { Steps = step };
        }
        Use("s8");
        Emit(m, new RunAction { Action = FocusAction }, true);
    }

    /// <summary>
    /// Writes the focused button to SPRM 8, but only while something has the focus.
    /// </summary>
    private MenuAction OverlayFocusToS8()
    {
        // FocusToS8 on the root path makes sure the shared action exists before this wrapper calls
        // it. The wrapper skips the copy while nothing has the focus.
        if (!Actions.ContainsKey(OverlayFocusAction))
        {
            FocusToS8(Root());
            Actions[OverlayFocusAction] = new IfAction
            {
                Test = new Test.Compare("@focus", "ne", ""),
                Then = new RunAction { Action = FocusAction }
            };
        }
        Use("s8");
        return new RunAction { Action = OverlayFocusAction };
    }

    private MenuAction S8ToFocus()
    {
        if (!Actions.ContainsKey(S8FocusAction))
        {
            var step = new List<MenuAction>();
            // The reverse mapping covers buttons 1 to 36; an s8 value that is not one of these
            // multiples of 1024 leaves the focus as it was.
            foreach (var n in Enumerable.Range(1, 36))
                step.Add(new IfAction
                {
                    Test = new Test.Compare("s8", "eq", n * 1024),
                    Then = Set("@focus", $"b{n}")
                });
            Actions[S8FocusAction] = new DoAction { Steps = step };
        }
        return new RunAction { Action = S8FocusAction };
    }

    /// <summary>
    /// Names the runtime variable for a register and emits whatever must run first for it to hold
    /// the right value. GPRMs map directly. SPRM 8 over a title is refreshed from the overlay focus
    /// during cell commands, and SPRM 8 under an unknown highlight is refreshed from the menu
    /// focus.
    /// </summary>
    private string VarOf(PathState m, Operand o)
    {
        if (o.Kind == OperandKind.Gprm) return Use($"g{o.Value}");

        // Over a title, SPRM 8 is the button the overlay has focused.
        if (o.Value == 8 && m.Domain == DvdDomain.Title)
        {
            if (m.Phase == Phase.CellCommand) Emit(m, OverlayFocusToS8(), true);
            return Use("s8");
        }
        if (o.Value == 8 && m.Hl is HlKind.Unknown)
        {
            FocusToS8(m);
            return Use("s8");
        }

        // SPRMs read this way are recorded, and this set decides later which position flags and
        // SPRM 13 writes get emitted.
        _sprmsRead.Add(o.Value);
        if (o.Value is >= 4 and <= 7)
        {
            // SPRMs 4-7 depend on the playback position, so the action that computes them runs
            // before each read.
            PositionRegisters.Add(o.Value);
            Emit(m, new RunAction { Action = PlayerPositionAction }, false);
        }
        return Use($"s{o.Value}");
    }

    // ------------------------------------------------------------------
    // PlayAll
    // ------------------------------------------------------------------

    private PlaybackPlan RecordPositions(TitleRun run, PlaybackPlan plan)
    {
        // Checks that the disc yields each run position's expected SPRMs 4-7 at its sector; if it
        // does not, the plan's media is renamed until Store succeeds.
        var positions = TitlePositions(run);
        var media = plan.Media;
        if (!Store(media))
        {
            // The alias is the first positive title number among the positions, or 0 if there is
            // none. The retries are named tt{alias}, then tt{alias}-2, tt{alias}-3 and so on.
            var alias = positions.Select(p => p.Item2.Ttn).FirstOrDefault(t => t > 0);
            var number = 1;
            while (!Store(media))
            {
                media = _media.Alias(plan.Media, number == 1 ? $"tt{alias}" : $"tt{alias}-{number}");
                number++;
            }
            plan = plan with { Media = media };
        }

        if (!MediaPositions.TryGetValue(media, out var onMedia))
            MediaPositions[media] = onMedia = [];
        // TryAdd keeps the first position recorded for a sector on this media.
        foreach (var (sector, position) in positions)
            onMedia.TryAdd(sector, position);
        return plan;

        bool Store(string media)
        {
            // The disc's parental level and audio and subpicture streams are changed to reproduce
            // each position, and the finally block restores them, even when Store returns early.
            var savedLevel = _disc.ParentalLevel;
            var savedAudio = _disc.AudioStream();
            var savedSubpicture = _disc.SubpictureStream();
            try
            {
                foreach (var (sector, expected) in positions)
                {
                    // When the position found at the sector differs from the expected one, the
                    // expected parental level and streams are applied and the position is reset
                    // both without and with icQuirks. If it still differs, the media fails.
                    var s4to7 = _disc.ScanningInformation(_disc.SmallestVobu(sector)).S4To7;
                    if (!s4to7.SequenceEqual(expected.S4to7))
                    {
                        if (expected.ParentalLevel > 0)
                        {
                            _disc.ParentalLevel = expected.ParentalLevel;
                            _disc.PositionResetParental(sector, out _);
                        }
                        // An audio value of 15 or a subpicture value of 63 leaves that stream as
                        // it is.
                        if (expected.Audio != 15) _disc.AudioStream((byte)expected.Audio);
                        if (expected.Subpicture != 63) _disc.SubpictureStream((byte)expected.Subpicture);
                        _disc.PositionResetS4to7(sector, expected.Ttn, icQuirks: false, out _);
                        _disc.PositionResetS4to7(sector, expected.Ttn, icQuirks: true, out _);
                        if (!_disc.ScanningInformation(_disc.SmallestVobu(sector)).S4To7.SequenceEqual(expected.S4to7))
                            return false;
                    }
                    media = _media.Alias(media, $"aspect-{_disc.ScanningInformation(_disc.SmallestVobu(sector)).S5}/{expected.Fine}");
                }
                return true;
            }
            finally
            {
                _disc.ParentalLevel = savedLevel;
                _disc.AudioStream(savedAudio);
                _disc.SubpictureStream(savedSubpicture);
            }
        }
    }

    /// <summary>Plays a PGC's programs at random, or shuffles them.</summary>
    private void PlayRandomPrograms(PathState m, Pgc pgc)
    {
        // The current run ends before the random play, and the play counts as a navigation.
        EndRun(m, trail: false);
        m.Navigations++;
        if (m.Navigated is { } flag) flag.Set = true;

        var items = new List<PlayItem>();
        for (var prog = 1; prog <= pgc.ProgramMap.Count; prog++)
        {
            var first = pgc.ProgramMap[prog - 1];
            // A program spans from its first cell to the cell before the next program's first
            // cell; the last program ends at the PGC's last cell. For example, a ProgramMap of
            // [1,4,6] over 7 cells gives cells 1-3, 4-5 and 6-7.
            var last = prog < pgc.ProgramMap.Count ? pgc.ProgramMap[prog] - 1 : pgc.Cells.Count;

            var run = new TitleRun();
            for (var cell = first; cell <= last; cell++)
            {
                var p = pgc.Cells[cell - 1];
                // Of an angle block, only the first cell is kept, so each program plays a single
                // angle.
                if (p.IsAngleBlock && p.BlockMode != (int)CellBlockMode.First) continue;
                run.Cells.Add(new PlayedCell(m.Vtsn, m.Pgcn, cell, p.FirstSector, p.LastSector,
                    p.Duration.TotalSeconds, StartsChapter(m.Vtsn, m.Pgcn, pgc, cell)));
                // Titles runs parallel to Cells and holds the candidate SPRM 4 and 5, with 0 where
                // a value is not single.
                run.Titles.Add((Single(m.S[4]) ?? 0, Single(m.S[5]) ?? 0));
                if (p.CellCommandNumber > 0)
                    Warnings.Add(DvdWarningCode.RandomCellCommand,
                        $"VTS {m.Vtsn} title PGC {m.Pgcn} plays at random and its cell {cell} has a command; it isn't exported.");
            }
            var location = run.Cells.Count == 0 ? null : _media.Map(run.Cells);
            // A program whose cells map to no media is dropped, and its titles are recorded as
            // missing.
            if (location is null)
            {
                foreach (var t in TitlesOf(run.Cells)) MissingTitles.Add(t);
                continue;
            }
            location = RecordPositions(run, location);

            var (prohibits, windows) = RunProhibits(run, location);
            if (!MediaCues.TryGetValue(location.Media, out var onMedia)) MediaCues[location.Media] = onMedia = new();
            NavProhibits(run, location, onMedia);

            items.Add(new PlayItem
            {
                Media = location.Media,
                Start = location.Start > 0.0005 ? Math.Round(location.Start, 3) : null,
                End = location.End is { } end ? Math.Round(end, 3) : null,
                Prohibits = prohibits,
                ProhibitsAt = windows,
                Keys = KeysFor(DvdDomain.Title, m.Vtsn)
            });
        }

        // With no playable programs nothing is emitted, although the run has already ended.
        if (items.Count == 0) return;

        // Bit 7 of the playback mode selects shuffle, and the low seven bits hold the count.
        // Random play uses that count, and shuffle ignores it and plays every item, which the
        // warning reports.
        var shuffle = (pgc.PlaybackMode & 0x80) != 0;
        if (shuffle && (pgc.PlaybackMode & 0x7f) is var n and > 0 && n != items.Count)
            Warnings.Add(DvdWarningCode.ShufflePartial, $"VTS {m.Vtsn} title PGC {m.Pgcn} shuffles {n} of its {items.Count} programs; shuffle plays them all.");
        var after = new List<MenuAction>();
        var play = new PlayAllAction
        {
            Items = items,
            Order = shuffle ? "shuffle" : "random",
            Count = shuffle ? null : pgc.PlaybackMode & 0x7f,
            After = new DoAction { Steps = after }
        };

        PlayerHasPosition(m);

        m.Out.Add(play);
        // Later actions on this path are written into After, so they run once the PlayAll has
        // finished.
        m.Out = after;
    }

    /// <summary>The names of the user operations a prohibited-ops mask bars.</summary>
    public static List<string>? Prohibits(uint uops)
    {
        var names = new List<string>();
        // Bit n of the mask selects UopNames[n]; a name that is already listed is not added again,
        // and an empty result is null.
        for (var bit = 0; bit < UopNames.Length; bit++)
            if ((uops & (1 << bit)) != 0 && !names.Contains(UopNames[bit])) names.Add(UopNames[bit]);
        return names.Count > 0 ? names : null;
    }

    /// <summary>
    /// The prohibited user ops of a run's cells: what every cell prohibits, and windows over
    /// the cells that prohibit more.
    /// </summary>
    private (List<string>? All, List<ProhibitWindow>? Windows) RunProhibits(TitleRun run, PlaybackPlan plan)
    {
        var sets = new List<uint>();
        for (var i = 0; i < run.Cells.Count; i++)
        {
            var cell = run.Cells[i];
            // A cell's prohibited ops are its PGC's mask ORed with the low two bits of the
            // playback type of the title recorded for that cell.
            var bits = _disc.GetPgc(DvdDomain.Title, cell.Vtsn, cell.Pgcn, -1)?.ProhibitedUserOps ?? 0;
            var title = i < run.Titles.Count ? _disc.GetTitle(run.Titles[i].Item1) : null;
            if (title is not null) bits |= (uint)(title.PlaybackType & 3);
            sets.Add(bits);
        }
        if (sets.Count == 0) return (null, null);

        // The AND over all cells gives the ops every cell prohibits. Each cell with more ops gets
        // a window from the previous cell's end, or the plan's start for the first cell, to its
        // own end. Cells with unknown bounds are skipped.
        var everywhere = sets.Aggregate((a, b) => a & b);
        var windows = new List<ProhibitWindow>();
        for (var i = 0; i < sets.Count; i++)
        {
            if (sets[i] == everywhere) continue;
            if ((i == 0 ? plan.Start : plan.CellEnds[i - 1]) is not { } from || plan.CellEnds[i] is not { } to) continue;
            var ops = Prohibits(sets[i] & ~everywhere)!;
            // Adjacent cells with the same ops make one window.
            if (windows.Count > 0 && windows[^1].To is { } end
                && Math.Abs(end - from) < 0.002 && windows[^1].Ops.SequenceEqual(ops))
            {
                windows[^1].To = Math.Round(to, 3);
                continue;
            }
            windows.Add(new ProhibitWindow { From = Math.Round(from, 3), To = Math.Round(to, 3), Ops = ops });
        }
        return (Prohibits(everywhere), windows.Count > 0 ? windows : null);
    }

    /// <summary>
    /// The user ops each cell's navigation packs prohibit, as windows on the media; each
    /// cell at a position is read once.
    /// </summary>
    private void NavProhibits(TitleRun run, PlaybackPlan plan, MediaCueSet onMedia)
    {
        for (var i = 0; i < run.Cells.Count; i++)
        {
            var cell = run.Cells[i];
            if ((i == 0 ? plan.Start : plan.CellEnds[i - 1]) is not { } from || plan.CellEnds[i] is not { } to) continue;
            // The key is the cell and its start time, so the same cell played again at the same
            // media position is only read once.
            if (!onMedia.UopCells.Add((cell.Vtsn, cell.Pgcn, cell.Cell, from))) continue;
            var readings = _disc.TitleCellUops(cell.Vtsn, cell.Pgcn, cell.Cell, _options.TitleButtonVobus);
            for (var j = 0; j < readings.Count; j++)
            {
                var ops = Prohibits(readings[j].Uops);
                if (ops is null) continue;
                var winFrom = Math.Round(from + readings[j].At, 3);
                // Each reading's window runs until the next reading, or to the cell's end for the
                // last one, and is clamped to that end. Empty windows are dropped, and TryAdd
                // keeps the first window at a given start.
                var winTo = Math.Round(Math.Min(to, j + 1 < readings.Count ? from + readings[j + 1].At : to), 3);
                if (winTo > winFrom)
                    onMedia.Windows.TryAdd(winFrom, new ProhibitWindow { From = winFrom, To = winTo, Ops = ops });
            }
        }
    }

    // ------------------------------------------------------------------
    // SPRMs 4-7: the chain's read position at each media position.
    // ------------------------------------------------------------------

    /// <summary>The flag for the media position's SPRM n.</summary>
    public static string PositionFlagOf(int n) => $"{PositionFlag}{n}";

    /// <summary>
    /// Sets the position flags of the SPRMs 4-7 that are read.
    /// </summary>
    private List<MenuAction> PlayerPositionFlags(int value)
        => [.. new[] { 4, 5, 6, 7 }.Where(_sprmsRead.Contains).Select(n => Set(Use(PositionFlagOf(n)), value))];

    /// <summary>
    /// True once any of SPRMs 4-7 has been read.
    /// </summary>
    private bool TracksPosition => _sprmsRead.Overlaps((int[])[4, 5, 6, 7]);

    private void PlayerHasPosition(PathState m)
    {
        // After a playback is emitted, the flags of the read SPRMs 4-7 are set to 1; Resume sets
        // them to 0 again.
        if (TracksPosition) m.Out.AddRange(PlayerPositionFlags(1));
    }

    /// <summary>
    /// The unknown side goes first. When the left side is known, the right variable is compared
    /// with the Mirrored operator against the left's value.
    /// </summary>
    private Test TestFor(PathState m, DvdCondition c)
    {
        var resolved = Known(m, c.Left);
        return resolved is null
            ? new Test.Compare(VarOf(m, c.Left), TestOps[c.Op], ValueOf(m, c.Right))
            : new Test.Compare(VarOf(m, c.Right), Mirrored[c.Op], resolved.Value);
    }

    /// <summary>Keep only the candidates that could have satisfied (or failed) this condition.</summary>
    private static void Refine(PathState m, DvdCondition c, bool held)
    {
        // When both sides can be enumerated, each side keeps only the candidates that some
        // candidate on the other side can pair with to give the observed result. For example, g1
        // {1,2,3} < 3 taken as true leaves g1 {1,2}.
        var left = Candidates(m, c.Left);
        var right = Candidates(m, c.Right);

        if (left is not null && right is not null)
        {
            Learn(m, c.Left, left.Where(a => right.Any(b => Holds(c.Op, a, b) == held)).ToArray());
            Learn(m, c.Right, right.Where(b => left.Any(a => Holds(c.Op, a, b) == held)).ToArray());
            return;
        }

        // One side is a variable we can't enumerate; an equality still pins it.
        if ((c.Op == 2 && held) || (c.Op == 3 && !held))
        {
            if (left is null && Single(right) is { } only) Learn(m, c.Left, One(only));
            else if (right is null && Single(left) is { } known) Learn(m, c.Right, One(known));
        }
    }

    private static void Learn(PathState m, Operand o, ushort[] v)
    {
        // An empty set means no candidate fits, and the old set is kept. SPRM 8, SPRMs 24 and
        // above, and immediates are never stored.
        if (v.Length == 0) return;
        if (o.Kind == OperandKind.Gprm) m.G[o.Value] = v;
        else if (o.Kind == OperandKind.Sprm && o.Value != 8 && o.Value < 24) m.S[o.Value] = v;
    }
}
