/*
 * Builds a fixed-width, borderless splash window on the logo background colour, stacking the logo,
 * a tagline and a status line. Callers change the status line through the Status property while
 * the window is shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace DVDTamer.UI.Dialogs;

/// <summary>
/// Borderless branded splash shown while the app initializes, so users see something
/// immediate instead of nothing.
/// </summary>
public sealed class SplashWindow : Window
{
    /// <summary>
    /// Kept as a field so Status can read and replace its text after construction; it is the last
    /// child of the stack.
    /// </summary>
    private readonly TextBlock _status;

    public SplashWindow()
    {
        Title = "DVD Tamer";
        Icon = AppAssets.Icon;
        Width = 480;
        // Width stays at 480 while the height follows the content, so the logo, tagline and status
        // line decide how tall the window is.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        // Removes the system title bar and frame, so the 1-pixel Border below is the only visible
        // edge.
        WindowDecorations = WindowDecorations.None;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = true;
        Background = AppAssets.LogoBackground;

        _status = new TextBlock
        {
            Text = "Starting...",
            Foreground = new SolidColorBrush(Color.Parse("#8A9BB8")),
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        Content = new Border
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#1B2A45")),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(24, 24, 24, 18),
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new Image
                    {
                        // The 400x356 box fits inside the 430 pixels left after the 1-pixel border
                        // and the 24-pixel side padding, and Uniform keeps the bitmap's aspect
                        // ratio.
                        Source = AppAssets.Logo,
                        Width = 400,
                        Height = 356,
                        Stretch = Stretch.Uniform
                    },
                    new TextBlock
                    {
                        Text = "Menus in, Plex-ready files out",
                        Foreground = new SolidColorBrush(Color.Parse("#C9D3E6")),
                        FontSize = 14,
                        HorizontalAlignment = HorizontalAlignment.Center
                    },
                    _status
                }
            }
        };
    }

    public string Status
    {
        // Returns an empty string rather than null when the TextBlock has no text.
        get => _status.Text ?? "";
        set => _status.Text = value;
    }
}
