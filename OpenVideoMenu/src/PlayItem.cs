/*
 * Holds one playback entry as a mutable class whose optional settings stay null when unset, suited
 * to System.Text.Json binding.
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

public sealed class PlayItem
{
    public int? Chapter { get; set; }

    public double? Start { get; set; }

    public IntOrVar? Audio { get; set; }

    public IntOrVar? Subtitle { get; set; }

    public IntOrVar? Angle { get; set; }

    public double? End { get; set; }

    public List<Cue>? Cues { get; set; }

    public MenuKeys? Keys { get; set; }

    public List<string>? Prohibits { get; set; }

    public List<ProhibitWindow>? ProhibitsAt { get; set; }

    public List<Hold>? Holds { get; set; }

    /// <summary>
    /// JSON properties matching no other property are kept here by name on deserialization and
    /// written back on serialization.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extensions { get; set; }

    /// <summary>
    /// Starts as an empty string rather than null, unlike the optional settings above.
    /// </summary>
    public string Media { get; set; } = "";
}
