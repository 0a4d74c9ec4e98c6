using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>What a menu does when it is left alone for a while.</summary>
public sealed class MenuTimeout
{
    /// <summary>Seconds of no input before the action runs.</summary>
    public double After { get; set; }

    /// <summary>What runs when the time is up.</summary>
    public MenuAction Action { get; set; } = null!;

    /// <summary>Whether input starts the count again; null counts as on.</summary>
    public bool? RestartOnInput { get; set; }

    /// <summary>Unknown and <c>x-</c> members, written back unchanged.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extensions { get; set; }
}
