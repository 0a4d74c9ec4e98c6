using System.Linq;
using System.Text.Json;

namespace OpenVideoMenu;

/// <summary>
/// A manifest's compatibility level: the lowest level whose rules the manifest uses.
/// </summary>
public static class Levels
{
    /// <summary>Members that make a manifest level 2, wherever they appear.</summary>
    private static readonly HashSet<string> Level2Fields =
    [
        "video", "audio", "buttonsAt", "timeout", "buttonSets", "transition", "angles", "angleTracks",
        "segments", "subtitle", "angle", "end", "cues", "holds", "keys", "prohibits", "altRects",
        "order", "count", "cuePlayback", "prohibitsAt", "loop",
    ];

    /// <summary>The action types that make a manifest level 2.</summary>
    private static readonly HashSet<string> Level2Actions = ["seek", "exit"];

    /// <summary>The action types that make a manifest level 3.</summary>
    private static readonly HashSet<string> Level3Actions =
        ["set", "if", "do", "run", "saveResume", "clearResume", "timer", "cancelTimer", "requestParental"];

    /// <summary>Top-level keys that make a manifest level 3.</summary>
    private static readonly string[] Level3Top = ["vars", "actions", "resumePoint", "counters"];

    /// <summary>What the manifest uses, as a level: 0 when it is not an object or has neither
    /// <c>menus</c> nor <c>firstPlay</c> and nothing higher, 1 when it has those, 2 when it uses
    /// level-2 members or actions, 3 when it has a level-3 top-level key, a <c>var</c> reference, or a
    /// level-3 action. <c>x-</c> members are never consulted and never raise the level.</summary>
    public static int Used(JsonElement manifest)
    {
        if (manifest.ValueKind is not JsonValueKind.Object) return 0;
        // Level 1 needs only one of the two keys to be present, whatever its value.
        var level = manifest.TryGetProperty("menus", out _) || manifest.TryGetProperty("firstPlay", out _) ? 1 : 0;
        // The presence of any level-3 top-level key settles the level, and nothing is walked.
        if (Level3Top.Any(key => manifest.TryGetProperty(key, out _))) return 3;

        foreach (var field in manifest.EnumerateObject())
        {
            // These three members and x- members are skipped with everything inside them, so
            // nothing in them raises the level.
            if (field.Name is "fallback" or "title" or "source" || field.Name.StartsWith("x-", StringComparison.Ordinal))
                continue;
            if (Level2Fields.Contains(field.Name)) level = Math.Max(level, 2);
            Walk(field.Value);
        }

        return level;

        void Walk(JsonElement value)
        {
            // Three is the highest level, so once it is reached the rest of the tree is skipped.
            if (level == 3) return;
            switch (value.ValueKind)
            {
                case JsonValueKind.Array:
                    foreach (var item in value.EnumerateArray()) Walk(item);
                    break;
                case JsonValueKind.Object:
                    // Any object at any depth with a string "type" is taken for an action.
                    if (value.TryGetProperty("type", out var type) && type.ValueKind is JsonValueKind.String)
                    {
                        if (Level3Actions.Contains(type.GetString()!)) level = 3;
                        else if (Level2Actions.Contains(type.GetString()!)) level = Math.Max(level, 2);
                    }

                    // Only the member's presence counts, not its value.
                    if (value.TryGetProperty("var", out _)) level = 3; // a variable reference is level 3
                    // Level-2 names count at any depth, not only at the top. The x- members are
                    // skipped with their contents, but the type and var checks above still apply
                    // to the object itself.
                    foreach (var member in value.EnumerateObject())
                        if (!member.Name.StartsWith("x-", StringComparison.Ordinal))
                        {
                            if (Level2Fields.Contains(member.Name)) level = Math.Max(level, 2);
                            Walk(member.Value);
                        }

                    break;
            }
        }
    }
}
