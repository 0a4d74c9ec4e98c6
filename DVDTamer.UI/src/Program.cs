using Avalonia;

namespace DVDTamer.UI;

internal static class Program
{
    /// <summary>
    /// Entry point. The arguments are passed on because App opens the first one as a disc.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    /// <summary>
    /// The usual desktop builder; kept separate so the previewer and tests can build the app the same way.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
