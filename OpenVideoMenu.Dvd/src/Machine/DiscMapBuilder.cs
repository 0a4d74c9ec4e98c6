using System.Text;
using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Machine;

/// <summary>
/// Explores a DVD's menu state machine: first play and every entry PGC of the
/// VMGM/VTSM menu tables are simulated, and from every menu reached every
/// button (and a still timeout) is activated to find out where it really goes —
/// nested menus, titles that play, or settings that keep the same menu.
/// Afterwards the title inventory is built and each title is linked to what
/// reaches it.
/// </summary>
public static class DiscMapBuilder
{
    /// <param name="progress">Optional progress, reported at first play, once per
    /// menu as it is mapped, and at the end</param>
    public static DiscMap Build(DvdDisc disc, DiscMapOptions? options = null,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        options ??= new DiscMapOptions();
        var vm = new DvdVm(disc);
        var map = new DiscMap { Disc = disc };
        map.Warnings.AddRange(disc.Warnings);

        var byKey = new Dictionary<string, MenuNode>();
        var queue = new Queue<MenuNode>();

        // ---- first play lands somewhere; the entry PGCs of the VMGM and VTSM
        // menu tables are also entry points. ----
        progress?.Report("Simulating first play...");
        var start = vm.StartFromFirstPlay();
        map.Startup = start;
        if (start.Kind == VmStopKind.Menu)
            map.StartMenu = Register(start, 0, "first play");
        else
            map.Warnings.Add(DvdWarningCode.FirstPlayNoMenu, $"First play did not reach a menu: {start}");
        // Drains the queue before the seeds are tried, so menus reachable from first play are
        // mapped first and keep the lower Ids and depths.
        DrainQueue();

        var seeds = new List<(DvdDomain Domain, int Vtsn, int Pgcn, string Via)>();

        void AddSeeds(DvdDomain domain, int vtsn)
        {
            var unit = disc.MenuUnit(domain, vtsn);
            if (unit == null)
                return;
            for (var i = 0; i < unit.Pgcs.Count; i++)
                if (unit.Pgcs[i].IsEntry)
                    seeds.Add((domain, vtsn, i + 1, $"menu table ({unit.Pgcs[i].MenuType})"));
        }

        AddSeeds(DvdDomain.VmgMenu, 0);
        foreach (var vtsn in disc.TitleSets.Keys.OrderBy(k => k))
            AddSeeds(DvdDomain.VtsMenu, vtsn);

        foreach (var (domain, vtsn, pgcn, via) in seeds)
        {
            ct.ThrowIfCancellationRequested();
            var r = vm.EnterMenuPgc(domain, vtsn, pgcn);
            // Entry PGCs whose layout is already mapped are skipped. The first state reached for a
            // layout therefore wins, and the menu table only adds layouts that first play never
            // reached.
            if (r.Kind != VmStopKind.Menu || map.Menus.Any(m => m.LayoutKey == LayoutKey(r.State)))
                continue;            // not a menu, or a layout already mapped
            Register(r, depth: 1, via);
            // Each seed is drained straight away, so every menu it reaches is in map.Menus before
            // the next seed's layout check runs.
            DrainQueue();
        }

        BuildTitleInventory(map, start);

        progress?.Report($"Mapped {map.Menus.Count} menus and {map.Titles.Count} titles.");
        return map;

        // ------------------------------------------------------------------

        MenuNode? Register(VmResult r, int depth, string via)
        {
            var s = r.State;
            var layout = LayoutKey(s);
            // The key includes register values, so the same screen under different settings gets
            // its own key before the signature check merges them.
            var key = layout + "|" + s.RegisterKey();
            if (byKey.TryGetValue(key, out var known))
                return known;

            // Same layout, same button behaviour: the same menu with other settings.
            var variants = map.Menus.Where(m => m.LayoutKey == layout).ToList();
            // Activating every button here runs the simulator once per button for each new key,
            // before any limit is checked.
            var signature = Signature(vm, s, r.Highlight);
            var same = variants.FirstOrDefault(v => v.Signature == signature);
            if (same != null)
            {
                byKey[key] = same;
                return same;
            }
            // When the limits are hit, the first known variant of the layout is returned, or null
            // if there is none. Callers treat null as "menu limit reached".
            if (variants.Count >= options.MaxVariantsPerLayout || map.Menus.Count >= options.MaxMenus)
                return variants.FirstOrDefault();

            var pgc = disc.GetPgc(s.Domain, s.Vtsn, s.Pgcn);
            var node = new MenuNode
            {
                Id = map.Menus.Count + 1,
                Key = key,
                LayoutKey = layout,
                Domain = s.Domain,
                Vtsn = s.Vtsn,
                Pgcn = s.Pgcn,
                Cell = s.Cell,
                MenuType = pgc?.MenuType ?? MenuType.None,
                State = s.Clone(),
                Highlight = r.Highlight,
                Video = disc.MenuVideo(s.Domain, s.Vtsn),
                Depth = depth,
                ReachedVia = via,
                InitialButton = Math.Clamp(s.HighlightedButton, 1, Math.Max(1, r.Highlight.Buttons.Count)),
                Signature = signature,
            };
            foreach (var b in r.Highlight.Buttons)
                node.Buttons.Add(new MenuButtonNode { Button = b });
            // Must run after Buttons is filled and InitialButton is set, since both are read
            // there.
            MarkArrowReachability(node);
            // The node is queued before its buttons are resolved. Resolving them later can
            // register further menus, and DrainQueue keeps draining until the queue is empty.
            byKey[key] = node;
            map.Menus.Add(node);
            queue.Enqueue(node);
            return node;
        }

        void DrainQueue()
        {
            while (queue.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var node = queue.Dequeue();
                progress?.Report($"Mapping {node.Name} ({map.Menus.Count} menus found)...");
                foreach (var bn in node.Buttons)
                    bn.Target = Resolve(vm, node, bn.Button, options,
                        r => Register(r, node.Depth + 1, $"{node.Name} button {bn.Button.Number}"));
                ResolveTimeout(vm, disc, node, options,
                    r => Register(r, node.Depth + 1, node.Name + " timeout"));
            }
        }
    }

    public static string LayoutKey(VmState s) => $"{s.Domain}:{s.Vtsn}:{s.Pgcn}:{s.Cell}";

    /// <summary>
    /// What every button does in this state, as a comparable signature. Two
    /// states of one layout with the same signature are treated as the same menu.
    /// </summary>
    static string Signature(DvdVm vm, VmState state, HighlightInfo hl)
    {
        var sb = new StringBuilder();
        foreach (var b in hl.Buttons)
        {
            var r = vm.ActivateButton(state, b);
            // Kind is included so that two buttons with the same destination but different
            // outcomes still differ.
            sb.Append(b.Number).Append('=').Append(r.Kind).Append(':');

            if (r.Kind == VmStopKind.Title && r.Landing is { } l)
                sb.Append(l.Vtsn).Append('/').Append(l.Pgcn).Append('/').Append(l.Pgn);
            else if (r.Kind == VmStopKind.Menu)
                sb.Append(LayoutKey(r.State));
            sb.Append(';');
        }
        return sb.ToString();
    }

    // ==================================================================
    //  Still-timeout follow-through
    // ==================================================================

    /// <summary>
    /// A still cell that isn't infinite plays its <see cref="CellPlayback.StillTime"/>
    /// and then moves on. Following that gives the menu a timeout target, with
    /// the time it takes to get there.
    /// </summary>
    static void ResolveTimeout(DvdVm vm, DvdDisc disc, MenuNode node, DiscMapOptions options,
        Func<VmResult, MenuNode?> menuFor)
    {
        var pgc = disc.GetPgc(node.Domain, node.Vtsn, node.Pgcn);
        // Node.Cell is 1-based; an out-of-range cell leaves the menu with no timeout.
        if (pgc == null || node.Cell < 1 || node.Cell > pgc.Cells.Count)
            return;
        var cell = pgc.Cells[node.Cell - 1];
        // An infinite still (0xFF) adds nothing beyond the cell itself.
        var elapsed = cell.Duration + TimeSpan.FromSeconds(cell.StillTime != 0xFF ? cell.StillTime : 0);

        var after = vm.ContinueAfterStill(node.State);
        // Short titles played on the way to the next menu
        for (var i = 0; i < 3 && after.Kind == VmStopKind.Title
                              && after.Landing is { } l && l.PgcDuration < options.FollowThroughBelow; i++)
        {
            elapsed += l.PgcDuration;
            after = vm.ContinueAfterTitle(after.State);
        }
        if (after.Kind != VmStopKind.Menu)
            return;
        elapsed += after.MenuVideoPlayed;
        var menu = menuFor(after);
        // A timeout that returns to the same layout is a loop, not a destination, so none is
        // recorded.
        if (menu == null || menu.LayoutKey == node.LayoutKey)
            return;
        node.Timeout = new MenuButtonNode
        {
            Button = new DvdButton { Number = 0 },
            Target = new ButtonTarget
            {
                Kind = TargetKind.Menu,
                Menu = menu,
                ResultState = after.State,
                Detail = "after the still times out",
                LeadIn = after.LeadInCells,
            },
            ReachableByArrows = true,
        };
        node.TimeoutAfter = elapsed;
    }

    // ==================================================================
    //  Button resolution
    // ==================================================================

    /// <summary>
    /// Activates one button and classifies where it goes. If it lands on
    /// titles too short to be real ones and playback then returns to a
    /// different menu, the button is treated as leading to that menu.
    /// </summary>
    public static ButtonTarget Resolve(DvdVm vm, MenuNode node, DvdButton button,
        DiscMapOptions options, Func<VmResult, MenuNode?> menuFor)
    {
        var r = vm.ActivateButton(node.State, button);
        switch (r.Kind)
        {
            case VmStopKind.Title:
            {
                var landing = r.Landing!;
                var passed = new List<TitleLanding>();
                var state = r.State;
                VmResult? cont = null;
                // At most three short landings are followed, so chains that never settle cannot
                // run forever.
                for (var i = 0; i < 3 && landing.PgcDuration < options.FollowThroughBelow; i++)
                {
                    cont = vm.ContinueAfterTitle(state);
                    if (cont.Kind != VmStopKind.Title || cont.Landing is not { } next)
                        break;
                    // Playing the same PGC again is a loop, not a new landing.
                    if (next.Vtsn == landing.Vtsn && next.Pgcn == landing.Pgcn)
                    {
                        state = cont.State;
                        cont = null;
                        continue;
                    }
                    passed.Add(landing);
                    landing = next;
                    state = cont.State;
                    cont = null;
                }

                var passedThrough = passed.Append(landing).ToList();
                // A menu is credited only when every title in the chain is too short to be real.
                // If even one real title is played, the button stays a title button.
                if (passedThrough.All(l => TitleLength(vm.Disc, l) < DvdTitleInfo.JunkBelow))
                {
                    // Reuses the continuation left by the loop if there is one. Otherwise it steps
                    // once more, but only when the last landing is short enough to follow.
                    cont ??= landing.PgcDuration < options.FollowThroughBelow
                        ? vm.ContinueAfterTitle(state) : null;
                    if (cont is { Kind: VmStopKind.Menu })
                    {
                        var followed = menuFor(cont);
                        // Only a different menu counts; coming back to this
                        // one is a setting, not a choice.
                        if (followed != null && followed != node && followed.LayoutKey != node.LayoutKey)
                            return new ButtonTarget
                            {
                                Kind = TargetKind.Menu, Menu = followed,
                                PassedThrough = passedThrough, ResultState = cont.State,
                                LeadIn = cont.LeadInCells,
                                Resumes = r.OffersResume,
                            };
                    }
                }

                return new ButtonTarget
                {
                    Kind = TargetKind.Title, Landing = landing,
                    PassedThrough = passed, ResultState = state,
                    Resumes = r.OffersResume,
                };
            }

            case VmStopKind.Menu:
            {
                var menu = menuFor(r);
                if (menu == node)
                    return new ButtonTarget { Kind = TargetKind.Setting, Menu = node,
                        Detail = "stays on this menu", ResultState = r.State,
                        Resumes = r.OffersResume };
                if (menu != null && menu.LayoutKey == node.LayoutKey)
                    // same layout, other variant: the button changes a setting
                    return new ButtonTarget { Kind = TargetKind.Setting, Menu = menu,
                        Detail = "updates this menu", ResultState = r.State,
                        Resumes = r.OffersResume };
                return new ButtonTarget
                {
                    Kind = TargetKind.Menu, Menu = menu, ResultState = r.State,
                    Detail = menu == null ? "menu limit reached" : null,
                    LeadIn = r.LeadInCells,
                    Resumes = r.OffersResume,
                };
            }

            case VmStopKind.NoNavigation:
                return new ButtonTarget { Kind = TargetKind.Setting, Detail = r.Detail,
                    ResultState = r.State, Resumes = r.OffersResume };

            default:
                return new ButtonTarget { Kind = TargetKind.Unresolved, Detail = r.ToString(),
                    ResultState = r.State, Resumes = r.OffersResume };
        }
    }

    /// <summary>
    /// Marks the buttons the remote's arrow keys can reach from the initial
    /// (or forced) selection.
    /// </summary>
    static void MarkArrowReachability(MenuNode node)
    {
        var n = node.Buttons.Count;
        // Index 0 is unused, so button numbers index directly.
        var reach = new bool[n + 1];
        var stack = new Stack<int>();
        // The search starts from the initial button and from the forced selection if there is one.
        // Targets outside 1..n are ignored, so a broken link cannot index out of range.
        stack.Push(node.InitialButton);
        if (node.Highlight.ForcedSelect > 0)
            stack.Push(node.Highlight.ForcedSelect);
        while (stack.Count > 0)
        {
            var b = stack.Pop();
            if (b < 1 || b > n || reach[b])
                continue;
            reach[b] = true;
            foreach (var o in new[] { node.Buttons[b - 1].Button.Up,
                         node.Buttons[b - 1].Button.Down,
                         node.Buttons[b - 1].Button.Left,
                         node.Buttons[b - 1].Button.Right })
                if (o >= 1 && o <= n && !reach[o])
                    stack.Push(o);
        }
        for (var b = 1; b <= n; b++)
            node.Buttons[b - 1].ReachableByArrows = reach[b];
    }

    /// <summary>
    /// How long a title actually lasts — the sum of every distinct PGC its
    /// chapter table enters; the landing PGC's own length if it has no title.
    /// </summary>
    static TimeSpan TitleLength(DvdDisc disc, TitleLanding l)
    {
        var entry = l.Ttn > 0 ? disc.GetTitle(l.Ttn) : null;
        if (entry is null || !disc.TitleSets.TryGetValue(entry.Vtsn, out var vts)
            || entry.VtsTtn < 1 || entry.VtsTtn > vts.Ptts.Count)
            return l.PgcDuration;
        var total = TimeSpan.Zero;
        // A PGC that several chapters enter is counted once, so its duration is not multiplied.
        foreach (var pn in vts.Ptts[entry.VtsTtn - 1].Select(p => p.Pgcn).Distinct())
            total += disc.GetPgc(DvdDomain.Title, entry.Vtsn, pn)?.Duration ?? TimeSpan.Zero;
        return total;
    }

    // ==================================================================
    //  Title inventory
    // ==================================================================

    internal static long CellSpan(IEnumerable<(uint, uint)> s) => s.Sum(c => (long)c.Item2 - c.Item1 + 1);

    /// <summary>
    /// The sector ranges a title plays, in order, as a comparable string.
    /// Only the first cell of an angle block is counted.
    /// </summary>
    static string ContentSignature(DvdDisc disc, DvdTitleInfo t)
    {
        var sb = new StringBuilder();
        foreach (var pn in t.Pgcns)
        {
            var pgc = disc.GetPgc(DvdDomain.Title, t.Vtsn, pn);
            if (pgc == null)
                continue;
            foreach (var c in pgc.Cells)
                if (!c.IsAngleBlock || c.BlockMode == (int)CellBlockMode.First)
                    sb.Append(c.FirstSector).Append('-').Append(c.LastSector).Append(',');
        }
        return sb.ToString();
    }

    /// <summary>
    /// The cells of a duplicate title that its original doesn't play.
    /// </summary>
    static List<DvdCellRef> OwnCells(DvdDisc disc, DvdTitleInfo t, DvdTitleInfo original)
    {
        var theirs = original.Pgcns
            .Select(p => disc.GetPgc(DvdDomain.Title, original.Vtsn, p))
            .Where(p => p != null)
            .SelectMany(p => p!.Cells.Where(c => !c.IsAngleBlock || c.BlockMode == (int)CellBlockMode.First))
            .Select(c => (c.FirstSector, c.LastSector))
            .ToHashSet();
        var own = new List<DvdCellRef>();
        foreach (var pn in t.Pgcns)
        {
            var pgc = disc.GetPgc(DvdDomain.Title, t.Vtsn, pn);
            if (pgc == null)
                continue;
            for (var i = 0; i < pgc.Cells.Count; i++)
            {
                var c = pgc.Cells[i];
                if (c.IsAngleBlock && c.BlockMode != (int)CellBlockMode.First)
                    continue;
                // Cells are deduplicated by sector range within the title as well, so a range that
                // repeats is listed once with its first PGC and cell.
                if (!theirs.Contains((c.FirstSector, c.LastSector))
                    && !own.Any(o => o.FirstSector == c.FirstSector && o.LastSector == c.LastSector))
                    own.Add(new DvdCellRef(t.Vtsn, pn, i + 1, c.FirstSector, c.LastSector, c.Duration));
            }
        }
        return own;
    }

    /// <summary>
    /// Fraction of sectors two titles share, measured over the larger of the two.
    /// </summary>
    static double CellOverlap(DvdDisc disc, DvdTitleInfo a, DvdTitleInfo b)
    {
        static HashSet<(uint, uint)> PlayedRanges(DvdDisc d, DvdTitleInfo t) => t.Pgcns
            .Select(p => d.GetPgc(DvdDomain.Title, t.Vtsn, p))
            .Where(p => p != null)
            // Cells of different camera angles are never played at once,
            // so only the first cell of an angle block counts.
            .SelectMany(p => p!.Cells.Where(c => !c.IsAngleBlock || c.BlockMode == (int)CellBlockMode.First))
            .Select(c => (c.FirstSector, c.LastSector))
            .ToHashSet();
        var sa = PlayedRanges(disc, a);
        var sb = PlayedRanges(disc, b);
        // The overlap is measured over the larger span, so a short title fully contained in a long
        // one scores low. Example: 100 shared sectors against spans of 100 and 400 gives 0.25. Two
        // empty titles give 0, not a division by zero.
        var max = Math.Max(CellSpan(sa), CellSpan(sb));
        return max == 0 ? 0 : (double)CellSpan(sa.Intersect(sb)) / max;
    }

    // ==================================================================
    //  Real destinations
    // ==================================================================

    /// <summary>
    /// If a button's title landing is junk, moves the landing back to the last
    /// real title in its chain; what came before stays PassedThrough and what
    /// came after becomes FollowedBy.
    /// </summary>
    static void CreditRealTitle(DiscMap map, ButtonTarget target)
    {
        if (target.Kind != TargetKind.Title || target.Landing is not { } first)
            return;

        bool Real(TitleLanding l)
        {
            // A PGC that no title covers is judged by its own length, because it has no inventory
            // entry.
            if (l.Ttn == 0)
                return l.PgcDuration >= DvdTitleInfo.JunkBelow;
            return map.GetTitle(l.Ttn)?.JunkReason == null;
        }

        if (Real(first))
            return;

        var chain = target.PassedThrough.Append(first).ToList();
        // Searches from the end, so the last real title in the chain becomes the landing.
        var i = chain.FindLastIndex(Real);
        // When no title in the chain is real, the junk landing is left unchanged.
        if (i < 0)
            return;
        target.Landing = chain[i];
        target.PassedThrough = chain.Take(i).ToList();
        target.FollowedBy = chain.Skip(i + 1).ToList();
    }

    /// <summary>
    /// The title inventory: one entry per title, with durations summed over
    /// the distinct PGCs of its chapter table, then each title linked to the
    /// buttons and playback that reach it, and duplicates marked.
    /// </summary>
    static void BuildTitleInventory(DiscMap map, VmResult start)
    {
        var disc = map.Disc;

        foreach (var t in disc.Vmg.Titles)
        {
            if (!disc.TitleSets.TryGetValue(t.Vtsn, out var vts)
                || t.VtsTtn < 1 || t.VtsTtn > vts.Ptts.Count)
            {
                map.Warnings.Add(DvdWarningCode.MissingTitleSet,
                    $"Title {t.TitleNumber} points at a missing title set or chapter table.");
                continue;
            }

            var ptts = vts.Ptts[t.VtsTtn - 1];
            // Distinct PGCs in chapter order; a chapter starts where its PGC
            // starts plus its programme's offset in that PGC.
            var pgcs = new List<int>();
            foreach (var p in ptts)
                if (!pgcs.Contains(p.Pgcn))
                    pgcs.Add(p.Pgcn);
            var pgcStart = new Dictionary<int, TimeSpan>();
            var titleDuration = TimeSpan.Zero;
            foreach (var pn in pgcs)
            {
                // pgcs was built from the same ptts, so every chapter's PGC has an entry here.
                pgcStart[pn] = titleDuration;
                titleDuration += disc.GetPgc(DvdDomain.Title, t.Vtsn, pn)?.Duration ?? TimeSpan.Zero;
            }

            // Chapter start is the PGC's offset within the title plus the programme's offset
            // within that PGC. Example: PGC 2 starts at 40:00 and programme 3 starts at 5:00 into
            // it, so the chapter starts at 45:00.
            var starts = ptts.Select(p => pgcStart[p.Pgcn] + (disc.GetPgc(DvdDomain.Title, t.Vtsn, p.Pgcn)?.ProgramStart(p.Pgn) ?? TimeSpan.Zero)).ToList();
            map.Titles.Add(new DvdTitleInfo
            {
                Ttn = t.TitleNumber,
                Vtsn = t.Vtsn,
                VtsTtn = t.VtsTtn,
                ChapterCount = ptts.Count,
                AngleCount = t.AngleCount,
                Duration = titleDuration,
                ChapterStarts = starts,
                Pgcns = pgcs,
            });
        }

        // Must run before CreditRealTitle, because Real() reads JunkReason.
        foreach (var t in map.Titles)
            if (t.Duration < DvdTitleInfo.JunkBelow)
                t.JunkReason = "shorter than 3 seconds";

        // Crediting has to finish before the wiring below, which reads the moved Landing,
        // PassedThrough and FollowedBy.
        foreach (var node in map.Menus)
            foreach (var cr in node.Buttons)
                CreditRealTitle(map, cr.Target);

        // ---- wire titles to what reaches them ----
        var reachable = new HashSet<int>();        // real button presses
        var hiddenOnly = new HashSet<int>();       // hidden buttons
        var passedThrough = new HashSet<int>();    // played on the way somewhere

        void AddOrphan(TitleLanding l)
        {
            // Orphans are deduplicated by VTS and PGC, so one PGC reached many ways is listed
            // once.
            if (!map.OrphanPgcs.Any(o => o.Vtsn == l.Vtsn && o.Pgcn == l.Pgcn))
                map.OrphanPgcs.Add(l);
        }

        foreach (var l in start.TitlesPassed)
        {
            if (l.Ttn == 0)
                AddOrphan(l);
            else
            {
                passedThrough.Add(l.Ttn);
                map.GetTitle(l.Ttn)?.Sources.Add("plays at disc start");
            }
        }

        foreach (var node in map.Menus)
            foreach (var b in node.Buttons)
            {
                // titles a menu button plays before the menu appears
                if (b.Target.Kind == TargetKind.Menu)
                {
                    foreach (var l in b.Target.PassedThrough)
                    {
                        if (l.Ttn == 0)
                            AddOrphan(l);
                        else
                        {
                            passedThrough.Add(l.Ttn);
                            map.GetTitle(l.Ttn)?.Sources.Add("plays on the way to " + (b.Target.Menu?.Name ?? "a menu"));
                        }
                    }
                }

                if (b.Target.Kind != TargetKind.Title || b.Target.Landing is not { } landing)
                    continue;

                var where = landing.Ttn == 0 ? $"VTS {landing.Vtsn} title PGC {landing.Pgcn}" : $"title {landing.Ttn}";
                foreach (var l in b.Target.PassedThrough)
                {
                    if (l.Ttn == 0)
                        AddOrphan(l);
                    else
                    {
                        passedThrough.Add(l.Ttn);
                        map.GetTitle(l.Ttn)?.Sources.Add("plays before " + where);
                    }
                }
                foreach (var l in b.Target.FollowedBy)
                {
                    if (l.Ttn == 0)
                        AddOrphan(l);
                    else
                    {
                        passedThrough.Add(l.Ttn);
                        map.GetTitle(l.Ttn)?.Sources.Add("plays after " + where);
                    }
                }

                // ---- the destination itself ----
                if (landing.Ttn == 0)
                    AddOrphan(landing);
                else if (map.GetTitle(landing.Ttn) is { } dest)
                {
                    dest.Sources.Add($"{node.Name} button {b.Button.Number}" + (b.IsHidden ? " (hidden)" : ""));
                    if (landing.Chapter > 0)
                        dest.TargetedChapters.Add(landing.Chapter);
                    (b.IsHidden ? hiddenOnly : reachable).Add(landing.Ttn);
                }
            }

        foreach (var t in map.Titles)
        {
            // A visible button outranks a hidden one, which outranks passing through. Titles
            // reached only by hidden buttons are reported as Hidden.
            t.Reach = reachable.Contains(t.Ttn) ? Reachability.Lives
                : hiddenOnly.Contains(t.Ttn) ? Reachability.Hidden
                : passedThrough.Contains(t.Ttn) ? Reachability.OffMenu
                : Reachability.Orphaned;

            // ---- duplicates: an earlier title in the same title set that plays
            //      exactly the same cells, or nearly the same for the same length ----
            var sig = ContentSignature(disc, t);
            // Exact matches are tried first and may land on a title that is itself a duplicate.
            // The near-match fallback only accepts titles that are not duplicates. Example: 60s
            // against 61s with 95% shared sectors qualifies; a 3s difference does not.
            var owner = map.Titles.FirstOrDefault(o => o.Ttn < t.Ttn && o.Vtsn == t.Vtsn
                    && ContentSignature(disc, o) == sig)
                ?? map.Titles.FirstOrDefault(o => o.Ttn < t.Ttn && o.Vtsn == t.Vtsn
                    && !o.DuplicateOf.HasValue
                    && (o.Duration - t.Duration).Duration() <= TimeSpan.FromSeconds(2)
                    && CellOverlap(disc, o, t) >= 0.9);
            // A title with no playable cells has an empty signature; it would match any other
            // empty title, so it is never marked as a duplicate.
            if (owner != null && sig.Length > 0)
            {
                // Points at the root of a duplicate chain: when title 5 copies title 3 and title 3
                // copies title 1, title 5 records 1, never 3.
                t.DuplicateOf = owner.DuplicateOf ?? owner.Ttn;
                // Own cells are listed only for near-duplicates; an exact match with the root
                // plays nothing of its own.
                if (ContentSignature(disc, map.GetTitle(t.DuplicateOf!.Value)!) != sig)
                    t.OwnCells = OwnCells(disc, t, map.GetTitle(t.DuplicateOf!.Value)!);
            }
        }
    }
}
