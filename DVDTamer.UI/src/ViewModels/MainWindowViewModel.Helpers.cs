using CommunityToolkit.Mvvm.ComponentModel;

namespace DVDTamer.UI.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// The disc group a queued item belongs to, if any.
    /// </summary>
    DiscGroupViewModel? GroupOf(QueueItemViewModel q) =>
        QueueGroups.FirstOrDefault(g => g.Items.Contains(q));

    /// <summary>
    /// Playing needs a player and a disc that has not been released yet.
    /// </summary>
    bool CanPlayItem(QueueItemViewModel q) =>
        MediaPlayer is not null && GroupOf(q) is { Released: false };

    /// <summary>
    /// A group other than the current one whose work is all done.
    /// </summary>
    bool IsFinishedOtherGroup(DiscGroupViewModel g) => g != _current && g.AllDone;

    /// <summary>
    /// Pairs a stable Key with the Label users see; Key stays separate so the displayed text can
    /// change without altering what is matched.
    /// </summary>
    public sealed record OutputChoice(string Key, string Label)
    {
        /// <summary>
        /// Returning Label makes list controls that render items via ToString show the label rather
        /// than the record's generated text.
        /// </summary>
        public override string ToString() => Label;
    }
}
