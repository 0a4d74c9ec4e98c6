using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>A place where the picture stops, for a time or until input (a DVD still).</summary>
public sealed record Hold
{
    /// <summary>Seconds into the media.</summary>
    public double At { get; set; }

    /// <summary>How long it stops.</summary>
    public HoldTime For { get; set; } = HoldTime.Input;

    /// <summary>Unknown and <c>x-</c> members, written back unchanged.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extensions { get; set; }
}
