// Stand-in for the Windows Runtime type Windows.Foundation.Rect, so DVDTamer.Ocr.Windows compiles
// off Windows. Only the members that project uses. On Windows the real API is used instead.
namespace Windows.Foundation;

/// <summary>A rectangle in device-independent units, as the OCR engine reports word boxes.</summary>
internal readonly struct Rect(double x, double y, double width, double height)
{
    /// <summary>Left edge of a recognised word.</summary>
    public double X { get; } = x;
    /// <summary>Top edge of a recognised word.</summary>
    public double Y { get; } = y;
    /// <summary>Width of a recognised word.</summary>
    public double Width { get; } = width;
    /// <summary>Height of a recognised word.</summary>
    public double Height { get; } = height;
}
