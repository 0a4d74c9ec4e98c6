using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>A work's name, release year, season and volume numbers, and catalog ids.</summary>
public sealed class Title
{
    public string Name { get; set; } = "";
    public int? Year { get; set; }
    public int? Season { get; set; }
    public int? Volume { get; set; }
    public Dictionary<string, string>? Ids { get; set; }

    /// <summary>
    /// Unrecognized JSON properties are collected here on read and written back on write, so
    /// unknown fields survive a round trip.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extensions { get; set; }
}

/// <summary>Provenance — where an asset came from and how it was made.</summary>
public sealed class Source
{
    public string Kind { get; set; } = "";
    public string? Generator { get; set; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Extensions { get; set; }
}
