using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>A stretch of another media, so one media can be played from pieces of several.</summary>
public sealed class Segment
{
    /// <summary>The media the piece is cut from.</summary>
    public string Media { get; set; } = "";

    /// <summary>Where the piece starts, in seconds; its media's start when null.</summary>
    public double? Start { get; set; }

    /// <summary>Where the piece ends, in seconds; its media's end when null.</summary>
    public double? End { get; set; }

    /// <summary>Unknown and <c>x-</c> members, written back unchanged.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extensions { get; set; }
}
