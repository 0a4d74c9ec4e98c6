/*
 * Holds shared branding assets: a background brush, plus a logo and an icon read from application
 * resources on first use.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;

namespace DVDTamer.UI.Dialogs;

public static class AppAssets
{
    public static IBrush LogoBackground { get; } = new SolidColorBrush(Color.Parse("#010A1C"));

    private static Bitmap? _logo;
    private static WindowIcon? _icon;

    /// <summary>
    /// The ??= opens the resource only on first read, and later reads return the cached bitmap;
    /// Icon below works the same way.
    /// </summary>
    public static Bitmap Logo => _logo ??= new Bitmap(AssetLoader.Open(new Uri("avares://DVDTamer.UI/Assets/logo.png")));
    public static WindowIcon Icon => _icon ??= new WindowIcon(AssetLoader.Open(new Uri("avares://DVDTamer.UI/Assets/dvdtamer.ico")));
}
