/*
 * Builds a first-run tour window entirely in code. Five page factories sit in a list, and one page
 * at a time is shown inside a ContentControl, with Back, Next and Skip buttons and a row of dots
 * marking the position. Each page is rebuilt whenever it is shown, so its status text reflects the
 * current settings and imported presets. The power-ups page edits Azure OCR endpoint and key
 * copies held in window fields. SaveKeys writes them to SettingsService when the Ready page is
 * built and again when the window closes, and SettingsChanged tells the caller whether settings
 * were saved or presets imported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DVDTamer.Core.Naming;
using DVDTamer.Core.Ocr;
using DVDTamer.Core.Ripping;
using DVDTamer.Core.Services;

namespace DVDTamer.UI.Dialogs;

/// <summary>
/// First-run welcome: sell the app, keep it clickable, and offer the one optional
/// add-on. Every page is skippable; nothing here is required to use the app.
/// </summary>
public sealed class WelcomeWizard : Window
{
    /// <summary>
    /// Static brushes are shared by every instance and every page builder below, so pages reuse
    /// them instead of allocating their own.
    /// </summary>
    private static readonly IBrush Text = new SolidColorBrush(Color.Parse("#DDE4F0"));
    private static readonly IBrush Dim = new SolidColorBrush(Color.Parse("#9AA7BF"));
    private static readonly IBrush Card = new SolidColorBrush(Color.Parse("#0C1830"));
    private static readonly IBrush CardBorder = new SolidColorBrush(Color.Parse("#1B2A45"));
    private static readonly IBrush Red = new SolidColorBrush(Color.Parse("#E50914"));
    private static readonly IBrush Green = new SolidColorBrush(Color.Parse("#7CB342"));
    private static readonly IBrush Amber = new SolidColorBrush(Color.Parse("#FFB74D"));
    private static readonly IBrush Link = new SolidColorBrush(Color.Parse("#7FB2FF"));

    /// <summary>
    /// These are factories rather than built controls: Show invokes the entry for the current index
    /// on every visit, so a revisited page gets fresh controls that re-read settings and preset
    /// state.
    /// </summary>
    private readonly List<Func<Control>> _pages;
    private readonly ContentControl _host;
    private readonly StackPanel _dots;
    private readonly Button _back;
    private readonly Button _next;
    private readonly Button _skip;
    /// <summary>
    /// Index of the shown page. Show clamps it to 0..Count-1, so the Back and Next handlers can
    /// pass values one past either end without checking.
    /// </summary>
    private int _page;

    /// <summary>
    /// Working copies of the Azure endpoint and key. The OCR card's text boxes overwrite them on
    /// every keystroke, and only SaveKeys pushes them into SettingsService.
    /// </summary>
    private string _azureEndpoint;
    private string _azureKey;

    /// <summary>The wizard writes the Azure keys; report whether anything changed.</summary>
    public bool SettingsChanged { get; private set; }

    /// <summary>Index of the power-ups page.</summary>
    public const int PowerUpsPage = 2;

    public WelcomeWizard(int startPage = 0)
    {
        // Seeding from the stored settings makes the OCR fields show saved values. It also means
        // SaveKeys finds nothing to write unless the user edits, provided the stored values are
        // already trimmed.
        _azureEndpoint = SettingsService.Current.AzureEndpoint;
        _azureKey = SettingsService.Current.AzureKey;
        Title = "Welcome to DVD Tamer";
        Icon = AppAssets.Icon;
        Width = 760;
        Height = 660;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = AppAssets.LogoBackground;

        // List order defines the page indices 0 to 4; PowerUpsPage (2) must stay equal to the
        // position of PowerUpsPageContent here.
        _pages = new List<Func<Control>>
        {
            WelcomePage,
            HowItWorksPage,
            PowerUpsPageContent,
            EncodingPage,
            ReadyPage,
        };

        _host = new ContentControl();
        _dots = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        _back = new Button { Content = "Back", Background = new SolidColorBrush(Color.Parse("#1B2A45")), Foreground = Brushes.White, Padding = new Thickness(16, 6) };
        _next = new Button { Background = Red, Foreground = Brushes.White, Padding = new Thickness(20, 6), FontWeight = FontWeight.SemiBold, IsDefault = true };
        _skip = new Button { Content = "Skip the tour", Background = Brushes.Transparent, Foreground = Dim, Padding = new Thickness(4, 6) };
        // Back is hidden on page 0, and Show clamps anyway, so -1 can never be shown.
        _back.Click += (_, _) => Show(_page - 1);
        _next.Click += (_, _) =>
        {
            // On the last page Next is labelled "Start" and closes the window instead of
            // advancing; the Closing handler then saves the keys.
            if (_page == _pages.Count - 1)
            {
                Close();
                return;
            }
            Show(_page + 1);
        };
        // Skip closes straight away from any page but the last; the Closing handler still saves
        // any keys typed so far.
        _skip.Click += (_, _) => Close();

        // The buttons docked right and Skip docked left are added before the dots border, so the
        // border, as the DockPanel's last child, fills the middle and centres the dots.
        var nav = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttons.Children.Add(_back);
        buttons.Children.Add(_next);
        DockPanel.SetDock(buttons, Dock.Right);
        DockPanel.SetDock(_skip, Dock.Left);
        nav.Children.Add(buttons);
        nav.Children.Add(_skip);
        nav.Children.Add(new Border { Child = _dots, HorizontalAlignment = HorizontalAlignment.Center });

        // The nav bar is docked to the bottom and added first, so _host, added last, takes all
        // remaining height for page content.
        var outer = new DockPanel { Margin = new Thickness(32, 24, 32, 20) };
        DockPanel.SetDock(nav, Dock.Bottom);
        outer.Children.Add(nav);
        outer.Children.Add(_host);
        Content = outer;

        // Saving on Closing covers every way out: Start, Skip, or the window's own close button.
        Closing += (_, _) => SaveKeys();
        // An out-of-range start page is clamped, e.g. 7 opens the Ready page (index 4) and -3
        // opens the welcome page.
        Show(Math.Clamp(startPage, 0, _pages.Count - 1));
    }

    private void Show(int page)
    {
        // Clamping here keeps _page a valid list index, whatever the caller passed.
        _page = Math.Clamp(page, 0, _pages.Count - 1);
        _host.Content = _pages[_page]();
        _back.IsVisible = _page > 0;
        _skip.IsVisible = _page < _pages.Count - 1;
        // With five pages, index 0 reads "Show me how", index 4 reads "Start", and 1 to 3 read
        // "Next"; Back shows from index 1 and Skip hides on index 4.
        _next.Content = _page == 0 ? "Show me how" : _page == _pages.Count - 1 ? "Start" : "Next";

        // Dots are rebuilt from scratch on each call, one per page, with only the dot at _page
        // filled red.
        _dots.Children.Clear();
        for (int i = 0; i < _pages.Count; i++)
            _dots.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = i == _page ? Red : CardBorder });
    }

    // Pages

    private Control WelcomePage() => Column(
        new Image { Source = AppAssets.Logo, Width = 120, Height = 107, Stretch = Avalonia.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center },
        Heading("Your DVDs, named for you."),
        Lead("If you've ever tried to rip a 500-DVD collection, you know the pain of every other tool out there: a pile of title_t00.mkv files, and hours spent working out which one is episode 7 and which is the blooper reel. DVD Tamer plays the disc's real menu, you click what you want, and the files arrive already named and filed for Plex."),
        Feature("It reads the menus for you", "While you look around, DVD Tamer quietly visits every menu screen and reads the buttons: episodes, extras, even hidden titles no button shows."),
        Feature("It knows the show", "It looks the show or movie up online and brings back the real episode titles, in the right order."),
        Feature("It files everything for Plex", "TV Shows/Show/Season 03/Show - s03e05 - Episode Name. Movies/Title (Year). Point Plex at it and you're done."));

    /// <summary>
    /// Static text only: three numbered steps followed by glossary rows for the queue's markers.
    /// </summary>
    private Control HowItWorksPage() => Column(
        Heading("Three steps. That's the whole app."),
        Step("1", "Open a disc", "Drop an ISO or a VIDEO_TS folder on the window. The disc's own menu starts playing. DVD Tamer does not remove DRM or copy protection."),
        Step("2", "Click what you want", "Click buttons right on the menu, like a remote. Each click queues what that button plays. Rather skip the menu? Press + next to any title in the \"Everything on this disc\" list (▶ previews it), including hidden titles no button reaches. Or press Queue Likely Items to take every episode, or the movie and its extras, at once."),
        Step("3", "Rip", "Pick lossless MKV or one of your HandBrake presets and press Rip. Files land in your Plex folders, named. Your library calls them something else (\"Films\", \"Television\")? Rename them when you pick a disc's destination."),
        new TextBlock { Text = "Good to know in the queue", Foreground = Brushes.White, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 10, 0, 0) },
        Glossary("?", Amber, "A name worth a glance: it came from menu text or disc order alone. Hover it to see why."),
        Glossary("Episode", Text, "Wrong episode? Pick the right one from the list; the ones after it follow along."),
        Glossary("↺", Text, "Undo your edit and go back to automatic naming."));

    /// <summary>
    /// The heading is docked to the top through Top, and the ScrollViewer, as the last child, fills
    /// what is left, so the cards scroll when an expander opens.
    /// </summary>
    private Control PowerUpsPageContent() => new DockPanel
    {
        Children =
        {
            Top(Column(Heading("Naming power-ups"), Lead("Show, movie and episode names are looked up for you, with nothing to set up. One free add-on makes menu reading even sharper."))),
            new ScrollViewer { Content = new StackPanel { Spacing = 12, Margin = new Thickness(0, 4, 12, 4), Children = { OcrCard(), TvCard(), MovieCard() } } },
        },
    };

    /// <summary>
    /// Builds its status text and import button fresh on each visit; the local Refresh re-reads the
    /// presets so the same controls can be updated after an import.
    /// </summary>
    private Control EncodingPage()
    {
        var status = new TextBlock { Foreground = Dim, TextWrapping = TextWrapping.Wrap };
        var import = new Button { Background = Red, Foreground = Brushes.White, Padding = new Thickness(14, 6) };
        void Refresh()
        {
            var imported = HandBrakePresets.LoadImported();
            var found = HandBrakePresets.FindAppPresetFile();
            import.Content = imported.Count > 0 ? "Import again" : found == null ? "Choose a HandBrake preset file..." : "Import my HandBrake presets";
            // For example, 12 imported with 3 marked IsUser gives "✓ 12 presets imported (3 of
            // your own)" in green; with none imported the text stays dim.
            status.Text = imported.Count > 0
                ? $"✓ {imported.Count} presets imported ({imported.Count(p => p.IsUser)} of your own). Pick one next to the Rip button."
                : found == null ? "HandBrake doesn't seem to be installed here (handbrake.fr). MKV and MP4 work without it." : "Found your HandBrake presets: " + found;
            status.Foreground = imported.Count > 0 ? Green : Dim;
        }
        import.Click += async (_, _) =>
        {
            // The preset file is looked up again at click time rather than reusing what Refresh
            // saw, so a HandBrake install since the page was built is picked up.
            var path = HandBrakePresets.FindAppPresetFile();
            if (path == null)
            {
                // HandBrake isn't installed here, but its preset file exists: hand-made, copied, or exported elsewhere.
                var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
                {
                    Title = "HandBrake preset file (.json)",
                    FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("HandBrake presets") { Patterns = new[] { "*.json" } } },
                });
                // A cancelled picker, or an item with no local file path, ends the click with
                // nothing imported and the status unchanged.
                if (files.Count == 0 || files[0].TryGetLocalPath() is not { } chosen)
                    return;
                path = chosen;
            }
            // Only the four listed exception types are caught and shown in amber; anything else
            // thrown by Import is not handled here.
            try
            {
                HandBrakePresets.Import(path);
                // Setting SettingsChanged here, outside SaveKeys, is what tells the caller that an
                // import changed the available presets.
                SettingsChanged = true;
                Refresh();
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException or System.IO.InvalidDataException)
            {
                status.Text = "Couldn't import: " + ex.Message;
                status.Foreground = Amber;
            }
        };
        // Fills in the button label and status once before the page is returned, so they show the
        // current state without a click.
        Refresh();
        return Column(
            Heading("Encode in the same run"),
            Lead("Keep the disc exactly as it is, or get small files that play everywhere. Your choice, right next to the Rip button."),
            Feature("MKV (lossless)", "Exactly what's on the disc: every audio track, subtitle and chapter."),
            Feature("Your HandBrake presets", "Use the presets you already trust. HandBrake reads the disc directly, so there's no temporary copy."),
            Feature("MP4 (built-in)", "A good all-round MP4 made with ffmpeg, captions included."),
            new StackPanel { Spacing = 8, Margin = new Thickness(0, 8, 0, 0), Children = { import, status } });
    }

    private Control ReadyPage()
    {
        // Saving first means the summary below, which reads SettingsService.Current, reflects keys
        // typed on the power-ups page, in their trimmed or null form.
        SaveKeys();
        var s = SettingsService.Current;
        // The out detail is discarded; only whether the saved endpoint and key make Azure usable
        // matters here.
        var active = new AzureOcrProvider(s.AzureEndpoint, s.AzureKey).IsAvailable(out _);
        var presets = HandBrakePresets.LoadImported().Count;
        return Column(
            Heading("You're set."),
            Lead("Here's what's naming your discs:"),
            Summary(true, "Menu reading", active ? "Azure AI Vision" : OcrProviders.LocalDescription ?? "not available (add Azure or install Tesseract)"),
            Summary(true, "TV episode names", MetadataProviders.HasTvdb ? "TheTVDB + TVmaze" : "TVmaze"),
            Summary(MovieSources != null, "Movie names", MovieSources ?? "from the disc only"),
            Summary(true, "Encoding", presets > 0 ? $"MKV, MP4 and {presets} HandBrake presets" : "MKV and MP4"),
            Lead("Drop an ISO on the window to start. You can come back here any time from Help > Getting started."));
    }

    // Optional power-ups: configured means IsAvailable(out _).

    private Control OcrCard()
    {
        // The pill and sentences below are worked out once, when the card is built, from the
        // current fields; typing does not update them until the page is shown again.
        var endpoint = Field("Endpoint", _azureEndpoint, secret: false, v => _azureEndpoint = v, "https://your-resource.cognitiveservices.azure.com/");
        var key = Field("Key", _azureKey, secret: true, v => _azureKey = v);
        var active = new AzureOcrProvider(_azureEndpoint, _azureKey).IsAvailable(out _);
        // Null when there is no local OCR engine; this picks the amber "Not set up" pill and the
        // fallback wording in the unlock text.
        var local = OcrProviders.Local?.Name;
        var now = active ? "Azure AI Vision" : OcrProviders.LocalDescription ?? "nothing yet";
        return PowerCard(
            title: "Menu reading",
            configured: active,
            pill: active ? ("✓ Azure", Green) : local == null ? ("○ Not set up", Amber) : ("✓ Active · upgrade available", Green),
            now: "Reading menus with " + now + ".",
            unlock: active
                ? "Stylized fonts, text over moving video, dim buttons: Azure reads them." + (local == null ? "" : " If Azure is ever unavailable, " + local + " OCR steps in.")
                : "Azure AI Vision reads what " + (local ?? "free") + " OCR misses: stylized logo fonts, text over moving video, dim buttons. More buttons read means more titles named before you click.",
            steps: new[]
            {
                "Sign in at portal.azure.com. A free account works; Microsoft asks for a card to verify you, the free tier isn't charged.",
                "Create a resource > \"Computer Vision\" > pricing tier Free F0 > Create.",
                "Open it > Keys and Endpoint. Copy KEY 1 and the Endpoint here.",
            },
            note: "Free tier: 5,000 reads a month. A disc usually needs a few dozen.",
            site: ("Open Azure portal", "https://portal.azure.com/#create/Microsoft.CognitiveServicesComputerVision"),
            fields: new Control[] { endpoint, key },
            test: async () =>
            {
                // Reads the fields when Test is clicked, so it checks what is typed now, even
                // though it has not been saved yet.
                return await new AzureOcrProvider(_azureEndpoint, _azureKey).TestConnectionAsync(default);
            });
    }

    private static Control TvCard()
    {
        // The TV card depends only on whether TheTVDB is available; TVmaze is named in both
        // variants.
        if (!MetadataProviders.HasTvdb)
            return InfoCard("TV shows", ("✓ TVmaze, built in", Green),
                "Episode titles come from TVmaze automatically.",
                "Nothing to set up.");
        return InfoCard("TV shows", ("✓ TheTVDB + TVmaze, built in", Green),
            "Episode titles come from TheTVDB, the source Plex uses for TV, so they match Plex's episode order. TVmaze backs it up.",
            "Nothing to set up.");
    }

    private static Control MovieCard()
    {
        var sources = MovieSources;
        // With no movie source the card goes amber and carries an empty note line.
        if (sources == null)
            return InfoCard("Movies", ("○ Named from the disc", Amber),
                "This build has no movie catalogue built in, so movies are named from the disc itself, without a year.",
                "");
        return InfoCard("Movies", ("✓ " + sources + ", built in", Green),
            "Every movie's real title and year are confirmed online, so Plex matches it on the first try.",
            "Nothing to set up.");
    }

    /// <summary>
    /// Maps the two catalogue flags to a label: both give "TMDb + TheTVDB", TMDb alone "TMDb",
    /// TheTVDB alone "TheTVDB", and neither null, which MovieCard and ReadyPage treat as disc-only
    /// naming.
    /// </summary>
    private static string? MovieSources => MetadataProviders.HasTmdb
        ? (MetadataProviders.HasTvdb ? "TMDb + TheTVDB" : "TMDb")
        : (MetadataProviders.HasTvdb ? "TheTVDB" : null);

    /// <summary>
    /// Same framed header and pill layout as PowerCard, but with no setup steps, fields or test
    /// button, for sources that need no configuration.
    /// </summary>
    private static Control InfoCard(string title, (string, IBrush) pill, string body, string note) => new Border
    {
        Background = Card,
        BorderBrush = CardBorder,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(16, 12),
        Child = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new DockPanel
                {
                    Children =
                    {
                        Docked(new TextBlock { Text = pill.Item1, Foreground = pill.Item2, FontSize = 12, VerticalAlignment = VerticalAlignment.Center }, Dock.Right),
                        new TextBlock { Text = title, Foreground = Brushes.White, FontSize = 17, FontWeight = FontWeight.SemiBold },
                    },
                },
                new TextBlock { Text = body, Foreground = Text, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = note, Foreground = Dim, TextWrapping = TextWrapping.Wrap },
            },
        },
    };

    /// <summary>
    /// Builds a card whose expander holds setup steps, input fields, a Test button and a result
    /// line; configured decides whether steps and the portal link appear and how the header reads.
    /// </summary>
    private Control PowerCard(string title, bool configured, (string Label, IBrush Color) pill, string now, string unlock, string[] steps, string note, (string Label, string Url) site, Control[] fields, Func<Task<(bool, string)>> test)
    {
        var result = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        var testButton = new Button { Content = "Test", Background = new SolidColorBrush(Color.Parse("#1B2A45")), Foreground = Brushes.White, Padding = new Thickness(14, 5) };
        // The button is disabled while the test runs so clicks cannot start overlapping tests;
        // finally re-enables it whether test returns or throws.
        testButton.Click += async (_, _) =>
        {
            result.Foreground = Dim;
            result.Text = "Testing...";
            testButton.IsEnabled = false;
            try
            {
                var (ok, message) = await test();
                result.Foreground = ok ? Green : Amber;
                // The check mark is prefixed only on success; the message is shown in either case,
                // green or amber.
                result.Text = (ok ? "✓ " : "") + message;
            }
            finally
            {
                testButton.IsEnabled = true;
            }
        };

        var setup = new StackPanel { Spacing = 8, Margin = new Thickness(0, 6, 0, 0) };
        // Numbered steps are shown only while not configured; the fields are always added so a
        // working key can still be changed.
        if (!configured)
        {
            for (int i = 0; i < steps.Length; i++)
                setup.Children.Add(new TextBlock { Text = $"{i + 1}.  {steps[i]}", Foreground = Text, TextWrapping = TextWrapping.Wrap });
            // Steps are numbered from 1 in the text, e.g. steps[0] shows as "1.  Sign in...".
            if (note != null)
                setup.Children.Add(new TextBlock { Text = note, Foreground = Dim, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        }
        foreach (var f in fields)
            setup.Children.Add(f);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { testButton } };
        // The portal link only appears before setup, beside the Test button.
        if (!configured)
            row.Children.Add(LinkButton(site.Label, site.Url));
        setup.Children.Add(row);
        setup.Children.Add(result);

        var expander = new Expander
        {
            Header = new TextBlock { Text = configured ? "Change or test key" : "Set it up", Foreground = configured ? Dim : Link },
            Content = setup,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Scrolling is queued at background priority so it runs after the expanded content is laid
        // out, bringing the whole form into view inside the page's ScrollViewer.
        expander.PropertyChanged += (_, e) =>
        {
            // Keep the open form in view.
            if (e.Property == Expander.IsExpandedProperty && expander.IsExpanded)
                Avalonia.Threading.Dispatcher.UIThread.Post(() => setup.BringIntoView(), Avalonia.Threading.DispatcherPriority.Background);
        };

        return new Border
        {
            Background = Card,
            BorderBrush = CardBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new DockPanel
                    {
                        Children =
                        {
                            Docked(new TextBlock { Text = pill.Label, Foreground = pill.Color, FontSize = 12, VerticalAlignment = VerticalAlignment.Center }, Dock.Right),
                            new TextBlock { Text = title, Foreground = Brushes.White, FontSize = 17, FontWeight = FontWeight.SemiBold },
                        },
                    },
                    new TextBlock { Text = now, Foreground = Dim, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = unlock, Foreground = Text, TextWrapping = TextWrapping.Wrap },
                    expander,
                },
            },
        };
    }

    /// <summary>
    /// Applies the edited endpoint and key to the stored settings, writing to disk only if one of
    /// them really changed.
    /// </summary>
    private void SaveKeys()
    {
        var s = SettingsService.Current;
        bool changed = false;
        void Apply(string value, string current, Action<string> assign)
        {
            // Blank or whitespace input becomes null and anything else is trimmed: "  abc "
            // against a stored "abc" counts as no change, and "" against a stored null also counts
            // as no change.
            var v = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (v == current)
                return;
            assign(v);
            changed = true;
        }
        Apply(_azureEndpoint, s.AzureEndpoint, v => s.AzureEndpoint = v);
        Apply(_azureKey, s.AzureKey, v => s.AzureKey = v);
        // Because values compared equal are skipped, the second call (Ready page, then Closing)
        // finds nothing new and saves at most once for the same edits.
        if (!changed)
            return;
        SettingsService.Save();
        // SettingsChanged is only ever set to true, never back to false, so one save anywhere in
        // the session is reported.
        SettingsChanged = true;
    }

    private static bool Has(string s) => !string.IsNullOrWhiteSpace(s);

    // Small builders

    private static StackPanel Column(params Control[] children)
    {
        // Fixed 14-pixel spacing between the blocks every page stacks.
        var panel = new StackPanel { Spacing = 14 };
        foreach (var c in children)
            panel.Children.Add(c);
        return panel;
    }

    /// <summary>
    /// Docks the control to the top and replaces any margin it had with a 10-pixel gap below it.
    /// </summary>
    private static Control Top(Control c)
    {
        DockPanel.SetDock(c, Dock.Top);
        c.Margin = new Thickness(0, 0, 0, 10);
        return c;
    }

    private static TextBlock Heading(string text) => new() { Text = text, Foreground = Brushes.White, FontSize = 28, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap };
    private static TextBlock Lead(string text) => new() { Text = text, Foreground = Text, FontSize = 15, TextWrapping = TextWrapping.Wrap, LineHeight = 22 };

    /// <summary>
    /// A 4-pixel red bar docked left beside the title and body, used for the feature lists.
    /// </summary>
    private static Control Feature(string title, string body) => new DockPanel
    {
        Children =
        {
            Docked(new Border { Width = 4, Background = Red, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 2, 12, 2) }, Dock.Left),
            new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock { Text = title, Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeight.SemiBold },
                    new TextBlock { Text = body, Foreground = Dim, TextWrapping = TextWrapping.Wrap },
                },
            },
        },
    };

    /// <summary>
    /// A 34-pixel square with a corner radius of 17 (half its size) renders as a circle holding the
    /// step number.
    /// </summary>
    private static Control Step(string number, string title, string body) => new DockPanel
    {
        Children =
        {
            Docked(new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(17),
                Background = Red,
                Margin = new Thickness(0, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock { Text = number, Foreground = Brushes.White, FontWeight = FontWeight.Bold, FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            }, Dock.Left),
            new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock { Text = title, Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeight.SemiBold },
                    new TextBlock { Text = body, Foreground = Dim, TextWrapping = TextWrapping.Wrap },
                },
            },
        },
    };

    /// <summary>
    /// The 70-pixel mark column keeps the glossary bodies lined up whatever the mark's length.
    /// </summary>
    private static Control Glossary(string mark, IBrush markColor, string body) => new DockPanel
    {
        Children =
        {
            Docked(new TextBlock { Text = mark, Foreground = markColor, FontWeight = FontWeight.Bold, Width = 70 }, Dock.Left),
            new TextBlock { Text = body, Foreground = Dim, TextWrapping = TextWrapping.Wrap },
        },
    };

    /// <summary>
    /// When on is false, the row shows a hollow amber mark and an amber description instead of a
    /// green check.
    /// </summary>
    private static Control Summary(bool on, string what, string how) => new DockPanel
    {
        Children =
        {
            Docked(new TextBlock { Text = on ? "✓" : "○", Foreground = on ? Green : Amber, FontWeight = FontWeight.Bold, Width = 24 }, Dock.Left),
            Docked(new TextBlock { Text = what, Foreground = Brushes.White, FontWeight = FontWeight.SemiBold, Width = 170 }, Dock.Left),
            new TextBlock { Text = how, Foreground = on ? Text : Amber, TextWrapping = TextWrapping.Wrap },
        },
    };

    /// <summary>
    /// Wraps a labelled TextBox; every text change passes the box's current text to changed, so the
    /// caller's copy always matches what is typed.
    /// </summary>
    private static Control Field(string label, string value, bool secret, Action<string> changed, string? placeholder = null)
    {
        // A null value is shown as an empty box; SaveKeys later treats blank and null alike.
        var box = new TextBox
        {
            Text = value ?? "",
            PlaceholderText = placeholder,
            Background = new SolidColorBrush(Color.Parse("#071226")),
            Foreground = new SolidColorBrush(Color.Parse("#E6E6E6")),
            BorderBrush = CardBorder,
        };
        if (secret)
            box.PasswordChar = '*';
        box.TextChanged += (_, _) => changed(box.Text);
        return new StackPanel
        {
            Spacing = 3,
            Children = { new TextBlock { Text = label, Foreground = Dim, FontSize = 12 }, box },
        };
    }

    private static Button LinkButton(string label, string url)
    {
        var b = new Button
        {
            Content = label + " ↗",
            Background = Brushes.Transparent,
            Foreground = Link,
            Padding = new Thickness(0, 5),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
        };
        b.Click += (_, _) =>
        {
            // UseShellExecute hands the URL to the system's default handler, which Process.Start
            // needs to open a link on .NET; any failure to launch is swallowed so the click does
            // nothing.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { /* no handler for links on this system */ }
        };
        return b;
    }

    /// <summary>
    /// Returns the same control with its type intact so docking can be set inline inside collection
    /// initializers.
    /// </summary>
    private static T Docked<T>(T c, Dock side) where T : Control
    {
        DockPanel.SetDock(c, side);
        return c;
    }
}
