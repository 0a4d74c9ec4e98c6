/*
 * Enumerates every action reachable from a menu action. Children gives the direct successors of
 * each action kind, including actions on play-item cues and overlay buttons through ItemActions.
 * Walk and WalkRuns both traverse these depth-first with an explicit stack; WalkRuns also follows
 * Run actions into a lookup of named actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenVideoMenu.Dvd.Export;

public static class ActionTree
{
    // The actions directly under an action; nodes can repeat across a tree.
    public static IEnumerable<MenuAction> Children(MenuAction a) => a switch
    {
        DoAction d => d.Steps,
        IfAction i => new[] { i.Then, i.Else },
        SetAction s => new[] { s.Then },
        PlayAction p => (IEnumerable<MenuAction>)new[] { p.After }.Concat(p.Cues?.OfType<PointCue>().Select(c => c.Action) ?? Array.Empty<MenuAction>())
                                                                    .Concat(p.Cues?.OfType<Overlay>().SelectMany(o => o.Buttons.Select(b => b.Action)) ?? Array.Empty<MenuAction>()),
        PlayAllAction pa => new[] { pa.After },
        ResumeAction r => new[] { r.Otherwise },
        SaveResumeAction sr => new[] { sr.After }.Concat(new[] { sr.Item }.Concat(sr.Queue ?? new List<PlayItem>()).Where(i => i != null).SelectMany(ItemActions)),
        RequestParentalAction rp => new[] { rp.Then, rp.Else },
        TimerAction t => new[] { t.Action },
        _ => Array.Empty<MenuAction>(),
    };

    /// <summary>
    /// Yields the actions of the item's point cues, then the actions of every button on its
    /// overlays; a null Cues list yields nothing.
    /// </summary>
    public static IEnumerable<MenuAction> ItemActions(PlayItem i)
        => (i.Cues?.OfType<PointCue>().Select(c => c.Action) ?? Array.Empty<MenuAction>())
            .Concat(i.Cues?.OfType<Overlay>().SelectMany(o => o.Buttons.Select(b => b.Action)) ?? Array.Empty<MenuAction>());

    public static IEnumerable<MenuAction> Walk(MenuAction? a)
    {
        if (a is null) yield break;
        var stack = new Stack<MenuAction>();
        stack.Push(a);
        while (stack.Count > 0)
        {
            var x = stack.Pop();
            yield return x;
            // Children are pushed in reverse so the first child is popped first, which gives
            // pre-order in declaration order. Null children are skipped, and visited nodes are not
            // tracked, so a shared action is yielded once for each path that reaches it.
            foreach (var c in Children(x).Reverse()) if (c is not null) stack.Push(c);
        }
    }

    // Like Walk, but a Run descends into its named target's actions once.
    public static IEnumerable<MenuAction> WalkRuns(MenuAction? a, IReadOnlyDictionary<string, MenuAction>? named)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var stack = new Stack<MenuAction>();
        if (a is not null) stack.Push(a);
        while (stack.Count > 0)
        {
            var x = stack.Pop();
            yield return x;
            // seen.Add runs before the lookup, so each Run name is followed at most once per walk,
            // whether or not named holds it. The target is pushed beneath the run's children, so
            // it comes out after them.
            if (x is RunAction run && named is not null && seen.Add(run.Action) && named.TryGetValue(run.Action, out var target))
                stack.Push(target);
            foreach (var c in Children(x).Reverse()) if (c is not null) stack.Push(c);
        }
    }
}
