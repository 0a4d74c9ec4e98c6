using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace DVDTamer.UI
{
    public class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override async void OnFrameworkInitializationCompleted()
        {
            // Last-resort guard: an unobserved task fault must not take the process down.
            AppDomain.CurrentDomain.UnhandledException += (_, e) => { };
            // Marking the exception observed keeps a faulted, unawaited task from being escalated.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
                e.SetObserved();

            // Register the Windows disc-subtitle OCR provider.
            DVDTamer.Core.Ocr.OcrProviders.Register(new DVDTamer.Ocr.Windows.WindowsOcrProvider());
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Splash first: show it, find VLC behind it, and only then spin up the
                // player + hand over to the main window.
                var splash = new Dialogs.SplashWindow { Status = "Starting..." };
                splash.Show();

                // Yielding here lets the splash paint before VLC discovery and view-model
                // construction keep the UI thread busy.
                await System.Threading.Tasks.Task.Delay(100); // let the splash render once

                // Minimum dwell happens in parallel with setup rather than before it.
                var shownLongEnough = System.Threading.Tasks.Task.Delay(1500);

                var vm = new ViewModels.MainWindowViewModel();
                var mainWindow = new Views.MainWindow
                {
                    DataContext = vm
                };
                desktop.MainWindow = mainWindow;
                mainWindow.Opened += (_, _) => splash.Close();

                // Build the player before the splash closes; the splash is up for all of it.
                splash.Status = "Loading VLC...";
                var info = await Services.VlcStartupService.InitializeAsync(splash);
                if (info.Ready)
                {
                    var pluginPath = info.PluginPath;
                    if (pluginPath is not null)
                        DVDTamer.Core.Services.DvdNavLogger.LogReadiness(System.IO.Path.Combine(pluginPath, "access"));
                    // When the system libVLC is used, no plugin path is passed, which also skips
                    // the stale-cache check below.
                    var firstRunPlugins = DVDTamer.Core.Services.VlcLocator.UsesSystemLibVlc ? null : info.PluginPath;
                    // The longer status message appears only when the plugin cache must be
                    // rebuilt, because that is the slow case.
                    if (firstRunPlugins != null && DVDTamer.Core.Services.VlcLocator.PluginCacheStale(firstRunPlugins))
                        splash.Status = "Preparing VLC (only after VLC or DVD Tamer is updated)...";
                    try { await vm.InitializeVlcAsync(firstRunPlugins); }
                    catch (Exception vlcError)
                    {
                        // The one hard failure: found VLC but couldn't create a player.
                        // Without a player nothing in the app works, so say so plainly
                        // and quit instead of opening a broken window.
                        await Dialogs.MessageDialog.ShowAsync(
                            splash,
                            "VLC couldn't start",
                            "DVD Tamer found VLC but couldn't start it. Reinstalling VLC usually fixes this."
                            + Environment.NewLine + Environment.NewLine
                            + vlcError.Message);
                        // Exit code 1 follows the dialog, so the main window never opens without a
                        // player.
                        Environment.Exit(1);
                    }
                }

                // The 1.5 s timer started before VLC setup, so setup time counts toward it. A slow
                // setup adds no extra wait, and a fast one still keeps the splash up for the full
                // minimum.
                await shownLongEnough;
                mainWindow.Show();
                splash.Close();

                // A missing VLC is not fatal. The window still opens, and the status explains what
                // is needed.
                if (!info.Ready)
                {
                    vm.Status = "VLC is needed to show DVD menus. Install VLC (videolan.org) and restart; titles can still be queued from the list.";
                }
                // This runs after the main window is shown so the dialog has a visible owner.
                if (DVDTamer.Core.Services.SettingsService.LoadWarning is { } warning)
                    await Dialogs.MessageDialog.ShowAsync(mainWindow, "Settings", warning);
                await vm.RunFirstLaunchAsync();
                var args = desktop.Args;
                // Only the first argument is used, and a blank one is ignored. The disc loads
                // after first-launch setup finishes.
                if (args is { Length: > 0 } && !string.IsNullOrWhiteSpace(args[0]))
                    await vm.LoadDiscAsync(args[0]);
            }
            base.OnFrameworkInitializationCompleted();
        }
    } // App
} // DVDTamer.UI
