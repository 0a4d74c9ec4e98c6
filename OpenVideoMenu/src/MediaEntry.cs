using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>
/// One playable media: a file (or a list of segments of others), with its chapters, angles, and
/// what the player must watch for and forbid while it plays.
/// </summary>
public sealed class MediaEntry
{
    /// <summary>The file or catalog id the media plays from; null when it is made of segments.</summary>
    public MediaRef? Ref { get; set; }

    /// <summary>Pieces of other media played in a row, for media stitched from several files.</summary>
    public List<Segment>? Segments { get; set; }

    /// <summary>A name for lists and the fallback view.</summary>
    public string? Label { get; set; }

    /// <summary>What the media is (episode, extra, trailer ...), for players that sort by it.</summary>
    public string? Kind { get; set; }

    /// <summary>Length in seconds, when known.</summary>
    public double? Duration { get; set; }

    /// <summary>Chapter starts, ascending; play items and seeks name chapters by their number from 1.</summary>
    public List<Chapter>? Chapters { get; set; }

    /// <summary>Files for the second and later angles; the first angle is <see cref="Ref"/>.</summary>
    public List<MediaRef>? Angles { get; set; }

    /// <summary>The number of angles carried as tracks of the one file, when it holds them itself.</summary>
    public int? AngleTracks { get; set; }

    /// <summary>Point cues and overlays every play of this media carries.</summary>
    public List<Cue>? Cues { get; set; }

    /// <summary>Remote keys while this media plays.</summary>
    public MenuKeys? Keys { get; set; }

    /// <summary>Operations forbidden for the whole media.</summary>
    public List<string>? Prohibits { get; set; }

    /// <summary>Operations forbidden over stretches of the media.</summary>
    public List<ProhibitWindow>? ProhibitsAt { get; set; }

    /// <summary>Places the picture stops for a time or until input.</summary>
    public List<Hold>? Holds { get; set; }

    /// <summary>The number the media had on its source (a DVD title number), read as @lastNumber.</summary>
    public int? Number { get; set; }

    /// <summary>Unknown and <c>x-</c> members, written back unchanged.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extensions { get; set; }

    /// <summary>
    /// How many angles the media offers: the declared track count, else one per file.
    /// </summary>
    [JsonIgnore]
    public int AngleCount => AngleTracks ?? (1 + (Angles?.Count ?? 0));
}
