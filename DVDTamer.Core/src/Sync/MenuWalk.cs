using DVDTamer.Core.Services;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace DVDTamer.Core.Sync;

/// <summary>
/// Which menus a disc's navigation genuinely leads to, and which of the wanted
/// menus it never reaches.
/// </summary>
public sealed record WalkPlan(HashSet<string> Reachable, HashSet<string> Unreachable)
{
    /// <summary>
    /// Counts only the wanted menus; every layout key from Targets lands in exactly one of the two
    /// sets.
    /// </summary>
    public int Total => Reachable.Count + Unreachable.Count;
}

public static class MenuWalk
{
    /// <summary>
    /// The menus worth walking, shallowest first and one per layout: the start
    /// menu, title and root menus, and any menu with a Setting button.
    /// Stops at max.
    /// </summary>
    public static HashSet<string> Targets(DiscMap map, int max = 30)
    {
        var found = new List<MenuNode>();

        // Sorting by depth then id keeps the choice stable, so the shallowest menu of each layout
        // is the one kept.
        foreach (var menu in map.Menus.OrderBy(m => m.Depth).ThenBy(m => m.Id))
        {
            // One menu per layout key: a second menu with the same layout would add nothing to the
            // set of keys.
            if (found.Any(p => p.LayoutKey == menu.LayoutKey)) continue;

            if (menu == map.StartMenu || menu.MenuType is MenuType.Root or MenuType.Title
                || menu.Buttons.Any(b => b.Target.Kind == TargetKind.Setting))
            {
                found.Add(menu);
            }
            // The limit counts kept menus, not menus scanned, so a max of 30 can return up to 30
            // layout keys.
            if (found.Count >= max) break;
        }
        return found.Select(m => m.LayoutKey).ToHashSet();
    }

    /// <summary>
    /// Which of the wanted menus the start menu leads to, and which a remote can
    /// never open.
    /// </summary>
    public static WalkPlan Plan(DiscMap map, int max = 30)
    {
        var wanted = Targets(map, max);
        var reachable = new HashSet<string>();

        // With no start menu nothing is reachable, and every wanted menu ends up in Unreachable.
        if (map.StartMenu is { } start)
        {
            // The start menu is marked seen before the loop so a button leading back to it is not
            // queued again.
            var seen = new HashSet<MenuNode> { start };
            var queue = new Queue<MenuNode>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                reachable.Add(node.LayoutKey);
                foreach (var edge in Edges(node))
                    if (seen.Add(edge.Target.Menu))
                        queue.Enqueue(edge.Target.Menu);
            }
        }
        // Reachable keys that are not wanted are dropped; the plan covers only the targets.
        return new WalkPlan(wanted.Where(reachable.Contains).ToHashSet(),
                            wanted.Where(t => !reachable.Contains(t)).ToHashSet());
    }

    /// <summary>
    /// A button counts only when it leads to a specific menu and the remote can actually fire it,
    /// by arrows or by auto action.
    /// </summary>
    private static bool Pressable(MenuButtonNode b) =>
        b.Target.Kind == TargetKind.Menu && b.Target.Menu is not null
        && (b.ReachableByArrows || b.Button.AutoAction);

    /// <summary>
    /// Out-edges a remote can take: the pressable buttons, then the menu's
    /// timeout when it leads to a menu.
    /// </summary>
    private static IEnumerable<MenuButtonNode> Edges(MenuNode node)
    {
        foreach (var b in node.Buttons.Where(Pressable))
            yield return b;

        // The timeout comes after the buttons, so among equally short paths a real press is
        // preferred to waiting.
        if (node.Timeout is { Target: { } timeout } && timeout.Menu is not null)
            yield return node.Timeout;
    }

    /// <summary>
    /// Button 0 is nothing to press: the step is waiting for the menu to move on.
    /// </summary>
    public static bool IsWait(MenuButtonNode step) => step.Button.Number == 0;

    /// <summary>
    /// The remote press that leads to a wanted menu — found by searching the map's
    /// menu graph.
    /// </summary>
    public static MenuButtonNode? NextStep(DiscMap map, MenuNode from, ISet<string> wanted,
        ISet<MenuButtonNode>? avoid = null) =>
        NextStepTowards(map, from, wanted, avoid)?.Button;

    /// <summary>
    /// The press toward the nearest wanted menu, and which wanted menu it is.
    /// </summary>
    public static (MenuButtonNode Button, string To)? NextStepTowards(DiscMap map, MenuNode from,
        ISet<string> wanted, ISet<MenuButtonNode>? avoid = null)
    {
        // No wanted menus means no goal, so no search is made.
        if (wanted.Count == 0) return null;

        // For each menu reached, the FIRST press from the starting menu that
        // leads toward it. Breadth-first, so the first wanted hit is the shortest.
        var firstStep = new Dictionary<MenuNode, MenuButtonNode>();
        var seen = new HashSet<MenuNode> { from };
        var queue = new Queue<MenuNode>();

        foreach (var edge in Edges(from))
        {
            // Avoided edges are skipped only on the first press; deeper hops are never filtered,
            // because only the first step is returned.
            if (avoid is not null && avoid.Contains(edge)) continue;

            var target = edge.Target.Menu;
            // A press that stays on the same layout gains nothing and is not offered as a first
            // step.
            if (target.LayoutKey == from.LayoutKey || !seen.Add(target)) continue;

            // A wanted menu one press away is returned at once, with no further search.
            if (wanted.Contains(target.LayoutKey)) return (edge, target.LayoutKey);

            firstStep[target] = edge;
            queue.Enqueue(target);
        }

        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            foreach (var edge in Edges(node))
            {
                var target = edge.Target.Menu;
                if (!seen.Add(target)) continue;

                // Every node in the queue has an entry in firstStep, because it was stored before
                // being enqueued.
                if (wanted.Contains(target.LayoutKey)) return (firstStep[node], target.LayoutKey);

                // Each deeper menu inherits the first press of the menu it was reached from.
                firstStep[target] = firstStep[node];
                queue.Enqueue(target);
            }
        }

        // Nothing reachable from here leads toward a wanted menu.
        return null;
    }
}
