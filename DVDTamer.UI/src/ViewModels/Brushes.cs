using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace DVDTamer.UI.ViewModels;

/// <summary>
/// The converters the code-built rows bind through, kept beside the view models so every row
/// colours a state the same way.
/// </summary>
public static class Brushes
{
    private static readonly IBrush Amber = new ImmutableSolidColorBrush(0xFFFFB74Du);
    private static readonly IBrush Dim = new ImmutableSolidColorBrush(0xFF9E9E9Eu);
    private static readonly IBrush Accent = new ImmutableSolidColorBrush(0xFFE50914u);

    /// <summary>Amber for a title no visible menu reaches, so hidden titles stand out in the list.</summary>
    public static readonly IValueConverter HiddenOrNormal =
        new FuncValueConverter<bool, IBrush>(hidden => hidden ? Amber : Dim);

    /// <summary>Marks the disc on screen in the queue; the others get no edge.</summary>
    public static readonly IValueConverter CurrentDisc =
        new FuncValueConverter<bool, IBrush>(current => current ? Accent : Avalonia.Media.Brushes.Transparent);

    /// <summary>A progress bar shows only while a job is part way through.</summary>
    public static readonly IValueConverter InProgress =
        new FuncValueConverter<double, bool>(fraction => fraction > 0 && fraction < 1);
}
