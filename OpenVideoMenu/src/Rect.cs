using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>A rectangle on a canvas, written as <c>[x, y, width, height]</c>.</summary>
[JsonConverter(typeof(RectConverter))]
public readonly record struct Rect(double X, double Y, double Width, double Height)
{
    /// <summary>The horizontal middle, which auto-nav measures distances from.</summary>
    [JsonIgnore] public double CentreX => X + Width / 2;

    /// <summary>The vertical middle, which auto-nav measures distances from.</summary>
    [JsonIgnore] public double CentreY => Y + Height / 2;
}
