using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>How long a hold lasts: a number of seconds, or until the viewer presses a key.</summary>
[JsonConverter(typeof(HoldTimeConverter))]
public sealed record HoldTime
{
    /// <param name="seconds">how long the picture stays.</param>
    public HoldTime(double seconds) { Seconds = seconds; }

    private HoldTime() { }

    /// <summary>The hold that lasts until input.</summary>
    public static HoldTime Input { get; } = new();

    /// <summary>The seconds; null for a hold until input.</summary>
    public double? Seconds { get; }

    /// <summary>Seconds read from a disc become a timed hold.</summary>
    public static explicit operator HoldTime(double seconds) => new(seconds);
}
