using System.Text.Json.Serialization;
using DVDTamer.Core.Menus;
using DVDTamer.Core.Naming;

namespace DVDTamer.Core.Services;

/// <summary>The user's preferences, stored as one JSON file.</summary>
public class AppSettings
{
    public string? VlcPath { get; set; }
    public string? AzureEndpoint { get; set; }
    public string? AzureKey { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public OcrProviderChoice OcrProvider { get; set; }

    /// <summary>The default library root. Everything else derives from it.</summary>
    public string? OutputRoot { get; set; }
    public string? LastOutputRoot { get; set; }
    public string? LastSourceFolder { get; set; }
    public bool LastOutputDirect { get; set; }

    /// <summary>
    /// Folder names under the library root, for libraries that don't use
    /// the default <c>Movies</c>/<c>TV Shows</c> names.
    /// </summary>
    public string MoviesFolderName { get; set; } = "Movies";
    public string TvFolderName { get; set; } = "TV Shows";
    public string NamingPreset { get; set; } = "plex";

    /// <summary>The container of the finished output.</summary>
    public string OutputFormat { get; set; } = "mkv";
    public NamingScheme? CustomNaming { get; set; }
    public LibraryNaming LibraryNaming() =>
        new(MoviesFolderName, TvFolderName, Naming.NamingPresets.Resolve(NamingPreset, CustomNaming));

    /// <summary>Blank means "find it on PATH / next to the .ovm.exe" as usual.</summary>
    public string? HandBrakeCliPath { get; set; }
    public string? FfmpegPath { get; set; }

    /// <summary>Where HandBrake presets were last imported from, if anywhere.</summary>
    public string? HandBrakePresetsImportedFrom { get; set; }

    /// <summary>The user turned down importing HandBrake presets.</summary>
    public bool HandBrakeImportDeclined { get; set; }

    /// <summary>
    /// Where <see cref="LocalWork"/> keeps its local copies; blank or a
    /// network path falls back to the per-user local application data.
    /// </summary>
    public string? TempRoot { get; set; }
    public bool WorkLocally { get; set; }

    /// <summary>Whether log files are written alongside the output.</summary>
    public bool WriteOutputLog { get; set; }

    /// <summary>Tips already seen.</summary>
    public List<string> SeenTips { get; set; } = [];
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public MenuExportLevel DefaultMenuLevel { get; set; }

    /// <summary>The first-run tutorial has been shown.</summary>
    public bool TutorialSeen { get; set; }
}

/// <summary>One small JSON file. No registry, no install step.</summary>
public static class SettingsService
{
    private static readonly object Gate = new();
    /// <summary>
    /// Until Load runs, this holds defaults.
    /// </summary>
    public static AppSettings Current { get; private set; } = new();
    public static string? LoadWarning { get; private set; }

    /// <summary>The settings file's full path.</summary>
    public static string SettingsPath { get; } =
        Path.Combine(EnvironmentPaths.AppDataDir, "settings.json");

    private static readonly System.Text.Json.JsonSerializerOptions WriteOptions =
        new() { WriteIndented = true };

    public static void Load()
    {
        lock (Gate)
        {
            LoadWarning = null;
            // A missing file is the normal first run, so no warning is set.
            if (!File.Exists(SettingsPath)) { Current = new AppSettings(); return; }

            byte[] bytes;
            // Read failures keep defaults but don't back up the file, since it may still be fine.
            try { bytes = File.ReadAllBytes(SettingsPath); }
            catch (Exception ex)
            {
                Current = new AppSettings();
                LoadWarning = "Could not read settings (" + ex.Message + "). Using defaults.";
                return;
            }

            try
            {
                // Parse strips a UTF-8 BOM and tolerates trailing commas and comments.
                var parsed = Parse(bytes, out var hadTrailingContent);
                // Parse returns null only for a file whose content is literally "null".
                Current = parsed ?? new AppSettings();
                // Trailing text doesn't reject the file; only the parsed object is kept.
                if (hadTrailingContent)
                    LoadWarning = "The settings file had extra text after the settings; it was ignored and will be removed on the next save.";
            }
            catch (System.Text.Json.JsonException ex)
            {
                Current = new AppSettings();
                // A backup is made before defaults can be saved over the damaged file. A failed
                // backup only changes the message.
                var backup = BackupCorruptFile();
                LoadWarning = $"The settings file could not be read ({ex.Message}). " +
                              (backup == null ? "Using defaults."
                                              : $"A copy was saved to {backup}; using defaults.");
            }
        }
    }

    /// <summary>
    /// Reads one settings object from <paramref name="bytes"/>, skipping a
    /// UTF-8 BOM, comments and trailing commas; reports whether anything
    /// other than whitespace follows it.
    /// </summary>
    public static AppSettings? Parse(byte[] bytes, out bool hadTrailingContent)
    {
        var span = bytes.AsSpan();
        if (span.Length >= 3 && span[0] == 0xEF && span[1] == 0xBB && span[2] == 0xBF)
            span = span[3..]; // some tools write a BOM; the rest of the file is plain JSON

        var reader = new System.Text.Json.Utf8JsonReader(span,
            new System.Text.Json.JsonReaderOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = System.Text.Json.JsonCommentHandling.Skip,
            });
        // Property names match regardless of case, so hand-edited files still load.
        var parsed = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(ref reader,
            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // Text after the first JSON value is only checked for non-whitespace, never parsed.
        hadTrailingContent = System.Text.Encoding.UTF8.GetString(
            span[(int)reader.BytesConsumed..]).Trim().Length > 0;
        return parsed;
    }

    private static string? BackupCorruptFile()
    {
        try
        {
            // overwrite is false and names are stamped to the second, so a second failure in the
            // same second loses its backup instead of replacing the first.
            var copy = SettingsPath + $".corrupt-{DateTime.Now:yyyyMMdd-HHmmss}.bak";
            File.Copy(SettingsPath, copy, overwrite: false);
            return copy;
        }
        catch { return null; }
    }

    public static string? SaveError { get; private set; }

    /// <summary>
    /// Writes the settings through a temp file; on failure returns false and
    /// leaves the reason in <see cref="SaveError"/>.
    /// </summary>
    public static bool Save()
    {
        lock (Gate)
        {
            // Reads and writes share one lock, so Save never serializes while Load is swapping
            // Current.
            SaveError = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                var json = System.Text.Json.JsonSerializer.Serialize(Current, WriteOptions);
                var tmp = SettingsPath + ".tmp";
                // Explicit BOM-less UTF-8, so the bytes written don't depend on
                // the runtime's default encoding.
                File.WriteAllText(tmp, json, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                // The finished temp file replaces the old one in one move, so a failed write
                // leaves the previous settings intact.
                File.Move(tmp, SettingsPath, overwrite: true);
                // A successful save rewrites the file in clean form, so any load warning no longer
                // applies.
                LoadWarning = null;
                return true;
            }
            catch (Exception ex) { SaveError = ex.Message; return false; }
        }
    }
}
