/*
 * Shrinks a manifest's action trees by round-tripping the manifest through a System.Text.Json node
 * tree. Compact serializes the manifest and runs CombineIfChains, which folds if/else-if chains
 * whose branches share a then body into one if with an any test. It then calls Factor repeatedly.
 * Each pass fingerprints every node bottom-up and groups large recurring actions by fingerprint.
 * For each group it copies one occurrence into the root actions object under a generated name and
 * swaps each occurrence for a run action naming it. Passes stop when one shares nothing or after
 * twelve, and the edited tree is deserialized back into a Manifest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OpenVideoMenu.Dvd.Export;

/// <summary>
/// Factors out action subtrees that occur more than once. First, <c>if</c> chains whose branches
/// repeat the same <c>then</c> body are merged. Then every sufficiently large action that recurs
/// (by structural value equality) is hoisted into a single entry of the manifest's
/// <c>actions</c> and each occurrence is replaced with a <c>run</c> action that names it.
/// </summary>
public static class ActionShare
{
    /// <summary>
    /// Only objects whose type is listed here can be shared; activate is not listed.
    /// </summary>
    private static readonly HashSet<string> ActionTypes = new(StringComparer.Ordinal)
    {
        "do", "if", "set", "run", "play", "playAll", "goto", "saveResume", "clearResume",
        "resume", "seek", "timer", "cancelTimer", "requestParental", "exit", "back",
    };

    /// <summary>
    /// Actions whose estimated serialized size is below this are never collected as candidates, so
    /// small actions such as a run stay inline.
    /// </summary>
    private const int MinBytes = 160;

    public static Manifest Compact(Manifest manifest)
    {
        var options = DvdMenuCompiler.DeepJson;
        var root = JsonSerializer.SerializeToNode(manifest, options)!.AsObject();
        CombineIfChains(root);
        var actions = root["actions"] as JsonObject ?? new JsonObject();
        // Keeps the actions object attached to the root, so Factor's walk sees existing entries
        // and new entries are carried into the deserialized manifest.
        root["actions"] = actions;
        // Each pass can expose further repeats; a few passes reach the fixpoint.
        for (int next = 0, pass = 0; pass < 12; pass++)
        {
            // next is passed by reference, so generated names keep counting across passes instead
            // of restarting.
            if (Factor(root, actions, ref next) == 0)
            {
                break;
            }
        }

        return root.Deserialize<Manifest>(options)!;
    }

    /// <summary>
    /// Merges chained choices with identical <c>then</c> bodies:
    /// <c>if(c1){A}else{if(c2){A}else{B}}</c> → <c>if(any(c1,c2)){A}else{B}</c>.
    /// A test that is already a lone <c>any</c> contributes its alternatives directly rather
    /// than being nested.
    /// </summary>
    private static void CombineIfChains(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            foreach (var (_, child) in obj.ToList())
            {
                // Children are folded first, so an inner chain is already one if by the time its
                // parent merges. For example, in if(c1){A}else if(c2){A}else if(c3){A}else{B}, the
                // inner part becomes if(any(c2,c3)){A}else{B}. The outer merge then spreads that
                // any, giving if(any(c1,c2,c3)){A}else{B}.
                CombineIfChains(child);
            }

            if (Type(obj) != "if")
            {
                return;
            }
            // Then bodies are compared by serialized text, so the same keys in another order do
            // not match. The loop repeats while the new else is still a matching if.
            while (obj["else"] is JsonObject elseObj && Type(elseObj) == "if" && obj["then"] is { } then
                && elseObj["then"] is { } elseThen && then.ToJsonString() == elseThen.ToJsonString())
            {
                var alts = new JsonArray();
                foreach (var part in new[] { obj, elseObj })
                {
                    var test = part["test"]!;
                    // The test must be detached first, because a node that already has a parent
                    // cannot be added to another container.
                    part.Remove("test");
                    // Only an object whose sole key is any gets spread; an any with sibling keys
                    // is kept as one alternative.
                    if (test is JsonObject t && t["any"] is JsonArray xs && t.Count == 1)
                    {
                        // The list is snapshotted because xs shrinks inside the loop.
                        foreach (var x in xs.ToList())
                        {
                            xs.Remove(x);
                            alts.Add(x);
                        }
                    }
                    else
                    {
                        alts.Add(test);
                    }
                }
                obj["test"] = new JsonObject { ["any"] = alts };
                // The else-if's own then is dropped because it equals obj's then. Its else becomes
                // obj's else, or obj is left without an else.
                var rest = elseObj["else"];
                elseObj.Remove("else");
                obj.Remove("else");
                if (rest is not null)
                {
                    obj["else"] = rest;
                }
            }
        }
        else if (node is JsonArray arr)
        {
            foreach (var child in arr.ToList())
            {
                CombineIfChains(child);
            }
        }
    }

    /// <summary>
    /// Yields null when type is missing or not a string.
    /// </summary>
    private static string? Type(JsonObject o) => o["type"] is JsonValue v && v.TryGetValue<string>(out var t) ? t : null;

    private sealed class Info
    {
        /// <summary>
        /// Interned fingerprint: structurally equal subtrees get the same number within one pass.
        /// </summary>
        public int Sig;
        /// <summary>
        /// Estimated serialized length in bytes.
        /// </summary>
        public int Size;
        /// <summary>
        /// Whether the subtree contains an <c>activate</c> action; such subtrees are never shared.
        /// </summary>
        public bool Activates;
    }

    private static int Factor(JsonObject root, JsonObject actions, ref int next)
    {
        // Signatures number distinct values by structure, so structurally equal subtrees share a
        // signature; an Info is kept per node, compared by reference.
        var sigs = new Dictionary<string, int>(StringComparer.Ordinal);
        var info = new Dictionary<JsonNode, Info>(ReferenceEqualityComparer.Instance);
        var occurrences = new Dictionary<int, List<JsonObject>>();
        Visit(root);
        var names = new Dictionary<int, string>();
        // Maps a fingerprint to an existing actions entry with that body, so later repeats reuse
        // the entry's name. TryAdd keeps the first of two equal entries.
        foreach (var (name, node) in actions)
        {
            if (node is not null && info.TryGetValue(node, out var ni))
            {
                names.TryAdd(ni.Sig, name);
            }
        }
        var chosen = new HashSet<JsonNode>(ReferenceEqualityComparer.Instance);
        var count = 0;
        // Candidates are ordered by estimated savings, size × (occurrences − 1), using counts
        // before filtering. Larger subtrees therefore claim their nodes first, and repeats nested
        // inside them are later skipped.
        foreach (var (sig, occ) in occurrences.Where(kv => kv.Value.Count > 1)
            .OrderByDescending(kv => (long)info[kv.Value[0]].Size * (kv.Value.Count - 1)))
        {
            int size = info[occ[0]].Size;
            var name = names.GetValueOrDefault(sig);
            // A replaced node stays in chosen, so walking up from an occurrence nested inside it
            // reaches that node.
            bool InRunBody(JsonObject n)
            {
                for (var p = n.Parent; p is not null; p = p.Parent)
                {
                    if (chosen.Contains(p))
                    {
                        return true;
                    }
                }

                return false;
            }
            // Skip occurrences inside an already replaced subtree, and the existing shared body itself.
            var free = occ.Where(n => !InRunBody(n) && (name is null || actions[name] != n)).ToList();
            // Share only when the saved bytes outweigh the added run actions.
            if (free.Count >= 2 - (name is null ? 0 : 1) && (long)size * (free.Count - (name is null ? 1 : 0)) > (free.Count + 1) * 48L)
            {
                if (name is null)
                {
                    do
                    {
                        // Skips names already present in actions.
                        name = $"shared-{++next}";
                    }
                    while (actions.ContainsKey(name));
                    // A clone is stored because free[0] itself is about to be replaced by a run.
                    actions[name] = free[0].DeepClone();
                    names[sig] = name;
                }
                foreach (var n in free)
                {
                    var run = new JsonObject { ["type"] = "run", ["action"] = name };
                    n.ReplaceWith(run);
                    chosen.Add(run);
                    chosen.Add(n);
                }
                count++;
            }
        }

        // Number of fingerprints shared in this pass; zero ends Compact's loop.
        return count;

        // The signature key is built from the child signature numbers rather than the full text,
        // so each key stays short.
        Info Visit(JsonNode? node)
        {
            var sb = new StringBuilder();
            var nodeInfo = new Info();
            switch (node)
            {
                case JsonObject obj:
                    sb.Append('{');
                    nodeInfo.Size = 2;
                    foreach (var (key, child) in obj)
                    {
                        var ci = Visit(child);
                        sb.Append(key).Append(':').Append(ci.Sig).Append(',');
                        // The 4 covers the key's two quotes, the colon and a separating comma.
                        nodeInfo.Size += key.Length + 4 + ci.Size;
                        // Activates propagates upward, so every ancestor of an activate action is
                        // excluded from sharing.
                        nodeInfo.Activates |= ci.Activates;
                    }
                    if (Type(obj) == "activate")
                    {
                        nodeInfo.Activates = true;
                    }

                    break;
                case JsonArray arr:
                    sb.Append('[');
                    nodeInfo.Size = 2;
                    foreach (var child in arr)
                    {
                        var ci = Visit(child);
                        sb.Append(ci.Sig).Append(',');
                        nodeInfo.Size += ci.Size + 1;
                        nodeInfo.Activates |= ci.Activates;
                    }

                    break;
                case null:
                    sb.Append("null");
                    nodeInfo.Size = 4;
                    break;
                default:
                    // Leaf values use their JSON text for both the fingerprint and the size.
                    var json = node.ToJsonString();
                    sb.Append('=').Append(json);
                    nodeInfo.Size = json.Length;
                    break;
            }

            var signatureKey = sb.ToString();
            if (!sigs.TryGetValue(signatureKey, out nodeInfo.Sig))
            {
                // New signatures are numbered in order of first appearance, using the count before
                // insertion.
                sigs[signatureKey] = nodeInfo.Sig = sigs.Count;
            }
            if (node is not null)
            {
                info[node] = nodeInfo;
            }

            // An occurrence is recorded only for a listed action type with no activate inside it
            // and an estimated size of at least MinBytes.
            if (node is JsonObject o && Type(o) is { } t && ActionTypes.Contains(t) && !nodeInfo.Activates && nodeInfo.Size >= MinBytes)
            {
                if (!occurrences.TryGetValue(nodeInfo.Sig, out var list))
                {
                    occurrences[nodeInfo.Sig] = list = [];
                }
                list.Add(o);
            }

            return nodeInfo;
        }
    }
}
