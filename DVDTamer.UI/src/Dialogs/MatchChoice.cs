namespace DVDTamer.UI.Dialogs;

/// <summary>What the match dialog ended with: a picked catalogue entry, no catalogue at all, or
/// back to the automatic pick.</summary>
public enum MatchChoice { Pick, None, Automatic }
