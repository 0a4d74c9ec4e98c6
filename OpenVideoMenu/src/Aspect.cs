using System.Globalization;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>A display aspect, written as "W:H" or as a number, kept in the shape it was written.</summary>
[JsonConverter(typeof(AspectConverter))]
public sealed record Aspect
{
    /// <param name="text">the aspect as "W:H".</param>
    public Aspect(string? text) { Text = text; }

    /// <param name="number">the aspect as width over height.</param>
    public Aspect(double number) { Number = number; }

    /// <summary>Non-null when written as text.</summary>
    public string? Text { get; }

    /// <summary>Non-null when written as a number.</summary>
    public double? Number { get; }

    /// <summary>
    /// "16:9" gives 16/9; anything but two positive finite numbers around one colon gives null.
    /// </summary>
    public static double? ParseRatio(string text)
    {
        var parts = text.Split(':');
        if (parts.Length != 2
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var width)
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var height)
            || !double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
            return null;
        return width / height;
    }
}
