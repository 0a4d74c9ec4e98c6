namespace OpenVideoMenu;

/// <summary>
/// An intent emitted by the program. The host must execute it and feed any
/// outcome back in via EnterMenu / PlayerEvent.
/// </summary>
public abstract record Effect
{
    /// <summary>Start media, optionally selecting tracks and remapping time back to menu-local.</summary>
    public sealed record Play(
        string Media,
        double Start,
        int? Audio = null,
        int? Subtitle = null,
        int? Angle = null,
        double? End = null,
        IReadOnlyList<CueWatch>? Cues = null,
        IReadOnlyList<string>? Prohibits = null,
        IReadOnlyList<Hold>? Holds = null,
        IReadOnlyList<ProhibitWindow>? ProhibitsAt = null) : Effect
    {
        /// <summary>
        /// Compares the lists by content instead of by reference, so two Play effects built from
        /// separate but equal lists still match. A null list counts as equal to an empty one, for
        /// example Cues = null matches Cues = []. ProhibitsAt is compared by each window's ToString
        /// text, not by ProhibitWindow's own equality. Two windows that print alike are therefore
        /// treated as equal, and changing how ProhibitWindow formats itself changes what counts as
        /// equal here.
        /// </summary>
        public bool Equals(Play? other) =>
            other is not null
            && Media == other.Media
            && Start == other.Start
            && Audio == other.Audio
            && Subtitle == other.Subtitle
            && Angle == other.Angle
            && End == other.End
            && (Cues ?? Array.Empty<CueWatch>()).SequenceEqual(other.Cues ?? Array.Empty<CueWatch>())
            && (Prohibits ?? Array.Empty<string>()).SequenceEqual(other.Prohibits ?? Array.Empty<string>())
            && (Holds ?? Array.Empty<Hold>()).SequenceEqual(other.Holds ?? Array.Empty<Hold>())
            && (ProhibitsAt ?? Array.Empty<ProhibitWindow>()).Select(w => w.ToString())
                .SequenceEqual((other.ProhibitsAt ?? Array.Empty<ProhibitWindow>()).Select(w => w.ToString()));

        /// <summary>
        /// Must stay consistent with Equals: anything mixed in here must be equal whenever Equals
        /// returns true. The count of Cues qualifies, because equal sequences have equal counts,
        /// and a null list counts as 0 just like an empty one. Prohibits, Holds and ProhibitsAt are
        /// left out, which keeps equal effects on equal hashes but lets effects that differ only
        /// there share a hash.
        /// </summary>
        public override int GetHashCode() =>
            HashCode.Combine(Media, Start, Audio, Subtitle, Angle, End, Cues?.Count ?? 0);

        /// <summary>
        /// Prints the contents of each list rather than its type name, and prints a null list as
        /// []. This keeps logs of equal effects identical. ProhibitsAt entries are separated by ";
        /// " while the other lists use ", ".
        /// </summary>
        public override string ToString() =>
            $"Play {{ Media = {Media}, Start = {Start}, Audio = {Audio}, Subtitle = {Subtitle}, Angle = {Angle}, End = {End}, " +
            $"Cues = [{string.Join(", ", Cues ?? Array.Empty<CueWatch>())}], " +
            $"Prohibits = [{string.Join(", ", Prohibits ?? Array.Empty<string>())}], " +
            $"Holds = [{string.Join(", ", Holds ?? Array.Empty<Hold>())}], " +
            $"ProhibitsAt = [{string.Join("; ", ProhibitsAt ?? Array.Empty<ProhibitWindow>())}] }}";
    }

    /// <summary>The menu's Activated hook fired. Host applies any follow-up effects.</summary>
    public sealed record Activated(string Menu, string Button) : Effect;

    /// <summary>A cue-attached overlayButton was activated. Host applies any follow-up effects.</summary>
    public sealed record OverlayActivated(string Cue, string Button) : Effect;

    /// <summary>End the title (nav resets to the first menu).</summary>
    public sealed record Exit : Effect;

    /// <summary>
    /// The active track selection changed and the player is between present points. The
    /// host remembers it across a hop: continuity preserves the selection across menu/post
    /// transitions, so the next segment must come up on the same tracks.
    /// </summary>
    public sealed record Transition(string Src) : Effect;

    /// <summary>
    /// A menu's SkipTo[_N] key was activated while Ready=True intro playback was toggled on:
    /// say the new location is <paramref name="Menu"/> and resume playback from its start,
    /// leaving the on-screen UO toggle on. Emitted alongside Activated (which fires first), so the
    /// host's own follow-up activation effects run as usual; a hold navigation supersedes this.
    /// </summary>
    public sealed record SkipIntro(string Menu) : Effect;

    /// <summary>
    /// The menu's On State is TimedSelect (Ready=False, X): the host must begin counting
    /// the round's dwell from now. After <paramref name="After"/> seconds (the clamped X,
    /// plus any queued play time) it injects <see cref="NavEvent.Timeout"/> into the
    /// same round; any watcher-driven redirect, hold release, or activation that happens
    /// first supersedes it. Emitted only on a statically known round entry (a compile-time
    /// repeat/shuffle below the menu skips it, as it skips all of the round's effects).
    /// </summary>
    public sealed record StartTimer(string Menu, double After) : Effect;

    /// <summary>
    /// Navigation-status checkpoint: nav just became in-flight. The host begins a
    /// Screen.Recording.Checkpoint (Status "started") and remembers it as pending.
    /// Emitted only when the checkpoint marker is on (a <see cref="TimerAction"/>).
    /// </summary>
    public sealed record StartNavTimer(double After) : Effect;

    /// <summary>
    /// Navigation-status checkpoint: nav settled without a completing event (a hold
    /// or keep-alive window began). The host cancels the pending checkpoint it began
    /// earlier. Emitted only when the checkpoint marker is on.
    /// </summary>
    public sealed record CancelNavTimer : Effect;

    /// <summary>
    /// A menu has no way out: its navigation can ask for <paramref name="Level"/> (1..N,
    /// the lowest level any enabled exit requires) when a button is pressed.
    /// The host shows its parental prompt; on the correct response it feeds
    /// <see cref="NavEvent.Parental"/>, which grants that button's exits for the rest of
    /// the media (a re-entered menu holds nothing it earned, so it asks again).
    /// </summary>
    public sealed record AskParental(int Level) : Effect;

    /// <summary>
    /// Jump within the current segment (host seeks the player to media-local
    /// position Position). Mirrors Play for an ordinary shuffle phase; a
    /// frame-accurate timed holdAt that must land exactly (a subframe target
    /// right after a cue point) arrives as a following <see cref="Play"/>
    /// instead, whose start seek lands past the cue point.
    /// </summary>
    public sealed record Seek(double Position) : Effect;

    /// <summary>
    /// Reselect the active tracks with the player at a present instant (no seek, no
    /// filters). Emitted after a transport event — a segment changed source but the layout
    /// kept its track layout — so playback continues on the same logical tracks. Absent
    /// fields deselect, matching <see cref="Play"/>.
    /// </summary>
    public sealed record Tracks(double At, int? Audio = null, int? Subtitle = null, int? Angle = null) : Effect;

    /// <summary>
    /// The budget was exhausted mid-sequence. The host shows its quit dialog, which
    /// feeds back <see cref="NavEvent.Start"/> for a restart, or
    /// nothing to stop.
    /// </summary>
    public sealed record BudgetExceeded : Effect;
}
