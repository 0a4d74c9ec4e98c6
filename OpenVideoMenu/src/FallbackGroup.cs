using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>A group in the plain list a player shows when it cannot run the menus.</summary>
public sealed class FallbackGroup
{
    public string Label { get; set; } = "";

    /// <summary>Whether the group stays out of sight unless asked for (extras, odd clips).</summary>
    public bool? Hidden { get; set; }

    public List<FallbackItem> Items { get; set; } = [];

    /// <summary>Unknown and <c>x-</c> members, written back unchanged.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extensions { get; set; }
}
