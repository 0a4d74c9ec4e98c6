using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using DVDTamer.Core.Services;

namespace DVDTamer.Core.Ripping;

/// <param name="Folder">The category the preset sits in ("H.264 MKV", "Devices", "Web", ...), or "" at the top level.</param>
/// <param name="IsUser">A preset the user saved themselves rather than one of the built-in ones.</param>
public sealed record HandBrakePreset(string Folder, string Name, bool IsUser, string FileFormat)
{
    /// <summary>The file extension this preset writes: mkv, webm or mp4.</summary>
    public string Extension => FileFormat switch { "av_mkv" => "mkv", "av_webm" => "webm", _ => "mp4" };

    /// <summary>The preset's audio-language filter: ISO 639-2 codes (eng, jpn, ...), empty when it keeps everything.</summary>
    public IReadOnlyList<string> AudioLanguages { get; init; } = [];

    /// <summary>What the preset keeps from those languages: "first" (one track), "all", "none".</summary>
    public string AudioSelection { get; init; } = "first";

    /// <summary>As <see cref="AudioLanguages"/>, for the subtitle tracks.</summary>
    public IReadOnlyList<string> SubtitleLanguages { get; init; } = [];

    /// <summary>"all", "foreign" or "none". <see cref="HandBrakePresets.KeepAllTracks(string, string?)"/> sets it to "all".</summary>
    public string SubtitleSelection { get; init; } = "none";

    /// <summary>What the preset burns in to the picture: "none", "foreign", "first" or "foreign_first".</summary>
    public string SubtitleBurn { get; init; } = "none";
}

/// <summary>
/// Reading HandBrake's presets. DVD Tamer imports the set once from HandBrake's own preset file
/// (<see cref="FindAppPresetFile"/>), keeps its own copy next to its settings, and
/// <see cref="HandBrakeEncoder"/> encodes with that copy through HandBrakeCLI's
/// <c>--preset-import-file</c> option.
/// </summary>
public static class HandBrakePresets
{
    /// <summary>
    /// HandBrake's own preset file, wherever HandBrake keeps one: %AppData%\HandBrake\presets.json on
    /// Windows, the ghb folder under the application-data folder on Linux, the Flatpak build's
    /// ~/.var/app/fr.handbrake.ghb folder, and ~/Library/Application Support/HandBrake/UserPresets.json on macOS.
    /// </summary>
    public static string? FindAppPresetFile()
    {
        // All three non-Windows candidates are tried in order on both macOS and Linux; the first
        // that exists wins.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var candidates = new List<string>();

        if (OperatingSystem.IsWindows())
        {
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HandBrake", "presets.json"));
        }
        else
        {
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ghb", "presets.json"));
            candidates.Add(Path.Combine(home, ".var", "app", "fr.handbrake.ghb", "config", "ghb", "presets.json"));
            candidates.Add(Path.Combine(home, "Library", "Application Support", "HandBrake", "UserPresets.json"));
        }

        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// The presets DVD Tamer encodes with: a copy of the presets HandBrake had when they were last
    /// imported, next to DVD Tamer's settings, so what it encodes with doesn't change with HandBrake.
    /// </summary>
    public static string ImportedFile => Path.Combine(Path.GetDirectoryName(SettingsService.SettingsPath)!,
                                                      "handbrake-presets.json");

    public static bool HasImported => File.Exists(ImportedFile);

    /// <summary>
    /// Copies HandBrake's preset file to DVD Tamer's settings folder and remembers where it came from.
    /// Returns the presets inside, for the Import sheet.
    /// </summary>
    public static IReadOnlyList<HandBrakePreset> Import(string source)
    {
        // A file that isn't proper JSON, or that has no presets in it at all, is refused before it
        // replaces the copy that's there: an import can fail, but it can't wipe the presets.
        var presets = Parse(File.ReadAllText(source));
        // An empty list covers both a missing PresetList and one holding only folders or nameless
        // entries.
        if (presets.Count == 0)
            throw new InvalidDataException("That file has no HandBrake presets in it.");

        Directory.CreateDirectory(Path.GetDirectoryName(ImportedFile)!);
        // The copy is made only after the parse above succeeded, so a bad source leaves the
        // existing copy intact.
        File.Copy(source, ImportedFile, overwrite: true);

        // The setting is saved only after the copy succeeded.
        SettingsService.Current.HandBrakePresetsImportedFrom = source;
        SettingsService.Save();

        return presets;
    }

    public static IReadOnlyList<HandBrakePreset> LoadImported()
    {
        try
        {
            // A missing, unreadable or malformed copy reads as no presets rather than an error, so
            // callers just see an empty list.
            return HasImported ? Parse(File.ReadAllText(ImportedFile)) : Array.Empty<HandBrakePreset>();
        }
        catch (Exception e) when (e is IOException or JsonException or InvalidDataException)
        {
            return Array.Empty<HandBrakePreset>();
        }
    }

    /// <summary>The imported preset under that name, or null.</summary>
    public static HandBrakePreset? Find(string name) => LoadImported().FirstOrDefault(p => p.Name == name);

    /// <summary>HandBrake's preset file, flattened, user presets first (exact-name duplicates collapsed).</summary>
    public static IReadOnlyList<HandBrakePreset> Parse(string json)
    {
        // Comments and trailing commas are tolerated in HandBrake's file.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true,
                                                                           CommentHandling = JsonCommentHandling.Skip });
        var list = new List<HandBrakePreset>();
        if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("PresetList", out var root))
            Walk(root, "", list);

        // Duplicates keep the first preset met in file order, so a user preset with the same name
        // as a later built-in one survives; OrderByDescending is stable, so each group keeps its
        // file order.
        return list.GroupBy(p => p.Name)
                   .Select(g => g.First())
                   .OrderByDescending(p => p.IsUser)
                   .ToList();
    }

    private static void Walk(JsonElement array, string folder, List<HandBrakePreset> list)
    {
        if (array.ValueKind != JsonValueKind.Array) return;

        foreach (var node in array.EnumerateArray())
        {
            if (node.ValueKind != JsonValueKind.Object) continue;

            var name = node.TryGetProperty("PresetName", out var n) && n.ValueKind == JsonValueKind.String
                ? n.GetString() ?? "" : "";

            // Folder entries contribute no preset of their own; their children inherit the
            // folder's name. Nested folders take only the innermost name.
            if (node.TryGetProperty("Folder", out var f) && f.ValueKind == JsonValueKind.True)
            {
                if (node.TryGetProperty("ChildrenArray", out var children)) Walk(children, name, list);
                continue;
            }

            // Nameless presets are skipped since presets are looked up by name.
            if (name.Length == 0) continue;

            // Type 1 marks a user preset; a missing or non-numeric Type counts as built-in.
            var isUser = node.TryGetProperty("Type", out var type) && type.ValueKind == JsonValueKind.Number && type.GetInt32() == 1;
            // A missing or non-string FileFormat counts as MP4, matching the Extension default.
            var format = node.TryGetProperty("FileFormat", out var fmt) && fmt.ValueKind == JsonValueKind.String
                ? fmt.GetString() ?? "av_mp4" : "av_mp4";

            list.Add(new HandBrakePreset(folder, name, isUser, format)
            {
                AudioLanguages = Strings(node, "AudioLanguageList"),
                AudioSelection = Text(node, "AudioTrackSelectionBehavior") ?? "first",
                SubtitleLanguages = Strings(node, "SubtitleLanguageList"),
                SubtitleSelection = Text(node, "SubtitleTrackSelectionBehavior") ?? "none",
                SubtitleBurn = Text(node, "SubtitleBurnBehavior") ?? "none",
            });
        }
    }

    private static string? Text(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static IReadOnlyList<string> Strings(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
            : Array.Empty<string>();

    /// <summary>
    /// Rewrites <paramref name="name"/>'s preset in the imported file so it keeps every audio and
    /// subtitle track: in place when <paramref name="copyName"/> is null, otherwise in a copy under that
    /// name placed right after it. A preset that burns in the first subtitle track is switched to
    /// burning in the foreign one. Video settings and folders are left alone.
    /// </summary>
    public static void KeepAllTracks(string name, string? copyName = null) =>
        KeepAllTracks(ImportedFile, name, copyName);

    /// <summary>As the public overload, against any file (the tests edit a copy).</summary>
    internal static void KeepAllTracks(string file, string name, string? copyName)
    {
        // Parsed as a mutable JsonNode tree so the rewrite keeps every other property as it was.
        var root = JsonNode.Parse(File.ReadAllText(file), null,
                                  new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip })
            ?? throw new InvalidDataException("The imported HandBrake presets can't be read.");

        // The first match in tree order is edited, the same search order Parse uses.
        var found = FindNode(root["PresetList"] as JsonArray, name)
            ?? throw new InvalidDataException($"The HandBrake preset \"{name}\" isn't in the imported presets any more.");
        var (node, siblings) = found;

        if (copyName is not null)
        {
            // The clone is detached from the tree, so it can be inserted beside the original.
            var copy = (JsonObject)node.DeepClone();
            copy["PresetName"] = copyName;
            copy["Type"] = 1;         // a copy counts as one of the user's own presets
            copy["Default"] = false;
            // Inserting directly after the original keeps the copy in the same folder.
            siblings.Insert(siblings.IndexOf(node) + 1, copy);
            // From here on only the copy is changed; the original stays as it was.
            node = copy;
        }

        // Empty language lists mean no language filter, and with "all" every track is kept.
        node["AudioLanguageList"] = new JsonArray();
        node["AudioTrackSelectionBehavior"] = "all";
        node["SubtitleLanguageList"] = new JsonArray();
        node["SubtitleTrackSelectionBehavior"] = "all";
        // GetValue<string> throws if SubtitleBurnBehavior holds something other than a string.
        var burn = node["SubtitleBurnBehavior"]?.GetValue<string>();
        // With every subtitle track kept, "first" would burn in whichever track comes first;
        // "foreign" keeps only the foreign-audio burn-in.
        if (burn is "first" or "foreign_first")
            node["SubtitleBurnBehavior"] = "foreign";

        File.WriteAllText(file, root.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
            // Preset names are written as they were, without escaping.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }));
    }

    /// <summary>A name for the new copy of a preset, so a copy leaves the original where it was.</summary>
    public static string FreeName(string wanted)
    {
        // Ordinal matching agrees with the exact-name lookups in Find and FindNode.
        var used = LoadImported().Select(p => p.Name).ToHashSet(StringComparer.Ordinal);
        var name = wanted; var n = 2;
        while (used.Contains(name)) name = $"{wanted} {n++}";
        return name;
    }

    /// <summary>The preset object with that name, and the array it sits in, wherever in the tree it is.</summary>
    private static (JsonObject Node, JsonArray Siblings)? FindNode(JsonArray? array, string name)
    {
        if (array is null) return null;
        foreach (var item in array.OfType<JsonObject>())
        {
            // Folders are searched by recursion and never match by name themselves.
            if (item["Folder"]?.GetValueKind() == JsonValueKind.True)
            {
                if (FindNode(item["ChildrenArray"] as JsonArray, name) is { } inside) return inside;
                continue;
            }
            if (item["PresetName"]?.GetValueKind() == JsonValueKind.String
                && item["PresetName"]!.GetValue<string>() == name) return (item, array);
        }
        return null;
    }
}
