using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>Something that happens at a point or over a stretch of playback: a point cue or an overlay.</summary>
[JsonConverter(typeof(CueConverter))]
public abstract class Cue;
