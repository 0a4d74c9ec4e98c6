using CommunityToolkit.Mvvm.ComponentModel;
using OpenVideoMenu.Dvd.Machine;

namespace DVDTamer.UI.ViewModels;

/// <summary>
/// One row of the "everything on this disc" list, so any title can be previewed or queued
/// whether or not a menu shows it.
/// </summary>
public sealed partial class TitleRowViewModel(DvdTitleInfo info, Reachability reach) : ObservableObject
{
    public DvdTitleInfo Info { get; } = info;

    public int Ttn => Info.Ttn;

    /// <summary>The name the planner gives the title; it changes as the menus are read.</summary>
    [ObservableProperty]
    private string label = "";

    /// <summary>True while the name is only a placeholder the menus might still replace.</summary>
    [ObservableProperty]
    private bool unsure;

    /// <summary>Set while the title sits in the queue on screen, so its row shows it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QueueLabel))]
    private bool isQueued;

    /// <summary>Too short or broken to be worth listing unless junk is asked for.</summary>
    public bool IsJunk => Info.JunkReason is not null;

    /// <summary>No visible menu button reaches it, which is worth flagging in the list.</summary>
    public bool IsHidden => reach is not Reachability.Lives;

    public string QueueLabel => IsQueued ? "✓" : "+";

    /// <summary>Length, chapters and how the title is reached, for the line under its name.</summary>
    public string Status =>
        $"Title {Ttn}  ·  {Info.Duration:h\\:mm\\:ss}  ·  {Info.ChapterCount} chapter{(Info.ChapterCount == 1 ? "" : "s")}"
        + reach switch
        {
            Reachability.Hidden => "  ·  hidden button",
            Reachability.OffMenu => "  ·  not on a menu",
            Reachability.Orphaned => "  ·  nothing plays it",
            _ => "",
        }
        + (Info.JunkReason is { } junk ? "  ·  " + junk : "");

    /// <summary>Where the title's video sits on the disc, for the row's tooltip.</summary>
    public string FolderPath => $"VIDEO_TS/VTS_{Info.Vtsn:00}_*.VOB (title {Info.VtsTtn} of title set {Info.Vtsn})";
}
