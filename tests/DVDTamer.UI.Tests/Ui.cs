using System.Runtime.CompilerServices;
using Avalonia.Headless;
using Avalonia.Logging;
using Avalonia.Threading;

namespace DVDTamer.UI.Tests;

/// <summary>
/// One headless Avalonia session (the program's own App) for the whole run; tests run their UI work on its
/// thread. Settings go to a temp folder so a test never touches the user's own.
/// </summary>
public static class Ui
{
    static readonly Lazy<HeadlessUnitTestSession> Session = new(() => HeadlessUnitTestSession.StartNew(typeof(App)));

    /// <summary>Before any test reads settings, point the settings and app-data folders at a temp folder.</summary>
    [ModuleInitializer]
    internal static void KeepSettingsAway()
    {
        var home = Path.Combine(Path.GetTempPath(), $"dvdtamer-ui-tests-{Environment.ProcessId}");
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
    }

    /// <summary>Runs the action on the UI thread and lets queued UI work (bindings, layout) finish.</summary>
    public static void Run(Action action) =>
        Session.Value.Dispatch(() => { action(); Dispatcher.UIThread.RunJobs(); }, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>Runs async UI work on the UI thread and waits for it.</summary>
    public static void Run(Func<Task> action) =>
        Session.Value.Dispatch(async () => { await action(); Dispatcher.UIThread.RunJobs(); return 0; }, CancellationToken.None).GetAwaiter().GetResult();
}

/// <summary>Collects the binding errors Avalonia logs while it is alive (a binding to a name the view model lacks).</summary>
public sealed class BindingErrors : ILogSink, IDisposable
{
    readonly ILogSink? _previous = Logger.Sink;

    public BindingErrors() => Logger.Sink = this;

    public List<string> Seen { get; } = new();

    public bool IsEnabled(LogEventLevel level, string area) => area == LogArea.Binding && level >= LogEventLevel.Warning;

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => Seen.Add(messageTemplate);

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
    {
        var text = string.Join(" | ", propertyValues);
        // A row's climb to its window fails for a moment while the row is built or removed outside the window.
        if (!text.Contains("Ancestor not found", StringComparison.Ordinal)) Seen.Add(text);
    }

    public void Dispose() => Logger.Sink = _previous;
}

/// <summary>The UI tests share one session and the global log sink, so they run one at a time.</summary>
[CollectionDefinition("Avalonia", DisableParallelization = true)]
public sealed class AvaloniaCollection;
