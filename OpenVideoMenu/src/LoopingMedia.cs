using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>A background video or sound, and where it loops back to.</summary>
public sealed class LoopingMedia
{
    public string Src { get; set; } = "";

    /// <summary>Seconds to loop back to after the first pass, so an intro plays once.</summary>
    public double? LoopStart { get; set; }

    /// <summary>Whether it loops at all.</summary>
    public bool? Loop { get; set; }

    /// <summary>Unknown and <c>x-</c> members, written back unchanged.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extensions { get; set; }
}
