/*
 * Main-window view model that follows the disc group in `_current` and derives that disc's
 * structure, planner and source path from it. It also folds every queued disc group into one
 * picture for the window: whether a rip can start, what is in progress and how far it has got, and
 * hints and notes for the user. Most of these values are computed on each read and have no backing
 * field. So `QueueChanged` and `NamingChanged` raise their change notifications by hand, and the
 * constructor hooks `QueueGroups` so that adding or removing a disc triggers that refresh. Toasts
 * clear themselves after a delay, and each new toast cancels the previous one's timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DVDTamer.Core;
using DVDTamer.Core.Menus;
using DVDTamer.Core.Naming;
using DVDTamer.Core.Ripping;
using DVDTamer.Core.Services;
using DVDTamer.Core.Sync;
using DVDTamer.Playback;
using DVDTamer.UI.Dialogs;
using LibVLCSharp.Shared;
using OpenVideoMenu.Dvd;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace DVDTamer.UI.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Built in the constructor with a delegate that reads `CaptureFrame` on every call, so a frame
    /// source the view assigns later is still picked up.
    /// </summary>
    private readonly MenuSyncService _sync;

    [ObservableProperty]
    private MediaPlayer? mediaPlayer;

    [ObservableProperty]
    private bool hasDisc;
    [ObservableProperty]
    private bool isRipping;
    [ObservableProperty]
    private string? busyText;
    private int _busy;
    public LibVLC LibVLC { get; private set; }

    /// <summary>
    /// All five derived members below read through this field, so they are all null when no group
    /// is selected and all switch together when it is reassigned.
    /// </summary>
    private DiscGroupViewModel? _current;
    private DvdDisc? _disc => _current?.Disc;
    private DiscMap? _map => _current?.Map;
    private DiscPlanner? _planner => _current?.Planner;
    private string? _sourcePath => _current?.SourcePath;
    private MenuTracker? _tracker;
    private CancellationTokenSource? _discCts;
    private CancellationTokenSource? _ripCts;

    /// <summary>The disc whose rip is held while it's being named.</summary>
    private DiscGroupViewModel? NamingGroup =>
        QueueGroups.FirstOrDefault(g => g.HoldsRip);

    /// <summary>
    /// True as soon as any group holds its rip; `NamingGroup` returns only the first such group.
    /// </summary>
    public bool IsNaming => NamingGroup is not null;

    /// <summary>
    /// An empty queue gives false, and so does a queue whose items are all Done.
    /// </summary>
    private bool HasWork => QueueGroups.Any(g => g.Items.Any(q => q.Job.Status != RipJobStatus.Done));

    /// <summary>
    /// Computed on every read, so the binding only refreshes when `NamingChanged` raises it.
    /// </summary>
    public bool CanRip => !IsRipping && !IsNaming && !IsBusy && HasWork;

    public bool IsBusy => BusyText != null;

    /// <summary>One line of what's going on: the copy, the menu check, and any naming (possibly of several discs).</summary>
    public string Activity
    {
        get
        {
            var parts = new List<string>();
            if (CopyText != null) parts.Add(CopyText);
            if (BusyText != null) parts.Add(BusyText);
            // A disc-name prefix is needed when more than one disc is being named, or when the
            // naming disc isn't the one shown. For example, a single naming disc that is also
            // `_current` gets no prefix.
            bool several = QueueGroups.Count(q => q.IsNaming) > 1;
            foreach (var g in QueueGroups.Where(q => q.IsNaming))
            {
                var prefix = (several || g != _current ? g.DisplayName + ": " : "");
                // A scouting group reports menu reading, with its progress in parentheses when
                // there is any; any other naming group is in the online lookup stage.
                parts.Add(g.Scouting ? prefix + "reading the menus for names"
                    + (string.IsNullOrEmpty(g.ScoutProgress) ? "" : $" ({g.ScoutProgress})")
                    : prefix + "looking up names online");
            }
            // Nothing in progress gives an empty string.
            return string.Join(" · ", parts);
        }
    }

    public bool HasActivity => IsBusy || QueueGroups.Any(q => q.IsNaming);

    /// <summary>The least-done percentage across what's in flight, or null when there's nothing to measure.</summary>
    public double? ActivityFraction
    {
        get
        {
            // Groups whose `NamingFraction` is null are dropped, and `Min` picks the slowest of
            // the rest. For example, 0.4 and 0.9 give 0.4; if every fraction is null the result is
            // null, which makes the bar indeterminate.
            var fractions = QueueGroups.Where(g => g.IsNaming).Select(g => g.NamingFraction).Where(f => f != null).Select(f => f!.Value).ToList();
            return fractions.Count == 0 ? null : fractions.Min();
        }
    }

    public bool ActivityIndeterminate => ActivityFraction == null;
    /// <summary>
    /// Falls back to 0 only for the indeterminate case, where the bar ignores the value.
    /// </summary>
    public double ActivityValue => ActivityFraction ?? 0;

    /// <summary>The one thing in the works, sentence case, for the panel.</summary>
    public string ActivityTitle
    {
        get
        {
            // The first check that matches wins: scouting outranks the menu check, which outranks
            // online lookup.
            if (QueueGroups.Any(q => q.Scouting)) return "Reading the disc's menus";
            if (IsBusy) return "Working out what the menus need";
            return QueueGroups.Any(q => q.IsNaming) ? "Looking up names online" : "";
        }
    }

    /// <summary>The detail under it: which job, per disc, one line each.</summary>
    public string ActivityDetail
    {
        get
        {
            var parts = new List<string>();
            bool several = QueueGroups.Count(q => q.IsNaming) > 1;
            foreach (var g in QueueGroups.Where(q => q.IsNaming))
            {
                var prefix = several || g != _current ? g.DisplayName + ": " : "";
                if (!g.Scouting)
                {
                    parts.Add(prefix + "Checking the catalogues for names and episodes");
                    continue;
                }
                var progress = g.ScoutProgress;
                // An empty progress shows "Starting"; otherwise the first letter is upper-cased.
                // For example, "page 3 of 10" becomes "Page 3 of 10", and a one-character progress
                // leaves an empty `[1..]` tail.
                var detail = string.IsNullOrEmpty(progress) ? "Starting"
                    : char.ToUpperInvariant(progress[0]) + progress[1..];
                parts.Add(prefix + detail + " (names come from what's on them)");
            }
            // The menu-check line always comes after the per-disc lines.
            if (BusyText != null) parts.Add("Checking every title the disc's menus lead to (can take a minute)");
            return string.Join(Environment.NewLine, parts);
        }
    }

    /// <summary>The line that explains the wait, when there's something worth saying.</summary>
    public string ActivityNote
    {
        get
        {
            // The cases are checked in order from most to least specific. The fallback says
            // "ready" only when work exists and neither naming nor the menu check is running.
            if (HasWork && IsNaming && IsBusy) return "Rip starts once the pages that name what's queued are read and the menu check is done. You can keep using the menu meanwhile.";
            if (HasWork && IsNaming) return "Rip starts once the pages that name what's queued are read. You can keep using the menu meanwhile.";
            if (HasWork && IsBusy) return "Rip starts once the menu check is done: it may still queue titles the menus lead to. You can keep using the menu meanwhile.";
            return !HasWork ? "You can keep using the menu meanwhile." : "What's queued is named: you can rip now (the rest of the reading stops then).";
        }
    }

    public bool CanStopScout => QueueGroups.Any(q => q.Scouting);

    /// <summary>True while the rip waits on the naming disc's menu reading.</summary>
    public bool RipWaitsForScout => !IsRipping && NamingGroup?.Scouting == true;

    public string RipHint
    {
        get
        {
            if (IsRipping) return "";
            if (IsBusy) return "Waiting for the menu check...";
            var g = NamingGroup;
            // With no naming group, the prompt appears only when a disc is open and nothing is
            // pending; otherwise the hint is blank.
            if (g == null) return HasWork || !HasDisc ? "" : "Nothing queued yet: click items on the menu, or Queue Likely Items.";
            string what = g.Scouting ? "Waiting for names" + (string.IsNullOrEmpty(g.ScoutProgress) ? "..." : "... " + g.ScoutProgress) : "Looking up names...";
            // The disc name is appended only when more than one group has items, because with a
            // single group it is obvious which disc is meant.
            return what + (QueueGroups.Count(q => q.HasItems) > 1 ? $" ({g.DisplayName})" : "");
        }
    }

    /// <summary>Raises the change for everything that follows the naming state.</summary>
    private void NamingChanged()
    {
        // Every property raised here is computed from `QueueGroups`, `IsRipping` or `BusyText`, so
        // code that changes those must call this or the bindings keep stale values.
        OnPropertyChanged(nameof(IsNaming));
        OnPropertyChanged(nameof(CanStopScout));
        OnPropertyChanged(nameof(RipWaitsForScout));
        OnPropertyChanged(nameof(ActivityNote));
        OnPropertyChanged(nameof(CanRip));
        OnPropertyChanged(nameof(RipHint));
        OnPropertyChanged(nameof(Activity));
        OnPropertyChanged(nameof(HasActivity));
        OnPropertyChanged(nameof(ActivityIndeterminate));
        OnPropertyChanged(nameof(ActivityValue));
        OnPropertyChanged(nameof(ActivityTitle));
        OnPropertyChanged(nameof(ActivityDetail));
        OnPropertyChanged(nameof(IsBusy));
    }

    /// <summary>
    /// Counts every item, Done ones included, unlike `HasWork`.
    /// </summary>
    private int QueuedCount => QueueGroups.Sum(g => g.Items.Count);

    public string QueueHeading => QueuedCount == 0 ? "Queue (empty)" : $"Queue ({QueuedCount})";
    public bool QueueHasNoDiscs => QueueGroups.Count == 0;

    /// <summary>Where the current disc's rip lands, or "not set".</summary>
    public string CurrentOutputRoot => _current?.OutputRoot is { Length: > 0 } root
        ? root + (_current!.FilesDirectly ? "  (files directly)" : "")
        : "not set";

    /// <summary>Which disc the shared Destination row is showing.</summary>
    public string CurrentDestinationLabel => _current is null ? "Destination" : $"Destination for {_current.DisplayName}:";

    /// <summary>
    /// Both destination strings are computed from `_current` and have no notifications of their
    /// own, so they are raised here together.
    /// </summary>
    private void CurrentDestinationChanged()
    {
        OnPropertyChanged(nameof(CurrentOutputRoot));
        OnPropertyChanged(nameof(CurrentDestinationLabel));
    }

    // Brief status line; cleared after a while (a newer one resets it).
    private CancellationTokenSource? _toastCts;

    /// <summary>
    /// Each call cancels the previous delay, so an older toast's timer can't clear a newer text. A
    /// cancelled delay throws `TaskCanceledException`, which is swallowed because the newer toast
    /// now owns the line.
    /// </summary>
    private async void ShowToast(string text)
    {
        _toastCts?.Cancel();
        var cts = _toastCts = new CancellationTokenSource();
        Toast = text;
        try
        {
            // Shows the text for 2.5 seconds unless another toast replaces it first.
            await Task.Delay(2500, cts.Token);
            Toast = null;
        }
        catch (TaskCanceledException) { }
    }

    private static void OpenSite(string url)
    {
        // `UseShellExecute` hands the URL to the system's default handler, and any failure to
        // launch is ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    public event Action? OverlayChanged;

    // Frames for the sync service; none until the view sets its own
    public Func<RawFrame?> CaptureFrame { get; set; } = () => null;

    private readonly HashSet<string> _ocrPending = new();

    [ObservableProperty]
    private string windowTitle = "DVD Tamer";

    [ObservableProperty]
    private string status = "Open a DVD ISO or VIDEO_TS folder to begin (File > Open).";

    [ObservableProperty]
    private string syncText = "";

    [ObservableProperty]
    private string ocrStatus = "";

    [ObservableProperty]
    private string showTitle = "";
    [ObservableProperty]
    private string year = "";
    [ObservableProperty]
    private string season = "";
    [ObservableProperty]
    private string firstEpisode = "1";
    [ObservableProperty]
    private string identitySource = "";
    [ObservableProperty]
    private double videoWidth = 800;
    [ObservableProperty]
    private double videoHeight = 600;
    [ObservableProperty]
    private double overlayWidth = 720;
    [ObservableProperty]
    private double overlayHeight = 480;

    public ObservableCollection<TitleRowViewModel> Titles { get; } = new();
    public ObservableCollection<TitleRowViewModel> VisibleTitles { get; } = new();
    public ObservableCollection<DiscGroupViewModel> QueueGroups { get; } = new();

    public ObservableCollection<OverlayButtonViewModel> Overlay { get; } = new();
    private readonly Queue<(string Title, string Desc, bool IsDvd)> _tips = new(); private bool _loadingIdentity;
    [ObservableProperty]
    private bool showJunkTitles;
    [ObservableProperty]
    private string? toast;

    [ObservableProperty]
    private bool isTvShow;

    [ObservableProperty]
    private string? tipText;

    [ObservableProperty]
    private string copyDetail = "";

    [ObservableProperty]
    private bool tipHasAction;

    [ObservableProperty]
    private string? copyText;
    [ObservableProperty]
    private double copyFraction;
    public ObservableCollection<OutputChoice> OutputChoices { get; } = new();

    [ObservableProperty]
    private OutputChoice? selectedOutput;

    /// <summary>Every menu export level to choose from.</summary>
    public IReadOnlyList<MenuLevelChoice> MenuLevelChoices { get; } = MenuLevelChoice.All;

    /// <summary>Which slice of the menu will be written: defaults to the Default menu level preference.</summary>
    [ObservableProperty]
    private MenuLevelChoice selectedMenuLevel = MenuLevelChoice.For(SettingsService.Current.DefaultMenuLevel);

    private bool _loadingOutputs;
    /// <summary>
    /// Holds the preference value last applied to `SelectedMenuLevel`; it is set again once
    /// settings are loaded.
    /// </summary>
    private MenuExportLevel _defaultMenuLevelSeen = SettingsService.Current.DefaultMenuLevel;

    /// <summary>What the last rip's menu exports wrote, for its summary.</summary>
    private readonly List<MenuExportResult> _menuResults = new();

    public MainWindowViewModel()
    {
        // The lambda captures the property rather than its current value, so the default that
        // returns null is replaced transparently once the view sets its own.
        _sync = new MenuSyncService(() => CaptureFrame());
        // Settings are loaded here, after the field initialisers have already read
        // SettingsService.Current, so the menu level defaults are read again once loaded.
        SettingsService.Load();
        _defaultMenuLevelSeen = SettingsService.Current.DefaultMenuLevel;
        // Writing the backing field skips the generated setter, so no change notification or
        // change hook runs during construction.
        selectedMenuLevel = MenuLevelChoice.For(_defaultMenuLevelSeen);
        // Not awaited: the constructor returns without waiting for the cleanup, which runs on the
        // thread pool.
        Task.Run(LocalWork.CleanUpLeftovers);
        // Only adding or removing a whole group arrives through this subscription; item changes
        // inside a group come through `OnItemsChanged`.
        QueueGroups.CollectionChanged += (_, _) => QueueChanged();
    }

    /// <summary>
    /// Refreshes the heading, the empty-queue flag and every naming-dependent property, then
    /// re-checks the queue tips.
    /// </summary>
    private void QueueChanged()
    {
        OnPropertyChanged(nameof(QueueHeading));
        OnPropertyChanged(nameof(QueueHasNoDiscs));
        NamingChanged();
        CheckQueueTips();
    }

    /// <summary>Items added to or removed from a disc's queue change the heading, the rip state and the tips.</summary>
    private void OnItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => QueueChanged();

    /// <summary>
    /// Flattens every group's items in queue order.
    /// </summary>
    private IEnumerable<QueueItemViewModel> AllItems => QueueGroups.SelectMany(g => g.Items);

    /// <summary>
    /// With no current group this yields an empty array, so callers can iterate without a null
    /// check; the cast lets `??` unify the two types.
    /// </summary>
    private IList<QueueItemViewModel> CurrentItems => (IList<QueueItemViewModel>?)_current?.Items ?? Array.Empty<QueueItemViewModel>();

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private static void OpenTvdb() => OpenSite("https://thetvdb.com");

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private static void OpenTmdb() => OpenSite("https://www.themoviedb.org");

    /// <summary>
    /// Ordinal, case-sensitive substring test, so an empty `IdentitySource` hides both
    /// attributions.
    /// </summary>
    public bool ShowTvdbAttribution => IdentitySource.Contains("TVDB", StringComparison.Ordinal);

    public bool ShowTmdbAttribution => IdentitySource.Contains("TMDb", StringComparison.Ordinal);
}
