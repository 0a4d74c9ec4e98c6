using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>
/// One history position: the scope, and where within it the focus rests.
/// Menu == null means the root scope.
/// </summary>
public sealed record MenuPosition(string? Menu, string Focus);

/// <summary>
/// One active playback: the item, its queue, what runs after it and where it was started from.
/// </summary>
public sealed record Playback(
    PlayItem Item,
    IReadOnlyList<PlayItem> Queue,
    MenuAction? After,                // reaching the natural end runs this
    MenuPosition ReturnTo,            // the position the playback was started from
    Interrupted? ResumeTo = null);    // interrupted media to return to

/// <summary>What a cue interrupted, and the position it was interrupted at.</summary>
public sealed record Interrupted(Playback Playing, double At);

/// <summary>The overlay's own version of <see cref="MenuPosition"/>: the cue it was opened from.</summary>
public sealed record OverlayFocus(string Cue, string Focus);

/// <summary>
/// The last media and where it was left, the substrate for resume. When <see cref="Item"/> is set,
/// the stop was playback: the queue, exact entry and follow-up action are kept with it.
/// </summary>
/// <param name="Position">The position within the media.</param>
public sealed record LastStop(string Media, double Position, PlayItem? Item = null,
    IReadOnlyList<PlayItem>? Queue = null, MenuAction? After = null, int? Chapter = null);

/// <summary>
/// A resumable-session capsule: author variables, player settings and the last stop.
/// </summary>
public sealed record NavSession
{
    /// <summary>
    /// Defaults to empty, so JSON that omits this property still yields an empty map rather than
    /// null.
    /// </summary>
    public IReadOnlyDictionary<string, Scalar> Vars { get; init; } = new Dictionary<string, Scalar>();
    public IReadOnlyDictionary<string, Scalar> Player { get; init; } = new Dictionary<string, Scalar>();
    /// <summary>
    /// Null when nothing has been stopped yet, so there is nothing to resume.
    /// </summary>
    public LastStop? LastStop { get; init; }

    /// <summary>
    /// Copies both dictionaries so that later changes to the state's variables or settings do not
    /// alter a session already taken.
    /// </summary>
    public static NavSession Of(NavState state) => new()
    {
        Vars = new Dictionary<string, Scalar>(state.Vars),
        Player = new Dictionary<string, Scalar>(state.Player),
        LastStop = state.LastStop,
    };

    /// <summary>
    /// Uses the manifest's serializer options, so a session round-trips through ToJson and FromJson
    /// with the same settings.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Manifest.JsonOptions);
    /// <summary>
    /// Malformed JSON throws JsonException.
    /// </summary>
    public static NavSession FromJson(string json) =>
        JsonSerializer.Deserialize<NavSession>(json, Manifest.JsonOptions)!;
}

/// <summary>One hold on a media item up to a given position.</summary>
public sealed record ChapterHold(string Media, double Until);
