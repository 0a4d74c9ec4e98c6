namespace OpenVideoMenu;

/// <summary>A cue the player must report: a point (<paramref name="At"/>) or a window (<paramref name="From"/> to <paramref name="To"/>), under the id the navigator knows it by.</summary>
public sealed record CueWatch(string Id, double? At, double? From, double? To);
