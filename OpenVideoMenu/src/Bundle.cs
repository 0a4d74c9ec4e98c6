using System.IO.Compression;
using System.Text.Json;

namespace OpenVideoMenu;

/// <summary>
/// The <c>.ovmz</c> bundle: a zip of the manifest and the menu art it names, so a disc's menus
/// travel as one file beside the media they play.
/// </summary>
public static class Bundle
{
    /// <summary>The manifest's name inside a bundle.</summary>
    public const string ManifestEntry = "manifest.openvideomenu.json";

    /// <summary>
    /// Members that name art shipped with the menus. Media refs are not among them: the media sit
    /// beside the bundle, not inside it.
    /// </summary>
    private static readonly string[] AssetKeys = ["image", "src", "thumbnail", "transition"];

    /// <summary>
    /// Zips the manifest and every local file it names (relative to the manifest's folder) into
    /// <paramref name="bundlePath"/>; a named file that is missing is reported, not packed.
    /// </summary>
    public static PackResult Pack(string manifestPath, string bundlePath)
    {
        var problems = new List<string>();
        var folder = Path.GetDirectoryName(Path.GetFullPath(manifestPath))!;
        var json = File.ReadAllText(manifestPath);
        List<(string Path, string Entry)> assets;
        try
        {
            using var document = JsonDocument.Parse(json);
            assets = Assets(document.RootElement);
        }
        catch (JsonException e)
        {
            problems.Add($"{manifestPath}: not readable JSON ({e.Message})");
            assets = [];
        }

        if (File.Exists(bundlePath)) File.Delete(bundlePath);
        using var zip = ZipFile.Open(bundlePath, ZipArchiveMode.Create);
        using (var writer = new StreamWriter(zip.CreateEntry(ManifestEntry).Open()))
            writer.Write(json);

        var packed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (path, entry) in assets)
        {
            if (!packed.Add(entry)) continue;
            var file = Path.Combine(folder, entry);
            if (File.Exists(file))
                zip.CreateEntryFromFile(file, entry);
            else
                problems.Add($"{path}: \"{entry}\" is not beside the manifest.");
        }

        return new PackResult(problems);
    }

    /// <summary>
    /// Checks a bundle as a player would load it: the manifest passes the validator and every
    /// file it names is in the zip.
    /// </summary>
    public static ValidationResult Validate(string bundlePath)
    {
        using var zip = ZipFile.OpenRead(bundlePath);
        if (zip.GetEntry(ManifestEntry) is not { } manifestEntry)
            return ValidationResult.Failed(new Issue("", $"The bundle holds no {ManifestEntry}."));
        string json;
        using (var reader = new StreamReader(manifestEntry.Open()))
            json = reader.ReadToEnd();

        JsonDocument document;
        try { document = JsonDocument.Parse(json); }
        catch (JsonException e) { return ValidationResult.Failed(new Issue("", e.Message)); }

        using (document)
        {
            var parsed = Manifest.Parse(json);
            var errors = parsed.Errors.ToList();
            foreach (var (path, entry) in Assets(document.RootElement))
                if (zip.GetEntry(entry) is null)
                    errors.Add(new Issue(path, $"\"{entry}\" is not in the bundle."));
            return new ValidationResult(errors, parsed.Warnings, errors.Count == 0 ? parsed.Manifest : null);
        }
    }

    /// <summary>Every local art file the manifest names, with the JSON Pointer it is named at.</summary>
    private static List<(string Path, string Entry)> Assets(JsonElement root)
    {
        var found = new List<(string, string)>();
        Walk(root, "", found);
        return found;
    }

    private static void Walk(JsonElement value, string path, List<(string, string)> found)
    {
        if (value.ValueKind == JsonValueKind.Array)
        {
            var i = 0;
            foreach (var item in value.EnumerateArray())
                Walk(item, $"{path}/{i++}", found);
        }
        else if (value.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in value.EnumerateObject())
            {
                // Vendor extensions are not the manifest's to ship.
                if (property.Name.StartsWith("x-", StringComparison.Ordinal)) continue;
                var at = path + "/" + property.Name.Replace("~", "~0").Replace("/", "~1");
                if (AssetKeys.Contains(property.Name) && property.Value.ValueKind == JsonValueKind.String)
                {
                    if (Local(property.Value.GetString()!) is { } entry) found.Add((at, entry));
                }
                else
                    Walk(property.Value, at, found);
            }
        }
    }

    /// <summary>The zip entry for a relative path; null for URLs, absolute paths and empty names.</summary>
    private static string? Local(string reference)
    {
        if (reference.Length == 0 || reference.Contains("://") || reference.StartsWith("data:", StringComparison.Ordinal)
            || Path.IsPathRooted(reference))
            return null;
        var entry = reference.Replace('\\', '/');
        while (entry.StartsWith("./", StringComparison.Ordinal)) entry = entry[2..];
        return entry;
    }
}
