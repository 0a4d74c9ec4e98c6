using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DVDTamer.Core.Ripping;
using DVDTamer.Core.Services;
using DVDTamer.Core.Naming;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace DVDTamer.UI.ViewModels;

/// <summary>
/// One opened disc with its own queue, naming and destination, so several discs can be queued
/// and ripped in one go while each keeps what was worked out for it.
/// </summary>
public sealed partial class DiscGroupViewModel : ObservableObject, IDisposable
{
    public DiscGroupViewModel(string sourcePath, string workPath, DvdDisc disc, DiscMap map, DiscPlanner planner,
        string? outputRoot, bool filesDirectly)
    {
        SourcePath = sourcePath;
        WorkPath = workPath;
        Disc = disc;
        Map = map;
        Planner = planner;
        this.outputRoot = outputRoot;
        this.filesDirectly = filesDirectly;
        var name = Path.GetFileName(sourcePath.TrimEnd('\\', '/'));
        // A picked VIDEO_TS folder is named after the folder that holds it, an image after its file.
        if (name.Equals("VIDEO_TS", StringComparison.OrdinalIgnoreCase))
            name = Path.GetFileName(Path.GetDirectoryName(sourcePath.TrimEnd('\\', '/'))) ?? name;
        DisplayName = Path.GetExtension(name).Equals(".iso", StringComparison.OrdinalIgnoreCase)
            ? Path.GetFileNameWithoutExtension(name) : name;
        Items.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasItems));
            NamingChanged?.Invoke();
        };
    }

    public DvdDisc Disc { get; }
    public DiscMap Map { get; }
    public DiscPlanner Planner { get; }

    /// <summary>The path the user opened: how a disc opened again is recognised.</summary>
    public string SourcePath { get; }

    /// <summary>The path actually read: the local copy when the disc was copied first.</summary>
    public string WorkPath { get; }

    public string DisplayName { get; }

    public ObservableCollection<QueueItemViewModel> Items { get; } = new();

    public bool HasItems => Items.Count > 0;

    /// <summary>Everything queued is ripped, so the disc has nothing left to do.</summary>
    public bool AllDone => HasItems && Items.All(q => q.Job.Status == RipJobStatus.Done);

    /// <summary>The local copy is gone, so nothing can be read from this disc any more.</summary>
    public bool Released { get; private set; }

    /// <summary>Raised whenever the naming state changes, so the window's activity lines follow.</summary>
    public event Action? NamingChanged;

    [ObservableProperty]
    private bool isCurrent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OutputFolderDisplay))]
    private string? outputRoot;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OutputFolderDisplay))]
    private bool filesDirectly;

    /// <summary>Where this disc's files go, as the queue shows it.</summary>
    public string OutputFolderDisplay => OutputRoot is { Length: > 0 } root
        ? root + (FilesDirectly ? "  (files directly)" : "")
        : "not set";

    // ---- naming: the background menu reading and the online look-ups ----

    [ObservableProperty]
    private bool scouting;

    [ObservableProperty]
    private string scoutProgress = "";

    [ObservableProperty]
    private double? scoutFraction;

    [ObservableProperty]
    private bool lookingUp;

    public bool ScoutStarted { get; set; }
    public bool ScoutStoppedByUser { get; set; }
    public CancellationTokenSource? ScoutCts { get; set; }
    public CancellationTokenSource? MetaCts { get; set; }

    /// <summary>The menu pages the background reading aims for.</summary>
    public HashSet<string> ScoutTargets { get; set; } = new();

    /// <summary>The pages read so far, by layout.</summary>
    public HashSet<string> ScoutRead { get; } = new();

    /// <summary>How many online look-ups are running.</summary>
    public int Lookups { get; set; }

    /// <summary>True while menus are read or names looked up for this disc.</summary>
    public bool IsNaming => Scouting || LookingUp;

    /// <summary>
    /// True while the queued work still waits for names: a page that names a queued job is yet
    /// to be read, or a look-up is running.
    /// </summary>
    public bool HoldsRip => Items.Any(q => q.Job.Status != RipJobStatus.Done)
        && (LookingUp || (Scouting && Items.Any(q => Planner.PagesThatName(q.Job)
            .Any(p => ScoutTargets.Contains(p) && !ScoutRead.Contains(p)))));

    /// <summary>How far the menu reading is, or null when there's nothing to measure.</summary>
    public double? NamingFraction => Scouting ? ScoutFraction : null;

    partial void OnScoutingChanged(bool value) => NamingChanged?.Invoke();
    partial void OnScoutProgressChanged(string value) => NamingChanged?.Invoke();
    partial void OnScoutFractionChanged(double? value) => NamingChanged?.Invoke();
    partial void OnLookingUpChanged(bool value) => NamingChanged?.Invoke();

    // ---- the menu check ----

    public bool CheckingMenus { get; set; }

    /// <summary>The queue as it was when the menus were last checked for titles they lead to.</summary>
    public string? MenusCheckedFor { get; set; }

    /// <summary>What is queued, as one string, so an unchanged queue needs no second menu check.</summary>
    public string QueueSignature() => string.Join(";", Items.Select(q =>
        $"{q.Job.DvdTitle}:{q.Job.StartChapter}-{q.Job.EndChapter}@{q.Job.Angle}"));

    /// <summary>Names every queued job again (numbering depends on the whole queue) and shows the result.</summary>
    public void RecomputeNames()
    {
        var jobs = Items.Select(q => q.Job).ToList();
        var naming = SettingsService.Current.LibraryNaming();
        Planner.ApplyNames(jobs, naming);
        // Files that go straight into the folder keep those paths, also when names change mid-rip.
        if (FilesDirectly) PlexPathBuilder.Flatten(jobs, Planner.Identity.Kind, naming.Scheme);
        foreach (var item in Items) item.Refresh();
        NamingChanged?.Invoke();
    }

    /// <summary>Gives back the disk space of a local copy once nothing more is read from it.</summary>
    public void ReleaseLocalCopy()
    {
        if (Released || !LocalWork.IsLocalCopy(WorkPath)) return;
        Disc.Dispose();
        LocalWork.DeleteCopy(WorkPath);
        Released = true;
    }

    public void Dispose()
    {
        ScoutCts?.Cancel();
        MetaCts?.Cancel();
        Disc.Dispose();
        ReleaseLocalCopy();
    }
}
