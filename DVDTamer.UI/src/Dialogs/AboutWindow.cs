using System;
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System.Reflection;

namespace DVDTamer.UI.Dialogs;

// Attribution for every third-party component we ship or depend on
// (see THIRD-PARTY-NOTICES.txt).
public sealed class AboutWindow : Window
{
    public const string Copyright = "© 2026 Jordan Example";

    /// <summary>
    /// Each entry becomes one row in the credits list, in this order: the name as a link button
    /// that opens Url, and below it Role and Licence joined by a dot separator.
    /// </summary>
    private static readonly (string Name, string Role, string Licence, string Url)[] Credits =
    {
        ("VLC / libVLC", "plays the disc's menus (installed separately; libVLC ships on Windows)", "LGPL 2.1+ (DVD plugins GPL)", "https://www.videolan.org"),
        ("LibVLCSharp", "libVLC for .NET", "LGPL 2.1+", "https://code.videolan.org/videolan/LibVLCSharp"),
        ("HandBrake", "encodes with your presets (installed separately)", "GPL 2", "https://handbrake.fr"),
        ("FFmpeg", "writes the rips, the built-in MP4 and the disc menus (installed separately on Windows; included in the Linux AppImage)", "LGPL / GPL", "https://ffmpeg.org"),
        ("TVmaze", "TV show and episode names (data used under CC BY-SA)", "CC BY-SA 4.0", "https://www.tvmaze.com"),
        ("TMDb", "movie and TV names. This product uses the TMDB API but is not endorsed or certified by TMDB.", "TMDB API terms", "https://www.themoviedb.org"),
        ("TheTVDB", "TV show and episode names", "TheTVDB API terms", "https://thetvdb.com"),
        ("Azure AI Vision", "reads menu text (your own Azure resource)", "Microsoft service terms", "https://azure.microsoft.com/products/ai-services/ai-vision"),
        ("Avalonia", "user interface", "MIT", "https://avaloniaui.net"),
        ("CommunityToolkit.Mvvm", "view models", "MIT", "https://github.com/CommunityToolkit/dotnet"),
        ("DiscUtils", "reads ISO images", "MIT", "https://github.com/DiscUtils/DiscUtils"),
        ("SkiaSharp / Skia", "menu frame images", "MIT / BSD-3-Clause", "https://github.com/mono/SkiaSharp"),
        ("Open Video Menu", "disc menu files (.ovmz)", "Apache-2.0", "https://github.com/example-dev/openvideomenu")
    };

    public AboutWindow()
    {
        Title = "About DVD Tamer";
        Icon = AppAssets.Icon;
        Width = 560;
        // The width stays at 560 while the height follows the content; the 300 cap on the credits
        // ScrollViewer keeps the window from growing with the list.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        // Centring on the owner only takes effect when the dialog is shown with an owner window.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = AppAssets.LogoBackground;

        // Prefers the informational version and falls back to the assembly's numeric version.
        string version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";
        // Strips build metadata after a plus sign: "1.4.0+abc123" gives plus = 5 and shows
        // "1.4.0". A string with no plus (IndexOf returns -1), or one that starts with it, is left
        // unchanged.
        int plus = version.IndexOf('+');
        if (plus > 0) version = version.Substring(0, plus);

        var creditLines = new StackPanel { Spacing = 6 };
        foreach (var (name, role, licence, url) in Credits)
        {
            var link = new Button
            {
                Content = name,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = new SolidColorBrush(Color.Parse("#7FB2FF")),
                FontWeight = FontWeight.SemiBold,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
            };
            // The lambda captures this iteration's url, so each button opens its own entry's site.
            link.Click += (_, _) => Open(url);
            creditLines.Children.Add(new StackPanel
            {
                Children =
                {
                    link,
                    new TextBlock { Text = role + "  ·  " + licence, Foreground = new SolidColorBrush(Color.Parse("#9AA7BF")), FontSize = 12, TextWrapping = TextWrapping.Wrap }
                }
            });
        }

        // IsDefault and IsCancel let Enter and Escape both press this button, so either key closes
        // the dialog.
        var close = new Button
        {
            Content = "OK",
            Background = new SolidColorBrush(Color.Parse("#E50914")),
            Foreground = Brushes.White,
            Padding = new Thickness(18, 6),
            HorizontalAlignment = HorizontalAlignment.Center,
            IsDefault = true,
            IsCancel = true
        };
        close.Click += (_, _) => Close();

        var links = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, -8, 0, 0) };
        links.Children.Add(new TextBlock { Text = "Free to use", Foreground = new SolidColorBrush(Color.Parse("#9AA7BF")), FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        // The licence and notices links prefer the copies installed beside the app and use the
        // website copies otherwise.
        links.Children.Add(Link("License", () => OpenFile("LICENSE.txt", "https://discmenu-app.example/license.html")));
        links.Children.Add(Link("Third-party notices", () => OpenFile("THIRD-PARTY-NOTICES.txt", "https://discmenu-app.example/THIRD-PARTY-NOTICES.txt")));
        links.Children.Add(Link("discmenu-app.example", () => Open("https://discmenu-app.example")));
        links.Children.Add(Link("support@discmenu-app.example", () => Open("mailto:support@discmenu-app.example")));

        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 14,
            Children =
            {
                new Image { Source = AppAssets.Logo, Width = 260, Height = 231, Stretch = Avalonia.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock { Text = "Version " + version, Foreground = new SolidColorBrush(Color.Parse("#C9D3E6")), HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock { Text = Copyright, Foreground = new SolidColorBrush(Color.Parse("#9AA7BF")), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, -8, 0, 0) },
                links,
                new TextBlock
                {
                    Text = "Play a DVD's real menu, click what you want, and get files already named and foldered for Plex, Jellyfin, Emby or Kodi: episodes, the feature, extras and hidden titles, as lossless MKV, a built-in MP4 or with your HandBrake presets, with the disc's menus alongside as an Open Video Menu. Works with unencrypted DVD-Video.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.Parse("#DDDDDD")),
                    TextAlignment = TextAlignment.Center
                },
                new TextBlock { Text = "Built with", Foreground = Brushes.White, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 6, 0, 0) },
                new ScrollViewer { MaxHeight = 300, Content = creditLines },
                close
            }
        };
    }

    /// <summary>
    /// Builds a small flat button styled as a hyperlink. Clicking it only runs the supplied action,
    /// so the same helper can open a local file, a page or a mail address.
    /// </summary>
    private static Button Link(string text, Action click)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.Parse("#7FB2FF")),
            FontSize = 12,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };
        button.Click += (_, _) => click();
        return button;
    }

    // Opens a file kept next to the executable; falls back to the URL if the
    // file isn't there.
    private static void OpenFile(string name, string fallbackUrl)
    {
        // AppContext.BaseDirectory is the application's base folder, so files shipped alongside it
        // are found whatever the current working directory is.
        string local = Path.Combine(AppContext.BaseDirectory, name);
        Open(File.Exists(local) ? local : fallbackUrl);
    }

    private static void Open(string url)
    {
        try
        {
            // UseShellExecute makes the operating system open the target with its default handler
            // instead of running it as a program: a browser for web links, a mail client for
            // mailto, and the associated viewer for a file. Any exception from the launch is
            // caught and dropped, so a click with no handler available does nothing.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }
}

public sealed record DestinationChoice(string Folder, bool FilesDirectly, string MoviesFolder, string TvFolder);
