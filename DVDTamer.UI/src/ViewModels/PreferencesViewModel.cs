/*
 * Backs the preferences dialog. The constructor copies SettingsService.Current into observable
 * properties, and the user changes them through bindings and the browse, import and test commands.
 * Save writes them back and closes through CloseAction, while Cancel only closes. The naming
 * section keeps six template fields, the preset picker and a remembered custom scheme in step,
 * using the _loadingScheme flag so change handlers ignore values the code sets itself. Every
 * template edit re-matches the scheme against the known presets and rebuilds the warnings and a
 * sample path preview. Tool status lines report whether HandBrakeCLI and ffmpeg were found and how
 * many HandBrake presets are imported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DVDTamer.Core.Menus;
using DVDTamer.Core.Naming;
using DVDTamer.Core.Ocr;
using DVDTamer.Core.Ripping;
using DVDTamer.Core.Services;

namespace DVDTamer.UI.ViewModels;

public partial class PreferencesViewModel : ObservableObject
{
    [ObservableProperty]
    private MenuLevelChoice defaultMenuLevel;
    [ObservableProperty]
    private string outputRoot;
    [ObservableProperty]
    private string tempRoot;
    [ObservableProperty]
    private bool writeOutputLog;
    [ObservableProperty]
    private bool workLocally;
    [ObservableProperty]
    private string vlcPath;
    [ObservableProperty]
    private OcrProviderChoice ocrProvider;
    [ObservableProperty]
    private string azureEndpoint;
    [ObservableProperty]
    private string azureKey;
    [ObservableProperty]
    private NamingPresetItem selectedNamingPreset;

    /// <summary>The user's own templates, kept when they pick a preset instead.</summary>
    private NamingScheme? _customNaming;

    /// <summary>
    /// Set while fields are assigned in bulk or by code. While it is true, TemplateEdited,
    /// RefreshNamingPreview and OnSelectedNamingPresetChanged return at once. It is a plain flag,
    /// not a counter, so LoadScheme clears it on finishing even if a caller had already set it.
    /// </summary>
    private bool _loadingScheme;

    /// <summary>Closes the dialog. Set by the view.</summary>
    public Action? CloseAction { get; set; }

    /// <summary>
    /// Lists every preset in NamingPresets.All order, then a trailing "custom" entry. Selection and
    /// saving look entries up by id, and index 0 is the constructor's fallback when the saved id is
    /// unknown.
    /// </summary>
    public IReadOnlyList<NamingPresetItem> NamingPresetChoices { get; } = NamingPresets.All
        .Select(p => new NamingPresetItem(p.Id, p.Name, p.Description))
        .Append(new NamingPresetItem("custom", "Custom", "Your own templates. Pick a preset to start from, then edit any field."))
        .ToList();

    /// <summary>
    /// These defaults match the fallbacks that RefreshNamingPreview and Save use for a blank folder
    /// name.
    /// </summary>
    [ObservableProperty] private string moviesFolderName = "Movies";
    [ObservableProperty] private string tvFolderName = "TV Shows";
    [ObservableProperty] private string movieFolderTemplate = "";
    [ObservableProperty] private string movieFileTemplate = "";
    [ObservableProperty] private string showFolderTemplate = "";
    [ObservableProperty] private string seasonFolderTemplate = "";
    [ObservableProperty] private string episodeFileTemplate = "";
    [ObservableProperty] private string extrasFolderTemplate = "";
    [ObservableProperty] private string namingPreview = "";
    [ObservableProperty] private string namingWarnings = "";
    /// <summary>
    /// Not edited in the dialog. It is carried from the loaded scheme into CurrentScheme so it
    /// survives loading and saving unchanged.
    /// </summary>
    private string _otherExtrasFolder = "Other";

    public string NamingTokensHint =>
        "Tokens: {Title} {Year} {Season} {Episode} {EpisodeEnd} {EpisodeTitle} {TmdbId} {TvdbId}. {Season:00} pads to two digits. <...> is left out " +
        "when a token inside it is empty (no year, a single episode). {{ and }} are literal braces.";

    public string TvdbStatus =>
        MetadataProviders.HasTvdb
            ? "TheTVDB: built in, nothing to set up"
            : "TheTVDB: not in this build (TV names come from TVmaze)";

    public string TmdbStatus =>
        MetadataProviders.HasTmdb
            ? "TMDb: built in, nothing to set up"
            : "TMDb: not in this build (movie names come from TheTVDB)";
    [ObservableProperty]
    private string handBrakeCliPath;
    [ObservableProperty]
    private string ffmpegPath;
    [ObservableProperty]
    private string encoderStatus = "";
    [ObservableProperty]
    private string presetStatus = "";
    [ObservableProperty]
    private string azureTestResult = "";
    [ObservableProperty]
    private string tvdbTestResult = "";
    [ObservableProperty]
    private string tmdbTestResult = "";
    [ObservableProperty]
    private string toolStatus = "";
    [ObservableProperty]
    private string settingsWarning = "";

    /// <summary>
    /// Windows OCR is offered only on Windows; elsewhere the list omits it.
    /// </summary>
    public static IReadOnlyList<OcrProviderChoice> OcrChoices { get; } =
        Enum.GetValues<OcrProviderChoice>()
            .Where(c => c != OcrProviderChoice.Windows || OperatingSystem.IsWindows())
            .ToList();

    public static IReadOnlyList<MenuLevelChoice> MenuLevelChoices { get; } = MenuLevelChoice.All;

    /// <summary>
    /// Reads settings only. Nothing is written back to SettingsService.Current until Save runs.
    /// </summary>
    public PreferencesViewModel()
    {
        var s = SettingsService.Current;
        OutputRoot = s.OutputRoot;
        TempRoot = s.TempRoot;
        WriteOutputLog = s.WriteOutputLog;
        WorkLocally = s.WorkLocally;
        VlcPath = s.VlcPath;
        OcrProvider = s.OcrProvider;
        AzureEndpoint = s.AzureEndpoint;
        AzureKey = s.AzureKey;
        MoviesFolderName = s.MoviesFolderName;
        TvFolderName = s.TvFolderName;
        DefaultMenuLevel = MenuLevelChoice.For(s.DefaultMenuLevel);
        // Holds a clone rather than the settings object's own instance, so _customNaming reaches
        // the settings again only at Save.
        _customNaming = s.CustomNaming?.Clone();
        // Resolve gives the saved preset's scheme or the custom one. LoadScheme fills the six
        // template fields and builds the preview.
        LoadScheme(NamingPresets.Resolve(s.NamingPreset, s.CustomNaming).Clone());
        // Setting the picker under the guard stops OnSelectedNamingPresetChanged from loading a
        // scheme a second time. An unknown saved id shows the first preset entry, but the
        // templates stay as resolved.
        _loadingScheme = true;
        SelectedNamingPreset = NamingPresetChoices.FirstOrDefault(c => c.Id == s.NamingPreset)
                               ?? NamingPresetChoices[0];
        _loadingScheme = false;
        HandBrakeCliPath = s.HandBrakeCliPath;
        FfmpegPath = s.FfmpegPath;
        // A problem met while loading settings is shown from the start.
        SettingsWarning = SettingsService.LoadWarning ?? "";
        RefreshToolStatus();
    }

    // ---- naming ------------------------------------------------------------

    partial void OnMoviesFolderNameChanged(string value) => RefreshNamingPreview();

    partial void OnTvFolderNameChanged(string value) => RefreshNamingPreview();

    partial void OnSelectedNamingPresetChanged(NamingPresetItem value)
    {
        // Ignores a cleared selection and any picker change made by the code under the guard.
        if (value == null || _loadingScheme) return;
        if (value.Id == "custom")
        {
            // Choosing Custom restores the last custom templates. With none remembered, the
            // current templates stay in place to edit from.
            if (_customNaming != null) LoadScheme(_customNaming.Clone());
            return;
        }
        var preset = NamingPresets.All.FirstOrDefault(p => p.Id == value.Id);
        // An id with no entry in NamingPresets.All leaves the templates unchanged.
        if (preset != null) LoadScheme(preset.Scheme.Clone());
    }

    /// <summary>
    /// Each template setter funnels into TemplateEdited, which does nothing while LoadScheme is
    /// filling the fields.
    /// </summary>
    partial void OnMovieFolderTemplateChanged(string value) => TemplateEdited();

    partial void OnMovieFileTemplateChanged(string value) => TemplateEdited();

    partial void OnShowFolderTemplateChanged(string value) => TemplateEdited();

    partial void OnSeasonFolderTemplateChanged(string value) => TemplateEdited();

    partial void OnEpisodeFileTemplateChanged(string value) => TemplateEdited();

    partial void OnExtrasFolderTemplateChanged(string value) => TemplateEdited();

    /// <summary>
    /// Builds a fresh scheme from the trimmed fields on each call. A template that differs from a
    /// preset only by surrounding spaces therefore still matches that preset.
    /// </summary>
    private NamingScheme CurrentScheme() => new()
    {
        MovieFolder = MovieFolderTemplate.Trim(),
        MovieFile = MovieFileTemplate.Trim(),
        ShowFolder = ShowFolderTemplate.Trim(),
        SeasonFolder = SeasonFolderTemplate.Trim(),
        EpisodeFile = EpisodeFileTemplate.Trim(),
        ExtrasFolder = ExtrasFolderTemplate.Trim(),
        OtherExtrasFolder = _otherExtrasFolder
    };

    private void LoadScheme(NamingScheme scheme)
    {
        // With the guard up, the six setters below do not each run TemplateEdited, which would
        // re-match the scheme and could switch the picker halfway through loading.
        _loadingScheme = true;
        MovieFolderTemplate = scheme.MovieFolder;
        MovieFileTemplate = scheme.MovieFile;
        ShowFolderTemplate = scheme.ShowFolder;
        SeasonFolderTemplate = scheme.SeasonFolder;
        EpisodeFileTemplate = scheme.EpisodeFile;
        ExtrasFolderTemplate = scheme.ExtrasFolder;
        _otherExtrasFolder = scheme.OtherExtrasFolder;
        _loadingScheme = false;
        // One preview refresh, made after every field is set.
        RefreshNamingPreview();
    }

    private void TemplateEdited()
    {
        if (_loadingScheme) return;
        var scheme = CurrentScheme();
        // Pick up a preset the user has typed out by hand, or fall off one
        // they have edited.
        var matched = NamingPresets.Matching(scheme)?.Id ?? "custom";
        // Remembers hand-edited templates, so switching to a preset and back to Custom restores
        // them.
        if (matched == "custom") _customNaming = scheme;
        if (SelectedNamingPreset?.Id != matched)
        {
            // The picker changes under the guard so OnSelectedNamingPresetChanged does not load a
            // preset over the text being typed. For example, editing one template of a preset
            // moves the picker to Custom but keeps the edit.
            _loadingScheme = true;
            SelectedNamingPreset = NamingPresetChoices.First(c => c.Id == matched);
            _loadingScheme = false;
        }
        RefreshNamingPreview();
    }

    private void RefreshNamingPreview()
    {
        if (_loadingScheme) return;
        var scheme = CurrentScheme();
        // Warnings are computed before the syntax check, so they still show when the preview is
        // blanked.
        NamingWarnings = string.Join(Environment.NewLine, NamingCheck.Problems(scheme));

        // A template that will not even parse has no example to show.
        if (new[] { scheme.MovieFolder, scheme.MovieFile, scheme.ShowFolder,
                    scheme.SeasonFolder, scheme.EpisodeFile, scheme.ExtrasFolder }
            .Any(t => NamingTemplate.SyntaxError(t) != null))
        {
            NamingPreview = "";
            return;
        }

        // Blank folder names fall back to the same defaults that Save stores.
        var libraryNaming = new LibraryNaming(
            string.IsNullOrWhiteSpace(MoviesFolderName) ? "Movies" : MoviesFolderName.Trim(),
            string.IsNullOrWhiteSpace(TvFolderName) ? "TV Shows" : TvFolderName.Trim(),
            scheme);
        // The five sample paths cover a movie, a movie extra, a single episode, a two-episode file
        // (6 to 7) and a show extra. This shows both the plain and the ranged episode forms of the
        // templates.
        var movie = new DiscIdentity { Kind = DiscKind.Movie, Title = "The Matrix", Year = 1999, TmdbId = 603 };
        var show = new DiscIdentity { Kind = DiscKind.TvShow, Title = "The West Wing", Year = 1999, Season = 1, TvdbId = 72521 };
        NamingPreview = string.Join(Environment.NewLine, new[]
        {
            PlexPathBuilder.Build(movie, new RipJob { Role = ContentRole.Movie }, libraryNaming),
            PlexPathBuilder.Build(movie, new RipJob { Role = ContentRole.Extra, ExtraType = PlexExtraType.Featurettes, ExtraName = "Making The Matrix" }, libraryNaming),
            PlexPathBuilder.Build(show, new RipJob { Role = ContentRole.Episode, Episode = 5, EpisodeTitle = "The Crackpots and These Women" }, libraryNaming),
            PlexPathBuilder.Build(show, new RipJob { Role = ContentRole.Episode, Episode = 6, EpisodeEnd = 7, EpisodeTitle = "Mr. Willis of Ohio" }, libraryNaming),
            PlexPathBuilder.Build(show, new RipJob { Role = ContentRole.Extra, ExtraType = PlexExtraType.BehindTheScenes, ExtraName = "Behind the Camera" }, libraryNaming),
        });
    }

    // ---- tools -------------------------------------------------------------

    private void RefreshToolStatus()
    {
        var handBrake = EncoderLocator.FindHandBrakeCli();
        var ffmpeg = EncoderLocator.FindFfmpeg();
        // A null from a locator means not found and selects the not-found wording.
        ToolStatus = ffmpeg == null
            ? "ffmpeg wasn't found: DVD Tamer reads the disc itself and needs ffmpeg to write the files (ffmpeg.org/download.html)."
            : "DVD Tamer reads the disc itself; ffmpeg writes the files.";
        EncoderStatus =
            $"HandBrakeCLI: {handBrake ?? "not found - needed only for HandBrake presets (handbrake.fr/downloads2.php)"}{Environment.NewLine}" +
            $"ffmpeg: {ffmpeg ?? "not found - needed for ripping, the built-in MP4 and disc menus (ffmpeg.org/download.html)"}";

        // User presets are counted separately. For example, 12 presets with 3 user ones reads "12
        // presets imported (3 of your own)", followed by the source when one is recorded.
        var imported = HandBrakePresets.LoadImported();
        PresetStatus = imported.Count == 0
            ? "None imported yet."
            : $"{imported.Count} presets imported ({imported.Count(p => p.IsUser)} of your own)" +
              (SettingsService.Current.HandBrakePresetsImportedFrom is { } from ? $" from {from}" : "");
    }

    [RelayCommand]
    private void ImportPresets()
    {
        // Looks for HandBrake's own preset file. When it is absent, the status points to importing
        // an exported file instead.
        var file = HandBrakePresets.FindAppPresetFile();
        if (file == null)
        {
            PresetStatus = "HandBrake's preset file wasn't found. Open HandBrake once, or use \"Import file...\" with an exported preset.";
            return;
        }
        Import(file);
    }

    [RelayCommand]
    private async Task ImportPresetFileAsync()
    {
        // The result is null when no window exists, the picker is cancelled or the pick has no
        // local path.
        var file = await PickFileAsync("HandBrake preset file (.json)");
        if (file != null) Import(file);
    }

    private void Import(string file)
    {
        // Only file, access, JSON and data format errors become a status message; any other
        // exception propagates. On success the status lines are rebuilt to show the new count.
        try
        {
            HandBrakePresets.Import(file);
            RefreshToolStatus();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            PresetStatus = "Couldn't import " + Path.GetFileName(file) + ": " + ex.Message;
        }
    }

    // ---- browse buttons ----------------------------------------------------

    private static Window? Owner =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows?.LastOrDefault();

    private static async Task<string?> PickFileAsync(string title)
    {
        // Owner is the last window of a classic desktop lifetime. Without one, no picker opens and
        // null is returned.
        if (Owner is not { } window) return null;
        var picked = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        });
        // TryGetLocalPath yields null for an item without a local file path, which callers treat
        // like a cancelled pick.
        return picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
    }

    private static async Task<string?> PickFolderAsync(string title, string? startIn = null)
    {
        if (Owner is not { } window) return null;
        IStorageFolder? start = null;
        // A start folder is suggested only if the path exists. Errors resolving it are ignored,
        // and the picker then opens without a suggestion.
        if (!string.IsNullOrWhiteSpace(startIn) && Directory.Exists(startIn))
        {
            try { start = await window.StorageProvider.TryGetFolderFromPathAsync(startIn); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        }
        var picked = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = start
        });
        return picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
    }

    [RelayCommand]
    private async Task BrowseOutputAsync()
    {
        // Starts in the current output folder, or in the last one used when the field is blank.
        var start = string.IsNullOrWhiteSpace(OutputRoot)
            ? SettingsService.Current.LastOutputRoot : OutputRoot;
        if (await PickFolderAsync("Output folder", start) is { } dir)
            OutputRoot = dir;
    }

    [RelayCommand]
    private async Task BrowseTempAsync()
    {
        if (await PickFolderAsync("Temporary folder for rips") is { } dir)
            TempRoot = dir;
    }

    [RelayCommand]
    private async Task BrowseVlcAsync()
    {
        if (await PickFolderAsync("VLC folder") is { } dir)
            VlcPath = dir;
    }

    [RelayCommand]
    private async Task BrowseHandBrakeCliAsync()
    {
        if (await PickFileAsync("HandBrakeCLI executable") is { } file)
            HandBrakeCliPath = file;
    }

    [RelayCommand]
    private async Task BrowseFfmpegAsync()
    {
        if (await PickFileAsync("ffmpeg executable") is { } file)
            FfmpegPath = file;
    }

    [RelayCommand]
    private async Task TestAzureAsync()
    {
        // Shows progress, then replaces it with the message half of the returned tuple. The
        // success flag is discarded.
        AzureTestResult = "Testing...";
        (_, AzureTestResult) = await new AzureOcrProvider(AzureEndpoint, AzureKey).TestConnectionAsync();
    }

    [RelayCommand]
    private async Task TestTvdbAsync()
    {
        // Same pattern as the Azure test: progress text, then the returned message.
        TvdbTestResult = "Testing...";
        (_, TvdbTestResult) = await MetadataKeyTest.TvdbAsync();
    }

    [RelayCommand]
    private async Task TestTmdbAsync()
    {
        // Same pattern as the Azure test: progress text, then the returned message.
        TmdbTestResult = "Testing...";
        (_, TmdbTestResult) = await MetadataKeyTest.TmdbAsync();
    }

    // ---- save / cancel -----------------------------------------------------

    [RelayCommand]
    private void Save()
    {
        var s = SettingsService.Current;
        // Clean stores blank paths and keys as null and trims the rest.
        s.OutputRoot = Clean(OutputRoot);
        s.TempRoot = Clean(TempRoot);
        s.WriteOutputLog = WriteOutputLog;
        s.WorkLocally = WorkLocally;
        s.VlcPath = Clean(VlcPath);
        s.OcrProvider = OcrProvider;
        s.AzureEndpoint = Clean(AzureEndpoint);
        s.AzureKey = Clean(AzureKey);
        // Blank folder names are saved as the defaults rather than as empty strings.
        s.MoviesFolderName = string.IsNullOrWhiteSpace(MoviesFolderName) ? "Movies" : MoviesFolderName.Trim();
        s.TvFolderName = string.IsNullOrWhiteSpace(TvFolderName) ? "TV Shows" : TvFolderName.Trim();
        s.HandBrakeCliPath = Clean(HandBrakeCliPath);
        s.FfmpegPath = Clean(FfmpegPath);
        // A null menu level is saved as MenuExportLevel.Off.
        s.DefaultMenuLevel = DefaultMenuLevel?.Level ?? MenuExportLevel.Off;
        var scheme = CurrentScheme();
        // Presets are kept by id; only "Custom" keeps its own templates.
        var match = NamingPresets.Matching(scheme);
        if (match != null)
        {
            s.NamingPreset = match.Id;
        }
        else
        {
            // Custom: keep these for the next time this is opened.
            s.NamingPreset = "custom";
            _customNaming = scheme;
        }
        // Saved even when a preset matched, so custom templates from this session or loaded at
        // start remain available next time.
        s.CustomNaming = _customNaming;
        // By this point the settings object has already been changed in memory. On failure the
        // dialog stays open and shows the error in SettingsWarning.
        if (!SettingsService.Save())
        {
            SettingsWarning = "Could not save settings: " + SettingsService.SaveError;
            return;
        }
        CloseAction?.Invoke();
    }

    /// <summary>
    /// Closes without touching the settings object, since only Save copies values into it.
    /// </summary>
    [RelayCommand]
    private void Cancel() => CloseAction?.Invoke();

    /// <summary>
    /// For example, "  C:\Rips " becomes "C:\Rips", and "" or "   " becomes null.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
