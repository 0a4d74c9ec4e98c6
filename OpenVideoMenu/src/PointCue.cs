using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>An action that runs when playback passes a point.</summary>
public sealed class PointCue : Cue
{
    /// <summary>Seconds into the media.</summary>
    public double At { get; set; }

    public MenuAction Action { get; set; } = null!;

    /// <summary>Unknown and <c>x-</c> members, written back unchanged.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extensions { get; set; }
}
