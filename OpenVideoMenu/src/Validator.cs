/*
 * Checks a parsed JSON menu manifest and collects errors and warnings, each tagged with a path,
 * rather than stopping at the first problem. Run creates a fresh instance, and Manifest walks the
 * document in a fixed order. Variables and named actions are gathered first. Media and menus then
 * yield the lookup maps (media id → chapter count, menu id → button ids) that later action checks
 * consult. Action is the recursive hub that every button, cue, key, timeout and fallback item
 * funnels into. Instance counters track whether the current action runs during playback or inside
 * a named action, which changes what is allowed. Obj wraps JSON objects so that absent keys read
 * as null.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace OpenVideoMenu;

/// <summary>
/// Line-for-line port of the reference validator. Keep the messages, keys and
/// order of checks equal to the JavaScript ones byte-for-byte.
/// </summary>
internal sealed class Validator
{
    /// <summary>
    /// Allowed property names for each object kind. Anything else draws a warning from UnknownKeys,
    /// never an error. "$schema" is listed for the manifest root only, and keys shared by several
    /// kinds, such as "keys" or "prohibits", are repeated in each list.
    /// </summary>
    private static readonly Dictionary<string, string[]> KnownKeys = new()
    {
        ["manifest"] = ["format", "version", "title", "source", "media", "menus",
            "rootMenu", "firstPlay", "fallback", "vars", "actions", "resumePoint",
            "keys", "counters", "level", "cuePlayback", "$schema"],
        ["title"] = ["name", "year", "season", "volume", "ids"],
        ["source"] = ["kind", "generator"],
        ["media"] = ["ref", "segments", "label", "kind", "duration", "chapters", "angles",
            "angleTracks", "cues", "keys", "prohibits", "prohibitsAt", "holds", "number"],
        ["prohibitWindow"] = ["from", "to", "ops"],
        ["hold"] = ["at", "for"],
        ["segment"] = ["media", "start", "end"],
        ["chapter"] = ["time", "label", "thumbnail"],
        ["menu"] = ["canvas", "background", "label", "defaultButton", "autoNav", "buttons",
            "buttonsAt", "back", "timeout", "keys", "prohibits", "buttonSets"],
        ["buttonSet"] = ["from", "to", "buttons", "defaultButton", "autoNav"],
        ["timeout"] = ["after", "action", "restartOnInput"],
        ["cue"] = ["at", "action"],
        ["overlay"] = ["from", "to", "canvas", "buttons", "defaultButton", "autoNav"],
        ["canvas"] = ["width", "height", "aspect"],
        ["background"] = ["image", "color", "video", "audio"],
        ["loopingMedia"] = ["src", "loopStart", "loop"],
        ["button"] = ["id", "rect", "label", "a11yLabel", "showLabel", "states", "nav",
            "autoAction", "action", "altRects"],
        ["state"] = ["image", "rect", "textColor", "fill"],
        ["fallbackGroup"] = ["label", "hidden", "items"],
        ["fallbackItem"] = ["label", "action"],
    };

    /// <summary>
    /// Allowed keys for each action type. The entry order also sets the order of the type list in
    /// the unknown-type message. Action finds an entry by exact type name; a type with no entry
    /// yields the default tuple, whose null Keys marks the type as unknown. saveResume reuses the
    /// play entry for its item, minus type and after.
    /// </summary>
    private static readonly (string Type, string[] Keys)[] ActionKeys =
    [
        ("play", ["type", "media", "chapter", "start", "end", "after", "audio", "subtitle", "angle",
            "cues", "keys", "prohibits", "prohibitsAt", "holds"]),
        ("playAll", ["type", "items", "after", "order", "count"]),
        ("set", ["type", "var", "value", "op", "then"]),
        ("if", ["type", "test", "then", "else"]),
        ("do", ["type", "steps"]),
        ("goto", ["type", "menu", "button", "transition", "history"]),
        ("back", ["type"]),
        ("resume", ["type", "otherwise"]),
        ("activate", ["type", "button"]),
        ("run", ["type", "action"]),
        ("saveResume", ["type", "media", "item", "at", "chapter", "queue", "after"]),
        ("seek", ["type", "at", "chapter"]),
        ("timer", ["type", "after", "action"]),
        ("cancelTimer", ["type"]),
        ("requestParental", ["type", "level", "then", "else"]),
        ("exit", ["type"]),
        ("clearResume", ["type"]),
    ];

    /// <summary>
    /// Only these nav names are checked against button ids; other names warn unless they start with
    /// "x-".
    /// </summary>
    private static readonly string[] Directions = ["up", "down", "left", "right"];
    /// <summary>
    /// Button state names whose contents are validated; unknown names warn and their contents are
    /// skipped.
    /// </summary>
    private static readonly string[] StateNames = ["normal", "selected", "activated"];

    /// <summary>
    /// Both lists grow in the exact order the checks run, which is the order callers see; nothing
    /// is sorted or de-duplicated.
    /// </summary>
    private readonly List<Issue> _errors = [];
    private readonly List<Issue> _warnings = [];
    private readonly Dictionary<string, bool> _varTypes = new(StringComparer.Ordinal); // name → isText
    private readonly Dictionary<string, int> _angleCounts = new(StringComparer.Ordinal); // media id → number of angles
    private readonly Dictionary<string, JsonElement> _named = new(StringComparer.Ordinal); // actions.* by name
    private readonly HashSet<string> _playsWithAfter = new(StringComparer.Ordinal); // named actions that play with "after"
    private int _cueDepth;   // > 0 while playback runs: "timer" and playback started there are easy to get wrong
    private bool _replacing; // cuePlayback "replace": the interrupted playback is dropped, so a cue-started chain may not "goto" back into it
    private int _namedDepth; // > 0 while the current action came from actions.*: "seek" then means the playback that ran it

    /// <summary>
    /// A new instance per call is needed because the maps and depth counters below fill up during
    /// the walk and are never reset; the returned lists are the instance's own.
    /// </summary>
    public static (List<Issue> Errors, List<Issue> Warnings) Run(JsonElement data)
    {
        var validator = new Validator();
        validator.Manifest(data);
        return (validator._errors, validator._warnings);
    }

    private void Error(string path, string message) => _errors.Add(new Issue(path, message));
    private void Warn(string path, string message) => _warnings.Add(new Issue(path, message));

    /// <summary>
    /// Unknown keys only warn, so they never make a manifest invalid. The warning path joins the
    /// parent path and the key, so at the root (path "") key "foo" reports at "/foo". Keys
    /// beginning with "x-" are accepted silently.
    /// </summary>
    private void UnknownKeys(Obj obj, IReadOnlyCollection<string> known, string path)
    {
        foreach (var key in obj.Keys)
            if (!known.Contains(key) && !key.StartsWith("x-", StringComparison.Ordinal))
                Warn($"{path}/{key}", $"Unknown property \"{key}\" (ignored). Vendor extensions must start with \"x-\".");
    }

    private void Manifest(JsonElement data)
    {
        // A root that is not an object gets a single error, and no further checks run.
        if (!Obj.TryFrom(data, out var m)) { Error("", "Manifest must be a JSON object."); return; }
        UnknownKeys(m, KnownKeys["manifest"], "");

        // A missing format and a format of the wrong kind fall into the same error, because the
        // pattern fails when the key is absent.
        if (m["format"] is not { ValueKind: JsonValueKind.String } format || format.GetString() != "openvideomenu")
            Error("/format", "Must be \"openvideomenu\".");

        // Title is required (Title itself reports a missing one), while source is optional, hence
        // the null guard on source only. Vars must run before counters and before any action,
        // because TypeOfVar reads the map that Vars fills.
        Version(m["version"]);
        Title(m["title"]);
        if (m["source"] is { } source) Source(source);
        Vars(m["vars"]);

        // An absent cuePlayback is fine, but any present value other than the two strings is an
        // error. The flag set on the next line is true only for "replace", so an invalid value
        // behaves like "interrupt" in the after checks.
        if (m["cuePlayback"] is { } cue && !(cue.ValueKind == JsonValueKind.String && cue.GetString() is ("interrupt" or "replace")))
            Error("/cuePlayback", "Must be \"interrupt\" or \"replace\".");
        _replacing = m["cuePlayback"] is { ValueKind: JsonValueKind.String } && m["cuePlayback"]!.Value.GetString() == "replace";

        // Counters must name integer variables from /vars. A missing name, a text variable or a
        // non-string entry each report an error at its index. Names starting with @ are never in
        // the /vars map, so they never qualify here.
        if (m["counters"] is { ValueKind: {} countersKind })
        {
            if (countersKind != JsonValueKind.Array)
                Error("/counters", "Must be a list of variable names.");
            else
                for (var i = 0; i < m["counters"]!.Value.GetArrayLength(); i++)
                {
                    var name = m["counters"]!.Value[i];
                    if (name.ValueKind != JsonValueKind.String || !_varTypes.TryGetValue(name.GetString()!, out var isText) || isText)
                        Error($"/counters/{i}", $"No integer variable \"{Js(name)}\" in /vars.");
                }
        }

        if (m["resumePoint"] is { } rp && !(rp.ValueKind == JsonValueKind.String && rp.GetString() is ("untilEnd" or "untilUsed")))
            Error("/resumePoint", "Must be \"untilEnd\" or \"untilUsed\".");

        // Named actions are gathered before media and menus are checked, because a run inside a
        // button or cue looks its target up in _named and _playsWithAfter. The bodies themselves
        // are validated only later, after firstPlay.
        CollectActions(m["actions"]);

        // Media comes before menus because button actions need media ids and chapter counts. Menus
        // come before the media-level cues and keys below, because those actions can goto menus
        // and name their buttons. That is why media cues, keys, prohibits and holds are checked in
        // this second pass rather than inside Media.
        var mediaIds = Media(m["media"]);
        var menus = Menus(m["menus"], mediaIds);

        if (Obj.TryFrom(m["media"], out var mediaObj))
            foreach (var (id, entry) in mediaObj.Entries)
                if (Obj.TryFrom(entry, out var mediaEntry))
                {
                    // Cues raises _cueDepth itself, and Keys raises it when duringPlayback is
                    // true. Actions here therefore get the during-playback rules for play with
                    // after, run and seek.
                    if (mediaEntry["cues"] is { } cues) Cues(cues, $"/media/{id}/cues", mediaIds, menus);
                    if (mediaEntry["keys"] is { } keys) Keys(keys, $"/media/{id}/keys", mediaIds, menus, duringPlayback: true);
                    if (mediaEntry["prohibits"] is { } prohibits) Prohibits(prohibits, $"/media/{id}/prohibits");
                    if (mediaEntry["prohibitsAt"] is { } ats) ProhibitsAt(ats, $"/media/{id}/prohibitsAt");
                    if (mediaEntry["holds"] is { } holds) Holds(holds, $"/media/{id}/holds");
                }

        // Manifest-wide keys also count as during-playback keys, so their actions follow the same
        // after and seek rules as media keys.
        if (m["keys"] is { } manifestKeys) Keys(manifestKeys, "/keys", mediaIds, menus, duringPlayback: true);

        // rootMenu is required only when at least one menu exists. It must be a non-empty string
        // naming a menu collected by Menus, which includes menus whose entry is not an object.
        if (m["rootMenu"] is { } root)
        {
            if (!IsNonEmptyString(root))
                Error("/rootMenu", "Must be a menu id.");
            else if (!menus.ContainsKey(root.GetString()!))
                Error("/rootMenu", $"No menu \"{root.GetString()}\".");
        }
        else if (menus.Count > 0)
        {
            Error("/rootMenu", "Required when the manifest has menus.");
        }

        if (m["firstPlay"] is { } firstPlay) Action(firstPlay, "/firstPlay", mediaIds, menus);
        // Each named action is validated once here, with _namedDepth raised, whether or not
        // anything runs it.
        foreach (var (name, body) in _named) NamedAction(name, body, mediaIds, menus);
        // Fallback and Level run last; Level rescans the raw document rather than the checked
        // structures.
        Fallback(m["fallback"], mediaIds, menus);
        Level(m, data);
    }

    // The declared "level" must cover the menus' own requirements.
    private void Level(Obj m, JsonElement data)
    {
        // used is computed even when the declared level turns out invalid. A declared level below
        // it draws only a warning: for example, declared 1 with used 2 asks for "level": 2.
        var used = Levels.Used(data);
        if (m["level"] is { } level)
        {
            // Only whole numbers from 0 to 3 pass: 2.0 is accepted because IsInteger compares the
            // value with its floor, while 2.5 or "2" fail. On failure the coverage check is
            // skipped.
            if (!IsInteger(level) || level.GetDouble() is < 0 or > 3)
            {
                Error("/level", "Must be a level from 0 to 3.");
                return;
            }
            if (level.GetDouble() < used)
                Warn("/level", $"The menus use Level {used}; a player at Level {level.GetDouble()} would show them without what they need. Declare \"level\": {used}.");
        }
        else if (used == 3)
        {
            // With no declared level, only a used level of 3 prompts a warning; lower used levels
            // are accepted silently.
            Warn("/level", "The menus use Level 3 (disc logic): declare \"level\": 3, so players below it show the fallback list.");
        }
    }

    // Names of actions that start playback with "after", directly or through other named actions.
    private void CollectActions(JsonElement? value)
    {
        // An absent /actions is allowed and leaves _named empty, so every run then fails with "No
        // action".
        if (value is null) return;
        if (!Obj.TryFrom(value, out var actions))
        {
            Error("/actions", "Must be an object of name → action.");
            return;
        }

        // What each named action runs via "run", and whether it plays itself.
        var runs = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Every entry is registered in _named even if its value is not an object; Action reports
        // that later. SameContext does not descend into timer or after bodies, so a play nested
        // there does not mark the name.
        foreach (var (name, def) in actions.Entries)
        {
            _named[name] = def;
            var targets = new HashSet<string>(StringComparer.Ordinal);
            runs[name] = targets;
            SameContext(def, a =>
            {
                var type = a["type"] is { ValueKind: JsonValueKind.String } t ? t.GetString() : null;
                // Any play or playAll with an after in this same context marks the whole named
                // action. A run records its target for the propagation loop below, even when that
                // target does not exist.
                if (type is "play" or "playAll" && a["after"] is not null) _playsWithAfter.Add(name);
                if (type == "run" && a["action"] is { ValueKind: JsonValueKind.String } to) targets.Add(to.GetString()!);
            });
        }

        // Spreads the mark backwards along run edges until a full pass adds nothing. Example: a
        // runs b, b runs c, and c plays with after; b and then a get marked, and a final pass
        // confirms there is no more growth. The loop ends because names are only ever added and
        // there are finitely many of them.
        for (var grew = true; grew; )
        {
            grew = false;
            foreach (var (name, targets) in runs)
                if (!_playsWithAfter.Contains(name) && targets.Any(_playsWithAfter.Contains))
                {
                    _playsWithAfter.Add(name);
                    grew = true;
                }
        }
    }

    /// <summary>
    /// Before validating, follows the chain of pure run actions that starts at this body. Example:
    /// a is {run b} and b is {run a}; seen starts with a, adds b, then meets a again, so a circle
    /// is reported at /actions/a and the body is not validated. A chain that reaches a non-run
    /// body, or a name missing from _named, ends the loop normally.
    /// </summary>
    private void NamedAction(string name, JsonElement body, Dictionary<string, int> mediaIds, Dictionary<string, HashSet<string>> menus)
    {
        var path = "/actions/" + name;
        var seen = new HashSet<string> { name };
        JsonElement? value = body;
        for (string? target; (target = RunTarget(value)) is not null; value = _named.TryGetValue(target, out var next) ? next : null)
            if (!seen.Add(target))
            {
                Error(path, $"Only runs named actions in a circle (back to \"{target}\"); it would never do anything.");
                return;
            }

        // Raising _namedDepth for the length of the walk is what lets seek inside a named body
        // pass the during-playback check. The decrement afterwards keeps later checks unaffected.
        _namedDepth++;
        Action(body, path, mediaIds, menus);
        _namedDepth--;
    }

    // Name an action runs via "run", or null.
    private static string? RunTarget(JsonElement? value) =>
        Obj.TryFrom(value, out var a) && a["type"] is { ValueKind: JsonValueKind.String } type && type.GetString() == "run"
            && a["action"] is { ValueKind: JsonValueKind.String } to
                ? to.GetString()
                : null;

    // Follows a "run" to where it ends; null if it names no action.
    private JsonElement? ResolveRun(JsonElement? value)
    {
        // Unlike NamedAction, this reports no circle: when a name repeats, the loop stops and
        // returns the run action it stopped on. A target missing from _named turns value into
        // null, which ends the loop and makes the result null, so callers do not treat it as a
        // play.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (string? target; (target = RunTarget(value)) is not null && seen.Add(target); )
            value = _named.TryGetValue(target, out var body) ? body : null;
        return value;
    }

    /// <summary>
    /// Depth-first walk that visits an action before its branches. It follows only then, else,
    /// otherwise and steps, which run in the same context as their parent. Non-object values end
    /// that part of the walk silently.
    /// </summary>
    private static void SameContext(JsonElement? action, Action<Obj> visit)
    {
        if (!Obj.TryFrom(action, out var a)) return;
        visit(a);
        foreach (var key in new[] { "then", "else", "otherwise" }) SameContext(a[key], visit);
        if (a["steps"] is { ValueKind: JsonValueKind.Array } steps)
            foreach (var step in steps.EnumerateArray()) SameContext(step, visit);
    }

    /// <summary>
    /// An absent /vars is fine. Each entry is classed by its JSON value: a whole number means
    /// integer (false) and a string means text (true); the value itself is not used otherwise.
    /// Rejected entries stay out of the map, so later references to them also report a missing
    /// variable.
    /// </summary>
    private void Vars(JsonElement? value)
    {
        if (value is not { } v) return;
        if (!Obj.TryFrom(v, out var vars))
        {
            Error("/vars", "Must be an object of name → integer or text.");
            return;
        }
        foreach (var (name, val) in vars.Entries)
        {
            var path = "/vars/" + name;
            // A name beginning with @ is refused even when its value is valid, and it is not
            // recorded.
            if (name.StartsWith('@'))
                Error(path, "Names starting with \"@\" are player state, not the manifest's own variables.");
            else if (IsInteger(val))
                _varTypes[name] = false;
            else if (val.ValueKind == JsonValueKind.String)
                _varTypes[name] = true;
            else
                Error(path, "Must be an integer or text.");
        }
    }

    // Integer/text of a variable referenced anywhere: "/vars" or player state.
    // Null when the name isn't there.
    private bool? TypeOfVar(JsonElement? name)
    {
        // Returns true for text and false for integer. Names starting with @ are looked up only in
        // PlayerState.Variables, never in /vars, and a non-string name yields null.
        if (name is not { ValueKind: JsonValueKind.String } v) return null;
        var n = v.GetString()!;
        if (n.StartsWith('@'))
            return PlayerState.Variables.TryGetValue(n, out var state) ? state.IsText : null;
        return _varTypes.TryGetValue(n, out var isText) ? isText : null;
    }

    /// <summary>
    /// Reports an unknown or missing var at path/var and returns null. Callers then skip their type
    /// checks instead of adding a second error.
    /// </summary>
    private bool? VarRef(Obj value, string path)
    {
        var type = TypeOfVar(value["var"]);
        if (type is null) Error(path + "/var", $"No variable \"{Js(value["var"])}\" in /vars or player state.");
        return type;
    }

    // No type constraint: null means the value is wrong altogether (already reported).
    private bool? ValueType(JsonElement? value, string path)
    {
        // An object is always treated as a variable reference, so {"var": ...} is the only object
        // form accepted. JSON null, booleans, fractions and arrays all end in the error below.
        if (Obj.TryFrom(value, out var obj)) return VarRef(obj, path);
        if (value is { } v && IsInteger(v)) return false;
        if (value is { ValueKind: JsonValueKind.String }) return true;
        Error(path, "Must be an integer, text, or {\"var\": name}.");
        return null;
    }

    private static string Kind(bool text) => text ? "text" : "an integer";

    /// <summary>
    /// Used for audio, subtitle and angle numbers. A variable reference must hold an integer; a
    /// missing variable is already reported by VarRef, and its null result fails the == true test,
    /// so nothing more is added. A literal must be a whole number of at least min: subtitle 0
    /// passes with min 0, while audio 0 fails with min 1.
    /// </summary>
    private void VarOrNumber(JsonElement value, string path, int min)
    {
        if (Obj.TryFrom(value, out var o))
        {
            if (VarRef(o, path) == true)
                Error(path + "/var", $"Variable \"{Js(o["var"])}\" holds text; a track number is needed.");
        }
        else if (!IsInteger(value) || value.GetDouble() < min)
        {
            Error(path, $"Must be an integer ≥ {min}, or {{\"var\": name}}.");
        }
    }

    /// <summary>
    /// Recursive condition check. all and any are tried first, and the first one present decides
    /// the whole node. An object with both is checked only under all, and its other keys, var
    /// included, are ignored. Each list element is checked recursively, with its index added to the
    /// path.
    /// </summary>
    private void Test(JsonElement? value, string path)
    {
        if (!Obj.TryFrom(value, out var t))
        {
            Error(path, "Must be a condition: {\"var\", \"eq\"|\"ne\"|\"lt\"|\"le\"|\"gt\"|\"ge\"|\"has\": value}, or all/any/not.");
            return;
        }
        foreach (var op in new[] { "all", "any" })
            if (t[op] is { } list)
            {
                if (list.ValueKind != JsonValueKind.Array || list.GetArrayLength() == 0)
                    Error(path + "/" + op, "Must be a list of at least one condition.");
                else
                {
                    var i = 0;
                    foreach (var item in list.EnumerateArray()) Test(item, $"{path}/{op}/{i++}");
                }
                return;
            }
        // not takes a single condition, not a list. Sibling keys are ignored once not is present.
        if (t["not"] is { } not)
        {
            Test(not, path + "/not");
            return;
        }
        // Finds which comparison operators are present; exactly one is allowed. VarRef runs before
        // the count check, so a missing variable is reported even when the operator count is also
        // wrong.
        var ops = PlayerState.TestOps.Where(t.Keys.Contains).ToList();
        UnknownKeys(t, ["var", .. PlayerState.TestOps], path);
        var varType = VarRef(t, path);
        if (ops.Count != 1)
        {
            Error(path, "Needs exactly one comparison: eq, ne, lt, le, gt, ge or has.");
            return;
        }
        var comparison = ops[0];
        var valueType = ValueType(t[comparison], $"{path}/{comparison}");
        // Two independent type rules, and both may fire. Ordering operators need integers on both
        // sides, and both sides must be of the same kind. Example: {"var": "name", "lt": 3} with
        // name holding text reports the lt rule and then "Compares text with an integer". A null
        // side, already reported, skips the second rule.
        if (comparison is not ("eq" or "ne") && (varType == true || valueType == true))
            Error($"{path}/{comparison}", $"\"{comparison}\" compares integers; text can only be compared with eq or ne.");
        if (varType is not null && valueType is not null && varType != valueType)
            Error($"{path}/{comparison}", $"Compares {Kind(varType.Value)} with {Kind(valueType.Value)}.");
    }

    /// <summary>
    /// Accepts either a literal id from the given set or a variable reference. A variable must hold
    /// text, because button ids are strings. where only feeds the message.
    /// </summary>
    private void ButtonRef(JsonElement value, string path, HashSet<string> buttons, string where)
    {
        if (Obj.TryFrom(value, out var obj))
        {
            if (VarRef(obj, path) == false)
                Error(path + "/var", $"Variable \"{Js(obj["var"])}\" holds an integer; a button id is text.");
        }
        else if (!IsNonEmptyString(value) || !buttons.Contains(value.GetString()!))
            Error(path, $"No button \"{Js(value)}\" in {where}.");
    }

    /// <summary>
    /// Requires digits, a dot and digits, e.g. "1.0"; "1" and "1.0.0" fail. The major part is
    /// compared with that of the supported "1.0": "2.0" is an error, "1.3" only warns because minor
    /// 3 exceeds 0, and "0.9" passes silently because major 0 is exempt while the supported major
    /// is 1.
    /// </summary>
    private void Version(JsonElement? value)
    {
        if (!IsNonEmptyString(value) || !Regex.IsMatch(value!.Value.GetString()!, @"^\d+\.\d+$"))
        {
            Error("/version", "Must be \"MAJOR.MINOR\", e.g. \"1.0\".");
            return;
        }
        var v = value!.Value.GetString()!;
        var (major, minor) = SplitVersion(v);
        var (current, _) = SplitVersion("1.0");
        if (major != current && !(current == 1 && major == 0))
            Error("/version", $"Major version {Num(major)} is not supported by this reader (supports {Num(current)}.x).");
        else if (major == current && minor > SplitVersion("1.0").minor)
            Warn("/version", $"Written for {v}; this reader knows 1.0. Newer fields will be ignored.");
    }

    /// <summary>
    /// Called only on strings that matched the pattern, so there are always exactly two parts. Both
    /// are parsed as doubles with invariant culture.
    /// </summary>
    private static (double major, double minor) SplitVersion(string v)
    {
        var parts = v.Split('.');
        return (double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// A missing title and a non-object title share one error. An invalid ids value returns early,
    /// but only after all the other title checks have run.
    /// </summary>
    private void Title(JsonElement? value)
    {
        if (!Obj.TryFrom(value, out var title))
        {
            Error("/title", "Required object with at least a name.");
            return;
        }
        UnknownKeys(title, KnownKeys["title"], "/title");
        if (!IsNonEmptyString(title["name"])) Error("/title/name", "Required.");
        if (title["year"] is { } year && !IsInteger(year)) Error("/title/year", "Must be an integer.");
        if (title["season"] is { } season && !(IsInteger(season) && season.GetDouble() >= 0)) Error("/title/season", "Must be an integer, 0 or more.");
        if (title["volume"] is { } volume && !(IsInteger(volume) && volume.GetDouble() >= 1)) Error("/title/volume", "Must be an integer, 1 or more.");
        if (title["ids"] is { } ids)
        {
            if (!Obj.TryFrom(ids, out var idsObj))
            {
                Error("/title/ids", "Must be an object of strings.");
                return;
            }
            foreach (var (key, v) in idsObj.Entries)
                if (v.ValueKind != JsonValueKind.String) Error("/title/ids/" + key, "Must be a string.");
        }
    }

    /// <summary>
    /// Reached only when source is present; kind is required and generator is optional.
    /// </summary>
    private void Source(JsonElement value)
    {
        if (!Obj.TryFrom(value, out var source)) { Error("/source", "Must be an object."); return; }
        UnknownKeys(source, KnownKeys["source"], "/source");
        if (!IsNonEmptyString(source["kind"])) Error("/source/kind", "Required.");
        if (source["generator"] is { } g && g.ValueKind != JsonValueKind.String) Error("/source/generator", "Must be a string.");
    }

    /// <summary>
    /// The first pass validates each /media entry, records its angle count in _angleCounts and
    /// records its chapter count in the returned map. Entries that are not objects get neither, so
    /// play actions naming them fail as unknown media. The second pass then handles segmented
    /// media, which need every plain entry's angle count first.
    /// </summary>
    private Dictionary<string, int> Media(JsonElement? value)
    {
        var ids = new Dictionary<string, int>(StringComparer.Ordinal); // id → chapter count
        if (!Obj.TryFrom(value, out var media) || media.Count == 0)
        {
            Error("/media", "Required object with at least one media entry.");
            return ids;
        }
        foreach (var (id, entry) in media.Entries)
        {
            var path = "/media/" + id;
            if (!Obj.TryFrom(entry, out var m)) { Error(path, "Must be an object."); continue; }
            UnknownKeys(m, KnownKeys["media"], path);
            // An entry is either a single file (ref) or a list of segments. Without segments, ref
            // is checked, so an entry with neither reports a missing ref. With both, only the
            // conflict is reported.
            if (m["segments"] is null)
                MediaRef(m["ref"], path + "/ref");
            else if (m["ref"] is not null)
                Error(path + "/segments", "Give a ref or segments, not both.");
            else if (m["angles"] is not null || m["angleTracks"] is not null)
                Error(path + "/" + (m["angles"] is not null ? "angles" : "angleTracks"),
                    "A media made of segments has no angles of its own; its segments' media do.");

            // angles counts the main file plus each alternative, so two extra refs give 3.
            // angleTracks gives the total directly and must be at least 2. It is refused alongside
            // angles, in which case the angles count stands.
            var angles = 1;
            if (m["angles"] is { } angleList)
            {
                if (angleList.ValueKind != JsonValueKind.Array || angleList.GetArrayLength() == 0)
                    Error(path + "/angles", "Must be a list of at least one media ref.");
                else
                {
                    var i = 0;
                    foreach (var reference in angleList.EnumerateArray())
                        MediaRef(reference, $"{path}/angles/{i++}");
                    angles = 1 + angleList.GetArrayLength();
                }
            }
            if (m["angleTracks"] is { } tracks)
            {
                if (m["angles"] is not null)
                    Error(path + "/angleTracks", "Give angles as files (angles) or as video tracks (angleTracks), not both.");
                else if (!IsInteger(tracks) || tracks.GetDouble() < 2)
                    Error(path + "/angleTracks", "Must be an integer ≥ 2.");
                else
                    angles = (int)tracks.GetDouble();
            }
            // Stored for segmented entries too; Segments later overwrites it with the largest
            // angle count among its sources.
            _angleCounts[id] = angles;
            if (m["label"] is { } label && label.ValueKind != JsonValueKind.String) Error(path + "/label", "Must be a string.");
            if (m["kind"] is { } kind && kind.ValueKind != JsonValueKind.String) Error(path + "/kind", "Must be a string.");
            if (m["number"] is { } number && !IsInteger(number)) Error(path + "/number", "Must be an integer.");
            if (m["duration"] is { } duration && !(IsFiniteNumber(duration) && duration.GetDouble() >= 0)) Error(path + "/duration", "Must be a non-negative number of seconds.");
            var chapterCount = 0;
            if (m["chapters"] is { } chapters)
            {
                if (chapters.ValueKind != JsonValueKind.Array) { Error(path + "/chapters", "Must be an array."); }
                else
                {
                    // The count is the array length, so a malformed chapter entry still counts
                    // toward the chapter range of play actions.
                    chapterCount = chapters.GetArrayLength();
                    // last stays null until the first valid time, and comparing with a null
                    // double? is false, so the first chapter never fails the increase check.
                    // Example: times 0, 30, 30 report the third. An invalid time does not update
                    // last.
                    double? last = null;
                    var i = 0;
                    foreach (var chapter in chapters.EnumerateArray())
                    {
                        var cpath = $"{path}/chapters/{i++}";
                        if (!Obj.TryFrom(chapter, out var c)) { Error(cpath, "Must be an object."); continue; }
                        UnknownKeys(c, KnownKeys["chapter"], cpath);
                        if (c["time"] is { } t && IsFiniteNumber(t) && t.GetDouble() >= 0)
                        {
                            if (t.GetDouble() <= last) Error(cpath + "/time", "Chapter times must increase.");
                            last = t.GetDouble();
                        }
                        else Error(cpath + "/time", "Must be a non-negative number.");
                        if (c["label"] is { } cl && cl.ValueKind != JsonValueKind.String) Error(cpath + "/label", "Must be a string.");
                        if (c["thumbnail"] is { } th && !IsNonEmptyString(th)) Error(cpath + "/thumbnail", "Must be a path or URL.");
                    }
                }
            }
            ids[id] = chapterCount;
        }

        // Segments are checked only after every entry has its own angle count, whatever the order
        // of entries in /media.
        foreach (var (id, entry) in media.Entries)
            if (Obj.TryFrom(entry, out var m) && m["segments"] is { } segments)
                Segments(segments, id, media);
        return ids;
    }

    /// <summary>
    /// A segment's media must be a plain, non-segmented entry of /media. The segmented entry's
    /// angle count becomes the largest among its sources, starting from 1. Example: segments drawn
    /// from media with 3 and 1 angles give 3.
    /// </summary>
    private void Segments(JsonElement value, string id, Obj media)
    {
        var path = "/media/" + id + "/segments";
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() == 0)
        {
            Error(path, "Must be a list of at least one segment {media, start?, end?}.");
            return;
        }
        var angles = 1;
        var count = value.GetArrayLength();
        var index = 0;
        foreach (var item in value.EnumerateArray())
        {
            var spath = $"{path}/{index}";
            if (!Obj.TryFrom(item, out var s)) { Error(spath, "Must be a segment {media, start?, end?}."); index++; continue; }
            UnknownKeys(s, KnownKeys["segment"], spath);
            Obj? source = null;
            // The media key is looked up in the raw /media object, not in the id map, so a source
            // that is an object but failed other checks still counts.
            if (IsNonEmptyString(s["media"]) && Obj.TryFrom(media[s["media"]!.Value.GetString()!], out source) && source is not null)
            {
                if (source["segments"] is not null)
                    Error(spath + "/media", $"Media \"{s["media"]!.Value.GetString()}\" is made of segments; segments don't nest.");
                else
                    angles = Math.Max(angles, _angleCounts.GetValueOrDefault(s["media"]!.Value.GetString()!, 1));
            }
            else Error(spath + "/media", $"No media \"{Js(s["media"])}\".");
            // An absent start counts as valid and means the segment begins at 0. end must be
            // greater than start when start is valid, and greater than 0 otherwise; start 10 with
            // end 10 fails.
            var startsWithNumber = s["start"] is not { } sv || (IsFiniteNumber(sv) && sv.GetDouble() >= 0);
            if (!startsWithNumber) Error(spath + "/start", "Must be a non-negative number of seconds.");
            // end may be left out only on the final segment: with three segments, indexes 0 and 1
            // need it.
            if (s["end"] is { } ev)
            {
                if (!(IsFiniteNumber(ev) && ev.GetDouble() > (startsWithNumber && s["start"] is { } start ? start.GetDouble() : 0)))
                    Error(spath + "/end", "Must be a number of seconds after start.");
            }
            else if (index < count - 1) Error(spath + "/end", "Required on every segment but the last.");
            index++;
        }
        _angleCounts[id] = angles;
    }

    /// <summary>
    /// Works in two passes. The first collects every menu's button ids, including those inside
    /// buttonSets, so a goto in one menu can name buttons of a menu defined later. The second
    /// validates each menu against that complete map. Non-object entries still get an empty set and
    /// so count as existing menus.
    /// </summary>
    private Dictionary<string, HashSet<string>> Menus(JsonElement? value, Dictionary<string, int> mediaIds)
    {
        var menus = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal); // id → button ids (with button sets)
        if (value is not { } v) return menus;
        if (!Obj.TryFrom(value, out var menusObj))
        {
            Error("/menus", "Must be an object of menus.");
            return menus;
        }

        foreach (var (id, entry) in menusObj.Entries)
        {
            var buttonIds = new HashSet<string>(StringComparer.Ordinal);
            if (Obj.TryFrom(entry, out var menu))
            {
                // Only buttons with a non-empty string id are collected here; duplicates and other
                // problems are reported by Buttons in the second pass.
                var sets = new List<JsonElement?> { menu["buttons"] };
                if (menu["buttonSets"] is { ValueKind: JsonValueKind.Array } bs)
                    sets.AddRange(bs.EnumerateArray().Select(set => Obj.TryFrom(set, out var o) ? o["buttons"] : null));
                foreach (var set in sets)
                    if (set is { ValueKind: JsonValueKind.Array } buttons)
                        foreach (var b in buttons.EnumerateArray())
                            if (Obj.TryFrom(b, out var ob) && IsNonEmptyString(ob["id"])) buttonIds.Add(ob["id"]!.Value.GetString()!);
            }
            menus[id] = buttonIds;
        }

        foreach (var (id, entry) in menusObj.Entries) Menu(entry, "/menus/" + id, mediaIds, menus);
        return menus;
    }

    private void Menu(JsonElement value, string path, Dictionary<string, int> mediaIds, Dictionary<string, HashSet<string>> menus)
    {
        if (!Obj.TryFrom(value, out var menu)) { Error(path, "Must be an object."); return; }
        UnknownKeys(menu, KnownKeys["menu"], path);
        // The canvas is checked first because its size bounds every rect below. An invalid canvas
        // yields null, which only turns off the outside-the-canvas warnings.
        var canvas = Canvas(menu["canvas"], path + "/canvas");

        if (menu["background"] is { } background)
        {
            if (!Obj.TryFrom(background, out var bg)) { Error(path + "/background", "Must be an object."); }
            else
            {
                UnknownKeys(bg, KnownKeys["background"], path + "/background");
                if (bg["image"] is { } img && !IsNonEmptyString(img)) Error(path + "/background/image", "Must be a path or URL.");
                if (bg["color"] is { } col && col.ValueKind != JsonValueKind.String) Error(path + "/background/color", "Must be a colour string.");
                foreach (var prop in new[] { "video", "audio" })
                    if (bg[prop] is { } looping) LoopingMedia(looping, path + "/background/" + prop);
            }
        }

        if (menu["autoNav"] is { } autoNav && !IsBoolean(autoNav)) Error(path + "/autoNav", "Must be true or false.");

        if (menu["buttonsAt"] is { } buttonsAt && !(IsFiniteNumber(buttonsAt) && buttonsAt.GetDouble() >= 0))
            Error(path + "/buttonsAt", "Must be a non-negative number of seconds.");

        // An explicitly empty buttons array means all the buttons live in button sets, so the
        // required-button check is skipped. Otherwise Buttons validates the list and returns null
        // when it is missing or empty.
        var buttonIds = menu["buttons"] is { ValueKind: JsonValueKind.Array } lb && lb.GetArrayLength() == 0
            ? new HashSet<string>(StringComparer.Ordinal) // all of it is button sets below
            : Buttons(menu, path, canvas, mediaIds, menus, "this menu");
        // Without usable buttons, the remaining checks (defaultButton, buttonSets, back, keys,
        // prohibits and timeout) are all skipped.
        if (buttonIds is null) return;
        if (menu["defaultButton"] is { } defaultButton)
            ButtonRef(defaultButton, path + "/defaultButton", buttonIds, "this menu");
        // ButtonSets adds each set's ids into buttonIds. back, keys and timeout below may
        // therefore activate buttons from any set, while defaultButton above sees only the
        // top-level buttons.
        if (menu["buttonSets"] is { } sets) ButtonSets(sets, path + "/buttonSets", canvas, mediaIds, menus, buttonIds);
        // Passing buttonIds is what allows activate in back, keys and timeout. Menu keys are not
        // during-playback keys.
        if (menu["back"] is { } back) Action(back, path + "/back", mediaIds, menus, buttonIds);
        if (menu["keys"] is { } keys) Keys(keys, path + "/keys", mediaIds, menus, duringPlayback: false, ownButtons: buttonIds);
        if (menu["prohibits"] is { } prohibits) Prohibits(prohibits, path + "/prohibits");
        if (menu["timeout"] is { } timeout)
        {
            if (!Obj.TryFrom(timeout, out var t)) { Error(path + "/timeout", "Must be {after, action, restartOnInput?}."); return; }
            UnknownKeys(t, KnownKeys["timeout"], path + "/timeout");
            // after must be a positive number, and restartOnInput, when present, a boolean. The
            // timeout action receives this menu's buttons so it may activate one.
            if (!(t["after"] is { } after && IsFiniteNumber(after) && after.GetDouble() > 0))
                Error(path + "/timeout/after", "Must be a positive number of seconds.");
            if (t["restartOnInput"] is { } restartOnInput && !IsBoolean(restartOnInput))
                Error(path + "/timeout/restartOnInput", "Must be true or false.");
            Action(t["action"], path + "/timeout/action", mediaIds, menus, buttonIds);
        }
    }

    /// <summary>
    /// Returns the size only when width and height are both positive whole numbers. aspect is
    /// validated but not returned.
    /// </summary>
    private (double width, double height)? Canvas(JsonElement? value, string path)
    {
        if (!Obj.TryFrom(value, out var canvas)) { Error(path, "Required: {width, height, aspect?}."); return null; }
        UnknownKeys(canvas, KnownKeys["canvas"], path);
        var widthOk = canvas["width"] is { } w && IsInteger(w) && w.GetDouble() > 0;
        var heightOk = canvas["height"] is { } h && IsInteger(h) && h.GetDouble() > 0;
        if (!widthOk) Error(path + "/width", "Must be a positive integer.");
        if (!heightOk) Error(path + "/height", "Must be a positive integer.");
        if (canvas["aspect"] is { } a && ParseAspect(a) is null)
            Error(path + "/aspect", "Must be \"W:H\" (e.g. \"16:9\") or a positive number.");
        return widthOk && heightOk ? (canvas["width"]!.Value.GetDouble(), canvas["height"]!.Value.GetDouble()) : null;
    }

    private void ButtonSets(JsonElement value, string path, (double width, double height)? canvas,
        Dictionary<string, int> mediaIds, Dictionary<string, HashSet<string>> menus, HashSet<string> own)
    {
        // Each set shows over a half-open range [from, to), and an absent to means open-ended.
        // Each range is compared with every earlier valid one: sets 0–10 and 5–(open) overlap
        // because 5 < 10 and 0 < infinity, while 0–10 and 10–20 do not.
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() == 0)
        {
            Error(path, "Must be a list of at least one button set {from, to?, buttons}.");
            return;
        }

        var ranges = new List<(double From, double To, int Index)>();
        var i = 0;
        foreach (var setValue in value.EnumerateArray())
        {
            var sp = $"{path}/{i}";
            if (!Obj.TryFrom(setValue, out var set)) { Error(sp, "Must be a button set {from, to?, buttons}."); i++; continue; }
            UnknownKeys(set, KnownKeys["buttonSet"], sp);

            var fromOk = set["from"] is { } f && IsFiniteNumber(f) && f.GetDouble() >= 0;
            if (!fromOk) Error(sp + "/from", "Must be a non-negative number of seconds.");
            // A set with an invalid from or an invalid to is not recorded for later overlap
            // checks.
            if (set["to"] is { } t && !(fromOk && IsFiniteNumber(t) && t.GetDouble() > set["from"]!.Value.GetDouble()))
                Error(sp + "/to", "Must be a number of seconds after from.");
            else if (fromOk)
            {
                var from = set["from"]!.Value.GetDouble();
                var to = set["to"] is { } tv ? tv.GetDouble() : double.PositiveInfinity;
                var overlap = ranges.FindIndex(r => from < r.To && r.From < to);
                if (overlap >= 0)
                    Error(sp + "/from", $"Overlaps button set {ranges[overlap].Index}; one set shows at a time.");
                ranges.Add((from, to, i));
            }
            if (set["autoNav"] is { } autoNav && !IsBoolean(autoNav))
                Error(sp + "/autoNav", "Must be true or false.");

            // Each set's buttons are validated on their own, so the same id may appear in several
            // sets. defaultButton must name a button of this set.
            var buttonIds = Buttons(set, sp, canvas, mediaIds, menus, "this button set");
            if (buttonIds is null) { i++; continue; }
            if (set["defaultButton"] is { } d) ButtonRef(d, sp + "/defaultButton", buttonIds, "this button set");
            own.UnionWith(buttonIds);
            i++;
        }
    }

    /// <summary>Validates a "buttons" array; returns the set of its button ids, or null on an empty list.</summary>
    private HashSet<string>? Buttons(Obj menu, string path, (double width, double height)? canvas, Dictionary<string, int> mediaIds,
        Dictionary<string, HashSet<string>> menus, string where)
    {
        // Missing, non-array and empty lists are all rejected alike, and the null result tells the
        // caller to skip checks that need ids.
        if (menu["buttons"] is not { ValueKind: JsonValueKind.Array } v || v.GetArrayLength() == 0)
        {
            Error(path + "/buttons", "Required: at least one button.");
            return null;
        }
        // Materialised once because the buttons are walked twice. Everything except nav is checked
        // first; nav comes second because it needs the full id set, so a button may point to one
        // later in the list.
        var buttons = v.EnumerateArray().ToArray();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var i = 0;
        foreach (var buttonValue in buttons)
        {
            var bp = $"{path}/buttons/{i++}";
            if (!Obj.TryFrom(buttonValue, out var b)) { Error(bp, "Must be an object."); continue; }
            UnknownKeys(b, KnownKeys["button"], bp);
            // The first occurrence of an id wins; each later one reports a duplicate and leaves
            // the set unchanged.
            if (!IsNonEmptyString(b["id"])) Error(bp + "/id", "Required.");
            else if (!ids.Add(b["id"]!.Value.GetString()!)) Error(bp + "/id", $"Duplicate button id \"{b["id"]!.Value.GetString()}\".");
            // rect is required. altRects may give one alternative rect each for letterbox and
            // panscan, bounded by the same canvas.
            Rect(b["rect"], bp + "/rect", canvas);
            if (b["altRects"] is { } alt)
            {
                if (!Obj.TryFrom(alt, out var altRects)) Error(bp + "/altRects", "Must be {letterbox?, panscan?}.");
                else
                {
                    UnknownKeys(altRects, ["letterbox", "panscan"], bp + "/altRects");
                    foreach (var side in new[] { "letterbox", "panscan" })
                        if (altRects[side] is { } rect) Rect(rect, bp + "/altRects/" + side, canvas);
                }
            }
            foreach (var key in new[] { "label", "a11yLabel" })
                if (b[key] is { } label && label.ValueKind != JsonValueKind.String) Error(bp + "/" + key, "Must be a string.");
            foreach (var key in new[] { "showLabel", "autoAction" })
                if (b[key] is { } flag && !IsBoolean(flag)) Error(bp + "/" + key, "Must be true or false.");
            // A non-empty label is required whenever showLabel is exactly true.
            if (b["showLabel"] is { ValueKind: JsonValueKind.True } && !IsNonEmptyString(b["label"]))
                Error(bp + "/label", "Required when showLabel is true.");
            if (b["states"] is { } states)
            {
                if (!Obj.TryFrom(states, out var s)) Error(bp + "/states", "Must be an object.");
                else foreach (var (name, sv) in s.Entries)
                {
                    var sp = bp + "/states/" + name;
                    // Names starting with "x-" pass silently; other unknown names warn, and their
                    // contents are not checked.
                    if (!StateNames.Contains(name))
                    {
                        if (!name.StartsWith("x-", StringComparison.Ordinal)) Warn(sp, $"Unknown state \"{name}\" (ignored).");
                        continue;
                    }
                    if (!Obj.TryFrom(sv, out var state)) { Error(sp, "Must be an object."); continue; }
                    UnknownKeys(state, KnownKeys["state"], sp);
                    if (state["image"] is { } img && !IsNonEmptyString(img)) Error(sp + "/image", "Must be a path or URL.");
                    if (state["rect"] is { } srect) Rect(srect, sp + "/rect", canvas);
                    foreach (var key in new[] { "textColor", "fill" })
                        if (state[key] is { } col && col.ValueKind != JsonValueKind.String) Error(sp + "/" + key, "Must be a colour string.");
                }
            }
            // A button's own action is checked without ownButtons, so activate is refused there.
            Action(b["action"], bp + "/action", mediaIds, menus);
        }

        i = 0;
        foreach (var buttonValue in buttons)
        {
            var np = $"{path}/buttons/{i++}/nav";
            if (!Obj.TryFrom(buttonValue, out var b)) continue;
            if (b["nav"] is not { } nav) continue;
            if (!Obj.TryFrom(nav, out var directions)) { Error(np, "Must be an object of direction → button id."); continue; }
            foreach (var (direction, target) in directions.Entries)
            {
                // Only up, down, left and right are checked. A target must be a non-empty id from
                // this same list, so nav cannot reach another button set or menu.
                if (!Directions.Contains(direction))
                {
                    if (!direction.StartsWith("x-", StringComparison.Ordinal)) Warn($"{np}/{direction}", $"Unknown direction \"{direction}\" (ignored).");
                    continue;
                }
                if (!(IsNonEmptyString(target) && ids.Contains(target.GetString()!)))
                    Error($"{np}/{direction}", $"No button \"{Js(target)}\" in {where}.");
            }
        }
        return ids;
    }

    /// <summary>
    /// _cueDepth is raised for the whole list, so the rules for running playback apply to every
    /// nested action. An entry with at is a point cue. Otherwise, from or to makes it an overlay
    /// with its own canvas and buttons. Anything else is an error.
    /// </summary>
    private void Cues(JsonElement value, string path, Dictionary<string, int> mediaIds, Dictionary<string, HashSet<string>> menus)
    {
        if (value.ValueKind != JsonValueKind.Array) { Error(path, "Must be a list of cues."); return; }
        var overlays = new List<(double From, double To, int Index)>(); // active intervals
        _cueDepth++;
        var i = 0;
        foreach (var cueValue in value.EnumerateArray())
        {
            var cp = $"{path}/{i}";
            if (!Obj.TryFrom(cueValue, out var cue)) { Error(cp, "Must be a point cue {at, action} or an overlay {from, to, canvas, buttons}."); i++; continue; }

            // at takes precedence: an entry with at is checked as a point cue even if it also has
            // overlay keys, and those keys then warn as unknown.
            if (cue["at"] is { } at)
            {
                UnknownKeys(cue, KnownKeys["cue"], cp);
                if (!(IsFiniteNumber(at) && at.GetDouble() >= 0))
                    Error(cp + "/at", "Must be a non-negative number of seconds.");
                // A point cue's action is required; Action reports a missing one.
                Action(cue["action"], cp + "/action", mediaIds, menus);
            }
            else if (cue["from"] is not null || cue["to"] is not null)
            {
                UnknownKeys(cue, KnownKeys["overlay"], cp);
                var fromOk = cue["from"] is { } f && IsFiniteNumber(f) && f.GetDouble() >= 0;
                if (!fromOk) Error(cp + "/from", "Must be a non-negative number of seconds.");
                // Unlike button sets, an overlay needs an explicit to. Overlap uses the same
                // half-open rule: 0–5 and 5–8 are fine, while 0–5 and 4–8 clash with the first.
                if (!(fromOk && cue["to"] is { } t && IsFiniteNumber(t) && t.GetDouble() > cue["from"]!.Value.GetDouble()))
                    Error(cp + "/to", "Must be a number of seconds after from.");
                else
                {
                    var from = cue["from"]!.Value.GetDouble();
                    var to = cue["to"]!.Value.GetDouble();
                    // The sentinel index -1 distinguishes "no overlap" from an overlap with
                    // overlay 0.
                    var overlap = overlays.FirstOrDefault(o => from < o.To && o.From < to, (From: 0, To: 0, Index: -1));
                    if (overlap.Index >= 0) Error(cp + "/from", $"Overlaps overlay {overlap.Index}; one overlay shows at a time.");
                    overlays.Add((from, to, i));
                }
                var cueCanvas = Canvas(cue["canvas"], cp + "/canvas");
                if (cue["autoNav"] is { } an && !IsBoolean(an)) Error(cp + "/autoNav", "Must be true or false.");
                // Overlay button actions get no ownButtons, and defaultButton is checked only when
                // Buttons returned ids.
                if (Buttons(cue, cp, cueCanvas, mediaIds, menus, "this overlay") is { } cueButtons && cue["defaultButton"] is { } d)
                    ButtonRef(d, cp + "/defaultButton", cueButtons, "this overlay");
            }
            else Error(cp, "Must be a point cue {at, action} or an overlay {from, to, canvas, buttons}.");
            i++;
        }
        _cueDepth--;
    }

    /// <summary>
    /// Shared by background video and audio. src is required, loopStart (when present) must be a
    /// non-negative number, and loop must be a boolean.
    /// </summary>
    private void LoopingMedia(JsonElement value, string path)
    {
        if (!Obj.TryFrom(value, out var loop)) { Error(path, "Must be {src, loopStart?}."); return; }
        UnknownKeys(loop, KnownKeys["loopingMedia"], path);
        if (!IsNonEmptyString(loop["src"])) Error(path + "/src", "Required: a path or URL.");
        if (loop["loopStart"] is { } ls && !(IsFiniteNumber(ls) && ls.GetDouble() >= 0))
            Error(path + "/loopStart", "Must be a non-negative number of seconds.");
        if (loop["loop"] is { } l && !IsBoolean(l)) Error(path + "/loop", "Must be true or false.");
    }

    /// <summary>
    /// A rect is exactly four finite numbers [x, y, width, height], and a width or height of zero
    /// is allowed. The canvas warning needs a known canvas: on 1920×1080, [1900, 0, 100, 50] warns
    /// because 1900 + 100 &gt; 1920, while [1820, 0, 100, 50] fits exactly.
    /// </summary>
    private void Rect(JsonElement? value, string path, (double width, double height)? canvas)
    {
        if (value is not { ValueKind: JsonValueKind.Array } v || v.GetArrayLength() != 4 || !v.EnumerateArray().All(IsFiniteNumber))
        {
            Error(path, "Must be [x, y, width, height].");
            return;
        }
        var (x, y, width, height) = (v[0].GetDouble(), v[1].GetDouble(), v[2].GetDouble(), v[3].GetDouble());
        if (width < 0 || height < 0) { Error(path, "Width and height must not be negative."); return; }
        if (canvas is { } c && (x < 0 || y < 0 || x + width > c.width || y + height > c.height))
            Warn(path, "Extends outside the canvas.");
    }

    /// <summary>
    /// Shared by play, playAll items, the saveResume item and queue entries. An unknown media stops
    /// further checks, since the chapter and angle limits depend on it. Play items' keys are not
    /// checked against an allowed list here.
    /// </summary>
    private void PlayItem(Obj value, string path, Dictionary<string, int> mediaIds, Dictionary<string, HashSet<string>> menus)
    {
        if (!IsNonEmptyString(value["media"]) || !mediaIds.ContainsKey(value["media"]!.Value.GetString()!))
        {
            Error(path + "/media", $"No media \"{Js(value["media"])}\".");
            return;
        }
        var media = value["media"]!.Value.GetString()!;
        // Chapters run from 1 to the media's chapter count, so media without chapters rejects any
        // chapter. Example: with 4 chapters, chapter 5 and chapter 0 both report "has 4
        // chapter(s)".
        if (value["chapter"] is { } ch && (!IsInteger(ch) || ch.GetDouble() < 1 || ch.GetDouble() > mediaIds[media]))
            Error(path + "/chapter", $"Media \"{media}\" has {mediaIds[media]} chapter(s); chapter numbers start at 1.");
        if (value["start"] is { } s && !(IsFiniteNumber(s) && s.GetDouble() >= 0))
            Error(path + "/start", "Must be a non-negative number of seconds.");
        // end must be positive, and it must come after start only when start is a finite number;
        // start 20 with end 20 fails.
        if (value["end"] is { } e)
        {
            if (!(IsFiniteNumber(e) && e.GetDouble() > 0)) Error(path + "/end", "Must be a positive number of seconds.");
            else if (value["start"] is { } s2 && IsFiniteNumber(s2) && e.GetDouble() <= s2.GetDouble()) Error(path + "/end", "Must be after start.");
        }
        // Audio tracks count from 1 and subtitles from 0; either may instead be an integer
        // variable.
        if (value["audio"] is { } audio) VarOrNumber(audio, path + "/audio", 1);
        if (value["subtitle"] is { } subtitle) VarOrNumber(subtitle, path + "/subtitle", 0);
        // The angle limit applies only to a literal number, since a variable's value is unknown
        // here. Segmented media use the largest angle count among their segments.
        if (value["angle"] is { } angle)
        {
            VarOrNumber(angle, path + "/angle", 1);
            var angles = _angleCounts.GetValueOrDefault(media, 1);
            if (IsInteger(angle) && angle.GetDouble() > angles)
                Error(path + "/angle", $"Media \"{media}\" has {angles} angle(s).");
        }
        // Cues and keys on a play item run during its playback, so they get the same
        // during-playback depth as media-level ones.
        if (value["cues"] is { } cues) Cues(cues, path + "/cues", mediaIds, menus);
        if (value["keys"] is { } keys) Keys(keys, path + "/keys", mediaIds, menus, duringPlayback: true);
        if (value["prohibits"] is { } prohibits) Prohibits(prohibits, path + "/prohibits");
        if (value["prohibitsAt"] is { } at) ProhibitsAt(at, path + "/prohibitsAt");
        if (value["holds"] is { } holds) Holds(holds, path + "/holds");
    }

    /// <summary>
    /// Each window needs a valid from. to is optional but must come after from, and ops reuses the
    /// prohibition list check.
    /// </summary>
    private void ProhibitsAt(JsonElement value, string path)
    {
        if (value.ValueKind != JsonValueKind.Array)
        {
            Error(path, "Must be a list of windows {from, to?, ops}, e.g. [{\"from\": 0.5, \"ops\": [\"next\"]}].");
            return;
        }
        var i = 0;
        foreach (var item in value.EnumerateArray())
        {
            var windowPath = $"{path}/{i++}";
            if (!Obj.TryFrom(item, out var window)) { Error(windowPath, "Must be a window {from, to?, ops}."); continue; }
            UnknownKeys(window, KnownKeys["prohibitWindow"], windowPath);
            var fromOk = window["from"] is { } f && IsFiniteNumber(f) && f.GetDouble() >= 0;
            if (!fromOk) Error(windowPath + "/from", "Must be a non-negative number of seconds.");
            if (window["to"] is { } t && !(fromOk && IsFiniteNumber(t) && t.GetDouble() > window["from"]!.Value.GetDouble()))
                Error(windowPath + "/to", "Must be a number of seconds after from.");
            if (window["ops"] is { } o) Prohibits(o, windowPath + "/ops");
            else Error(windowPath + "/ops", "Required: a list of prohibitions.");
        }
    }

    /// <summary>
    /// for must be a positive number of seconds or the string "input"; {"for": 0} and {"for":
    /// "key"} both fail.
    /// </summary>
    private void Holds(JsonElement value, string path)
    {
        if (value.ValueKind != JsonValueKind.Array) { Error(path, "Must be a list of holds {at, for}, e.g. [{\"at\": 12.5, \"for\": \"input\"}]."); return; }
        var i = 0;
        foreach (var item in value.EnumerateArray())
        {
            var holdPath = $"{path}/{i++}";
            if (!Obj.TryFrom(item, out var hold)) { Error(holdPath, "Must be a hold {at, for}."); continue; }
            UnknownKeys(hold, KnownKeys["hold"], holdPath);
            if (!(hold["at"] is { } at && IsFiniteNumber(at) && at.GetDouble() >= 0))
                Error(holdPath + "/at", "Must be a non-negative number of seconds.");
            if (!(hold["for"] is { } f && ((f.ValueKind == JsonValueKind.String && f.GetString() == "input") || (IsFiniteNumber(f) && f.GetDouble() > 0))))
                Error(holdPath + "/for", "Must be a positive number of seconds, or \"input\".");
        }
    }

    /// <summary>
    /// Maps key names from PlayerState.MenuKeys to actions, and unknown names warn unless prefixed
    /// "x-". duringPlayback raises _cueDepth for the whole object. Menu keys pass false and hand
    /// over ownButtons, so their actions may activate this menu's buttons.
    /// </summary>
    private void Keys(JsonElement value, string path, Dictionary<string, int> mediaIds, Dictionary<string, HashSet<string>> menus, bool duringPlayback, HashSet<string>? ownButtons = null)
    {
        if (!Obj.TryFrom(value, out var keys))
        {
            Error(path, "Must be an object of key → action (" + string.Join(", ", PlayerState.MenuKeys) + ").");
            return;
        }
        if (duringPlayback) _cueDepth++;
        foreach (var (name, def) in keys.Entries)
        {
            if (!PlayerState.MenuKeys.Contains(name))
            {
                if (!name.StartsWith("x-", StringComparison.Ordinal))
                    Warn($"{path}/{name}", $"Unknown key \"{name}\" (ignored). Known: {string.Join(", ", PlayerState.MenuKeys)}.");
                continue;
            }
            Action(def, $"{path}/{name}", mediaIds, menus, ownButtons);
        }
        if (duringPlayback) _cueDepth--;
    }

    /// <summary>
    /// The shape check is all-or-nothing: one non-string or empty entry rejects the whole list with
    /// a single error and no per-entry warnings. Unknown names only warn.
    /// </summary>
    private void Prohibits(JsonElement value, string path)
    {
        if (value.ValueKind != JsonValueKind.Array || value.EnumerateArray().Any(p => !IsNonEmptyString(p)))
        {
            Error(path, "Must be a list of prohibitions, e.g. [\"fastForward\", \"menuKey\"].");
            return;
        }
        var i = 0;
        foreach (var p in value.EnumerateArray())
        {
            var name = p.GetString()!;
            if (!PlayerState.Prohibitions.Contains(name) && !name.StartsWith("x-", StringComparison.Ordinal))
                Warn($"{path}/{i}", $"Unknown prohibition \"{name}\" (players ignore it). Known: {string.Join(", ", PlayerState.Prohibitions)}.");
            i++;
        }
    }

    /// <summary>
    /// A ref is either a non-empty string or an object with a non-empty scheme and id; the object's
    /// other keys are not checked.
    /// </summary>
    private void MediaRef(JsonElement? reference, string path)
    {
        if (Obj.TryFrom(reference, out var o))
        {
            if (!IsNonEmptyString(o["scheme"]) || !IsNonEmptyString(o["id"]))
                Error(path, "Object refs need non-empty scheme and id.");
        }
        else if (!IsNonEmptyString(reference))
            Error(path, "Required: a relative path, URL, or {scheme, id}.");
    }

    /// <summary>
    /// ownButtons is non-null only when the action belongs to a menu's back, timeout or keys. It
    /// stays set through the set, if, do, resume and requestParental branches, and it is what
    /// permits activate. The during-playback and named depth counters set by callers change what
    /// play, run, seek and timer may do.
    /// </summary>
    private void Action(JsonElement? value, string path, Dictionary<string, int> mediaIds, Dictionary<string, HashSet<string>> menus, HashSet<string>? ownButtons = null)
    {
        if (!Obj.TryFrom(value, out var a)) { Error(path, "Required action object with a type."); return; }

        var type = a["type"] is { ValueKind: JsonValueKind.String } t ? t.GetString() : null;
        // A missing or unknown type stops here, so neither the type-specific checks nor the
        // unknown-key warnings run.
        var known = type is null ? null : ActionKeys.FirstOrDefault(x => x.Type == type).Keys;
        if (known is null)
        {
            Error(
                $"{path}/type",
                $"Unknown action type \"{Js(a["type"])}\". Expected {string.Join(", ", ActionKeys.Select(x => x.Type))}."
            );
            return;
        }
        UnknownKeys(a, known, path);

        switch (type)
        {
            case "play":
                PlayItem(a, path, mediaIds, menus);
                break;

            case "playAll":
                // Each item is a play item, checked without its own type or after.
                if (a["items"] is not { ValueKind: JsonValueKind.Array } items || items.GetArrayLength() == 0)
                    Error(path + "/items", "Required: at least one item.");
                else
                {
                    var i = 0;
                    foreach (var itemValue in items.EnumerateArray())
                    {
                        var ip = $"{path}/items/{i++}";
                        if (!Obj.TryFrom(itemValue, out var item)) { Error(ip, "Must be {media, chapter?, start?}."); continue; }
                        PlayItem(item, ip, mediaIds, menus);
                    }
                }
                if (a["order"] is { } order && !(order.ValueKind == JsonValueKind.String && order.GetString() is ("inOrder" or "shuffle" or "random")))
                    Error(path + "/order", "Must be \"inOrder\", \"shuffle\" or \"random\".");
                // count must be a whole number of at least 1, and order must be exactly "random";
                // count 2 with shuffle fails.
                if (a["count"] is { } count)
                {
                    if (!(IsInteger(count) && count.GetDouble() >= 1)) Error(path + "/count", "Must be a whole number of items, at least 1.");
                    else if (!(a["order"] is { ValueKind: JsonValueKind.String } o && o.GetString() == "random"))
                        Error(path + "/count", "Only with order \"random\".");
                }
                break;

            case "set":
                // A missing variable is reported once. Writing to @ player state also needs that
                // entry to be writable. The indexer is reached only after TypeOfVar found the name
                // there, so that lookup cannot miss.
                var varType = TypeOfVar(a["var"]);
                if (varType is null) Error(path + "/var", $"No variable \"{Js(a["var"])}\" in /vars or player state.");
                else if (a["var"]!.Value.GetString()!.StartsWith('@') && !PlayerState.Variables[a["var"]!.Value.GetString()!].Writable)
                    Error(path + "/var", $"\"{a["var"]!.Value.GetString()}\" is read-only player state.");
                // A JSON null op counts as absent, which means plain assignment. Any other op must
                // be a string listed in PlayerState.SetOps.
                JsonElement? op = a["op"] is { ValueKind: not JsonValueKind.Null } opv ? opv : null;
                var opName = op is null ? "set" : Js(op);
                var opOk = op is null || (op.Value.ValueKind == JsonValueKind.String && PlayerState.SetOps.Contains(opName));
                if (!opOk)
                    Error(path + "/op", $"Must be one of {string.Join(", ", PlayerState.SetOps)}.");
                var valueType = ValueType(a["value"], path + "/value");
                // Plain assignment requires var and value to be of the same kind. Every other op
                // is arithmetic and refuses text on either side, reporting at /op.
                if (opOk && opName == "set")
                {
                    if (varType is { } vt && valueType is { } vv && vt != vv)
                        Error(path + "/value", $"\"{Js(a["var"])}\" holds {Kind(vt)}.");
                }
                else if (varType == true || valueType == true)
                    Error(path + "/op", $"\"{opName}\" works on integers only.");
                if (a["then"] is { } then) Action(then, path + "/then", mediaIds, menus, ownButtons);
                break;

            case "if":
                // then is required (Action reports its absence) while else is optional; both keep
                // ownButtons.
                Test(a["test"], path + "/test");
                Action(a["then"], path + "/then", mediaIds, menus, ownButtons);
                if (a["else"] is { } els) Action(els, path + "/else", mediaIds, menus, ownButtons);
                break;

            case "do":
                if (a["steps"] is not { ValueKind: JsonValueKind.Array } steps || steps.GetArrayLength() == 0)
                    Error(path + "/steps", "Required: at least one action.");
                else
                {
                    var j = 0;
                    foreach (var step in steps.EnumerateArray()) Action(step, $"{path}/steps/{j++}", mediaIds, menus, ownButtons);
                }
                break;

            case "resume":
                // An otherwise that is itself a resume is rejected and not validated further; any
                // other otherwise is checked normally.
                if (a["otherwise"] is { } otherwise && Obj.TryFrom(otherwise, out var otherwiseObj) && otherwiseObj["type"] is { ValueKind: JsonValueKind.String } otherwiseType && otherwiseType.GetString() == "resume")
                    Error(path + "/otherwise/type", "Must not be another resume: there would still be nothing to resume.");
                else if (a["otherwise"] is { } fallback)
                    Action(fallback, path + "/otherwise", mediaIds, menus, ownButtons);
                break;

            case "run":
                // The named body is not revalidated here; NamedAction does that once. During
                // playback, outside replace mode, a target marked in _playsWithAfter is refused,
                // including one that reaches play-with-after only through further runs.
                if (!IsNonEmptyString(a["action"]) || !_named.ContainsKey(a["action"]!.Value.GetString()!))
                    Error(path + "/action", $"No action \"{Js(a["action"])}\" in /actions.");
                else if (_cueDepth > 0 && !_replacing && _playsWithAfter.Contains(a["action"]!.Value.GetString()!))
                    Error(path + "/action", $"Action \"{a["action"]!.Value.GetString()}\" starts playback with after; playback started during playback returns to it, so after is not allowed here.");
                break;

            case "saveResume":
                // Saves either a whole play item or a media reference. When both item and media
                // are given, the conflict is reported and the media and chapter checks below still
                // run.
                if (a["item"] is { } resumeItem)
                {
                    if (a["media"] is not null) Error(path + "/item", "Give media or item, not both.");
                    else if (!Obj.TryFrom(resumeItem, out var savedItem)) Error(path + "/item", "Must be a play item {media, end?, cues?, ...}.");
                    else
                    {
                        UnknownKeys(savedItem, ActionKeys.First(x => x.Type == "play").Keys.Where(k => k is not ("type" or "after")).ToArray(), path + "/item");
                        PlayItem(savedItem, path + "/item", mediaIds, menus);
                    }
                }
                // chapter is limited by the named media's chapter count when media is given;
                // otherwise it only has to be at least 1.
                var chapter = a["chapter"];
                if (a["media"] is { } resumeMedia)
                {
                    if (!IsNonEmptyString(resumeMedia) || !mediaIds.TryGetValue(resumeMedia.GetString()!, out var chapters))
                        Error(path + "/media", $"No media \"{Js(resumeMedia)}\".");
                    else if (chapter is not null && !(IsInteger(chapter.Value) && chapter.Value.GetDouble() >= 1 && chapter.Value.GetDouble() <= chapters))
                        Error(path + "/chapter", $"Media \"{resumeMedia.GetString()}\" has {chapters} chapter(s); chapter numbers start at 1.");
                }
                else if (chapter is not null && !(IsInteger(chapter.Value) && chapter.Value.GetDouble() >= 1))
                    Error(path + "/chapter", "Must be a chapter number (from 1).");
                if (a["at"] is { } at && !(IsFiniteNumber(at) && at.GetDouble() >= 0))
                    Error(path + "/at", "Must be a non-negative number of seconds.");
                if (a["at"] is not null && a["chapter"] is not null)
                    Error(path + "/at", "Give at or chapter, not both.");
                // queue and after describe what follows the saved point, so they need media or
                // item. The path names queue when both are present.
                if ((a["queue"] is not null || a["after"] is not null) && a["media"] is null && a["item"] is null)
                    Error(path + (a["queue"] is not null ? "/queue" : "/after"), "Only with media: saving \"here\" keeps what follows the playback in progress.");
                if (a["queue"] is { } queue)
                {
                    if (queue.ValueKind != JsonValueKind.Array || queue.GetArrayLength() == 0)
                        Error(path + "/queue", "Must be a list of at least one item {media, chapter?, start?}.");
                    else
                    {
                        var qi = 0;
                        foreach (var item in queue.EnumerateArray())
                        {
                            var ip = $"{path}/queue/{qi++}";
                            if (!Obj.TryFrom(item, out var o)) Error(ip, "Must be {media, chapter?, start?}.");
                            else PlayItem(o, ip, mediaIds, menus);
                        }
                    }
                }
                if (a["after"] is { } afterAction)
                {
                    // after is resolved through run chains first, so {run x} where x is a play is
                    // refused just like a direct play.
                    if (Obj.TryFrom(ResolveRun(afterAction), out var resolvedAfter) && resolvedAfter["type"] is { ValueKind: JsonValueKind.String } resolvedType && resolvedType.GetString() is ("play" or "playAll"))
                        Error(path + "/after", "After-playback action must not start another playback; use queue instead.");
                    else
                    {
                        var saved = _cueDepth;
                        _cueDepth = 0; // the one after finally runs as the only action, not as a cue's branch
                        Action(afterAction, path + "/after", mediaIds, menus);
                        _cueDepth = saved;
                    }
                }
                break;

            case "seek":
                // Allowed only with _cueDepth raised (cues, during-playback keys and timer
                // actions) or inside a named action. The at/chapter checks form an if-chain, so at
                // most one of those errors is reported.
                if (_cueDepth == 0 && _namedDepth == 0)
                    Error(path + "/type", "\"seek\" moves the playback in progress; it only works in cues, overlays and keys that run during playback.");
                var seekAt = a["at"];
                var seekChapter = a["chapter"];
                if (seekAt is not null && seekChapter is not null)
                    Error(path + "/at", "Give at or chapter, not both.");
                else if (seekAt is null && seekChapter is null)
                    Error(path, "Needs at (seconds) or chapter.");
                else if (seekAt is not null && !(IsFiniteNumber(seekAt.Value) && seekAt.Value.GetDouble() >= 0))
                    Error(path + "/at", "Must be a non-negative number of seconds.");
                else if (seekChapter is not null && !(IsInteger(seekChapter.Value) && seekChapter.Value.GetDouble() >= 1))
                    Error(path + "/chapter", "Must be a chapter number (from 1).");
                break;

            case "requestParental":
                // The level must be a whole number from 1 to 8. then is required and else
                // optional, and both keep ownButtons.
                if (a["level"] is not { } level || !IsInteger(level) || level.GetDouble() is < 1 or > 8)
                    Error(path + "/level", "Must be a parental level from 1 to 8.");
                Action(a["then"], path + "/then", mediaIds, menus, ownButtons);
                if (a["else"] is { } relse) Action(relse, path + "/else", mediaIds, menus, ownButtons);
                break;

            case "timer":
                // The timer's action is checked with _cueDepth raised. Seek is therefore allowed
                // there, and play with after is refused unless cuePlayback is "replace". It gets
                // no ownButtons, so activate is refused.
                if (a["after"] is not { } after || !IsFiniteNumber(after) || after.GetDouble() <= 0)
                    Error(path + "/after", "Must be a positive number of seconds.");
                _cueDepth++;
                Action(a["action"], path + "/action", mediaIds, menus);
                _cueDepth--;
                break;

            case "activate":
                // ownButtons holds both the top-level and the button-set ids, so a button from any
                // set may be activated.
                if (ownButtons is null)
                    Error(path + "/type", "\"activate\" is only allowed in a menu's back, timeout or keys.");
                else if (!(IsNonEmptyString(a["button"]) && ownButtons.Contains(a["button"]!.Value.GetString()!)))
                    Error(path + "/button", $"No button \"{Js(a["button"])}\" in this menu.");
                break;

            case "goto":
                // menus maps each id to all of its button ids, so the button may come from any set
                // of the target menu, or be a text variable. transition and history are checked
                // only once the menu is known.
                if (!IsNonEmptyString(a["menu"]) || !menus.ContainsKey(a["menu"]!.Value.GetString()!))
                    Error(path + "/menu", $"No menu \"{Js(a["menu"])}\".");
                else
                {
                    var gotoMenu = a["menu"]!.Value.GetString()!;
                    if (a["button"] is { } gb) ButtonRef(gb, path + "/button", menus[gotoMenu], $"menu \"{gotoMenu}\"");
                    if (a["transition"] is { } tr && !IsNonEmptyString(tr)) Error(path + "/transition", "Must be a path or URL to a clip.");
                    if (a["history"] is { } h && !(h.ValueKind == JsonValueKind.String && h.GetString() is ("push" or "replace")))
                        Error(path + "/history", "Must be \"push\" or \"replace\".");
                }
                break;

            case "back":
            case "exit":
                break;
        }

        // A play or playAll started while _cueDepth is raised may not carry after unless
        // cuePlayback is "replace". The return means the after body itself goes unvalidated.
        if (type is "play" or "playAll" && a["after"] is not null && _cueDepth > 0 && !_replacing)
        {
            Error(path + "/after", "Playback started during playback returns to it when done; after is not allowed here.");
            return;
        }
        // Otherwise after is validated, unless it would start playback directly, through a run
        // chain, or as the otherwise branch of a resume (also resolved through runs). Example:
        // after {type: resume, otherwise: {run x}}, with x a playAll, reports at /after/otherwise.
        if (type is "play" or "playAll" && a["after"] is { } postAction)
        {
            var after = ResolveRun(postAction);
            // direct is the resolved after only when it is an object with a string type; only a
            // resume there makes otherwise relevant.
            Obj? direct = Obj.TryFrom(after, out var d) && d["type"] is { ValueKind: JsonValueKind.String } at ? d : null;
            var otherwise = direct is not null && direct["type"]!.Value.GetString() == "resume" ? ResolveRun(direct["otherwise"]) : null;
            Obj? otherwiseObj = Obj.TryFrom(otherwise, out var s) && s["type"] is { ValueKind: JsonValueKind.String } bt ? s : null;

            if (Obj.TryFrom(after, out var afterObj) && afterObj["type"] is { ValueKind: JsonValueKind.String } afterType && afterType.GetString() is ("play" or "playAll"))
                Error(path + "/after", "After-playback action must not start another playback; use playAll instead.");
            else if (otherwiseObj is { } resumeOtherwise && resumeOtherwise["type"] is { ValueKind: JsonValueKind.String } otherwiseType && otherwiseType.GetString() is ("play" or "playAll"))
                Error(path + "/after/otherwise", "After-playback action must not start another playback; use playAll instead.");
            else
                Action(postAction, path + "/after", mediaIds, menus);
        }
    }

    private void Fallback(JsonElement? value, Dictionary<string, int> mediaIds, Dictionary<string, HashSet<string>> menus)
    {
        // Every manifest needs a non-empty list of groups, each with a label and at least one
        // item.
        if (value is not { ValueKind: JsonValueKind.Array } v || v.GetArrayLength() == 0)
        {
            Error("/fallback", "Required: at least one group. Every manifest carries a plain list for basic players.");
            return;
        }
        var visible = 0;
        var i = 0;
        foreach (var groupValue in v.EnumerateArray())
        {
            var gp = $"/fallback/{i++}";
            if (!Obj.TryFrom(groupValue, out var group)) { Error(gp, "Must be {label, items}."); continue; }
            UnknownKeys(group, KnownKeys["fallbackGroup"], gp);
            if (!IsNonEmptyString(group["label"])) Error(gp + "/label", "Required.");
            if (group["hidden"] is { } hidden && !IsBoolean(hidden)) Error(gp + "/hidden", "Must be true or false.");
            if (group["items"] is not { ValueKind: JsonValueKind.Array } items || items.GetArrayLength() == 0)
            {
                Error(gp + "/items", "Required: at least one item.");
                continue;
            }
            var j = 0;
            foreach (var itemValue in items.EnumerateArray())
            {
                var ip = $"{gp}/items/{j++}";
                if (!Obj.TryFrom(itemValue, out var item)) { Error(ip, "Must be {label, action}."); continue; }
                UnknownKeys(item, KnownKeys["fallbackItem"], ip);
                if (!IsNonEmptyString(item["label"])) Error(ip + "/label", "Required.");
                Action(item["action"], ip + "/action", mediaIds, menus);
                // Among the known action types, this list covers everything except play and
                // playAll, so only those two pass. An activate item is reported twice: once by
                // Action, which got no ownButtons, and once here.
                if (Obj.TryFrom(item["action"], out var action) && action["type"] is { ValueKind: JsonValueKind.String } actionType
                    && actionType.GetString() is ("goto" or "back" or "seek" or "exit" or "resume" or "set" or "run" or "activate" or "if" or "do" or "saveResume" or "clearResume" or "cancelTimer" or "timer" or "requestParental"))
                    Error(ip + "/action/type", $"Fallback items must play something (\"{actionType.GetString()}\" needs a menu-capable player).");
            }
            // Only groups that reach this point count toward visibility, and hidden must be
            // exactly true to exclude a group. Example: a hidden group of 3 items plus a group
            // with an empty items list leaves visible at 0, which is reported below.
            if (!(group["hidden"] is { ValueKind: JsonValueKind.True })) visible += items.GetArrayLength();
        }
        if (visible == 0) Error("/fallback", "At least one fallback group must be visible (not hidden).");
    }

    /// <summary>
    /// Strings go to Aspect.ParseRatio, and numbers must be finite and positive. Other kinds give
    /// null, which Canvas reports.
    /// </summary>
    internal static double? ParseAspect(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                return Aspect.ParseRatio(value.GetString()!);
            case JsonValueKind.Number:
                return IsFiniteNumber(value) && value.GetDouble() > 0 ? value.GetDouble() : (double?)null;
            default:
                return null;
        }
    }

    private static bool IsNonEmptyString(JsonElement? v) => v is { ValueKind: JsonValueKind.String } s && s.GetString()!.Length > 0;
    private static bool IsBoolean(JsonElement v) => v.ValueKind is JsonValueKind.True or JsonValueKind.False;
    private static bool IsFiniteNumber(JsonElement v) => v.ValueKind == JsonValueKind.Number && double.IsFinite(v.GetDouble());
    /// <summary>
    /// Whole-valued numbers pass whatever their JSON spelling: 3, 3.0 and 3e0 all pass, while 3.5
    /// does not.
    /// </summary>
    private static bool IsInteger(JsonElement v) => IsFiniteNumber(v) && Math.Floor(v.GetDouble()) == v.GetDouble();
    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator whatever the machine's locale.
    /// </summary>
    private static string Num(double d) => d.ToString(CultureInfo.InvariantCulture);

    // Rendering a value the way the reference validator's template strings do.
    private static string Js(JsonElement? v) => v switch
    {
        null => "undefined",
        { ValueKind: JsonValueKind.String } s => s.GetString()!,
        { ValueKind: JsonValueKind.Number } n => Num(n.GetDouble()),
        { ValueKind: JsonValueKind.True } => "true",
        { ValueKind: JsonValueKind.False } => "false",
        { ValueKind: JsonValueKind.Null } => "null",
        { ValueKind: JsonValueKind.Array } a => string.Join(",", a.EnumerateArray().Select(e => Js(e))),
        _ => "[object Object]",
    };

    // A JSON object with its keys in document order; a repeated key keeps its first position and its last value.
    private sealed class Obj
    {
        private readonly Dictionary<string, JsonElement> _values = new(StringComparer.Ordinal);
        private readonly List<string> _keys = [];

        public IReadOnlyList<string> Keys => _keys;
        public int Count => _keys.Count;
        public IEnumerable<(string Key, JsonElement Value)> Entries => _keys.Select(k => (k, _values[k]));

        /// <summary>
        /// Absent keys read as null, which is how every optional-property check above tells missing
        /// from present. A JSON null value is present, with ValueKind Null.
        /// </summary>
        public JsonElement? this[string key] => _values.TryGetValue(key, out var value) ? value : null;

        public static bool TryFrom(JsonElement? value, out Obj obj)
        {
            // obj is assigned even on failure, so callers never see a null Obj, only an empty one.
            obj = new Obj();
            if (value is not { ValueKind: JsonValueKind.Object } v) return false;
            foreach (var property in v.EnumerateObject())
            {
                if (!obj._values.ContainsKey(property.Name)) obj._keys.Add(property.Name);
                obj._values[property.Name] = property.Value;
            }
            return true;
        }
    }
}
