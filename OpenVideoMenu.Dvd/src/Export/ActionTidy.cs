using System.Text.Json;

namespace OpenVideoMenu.Dvd.Export;

/// <summary>
/// Passes that tidy a manifest's menu actions: merging identical named
/// actions, dropping writes nothing reads, hoisting per-play settings onto
/// the media they play, and keeping every action within the JSON depth budget.
/// </summary>
public static class ActionTidy
{
    /// <summary>The deepest nesting an action may reach in the serialized manifest.</summary>
    public const int MaxJsonDepth = 62;

    /// <summary>Serialize with the deep JSON options.</summary>
    public static string ToJsonDeep(this Manifest manifest)
        => JsonSerializer.Serialize(manifest, DvdMenuCompiler.DeepJson);

    /// <summary>
    /// When an overlay's default button is taken from `_hl`, mirror every
    /// assignment to `s8` into `_hl`: a literal value is converted directly,
    /// anything else runs the shared `s8-to-hl` action.
    /// </summary>
    public static void TrackHighlightId(Manifest manifest)
    {
        // Nothing changes unless some overlay takes its default button from _hl.
        if (!manifest.Media.Values.Any(m => m.Cues?.OfType<Overlay>()
            .Any(o => o.DefaultButton?.Var == "_hl") == true))
        {
            return;
        }
        foreach (var set in AllActions(manifest).OfType<SetAction>()
            .Where(s => s.Var == "s8")
            .ToList())
        {
            // A literal holds the button number in its upper bits: s8 = 3072 gives "b3". Any other
            // write (a non-set op or a variable value) runs s8-to-hl after it. The original Then
            // chain is kept after the added step.
            set.Then = (set.Op is null or "set") && set.Value.Literal?.Number is { } v
                ? new SetAction { Var = "_hl", Value = $"b{v >> 10}", Then = set.Then }
                : set.Then != null
                    ? new DoAction { Steps = { new RunAction { Action = "s8-to-hl" }, set.Then } }
                    : new RunAction { Action = "s8-to-hl" };
        }
        manifest.Actions ??= [];
        var arms = new List<MenuAction>();
        // Button b is stored as b << 10 (b = 2 gives 2048) for buttons 1-36. An s8 value matching
        // no arm leaves _hl unchanged.
        for (var b = 1; b <= 36; b++)
        {
            arms.Add(new IfAction
            {
                Test = new Test.Compare("s8", "eq", b << 10),
                Then = new SetAction { Var = "_hl", Value = $"b{b}" }
            });
        }
        // Replaces any existing s8-to-hl entry.
        manifest.Actions["s8-to-hl"] = new DoAction { Steps = arms };
        (manifest.Vars ??= [])["_hl"] = "b1";
    }

    /// <summary>
    /// Move keys and prohibitions that every play of a media entry shares
    /// onto the media entry itself.
    /// </summary>
    public static void HoistToMedia(Manifest manifest)
    {
        // Each play site is kept with accessors, so its copy can be cleared in place whatever kind
        // of action holds it.
        var plays = new List<(string Media, Func<MenuKeys?> GetKeys, Action<MenuKeys?> SetKeys,
            Func<List<string>?> GetProhibits, Action<List<string>?> SetProhibits)>();
        void Add(PlayItem? i)
        {
            if (i != null)
            {
                plays.Add((i.Media, () => i.Keys, k => i.Keys = k,
                    () => i.Prohibits, p => i.Prohibits = p));
            }
        }
        foreach (var action in AllActions(manifest))
        {
            switch (action)
            {
                case PlayAction x:
                    // x is a new variable for each action, so each closure writes to its own play.
                    plays.Add((x.Media, () => x.Keys, k => x.Keys = k,
                        () => x.Prohibits, o => x.Prohibits = o));
                    break;
                case PlayAllAction x:
                    foreach (var i in x.Items) { Add(i); }
                    break;
                case SaveResumeAction x:
                    Add(x.Item);
                    foreach (var i in x.Queue ?? []) { Add(i); }
                    break;
            }
        }

        foreach (var group in plays.GroupBy(p => p.Media))
        {
            // Plays of undeclared media are left alone.
            if (!manifest.Media.TryGetValue(group.Key, out var entry))
            {
                continue;
            }
            var list = group.ToList();
            // Keys move only when the media entry has none and every play has the same serialized
            // keys. One play without keys blocks the move.
            if (entry.Keys == null && list[0].GetKeys() is { } keys
                && list.All(p => JsonShape(p.GetKeys()) == JsonShape(keys)))
            {
                entry.Keys = keys;
                foreach (var p in list) { p.SetKeys(null); }
            }
            // Prohibitions present at every play site belong to the media entry.
            var common = list.Select(p => p.GetProhibits() ?? []).Aggregate(
                (x, y) => x.Intersect(y).ToList());
            if (common.Count > 0)
            {
                // Union merges with existing prohibitions without duplicates.
                entry.Prohibits = (entry.Prohibits ?? []).Union(common).ToList();
                foreach (var p in list)
                {
                    var rest = p.GetProhibits()?.Except(common).ToList();
                    // An emptied list becomes null rather than an empty list.
                    p.SetProhibits(rest is { Count: > 0 } ? rest : null);
                }
            }
        }
    }

    /// <summary>
    /// Compares values by their serialized text under the shared options.
    /// </summary>
    internal static string JsonShape(object? o) => JsonSerializer.Serialize(o, DvdMenuCompiler.DeepJson);

    /// <summary>
    /// Remove assignments to variables that nothing reads, and unused
    /// declared variables. Liveness is seeded by reads only and iterated
    /// to a fixpoint, since a live assignment makes the variable it copies live.
    /// </summary>
    /// <returns>The names of the variables that are live.</returns>
    public static HashSet<string> DropUnreadSets(Manifest manifest)
    {
        // Sites are materialized so the same roots that are scanned are also written back.
        var sites = Roots(manifest).ToList();

        var actions = sites.SelectMany(r => Walk(r.Get())).ToList();
        // _none is always live, so the no-op assignments from Nop survive.
        var live = new HashSet<string>(StringComparer.Ordinal) { "_none" };
        HashSet<string> Read(Value? v) { if (v?.Var is { } k) { live.Add(k); } return live; }
        HashSet<string> Button(ButtonRef? r) { if (r?.Var is { } k) { live.Add(k); } return live; }
        HashSet<string> Int(IntOrVar? v) { if (v is { Var: { } k }) { live.Add(k); } return live; }

        // A random assignment is always kept.
        foreach (var set in actions.OfType<SetAction>())
        {
            if (set.Op == "random")
            {
                live.Add(set.Var);
            }
        }

        void MarkTestReads(Test t)
        {
            switch (t)
            {
                // A comparison reads its variable and, when the value is a variable, that one too.
                case Test.Compare c: live.Add(c.Var); Read(c.Value); break;
                case Test.All a: foreach (var x in a.Tests) { MarkTestReads(x); } break;
                case Test.Any o: foreach (var x in o.Tests) { MarkTestReads(x); } break;
                case Test.Not n: MarkTestReads(n.Test); break;
            }
        }
        foreach (var a in actions)
        {
            switch (a)
            {
                case IfAction x: MarkTestReads(x.Test); break;
                case GotoAction x: Button(x.Button); break;
                case PlayAction x:
                    Int(x.Audio); Int(x.Subtitle); Int(x.Angle);
                    break;
                case PlayAllAction x:
                    foreach (var i in x.Items)
                    {
                        Int(i.Audio); Int(i.Subtitle); Int(i.Angle);
                    }
                    break;
                case SaveResumeAction x:
                    foreach (var i in new[] { x.Item }.Concat(x.Queue ?? []))
                    {
                        Int(i?.Audio); Int(i?.Subtitle); Int(i?.Angle);
                    }
                    break;
            }
        }
        if (manifest.Menus is { } menus)
        {
            foreach (var m in menus.Values)
            {
                Button(m.DefaultButton);
            }
        }
        foreach (var m in manifest.Media.Values)
        {
            foreach (var o in m.Cues?.OfType<Overlay>() ?? [])
            {
                Button(o.DefaultButton);
            }
        }

        // A kept assignment makes the variable it copies from live too.
        var sets = actions.OfType<SetAction>().ToList();
        // Repeats until a round adds nothing. If g1 is read, g1 = g2 makes g2 live, and a g2 = g3
        // listed earlier is caught in the next round.
        for (var changed = true; changed;)
        {
            changed = false;
            foreach (var s in sets)
            {
                // Variables starting with @ are never dropped, so whatever they copy from stays
                // live.
                if ((s.Var.StartsWith('@') || live.Contains(s.Var))
                    && s.Value.Var is { } v && live.Add(v))
                {
                    changed = true;
                }
            }
        }

        // Each root is written back stripped and normalized.
        foreach (var (_, get, set) in sites)
        {
            set(DvdMenuCompiler.Normalize(Strip(get(), live), false));
        }
        if (manifest.Vars is { } vars)
        {
            foreach (var key in vars.Keys.ToList())
            {
                // Declared variables that nothing reads are removed.
                if (!live.Contains(key))
                {
                    vars.Remove(key);
                }
            }
        }
        // An emptied table becomes null.
        if (manifest.Vars is { Count: 0 })
        {
            manifest.Vars = null;
        }
        return live;
    }

    /// <summary>Remove dead assignments in place; returns `null` where nothing is left.</summary>
    private static MenuAction? Strip(MenuAction? a, HashSet<string> live)
    {
        switch (a)
        {
            case null:
                return null;
            case SetAction x:
                // A dropped assignment is replaced by its own stripped continuation, so the chain
                // after it survives.
                if (!x.Var.StartsWith('@') && !live.Contains(x.Var))
                {
                    return Strip(x.Then, live);
                }
                x.Then = Strip(x.Then, live);
                return x;
            case DoAction x:
                // Steps that strip to nothing are removed. An empty do is still returned.
                x.Steps = [.. x.Steps.Select(s => Strip(s, live)).OfType<MenuAction>()];
                return x;
            case IfAction x:
                x.Then = Strip(x.Then, live);
                x.Else = Strip(x.Else, live);
                return x;
            case PlayAction x:
                x.After = Strip(x.After, live);
                if (x.Cues != null)
                {
                    foreach (var c in x.Cues.OfType<PointCue>())
                    {
                        c.Action = Strip(c.Action, live);
                    }
                }
                return x;
            case PlayAllAction x:
                x.After = Strip(x.After, live);
                return x;
            case ResumeAction x:
                x.Otherwise = Strip(x.Otherwise, live);
                return x;
            case SaveResumeAction x:
                x.After = Strip(x.After, live);
                // A cue point here must keep an action, so an emptied one gets a no-op.
                foreach (var item in new[] { x.Item }.Concat(x.Queue ?? []))
                {
                    if (item?.Cues != null)
                    {
                        foreach (var c in item.Cues.OfType<PointCue>())
                        {
                            c.Action = Strip(c.Action, live) ?? Nop();
                        }
                    }
                }
                return x;
            case RequestParentalAction x:
                // A parental request must keep a then, while its else may vanish.
                x.Then = Strip(x.Then, live) ?? Nop();
                x.Else = Strip(x.Else, live);
                return x;
            case TimerAction x:
                // A timer must keep an action.
                x.Action = Strip(x.Action, live) ?? Nop();
                return x;
            default:
                // Other kinds are returned as they are, without visiting anything nested.
                return a;
        }
    }

    /// <summary>An action that does nothing: an assignment to the always-live `_none`.</summary>
    private static MenuAction Nop() => new SetAction { Var = "_none", Value = 0 };

    /// <summary>The nesting depth a menu action costs in JSON.</summary>
    public static int Depth(MenuAction? a) => a switch
    {
        null => 0,
        DoAction x => 2 + (x.Steps.Select(Depth).DefaultIfEmpty(0).Max()),
        IfAction x => 1 + Math.Max(TestDepth(x.Test), Math.Max(Depth(x.Then), Depth(x.Else))),
        SetAction x => 1 + Math.Max(1, Depth(x.Then)),
        PlayAction x => 1 + Math.Max(Math.Max(1, Depth(x.After)), x.Cues is { Count: > 0 }
            ? 2 + x.Cues.OfType<PointCue>().Select(c => Depth(c.Action)).DefaultIfEmpty(1).Max() : 0),
        PlayAllAction x => 1 + Math.Max(3, Depth(x.After)),
        ResumeAction x => 1 + Depth(x.Otherwise),
        GotoAction => 2,
        _ => 1,
    };

    /// <summary>Comparisons and the tests around them add to the same chain.</summary>
    private static int TestDepth(Test t) => t switch
    {
        Test.All a => 2 + (a.Tests.Select(TestDepth).DefaultIfEmpty(0).Max()),
        Test.Any a => 2 + (a.Tests.Select(TestDepth).DefaultIfEmpty(0).Max()),
        Test.Not n => 1 + TestDepth(n.Test),
        _ => 2
    };

    /// <summary>
    /// Trim every action root that exceeds the depth budget left at its
    /// position; returns the number of subtrees removed.
    /// </summary>
    public static int LimitDepth(Manifest manifest)
    {
        var trimmed = 0;
        foreach (var (depth, get, set) in Roots(manifest))
        {
            // Budget left after the root's position. A button action sits at depth 5, so it may
            // use 57.
            var limit = MaxJsonDepth - depth;
            var v = get();
            if (v != null && Depth(v) > limit)
            {
                set(Trim(v, limit, ref trimmed));
            }
        }
        return trimmed;
    }

    /// <summary>Keep a subtree that fits; cut the parts that do not, counting each cut.</summary>
    private static MenuAction? Trim(MenuAction? a, int budget, ref int trimmed)
    {
        if (a == null)
        {
            return null;
        }
        if (Depth(a) <= budget)
        {
            return a;
        }
        // With two levels or fewer nothing useful fits, so the whole subtree goes and counts as
        // one cut.
        if (budget <= 2)
        {
            trimmed++;
            return null;
        }
        switch (a)
        {
            case DoAction x:
                var steps = new List<MenuAction>();
                foreach (var step in x.Steps)
                {
                    // A do costs two levels. A do whose steps are all cut is dropped without
                    // adding to the count.
                    if (Trim(step, budget - 2, ref trimmed) is { } kept)
                    {
                        steps.Add(kept);
                    }
                }
                x.Steps = steps;
                return steps.Count != 0 ? x : null;
            case IfAction x:
                // Then is required, so a fully cut then becomes a no-op.
                x.Then = Trim(x.Then, budget - 1, ref trimmed) ?? Nop();
                x.Else = Trim(x.Else, budget - 1, ref trimmed);
                return x;
            case SetAction x:
                x.Then = Trim(x.Then, budget - 1, ref trimmed);
                return x;
            case PlayAction x:
                x.After = Trim(x.After, budget - 1, ref trimmed);
                if (x.Cues != null)
                {
                    var cues = new List<Cue>();
                    foreach (var cue in x.Cues)
                    {
                        if (cue is not PointCue p)
                        {
                            cues.Add(cue);
                        }
                        else if (Trim(p.Action, budget - 3, ref trimmed) is { } action)
                        {
                            p.Action = action;
                            cues.Add(p);
                        }
                    }
                    // No cues left leaves null rather than an empty list.
                    x.Cues = cues.Count > 0 ? cues : null;
                }
                return x;
            case PlayAllAction x:
                x.After = Trim(x.After, budget - 1, ref trimmed);
                return x;
            case ResumeAction x:
                x.Otherwise = Trim(x.Otherwise, budget - 1, ref trimmed);
                return x;
            default:
                // Other kinds cannot be shortened, so they are removed whole.
                trimmed++;
                return null;
        }
    }

    private static IEnumerable<Root> Roots(Manifest manifest)
    {
        // Each root carries the JSON depth of its position. The trim budget is MaxJsonDepth minus
        // that depth.
        if (manifest.FirstPlay is not null)
        {
            yield return new(2, () => manifest.FirstPlay, v => manifest.FirstPlay = v);
        }
        if (manifest.Actions is { } actions)
        {
            // Keys are copied because the caller writes entries back while this iterator is still
            // running.
            foreach (var name in actions.Keys.ToList())
            {
                // A named action must keep a body, so a removed one becomes a no-op.
                yield return new(3, () => actions[name], v => actions[name] = v ?? Nop());
            }
        }
        if (manifest.Menus is { } menus)
            foreach (var menu in menus.Values)
            {
                foreach (var button in menu.Buttons.Concat(menu.ButtonSets?.SelectMany(x => x.Buttons)
                    ?? Enumerable.Empty<Button>()))
                {
                    yield return new(5, () => button.Action, v => button.Action = v ?? Nop());
                }
                if (menu.Timeout is { } t)
                {
                    yield return new(4, () => t.Action, v =>
                    {
                        if (v == null)
                        {
                            menu.Timeout = null; // a timeout with nothing to run is no timeout
                        }
                        else
                        {
                            t.Action = v;
                        }
                    });
                }
                if (menu.Back != null)
                {
                    // A back action may vanish entirely.
                    yield return new(3, () => menu.Back, v => menu.Back = v);
                }
            }
        foreach (var m in manifest.Media.Values)
        {
            if (m.Cues != null)
            {
                foreach (var c in m.Cues.OfType<PointCue>())
                {
                    yield return new(5, () => c.Action, v => c.Action = v ?? Nop());
                }
            }
        }
    }

    private static IEnumerable<MenuAction> Walk(MenuAction? a) => ActionTree.Walk(a);

    /// <summary>
    /// Merge named actions whose serialized bodies are identical, keeping
    /// the shortest name (then the ordinal first) and repointing every `run`
    /// at it; repeated until nothing more merges.
    /// </summary>
    public static Manifest MergeIdenticalActions(Manifest manifest)
    {
        if (manifest.Actions == null)
        {
            return manifest;
        }
        var options = DvdMenuCompiler.DeepJson;
        while (true)
        {
            var rename = new Dictionary<string, string>(StringComparer.Ordinal);
            // Bodies with the same serialized text count as the same action.
            foreach (var group in manifest.Actions.GroupBy(x => JsonSerializer.Serialize(x.Value, options)))
            {
                // The shortest name wins, then the ordinal first: "a" is kept over "shared-1".
                var names = group.Select(x => x.Key).OrderBy(n => n.Length).ThenBy(n => n, StringComparer.Ordinal).ToList();
                foreach (var name in names.Skip(1))
                {
                    rename[name] = names[0];
                }
            }
            if (rename.Count == 0)
            {
                return manifest;
            }
            foreach (var name in rename.Keys)
            {
                manifest.Actions.Remove(name);
            }
            // References are rewritten on the JSON tree and a new Manifest is read back. Once
            // anything merges, only the returned manifest has its run references updated.
            var node = JsonSerializer.SerializeToNode(manifest, options)!;
            RenameRefs(node, rename);
            // Another round follows because renaming can make bodies equal. x runs a and y runs b,
            // with a and b identical, so x and y match after the rename.
            manifest = JsonSerializer.Deserialize<Manifest>(node, options)!;
        }
    }

    /// <summary>Every action subtree the manifest holds, walked from each root.</summary>
    public static IEnumerable<MenuAction> AllActions(Manifest manifest)
        => Roots(manifest).SelectMany(r => Walk(r.Get()));

    /// <summary>Point every `run` at its merged body's name.</summary>
    internal static void RenameRefs(System.Text.Json.Nodes.JsonNode? node,
        Dictionary<string, string> rename)
    {
        switch (node)
        {
            case System.Text.Json.Nodes.JsonObject o:
                // Only run actions naming a merged entry change.
                if (o["type"]?.GetValue<string>() == "run"
                    && o["action"]?.GetValue<string>() is { } name
                    && rename.TryGetValue(name, out var kept))
                {
                    o["action"] = kept;
                }
                foreach (var (_, v) in o.ToList())
                {
                    RenameRefs(v, rename);
                }
                break;
            case System.Text.Json.Nodes.JsonArray a: foreach (var v in a) { RenameRefs(v, rename); } break;
        }
    }

    private sealed record Root(int Depth, Func<MenuAction?> Get, Action<MenuAction?> Set);
}
