using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>Buttons that replace a menu's own for a stretch of its video.</summary>
public sealed class ButtonSet
{
    /// <summary>Seconds into the menu's video the set shows from.</summary>
    public double From { get; set; }

    /// <summary>Seconds the set shows until; the end of the video when null.</summary>
    public double? To { get; set; }

    /// <summary>The buttons shown meanwhile.</summary>
    public List<Button> Buttons { get; set; } = [];

    /// <summary>The button focused when the set comes up.</summary>
    public ButtonRef? DefaultButton { get; set; }

    /// <summary>Whether arrows without a link go to the nearest button.</summary>
    public bool? AutoNav { get; set; }

    /// <summary>Unknown and <c>x-</c> members, written back unchanged.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extensions { get; set; }
}
