using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>A chapter start within a media, so viewers and actions can jump to it.</summary>
public sealed class Chapter
{
    /// <summary>Seconds from the media's start.</summary>
    public double Time { get; set; }

    /// <summary>A name for chapter lists.</summary>
    public string? Label { get; set; }

    /// <summary>A picture for chapter lists.</summary>
    public string? Thumbnail { get; set; }

    /// <summary>Unknown and <c>x-</c> members, written back unchanged.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extensions { get; set; }
}
