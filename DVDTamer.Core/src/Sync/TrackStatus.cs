namespace DVDTamer.Core.Sync;

/// <summary>How sure the program is of the track currently playing.</summary>
public enum TrackStatus
{
    /// <summary>
    /// Levels are listed from least to most certain.
    /// </summary>
    Unknown,

    Expected,

    Confirmed,

    PlayingTitle,
}
