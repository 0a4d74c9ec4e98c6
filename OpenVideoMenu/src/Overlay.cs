using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>Buttons shown over playback for a stretch of it.</summary>
public sealed class Overlay : Cue
{
    /// <summary>Seconds into the media the buttons show from.</summary>
    public double From { get; set; }

    /// <summary>Seconds the buttons show until; activating one acts as if playback got here.</summary>
    public double To { get; set; }

    public Canvas Canvas { get; set; } = new();
    public List<Button> Buttons { get; set; } = [];
    public ButtonRef? DefaultButton { get; set; }
    public bool? AutoNav { get; set; }

    /// <summary>Unknown and <c>x-</c> members, written back unchanged.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extensions { get; set; }
}
