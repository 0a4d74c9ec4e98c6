using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using DVDTamer.Core.Ocr;
using DVDTamer.Core.Ripping;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace DVDTamer.Core.Naming;

/// <summary>The editable contract for one disc: what the queue is made of and what it will be
/// called. Built from the scan, refined by menu reading, re-evaluated every time the user
/// changes something — the view-model is a window onto this, never the other way round.</summary>
public sealed class DiscPlanner(DiscMap map, DiscIdentity identity)
{
    /// <summary>
    /// IsEpisodeLength counts both ends: 15 and 75 minutes are episode-length.
    /// </summary>
    public static readonly TimeSpan EpisodeMin = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan EpisodeMax = TimeSpan.FromMinutes(75);
    public static readonly TimeSpan TeaserMax = TimeSpan.FromMinutes(3);

    /// <summary>"01: 1.4 The Pilot", "#7 The Twenty-Five Year Itch" are menu-system chrome, not
    /// titles — a designer numbered their buttons.</summary>
    private static readonly Regex LeadingNoise = new(
        @"^\s*(?:play\s+)?(?:episode|ep\.?|chapter)?\s*#?\d{1,3}\s*[:.\-–)]\s*|^\s*play\s*:\s*",
        RegexOptions.IgnoreCase);

    /// <summary>"16 WHILE YOU'RE ASLEEP" — a designer numbered the episodes and the scene
    /// selections alike, so the button caption carries its own place on the page.</summary>
    private static readonly Regex BareNumber = new(@"^\s*\d{1,3}\s+(?=\p{L})", RegexOptions.IgnoreCase);

    /// <summary>The caption above the synopsis, when a button prints both: the caption always
    /// ends at a capital, the synopsis always runs on into lower case.</summary>
    private static readonly Regex CaptionBeforeDescription = new(@"^(?<caption>[^a-z]*[A-Z][^a-z]*?[A-Z0-9!?.'\)])\s+(?=[a-z])");

    /// <summary>"Play 5" — the navigation verb the designer put on every scene button.
    /// Only stripped when the rest is a caption.</summary>
    private static readonly Regex PlayWord = new(@"^\s*play\s+(?=\S)", RegexOptions.IgnoreCase);

    /// <summary>"Special Features", "Bonus Materials" — which box a page is listed under. Not a name.</summary>
    private static readonly Regex GenericSection = new(@"\b(special|bonus|dvd)\s+(features?|materials?|extras?)\b", RegexOptions.IgnoreCase);

    // --- identity state ---

    /// <summary>The title guessed from the disc's folder or volume label.</summary>
    public DiscIdentityGuesser.Guess FolderGuess { get; private set; } = null!;

    /// <summary>The title off the title screen, when one could be read.</summary>
    public DiscIdentityGuesser.Guess? ScreenGuess { get; private set; }

    /// <summary>
    /// Set whenever a screen guess brings a title: true when that title came off the root page.
    /// </summary>
    private bool _screenTitleFromRoot;

    /// <summary>The title the user set. Nothing the disc says overrides it, ever.</summary>
    public bool TitleLocked { get; set; }

    /// <summary>The episode the first is numbered as. Guessed from the disc number; the user's
    /// answer when they give one.</summary>
    public bool FirstEpisodeManual { get; set; }

    /// <summary>The season the user set; the disc's own guess no longer replaces it.</summary>
    public bool SeasonLocked { get; set; }

    /// <summary>
    /// Set by MatchEpisodeNames; ApplyNames trusts running-order catalogue titles more when it is
    /// true.
    /// </summary>
    private bool _inAiredOrder;

    private List<MetadataEpisode>? _season;
    private List<MetadataEpisode>? _specials;
    /// <summary>
    /// provider:id:season of the loaded season, so the same season is not fetched twice.
    /// </summary>
    private string? _seasonKey;
    /// <summary>
    /// provider:id of the loaded runtime.
    /// </summary>
    private string? _runtimeKey;

    /// <summary>One reading of the menu system — pages, buttons, landings and reach.</summary>
    public DiscMap Map { get; } = map;

    public DiscIdentity Identity { get; } = identity;

    /// <summary>Every catalogue hit the last lookup found, best first.</summary>
    public IReadOnlyList<MetadataCandidate> Candidates { get; private set; } = [];

    public static DiscPlanner Create(DiscMap map)
    {
        var folder = DiscIdentityGuesser.FromPath(map.Disc.SourcePath, map.Disc.VolumeLabel);
        var identity = new DiscIdentity
        {
            Title = folder.Title, Season = folder.Season, DiscNumber = folder.DiscNumber,
            Year = folder.Year, Source = folder.Source,
        };
        var planner = new DiscPlanner(map, identity) { FolderGuess = folder };
        // Kind is guessed after construction because GuessKind reads the map through the planner,
        // and before GuessFirstEpisode, which only counts for a TV show.
        identity.Kind = planner.GuessKind(folder);
        planner.GuessFirstEpisode();
        return planner;
    }

    /// <summary>"s01d02" means this disc starts after the episodes of disc one — as many as this
    /// disc holds.</summary>
    private void GuessFirstEpisode()
    {
        if (FirstEpisodeManual) return;
        // Assumes every earlier disc holds as many episodes as this one. Disc 3 with 4 episodes
        // starts at (3 - 1) × 4 + 1 = 9.
        Identity.FirstEpisode = Identity.Kind == DiscKind.TvShow && Identity.DiscNumber is > 1 && EpisodeOrder.Count > 0
            ? (Identity.DiscNumber.Value - 1) * EpisodeOrder.Count + 1
            : 1;
    }

    private readonly ConcurrentDictionary<string, MenuLabels> _labels = new();

    // Keyed by LayoutKey: a scout's read and the main read of the same page are two MenuNode
    // objects, but they share one layout.
    private readonly ConcurrentDictionary<string, LabelOrigin> _labelOrigin = new();
    /// <summary>
    /// Per-button origin, keyed by layout and button number, so a scout caption never replaces one
    /// read off the screen.
    /// </summary>
    private readonly ConcurrentDictionary<(string key, int number), LabelOrigin> _buttonOrigin = new();

    /// <summary>The main thread reading a page always owns it — the scout guess it supersedes
    /// is thrown away, not merged. A scout guess never overwrites a button read off the screen.</summary>
    public bool SetLabels(MenuNode menu, MenuLabels labels, LabelOrigin origin = LabelOrigin.Screen)
    {
        if (labels.Rejected) return false;
        // Another page's words read onto this one.
        if (ScreenOfAnotherMenu(menu, labels) is not null) return false;
        var key = menu.LayoutKey;
        _labels.TryGetValue(key, out var known);
        var merged = new MenuLabels();
        // A button counts as screen-read only while its origin entry says so. A button with no
        // entry never blocks a scout's caption.
        bool Screen(int n) => _buttonOrigin.TryGetValue((key, n), out var o) && o == LabelOrigin.Screen;
        if (known is not null)
            foreach (var (n, t) in known.ButtonText)
                if (origin == LabelOrigin.Screen || Screen(n)) merged.ButtonText[n] = t;
        foreach (var (n, t) in labels.ButtonText)
            if (origin != LabelOrigin.Scout || !Screen(n))
            {
                merged.ButtonText[n] = t;
                _buttonOrigin[(key, n)] = origin;
            }
        // Origin entries for buttons that dropped out of the merge are removed, so they cannot
        // block later scout reads.
        foreach (var k in _buttonOrigin.Keys.Where(k => k.key == key && !merged.ButtonText.ContainsKey(k.number)).ToList())
            _buttonOrigin.TryRemove(k, out _);
        var screenHeadings = _labelOrigin.TryGetValue(key, out var ko) && ko == LabelOrigin.Screen
                          && known?.Headings is { Count: > 0 };
        // Headings are replaced unless the new read has none, or it is a scout read over headings
        // already read off the screen.
        merged.Headings.AddRange(labels.Headings.Count <= 0 || (origin == LabelOrigin.Scout && screenHeadings)
            ? known?.Headings ?? [] : labels.Headings);
        _labels[key] = merged;
        // A scout read takes over the page's origin only when nothing screen-read is left on it,
        // so it never demotes a screen-read page.
        if (origin == LabelOrigin.Screen || (!screenHeadings && !merged.ButtonText.Keys.Any(Screen)))
            _labelOrigin[key] = origin;
        // The return value says whether the disc's identity changed. A read with no identity in
        // its headings changes nothing here.
        var fromScreen = DiscIdentityGuesser.FromScreen(labels.Headings);
        if (fromScreen is null) return false;
        // The root page's title belongs to the title screen; any other page's heading only
        // fills in what is still missing.
        bool atRoot = menu.LayoutKey == Map.StartMenu?.LayoutKey
                   || menu.MenuType is MenuType.Title or MenuType.Root;
        // The first screen guess, or a root page with a title, replaces the guess. Season and disc
        // number it lacks are carried over from before.
        if (ScreenGuess is null || (atRoot && !string.IsNullOrWhiteSpace(fromScreen.Title)))
        {
            // Remember whether the title came off the root page: ResolveIdentity only prefers
            // the screen's title over the folder's when it did.
            if (!string.IsNullOrWhiteSpace(fromScreen.Title)) _screenTitleFromRoot = atRoot;
            ScreenGuess = fromScreen with
            {
                Title = !string.IsNullOrWhiteSpace(fromScreen.Title) ? fromScreen.Title
                      : ScreenGuess?.Title ?? "",
                Season = fromScreen.Season ?? ScreenGuess?.Season,
                DiscNumber = fromScreen.DiscNumber ?? ScreenGuess?.DiscNumber,
            };
        }
        // The title screen stands by its own words; later pages only fill the gaps.
        else ScreenGuess = ScreenGuess with
        {
            Season = ScreenGuess.Season ?? fromScreen.Season,
            DiscNumber = ScreenGuess.DiscNumber ?? fromScreen.DiscNumber,
        };
        return ApplyScreenIdentity();
    }

    private bool ApplyScreenIdentity() => ResolveIdentity();

    private bool ResolveIdentity()
    {
        var before = (Identity.Title, Identity.Season, Identity.DiscNumber, Identity.Year, Identity.Kind);
        var screen = ScreenGuess; var folder = FolderGuess;
        // A user's title or a catalogue match decides the title, so the disc's own guesses leave
        // it alone.
        if (!TitleLocked && Match is null)
        {
            // The root page's title outranks the folder's — unless it is merely part of the
            // folder name, in which case the folder's fuller title wins.
            var preferScreen = _screenTitleFromRoot && !string.IsNullOrWhiteSpace(screen?.Title) && !PartOfFolderName(screen.Title);
            DiscIdentityGuesser.Guess? current = null;
            if (preferScreen) current = screen;
            else if (!string.IsNullOrWhiteSpace(folder?.Title)) current = folder;
            else if (!string.IsNullOrWhiteSpace(screen?.Title)) current = screen;
            // Source moves with the title only, so a guess that repeats the current title keeps
            // the source it has.
            if (current is not null && current.Title != Identity.Title)
            {
                Identity.Title = current.Title;
                Identity.Source = current.Source;
            }
        }
        if (!SeasonLocked)
        {
            var season = screen?.Season ?? folder?.Season;
            if (season is not null)
            {
                Identity.Season = season;
                // Any season found makes the disc a TV show, whatever GuessKind first said.
                Identity.Kind = DiscKind.TvShow;
            }
        }
        Identity.DiscNumber = screen?.DiscNumber ?? folder?.DiscNumber ?? Identity.DiscNumber;
        // Year is only filled when empty; a catalogue year set by ApplyMatchAsync is not replaced.
        Identity.Year ??= screen?.Year ?? folder?.Year;
        var changed = before != (Identity.Title, Identity.Season, Identity.DiscNumber, Identity.Year, Identity.Kind);
        // The first-episode guess depends on kind and disc number, so it is redone whenever either
        // may have moved.
        if (changed) GuessFirstEpisode();
        return changed;
    }

    /// <summary>Whether a title read off the screen is only a part of the folder's title.</summary>
    private bool PartOfFolderName(string screenTitle)
    {
        if (FolderGuess is not { Title: { Length: > 0 } folderTitle }) return false;
        var score = MetadataProviders.WordScore(screenTitle, folderTitle);
        // A score strictly between 0 and 1 means a partial overlap. Equal titles (1) or unrelated
        // ones (0) are not "part of" the folder name.
        return score > 0 && score < 1;
    }

    // --- bonus playlists ---

    /// <summary>Titles that are neither a duplicate of another nor junk.</summary>
    private IEnumerable<DvdTitleInfo> RealTitles =>
        Map.Titles.Where(t => t.DuplicateOf is null && t.JunkReason is null);

    /// <summary>Whether a running time is that of an episode.</summary>
    public static bool IsEpisodeLength(TimeSpan d) => d >= EpisodeMin && d <= EpisodeMax;

    /// <summary>"Play All": a title that is — or is very nearly — the sum of the episode-length
    /// titles beside it, within a minute or three percent.</summary>
    public bool IsPlayAll(DvdTitleInfo t)
    {
        if (t.Duration < TimeSpan.FromMinutes(30)) return false;
        var parts = RealTitles.Where(o => o.Ttn != t.Ttn && IsEpisodeLength(o.Duration)).ToList();
        if (parts.Count < 2) return false;
        var whole = parts.Aggregate(TimeSpan.Zero, (a, o) => a + o.Duration);
        // The margin is the larger of 60 s and 3%. Four 22-minute episodes make 88 min, 3% is 158
        // s, so a title within about 2.6 minutes of 88 counts.
        var margin = TimeSpan.FromSeconds(Math.Max(60, whole.TotalSeconds * .03));
        return (whole - t.Duration).Duration() <= margin
            || (parts.Count >= 3 && t.Duration > parts.Max(e => e.Duration) * 2.5 && t.Duration <= whole + margin);
    }

    /// <summary>The episodes inside one title: each chapter range between two targeted chapters
    /// becomes its own segment, when most of them are episode-length.</summary>
    public List<(int start, int? end, TimeSpan duration)> EpisodeSegments(DvdTitleInfo t)
    {
        var result = new List<(int start, int? end, TimeSpan duration)>();
        var landings = t.TargetedChapters.Where(c => c >= 1 && c <= t.ChapterCount).OrderBy(c => c).ToList();
        if (landings.Count < 2) return result;
        // Chapter 1 is added so the stretch before the first targeted chapter becomes a segment of
        // its own.
        if (landings[0] != 1) landings.Insert(0, 1);
        for (var i = 0; i < landings.Count; i++)
        {
            var start = landings[i];
            // The last segment has no end chapter and runs to the end of the title.
            int? end = i + 1 < landings.Count ? landings[i + 1] - 1 : null;
            var d = (end is { } e ? t.ChapterEnd(e) : t.Duration) - t.ChapterStart(start);
            result.Add((start, end, d));
        }
        // At least two segments, and 60% of them, must be episode-length; five segments need
        // three. Segments under 5 minutes are dropped only after that test.
        return result.Count(r => IsEpisodeLength(r.duration)) >= Math.Max(2, result.Count * .6)
            ? result.Where(r => r.duration >= TimeSpan.FromMinutes(5)).ToList() : [];
    }

    /// <summary>Guess what kind of disc it is, once, when it's read.</summary>
    private DiscKind GuessKind(DiscIdentityGuesser.Guess guess)
    {
        if (guess.Season is not null) return DiscKind.TvShow;
        if (Regex.IsMatch(Map.Disc.SourcePath, @"\b(episodes?|season|series)\b", RegexOptions.IgnoreCase))
            return DiscKind.TvShow;
        // Only titles the menus reach, openly or through hidden buttons, vote on the kind.
        var real = RealTitles.Where(t => t.Reach is Reachability.Lives or Reachability.Hidden).ToList();
        // A long title that is neither a Play All nor a run of episodes is a film.
        if (real.Any(t => t.Duration > EpisodeMax && !IsPlayAll(t) && EpisodeSegments(t).Count == 0))
            return DiscKind.Movie;
        if (real.Count(t => IsEpisodeLength(t.Duration)) >= 3)
            return DiscKind.TvShow;
        return real.Any(t => EpisodeSegments(t).Count >= 2) ? DiscKind.TvShow : DiscKind.Movie;
    }

    // --- planning ---

    /// <summary>The longest title on a movie disc, preferring one over 40 minutes and one the
    /// menus reach — but on a bonus disc nothing shorter.</summary>
    public DvdTitleInfo? MainFeature =>
        Identity.Kind != DiscKind.Movie ? null
        : LargestTitle(TimeSpan.FromMinutes(40)) ?? (IsBonusDisc ? null : LargestTitle(EpisodeMin));

    /// <summary>
    /// Only when the feature is under 80% of the catalogue runtime: a 95-minute feature of a
    /// 180-minute film (under 144) is given the disc number as its part.
    /// </summary>
    public int? FeaturePart => Identity.Kind == DiscKind.Movie && Identity.DiscNumber is { } n
        && CatalogueRuntime is { } runtime && MainFeature is { } m && m.Duration < runtime * .8
        ? n : null;

    /// <summary>
    /// Any disc numbered above 1 counts as a bonus disc, so MainFeature has no 15-minute fallback
    /// there.
    /// </summary>
    public bool IsBonusDisc =>
        Identity.DiscNumber is > 1 ||
        Regex.IsMatch(Map.Disc.SourcePath + " " + Identity.Title, @"(\b|_)(bonus|extras|special[\s_]features)(\b|_)", RegexOptions.IgnoreCase);

    public bool IsAlternateVersion(DvdTitleInfo t) => MainFeature is { } m && t.Ttn != m.Ttn
        && t.DuplicateOf is null && t.Duration >= TimeSpan.FromMinutes(40)
        && Math.Abs((t.Duration - m.Duration).TotalSeconds) <= m.Duration.TotalSeconds * .02;

    private static string VersionName(string? label) =>
        string.IsNullOrWhiteSpace(label) || IsNavigationLabel(label) ? "Alternate Version" : label.Trim();

    public IReadOnlyList<(int ttn, int start, int? end)> EpisodeOrder
    {
        get
        {
            if (_episodeOrder is not null) return _episodeOrder;
            var order = new List<(int, int, int?)>();
            void Add(int ttn, int s, int? e)
            { if (!order.Contains((ttn, s, e))) order.Add((ttn, s, e)); }
            foreach (var menu in Map.Menus)
                foreach (var button in menu.Buttons)
                {
                    if (button.Target.Kind != TargetKind.Title || button.Target.Landing is not { Ttn: not 0 } l) continue;
                    var title = Map.GetTitle(l.Ttn);
                    // A duplicate is redirected to its original, so buttons on either title give
                    // one entry.
                    if (title is { DuplicateOf: { } orig }) title = Map.GetTitle(orig);
                    if (title is not { DuplicateOf: null } || IsPlayAll(title)) continue;
                    var segments = EpisodeSegments(title);
                    if (segments.Count > 0)
                    {
                        // The segment containing the landing chapter; a landing at chapter 0
                        // counts as chapter 1.
                        var chosen = segments.LastOrDefault(s => s.start <= Math.Max(1, l.Chapter));
                        // Nothing matches when the segment before the landing chapter was dropped
                        // for being under 5 minutes; that button adds no episode.
                        if (chosen == default) continue;
                        Add(title.Ttn, chosen.start, chosen.end);
                    }
                    else if (IsEpisodeLength(title.Duration)) Add(title.Ttn, 1, null);
                }
            // Episode-length titles no button reached come after every button-reached one.
            foreach (var t in RealTitles.Where(t => IsEpisodeLength(t.Duration) && !IsPlayAll(t) && EpisodeSegments(t).Count == 0))
                Add(t.Ttn, 1, null);
            // Built once from the map alone, which GuessFirstEpisode already calls inside Create.
            return _episodeOrder = order;
        }
    }

    // Memoized: the result never changes once the disc is read.
    private List<(int ttn, int start, int? end)>? _episodeOrder;

    /// <summary>This page's read, as far as it's known.</summary>
    public MenuLabels? LabelsFor(MenuNode menu) => _labels.TryGetValue(menu.LayoutKey, out var l) ? l : null;

    /// <summary>Where the caption of this button came from; a button never read counts as a
    /// scout's.</summary>
    private LabelOrigin OriginOf(MenuNode menu, MenuButtonNode button) =>
        _buttonOrigin.GetValueOrDefault((menu.LayoutKey, button.Button.Number), LabelOrigin.Scout);

    /// <summary>Whether any reading has covered this page.</summary>
    public bool HasLabels(MenuNode menu) => _labels.ContainsKey(menu.LayoutKey);

    /// <summary>Whether this page's read came off its own screen, rather than off a scout's
    /// guess at what that screen would say.</summary>
    public bool HasScreenLabels(MenuNode menu) =>
        _labelOrigin.TryGetValue(menu.LayoutKey, out var o) && o == LabelOrigin.Screen;

    /// <summary>The other page on this disc whose words this reading is made of — at least 70%
    /// of the words are that page's, and 30 points more than this page's own.</summary>
    public MenuNode? ScreenOfAnotherMenu(MenuNode menu, MenuLabels read)
    {
        var words = Words(read);
        double Share(MenuLabels known)
        {
            var theirs = Words(known);
            // Share is the fraction of this reading's words found on the other page. 8 of 10 words
            // gives .8.
            return theirs.Count == 0 ? 0 : (double)words.Count(theirs.Contains) / words.Count;
        }
        // Fewer than three words cannot decide where a reading belongs.
        if (words.Count < 3) return null;
        var own = _labels.TryGetValue(menu.LayoutKey, out var ow) ? Share(ow) : 0;
        MenuNode? best = null; var top = 0.0;
        // Only pages with more captions than this reading count, and pages of the same layout or
        // button geometry are skipped, since their matching words are expected.
        foreach (var m in Map.Menus) if (m.LayoutKey != menu.LayoutKey && !SameButtons(m, menu)
            && _labels.TryGetValue(m.LayoutKey, out var l) && l.ButtonText.Count > read.ButtonText.Count)
            if (Share(l) is var share && share > top) (best, top) = (m, share);
        // Both limits must hold: .8 against another page with .4 on its own page passes; .8
        // against .6 does not.
        return top >= .7 && top - own >= .3 ? best : null;
    }

    /// <summary>
    /// Buttons are compared pairwise in list order, each corner within 8 pixels; a different button
    /// count never matches.
    /// </summary>
    public static bool SameButtons(MenuNode a, MenuNode b) => a.Buttons.Count == b.Buttons.Count
        && a.Buttons.Zip(b.Buttons).All(p => Math.Abs(p.First.Button.X0 - p.Second.Button.X0) <= 8
            && Math.Abs(p.First.Button.Y0 - p.Second.Button.Y0) <= 8
            && Math.Abs(p.First.Button.X1 - p.Second.Button.X1) <= 8
            && Math.Abs(p.First.Button.Y1 - p.Second.Button.Y1) <= 8);

    /// <summary>The words a reading is made of.</summary>
    private static HashSet<string> Words(MenuLabels labels) =>
        Words(labels.ButtonText.Values.Concat(labels.Headings.Select(h => h.Text)));

    /// <summary>The words of three letters or more in a list of labels, lower-cased. Letters
    /// rather than \w, so accented words count whole.</summary>
    public static HashSet<string> Words(IEnumerable<string> lines) =>
        lines.SelectMany(t => Regex.Matches(t.ToLowerInvariant(), @"\p{L}{3,}").Select(m => m.Value))
             .ToHashSet();

    /// <summary>A button caption with its numbering, navigation verb and synopsis taken off.
    /// Blank once it's only navigation furniture left.</summary>
    public static string CleanLabel(string? raw, MenuLabels? page = null)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var cleaned = TextTools.CollapseSpaces(raw);
        cleaned = LeadingNoise.Replace(cleaned, "");
        if (page is not null)
        {
            // A scene list numbers every button; one stray match in a page of captions is
            // someone's description.
            if (page.ButtonText.Values.Count(BareNumber.IsMatch) >= 2) cleaned = BareNumber.Replace(cleaned, "");
            if (page.ButtonText.Values.Count(t => PlayWord.IsMatch(t) && !IsNavigationLabel(t)) >= 2)
                cleaned = PlayWord.Replace(cleaned, "");
        }
        // A caption and its synopsis on one button: the caption ends where lower case begins.
        if (cleaned.Length > 70 && CaptionBeforeDescription.Match(cleaned) is { Success: true } cut
            && cut.Groups["caption"].Value.Count(char.IsLetter) >= 3)
            cleaned = cut.Groups["caption"].Value;
        cleaned = cleaned.Trim(' ', '-', '–', ':', '.', '"', '\'', '>', '<', '•', '*');
        return TextTools.SmartCase(cleaned);
    }

    private string? LabelFor(MenuNode menu, MenuButtonNode button)
    {
        if (LabelsFor(menu) is not { } page || page.For(button.Button.Number) is not { } raw) return null;
        var cleaned = CleanLabel(raw, page);
        // A caption of fewer than three letters, or only navigation, gives no label.
        return cleaned is { Length: > 0 } && cleaned.Count(char.IsLetter) >= 3 && !IsNavigationLabel(cleaned) ? cleaned : null;
    }

    /// <summary>The caption of the button that lands on this title at this chapter.</summary>
    public string? LabelForTitle(int ttn, int chapter = 1, bool wholeTitle = false) =>
        LabelInfoForTitle(ttn, chapter, wholeTitle)?.label;

    public (string label, LabelOrigin origin)? LabelInfoForTitle(int ttn, int chapter = 1, bool wholeTitle = false, bool sameVideo = true)
    {
        // Pages read off the screen are searched first, then pages with the most title buttons, so
        // the first hit is the best-read caption.
        var menus = Map.Menus.OrderByDescending(m => _labelOrigin.TryGetValue(m.LayoutKey, out var o) && o == LabelOrigin.Screen)
                            .ThenByDescending(m => m.Buttons.Count(b => b.Target.Kind == TargetKind.Title)).ToList();
        var titles = new HashSet<int> { ttn };
        var alternates = sameVideo ? SameVideoAs(ttn) : titles;
        (string, LabelOrigin)? Scan(bool skipChapterPages, HashSet<int> titles)
        {
            foreach (var menu in menus)
            {
                if (skipChapterPages && IsChapterPageFor(menu, ttn)) continue;
                foreach (var button in menu.Buttons)
                    if (button.Target.Landing is { } land && titles.Contains(land.Ttn)
                        && (land.Chapter == chapter || (chapter <= 1 && land.Chapter <= 1))
                        && LabelFor(menu, button) is { Length: > 0 } label && !IsNavigationLabel(label))
                        return (label, OriginOf(menu, button));
            }
            return null;
        }
        // The earliest chapter pressed on any page: the label nearest the title's start.
        (string, LabelOrigin)? FirstLandingButton(HashSet<int> titles)
        {
            (string label, LabelOrigin origin, int chapter)? best = null;
            foreach (var menu in menus)
            {
                if (IsChapterPageFor(menu, ttn)) continue;
                foreach (var button in menu.Buttons)
                    if (button.Target.Landing is { } land && titles.Contains(land.Ttn)
                        && (best is null || land.Chapter < best.Value.chapter)
                        && LabelFor(menu, button) is { Length: > 0 } label && !IsNavigationLabel(label))
                        best = (label, OriginOf(menu, button), land.Chapter);
            }
            return best is { } b ? (b.label, b.origin) : null;
        }
        // For a chapter, or a part of a title, only a button landing on that exact chapter names
        // it. Duplicates are tried after the title itself.
        if (!wholeTitle || chapter > 1) return Scan(false, titles) ?? Scan(false, alternates);
        var hit = Scan(true, titles);
        if (hit is not null) return hit;
        // Before any chapter button, the caption of the button that opens the title's chapter page
        // names the whole title.
        var chapterPage = ChapterPageOpener(ttn, menus);
        if (chapterPage is not null) return chapterPage;
        var generic = Scan(false, titles);
        if (generic is not null) return generic;
        var first = FirstLandingButton(titles);
        if (first is not null) return first;
        hit = Scan(true, alternates);
        return hit ?? Scan(false, alternates) ?? FirstLandingButton(alternates);
    }

    private PlexExtraType ExtraTypeFor(RipJob job)
    {
        // Anything reached only through hidden buttons is typed Other, whatever its name says.
        if (job.FromHiddenButton || ReachOf(job.DvdTitle) == Reachability.Hidden) return PlexExtraType.Other;
        if (ExtrasClassifier.TryClassify(job.ExtraName ?? job.SourceLabel) is { } type) return type;
        // The page the title sits on, and the button that opens that page, often say what it is.
        foreach (var text in PageTextsFor(job.DvdTitle))
            if (ExtrasClassifier.TryClassify(GenericSection.Replace(text, " ")) is { } fromPage) return fromPage;
        return ExtrasClassifier.ByDuration(job.Duration);
    }

    private IEnumerable<string> PageTextsFor(int ttn)
    {
        // Caption texts come first and the enumeration is lazy, so an opener's caption classifies
        // before any heading.
        var pages = Map.Menus.Where(m => m.Buttons.Any(b =>
            b.Target.Kind == TargetKind.Title && b.Target.Landing is { } l && l.Ttn == ttn)).ToList();
        var keys = pages.Select(p => p.LayoutKey).ToHashSet();
        foreach (var menu in Map.Menus)
            foreach (var button in menu.Buttons)
                if (button.Target.Kind == TargetKind.Menu && button.Target.Menu is { } d && keys.Contains(d.LayoutKey)
                    && !keys.Contains(menu.LayoutKey) && LabelFor(menu, button) is { } label)
                    yield return label;
        foreach (var page in pages)
            if (page.Buttons.Count(b => b.Target.Kind == TargetKind.Title) >= 2 && LabelsFor(page) is { } labels)
                foreach (var heading in labels.Headings)
                    yield return heading.Text;
    }

    /// <summary>Buttons that only navigate — "Play All", "Main Menu", "Back" — never name what
    /// they lead to.</summary>
    public static bool IsNavigationLabel(string label) =>
        Regex.IsMatch(label.Trim(),
            @"^(play|play\s+all|all|all\s+episodes|play\s+all\s+episodes|play\s+movie|play\s+feature|movie|resume|start|begin|main\s+menu|menu|back|return|next|previous|prev|more|episode\s+selections?|scene\s+selections?|chapters?|special\s+features|bonus(\s+features)?|extras|setup|set\s*up|languages?|audio(\s+setup)?|subtitles?)$",
            RegexOptions.IgnoreCase);

    private static bool IsChapterPageFor(MenuNode menu, int ttn)
    {
        // One title landed on at several chapters is a chapter-selection page for that title.
        var targets = menu.Buttons.Where(b => b.Target.Kind == TargetKind.Title && b.Target.Landing is not null)
            .Select(b => b.Target.Landing!).ToList();
        // Every title button must land on the same title, at two or more different chapters.
        return targets.Count >= 2 && targets.All(l => l.Ttn == ttn)
            && targets.Select(l => l.Chapter).Distinct().Count() >= 2;
    }

    private (string label, LabelOrigin origin)? ChapterPageOpener(int ttn, IReadOnlyList<MenuNode> menus)
    {
        var opens = menus.Where(m => IsChapterPageFor(m, ttn)).Select(m => m.LayoutKey).ToHashSet();
        if (opens.Count == 0) return null;
        foreach (var menu in menus)
            foreach (var button in menu.Buttons)
                if (button.Target.Kind == TargetKind.Menu && button.Target.Menu is { } d && opens.Contains(d.LayoutKey)
                    && !opens.Contains(menu.LayoutKey)
                    && LabelFor(menu, button) is { Length: > 0 } label && !IsNavigationLabel(label))
                    return (label, OriginOf(menu, button));
        return null;
    }

    /// <summary>What a title is called in lists: the film's name for the main feature, an
    /// episode's number and name on a show, the menu's caption otherwise.</summary>
    public string? DisplayNameForTitle(int ttn)
    {
        var label = LabelForTitle(ttn, wholeTitle: true);
        if (Identity.Kind != DiscKind.TvShow)
        {
            if (MainFeature is { } m && !string.IsNullOrWhiteSpace(Identity.Title))
            {
                var film = Identity.Title + (Identity.Year is { } y ? $" ({y})" : "");
                if (ttn == m.Ttn) return film;
                // An alternate version is named after its own buttons, without the feature's
                // duplicates; it falls back to the film's name.
                if (SameVideoAs(m.Ttn).Contains(ttn))
                    return LabelInfoForTitle(ttn, 1, true, false)?.label ?? film;
            }
            return label;
        }
        if (Map.GetTitle(ttn) is null) return label;
        var order = EpisodeOrder;
        var index = -1;
        for (var i = 0; i < order.Count; i++)
            if (order[i].ttn == ttn) { index = i; break; }
        if (index < 0) return label;
        var job = new RipJob { DvdTitle = ttn, StartChapter = order[index].start, EndChapter = order[index].end,
            Role = ContentRole.Episode, SourceLabel = label ?? "" };
        // ApplyNames on a one-job list: with no other jobs there are no queue anchors. It may also
        // set Identity.FirstEpisode and the aired-order flag through MatchEpisodeNames.
        ApplyNames([job]);
        if (job.Role == ContentRole.Extra) return job.ExtraName ?? label;
        // Season 2 episode 5 gives "s02e05", special 3 gives "s00e03". With no number the episode
        // shows as e00.
        var number = job.SpecialEpisode is { } so ? $"s00e{so:00}" : $"s{(job.Season ?? 1):00}e{(job.Episode ?? 0):00}";
        var name = job.EpisodeTitle ?? label;
        return string.IsNullOrWhiteSpace(name) ? number : number + " - " + name;
    }

    /// <summary>The name a title is listed under, and whether that name is only a placeholder
    /// the menus might still replace.</summary>
    public (string name, bool isTitle) TitleListName(int ttn)
    {
        var name = DisplayNameForTitle(ttn);
        if (name is { Length: > 0 }) return (name, false);
        var placeholder = PlaceholderName(ttn);
        // The second value is true only for the "Off-Menu Title N" and "Hidden Menu Title N"
        // placeholders. It is false for a name read off the menus and for a plain "Title N".
        return (placeholder, placeholder.StartsWith("Title ", StringComparison.Ordinal) is false);
    }

    /// <summary>The jobs one button starts: every episode for a show's Play All, the episode
    /// segment it lands in, or the whole title.</summary>
    public List<RipJob> ProposeForButton(MenuNode menu, MenuButtonNode button)
    {
        if (button.Target.Kind != TargetKind.Title || button.Target.Landing is not { Ttn: not 0 } landing) return [];
        var title = Map.GetTitle(landing.Ttn);
        if (title is null) return [];
        // A duplicate is redirected to its original, as in EpisodeOrder.
        if (title.DuplicateOf is { } orig && Map.GetTitle(orig) is { } original) title = original;
        var label = LabelFor(menu, button);
        var from = $"{menu.Name}, button {button.Button.Number}";
        if (Identity.Kind == DiscKind.TvShow && IsPlayAll(title))
            return EpisodesOnly.Select(e => NewJob(Map.GetTitle(e.ttn)!, e.start, e.end, null, from, button.IsHidden)).ToList();
        var segments = EpisodeSegments(title);
        if (segments.Count > 0)
        {
            var chosen = segments.LastOrDefault(s => s.start <= Math.Max(1, landing.Chapter));
            // Unlike EpisodeOrder, a landing before the first kept segment falls back to that
            // segment.
            if (chosen == default) chosen = segments[0];
            return [NewJob(title, chosen.start, chosen.end, label, from, button.IsHidden)];
        }
        return [NewJob(title, 1, null, label, from, button.IsHidden)];
    }

    public RipJob ProposeForTitle(DvdTitleInfo t, string pickedFrom = "All titles") =>
        NewJob(t, 1, null, LabelForTitle(t.Ttn, wholeTitle: true), pickedFrom, t.Reach == Reachability.Hidden);

    /// <summary>Every episode of a show, bonus playlists left out.</summary>
    public IEnumerable<RipJob> ProposeAllEpisodes()
    {
        if (Identity.Kind != DiscKind.TvShow) return [];
        return EpisodesOnly.Select(e => NewJob(Map.GetTitle(e.ttn)!, e.start, e.end, null, "All episodes", false));
    }

    /// <summary>Every title that is neither the feature nor an episode, from 15 seconds up.</summary>
    public IEnumerable<RipJob> ProposeAllExtras(bool includeUnreferenced = true)
    {
        var feature = MainFeature;
        var tv = Identity.Kind == DiscKind.TvShow;
        var episodeTitles = tv ? EpisodesOnly.Select(e => e.ttn).ToHashSet() : [];
        foreach (var t in RealTitles.OrderBy(t => t.Ttn))
        {
            if (t == feature || episodeTitles.Contains(t.Ttn)) continue;
            if (tv && IsPlayAll(t)) continue;
            if (t.Duration < TimeSpan.FromSeconds(15)) continue;
            // A short off-menu title only ever played by another title's commands.
            if (t.Reach == Reachability.OffMenu && t.Duration < TimeSpan.FromMinutes(2)
                && t.Sources.All(s => s.StartsWith("plays ", StringComparison.Ordinal)))
                continue;
            if (includeUnreferenced || t.Reach is not (Reachability.OffMenu or Reachability.Orphaned))
                yield return ProposeForTitle(t, "All extras");
        }
    }

    /// <summary>Auto-queue: everything identified and everything long enough to be something.</summary>
    public IEnumerable<RipJob> ProposeLikely()
    {
        if (Identity.Kind == DiscKind.TvShow) return ProposeAllEpisodes();
        var jobs = new List<RipJob>();
        if (MainFeature is { } m) jobs.Add(ProposeForTitle(m, "Main feature"));
        // Extras under 3 minutes are left for the user to add.
        jobs.AddRange(ProposeAllExtras().Where(j => j.Duration >= TeaserMax));
        return jobs;
    }


    private RipJob NewJob(DvdTitleInfo t, int start, int? end, string? label, string pickedFrom, bool hidden)
    {
        // The job's own end — a segment's, not necessarily the title's.
        var segEnd = end is { } e ? t.ChapterEnd(e) : t.Duration;
        var duration = segEnd - t.ChapterStart(start);
        var job = new RipJob
        {
            DvdTitle = t.Ttn, StartChapter = start,
            EndChapter = end is { } ce && ce < t.ChapterCount ? end : null,
            Duration = duration, TitleDuration = t.Duration, ChapterStarts = t.ChapterStarts,
            SourceLabel = label ?? LabelForTitle(t.Ttn, chapter: start, wholeTitle: start <= 1 && end is null) ?? "",
            PickedFrom = pickedFrom, FromHiddenButton = hidden,
        };
        // Chapter 0 with no end is stored as 1, so a whole title always has one form in
        // EpisodeOrder lookups.
        if (job.StartChapter <= 1 && job.EndChapter is null) job.StartChapter = 1;
        Classify(job, t);
        return job;
    }

    private void Classify(RipJob job, DvdTitleInfo t)
    {
        // Only an exact (title, start, end) entry in EpisodeOrder makes a job an episode.
        var episode = Identity.Kind == DiscKind.TvShow && EpisodeOrder.Contains((t.Ttn, job.StartChapter, job.EndChapter));
        if (Identity.Kind == DiscKind.Movie && MainFeature is { } m && m.Ttn == t.Ttn && job.IsWholeTitle)
        { job.Role = ContentRole.Movie; return; }
        // A whole-length alternate version of the film belongs with the film.
        if (Identity.Kind == DiscKind.Movie && job.IsWholeTitle && IsAlternateVersion(t))
        { job.Role = ContentRole.Movie; job.Version = VersionName(job.SourceLabel); return; }
        if (episode) { job.Role = ContentRole.Episode; job.EpisodeTitle = string.IsNullOrWhiteSpace(job.SourceLabel) ? null : job.SourceLabel; return; }
        job.Role = ContentRole.Extra;
        job.ExtraName = !string.IsNullOrWhiteSpace(job.SourceLabel) ? job.SourceLabel : PlaceholderName(t.Ttn, job.FromHiddenButton);
        job.ExtraType = ExtraTypeFor(job);
    }

    /// <summary>Names every job in the queue — episode numbers and titles, extras, film versions —
    /// and builds the library path each one is written to.</summary>
    public void ApplyNames(IList<RipJob> queue, LibraryNaming? naming = null)
    {
        var taken = new HashSet<int>();
        // The specials are found first and their numbers go into taken, which ApplySpecial shares
        // below, so a special's number is handed out once per pass.
        var special = FindSpecialsInEpisodeOrder(taken);
        var bonus = BonusPositions(special.Keys);
        var notEpisodes = special.Keys.Concat(bonus).ToHashSet();
        // Effective counts only real episodes: a position minus the specials and bonus playlists
        // before it. With a special at position 1 and a bonus playlist at 3, position 4 has
        // effective index 2.
        int Effective(int idx) => idx - notEpisodes.Count(k => k < idx);
        var names = MatchEpisodeNames(notEpisodes, Effective);
        // Episode numbers already on the queue anchor the numbering of the episodes after them.
        var menuNumbers = queue
            .Where(j => j.Episode is not null)
            .Select(j => (idx: IndexInEpisodeOrder(j), num: j.Episode!.Value))
            .Where(a => a.idx >= 0)
            .Select(a => (idx: Effective(a.idx), a.num))
            .OrderBy(a => a.idx)
            .ToList();
        foreach (var job in queue)
        {
            var info = job.NameManual ? null : LabelInfoForTitle(job.DvdTitle, job.StartChapter, job.IsWholeTitle);
            if (!job.NameManual) job.SourceLabel = info?.label ?? "";
            var source = info is { } read ? (read.origin == LabelOrigin.Screen ? NameSource.ScreenOcr : NameSource.ScoutOcr)
                : !string.IsNullOrWhiteSpace(job.SourceLabel) ? NameSource.ScoutOcr : NameSource.None;
            // A title promoted from the extras is re-decided on every pass.
            if (job.NamePromoted && !job.RoleManual && !job.EpisodeManual)
            {
                job.Role = ContentRole.Extra; job.NamePromoted = false; job.Episode = null;
                if (!job.NameManual) job.ExtraName = job.SourceLabel;
            }
            // Bonus demotion runs both ways: a job demoted once becomes an episode again as soon
            // as its position is no longer a bonus one.
            if (!job.RoleManual && !job.EpisodeManual && (job.Role == ContentRole.Episode || job.BonusDemoted))
            {
                var p = IndexInEpisodeOrder(job);
                var isBonus = p >= 0 && bonus.Contains(p);
                if (isBonus && job.Role == ContentRole.Episode)
                {
                    job.Role = ContentRole.Extra; job.BonusDemoted = true;
                    if (!job.NameManual) job.ExtraName = job.SourceLabel;
                    job.ExtraType = ExtraTypeFor(job);
                }
                else if (!isBonus && job.BonusDemoted) { job.Role = ContentRole.Episode; job.BonusDemoted = false; }
            }
            if (job.Role == ContentRole.Episode)
            {
                job.Season = Identity.Season;
                var position = IndexInEpisodeOrder(job);
                job.SpecialEpisode = null;
                // A position holding a special takes an s00 number and skips the regular
                // numbering. A number the user set wins over it.
                if (position >= 0 && !job.EpisodeManual && special.TryGetValue(position, out var found))
                {
                    job.SpecialEpisode = found.Number; job.Episode = null;
                    if (!job.NameManual) { job.EpisodeTitle = found.Name; job.NameSource = info?.origin == LabelOrigin.Scout ? NameSource.ScoutOcr : NameSource.MetadataMatched; }
                    else job.NameSource = NameSource.Manual;
                    job.RelativePath = PlexPathBuilder.Build(Identity, job, naming);
                    continue;
                }
                var idx = position >= 0 ? Effective(position) : -1;
                var matched = position >= 0 && names.ContainsKey(position);
                if (!job.EpisodeManual)
                {
                    // A name matched in the catalogue decides the number; otherwise the nearest
                    // numbered episode before this one, otherwise the running order.
                    var anchor = menuNumbers.LastOrDefault(a => a.idx < idx);
                    // Number order: a catalogue-matched name, then the nearest anchor before it
                    // plus the distance (anchor 7 at index 2 makes index 5 episode 10), then the
                    // job's own number when it is off the order, then FirstEpisode plus the index.
                    job.Episode = matched ? names[position].Number
                        : idx >= 0 && anchor != default ? anchor.num + (idx - anchor.idx)
                        : idx < 0 ? job.Episode ?? Identity.FirstEpisode
                        : Identity.FirstEpisode + idx;
                }
                if (job.NameManual) job.NameSource = NameSource.Manual;
                else if (_season is not null && job.Episode is { } n
                         && _season.FirstOrDefault(e => e.Number == n) is { Name.Length: > 0 } listed)
                {
                    job.EpisodeTitle = listed.Name;
                    // A catalogue title counts as certain only when the numbering was anchored by
                    // the user, by numbers already in the queue, or by matched names all on one
                    // offset.
                    var confident = job.EpisodeManual || FirstEpisodeManual || menuNumbers.Count > 0 || (names.Count > 0 && _inAiredOrder);
                    // If another position's matched name already claims this number, the
                    // running-order guess disagrees with the menus, so the title is only a guess.
                    if (!matched && names.Values.Any(e => e.Number == n)) confident = false;
                    job.NameSource = matched ? NameSource.MetadataMatched : confident ? NameSource.Metadata : NameSource.MetadataByOrder;
                }
                else
                {
                    job.EpisodeTitle = string.IsNullOrWhiteSpace(job.SourceLabel) ? null : job.SourceLabel;
                    job.NameSource = source;
                }
            }
            else if (job.Role == ContentRole.Extra)
            {
                if (job.NameManual) job.NameSource = NameSource.Manual;
                else if (info is { } ii) { job.ExtraName = ii.label; job.NameSource = source; }
                else { job.ExtraName = PlaceholderName(job.DvdTitle, job.FromHiddenButton); job.NameSource = NameSource.Placeholder; }
                // A long extra whose label names an episode of the season is that episode.
                if (!job.RoleManual)
                {
                    // Checked before ApplySpecial, so a long labelled extra becomes a season
                    // episode rather than a special when it matches both.
                    var hit = EpisodeNamed(job, queue);
                    if (hit is not null)
                    {
                        job.Role = ContentRole.Episode; job.NamePromoted = true;
                        job.Season = Identity.Season; job.Episode = hit.Number; job.SpecialEpisode = null;
                        if (!job.NameManual) { job.EpisodeTitle = hit.Name; job.NameSource = info?.origin == LabelOrigin.Scout ? NameSource.ScoutOcr : NameSource.MetadataMatched; }
                        else job.EpisodeTitle = job.ExtraName;
                        job.RelativePath = PlexPathBuilder.Build(Identity, job, naming);
                        continue;
                    }
                }
                if (!job.SpecialDeclined) job.ExtraType = ExtraTypeFor(job);
                ApplySpecial(job, taken, info?.origin);
            }
            // The feature film: a part number on a multi-disc film, a version for an alternate cut.
            else if (job.Role == ContentRole.Movie)
            {
                var isFeature = job.IsWholeTitle && MainFeature?.Ttn == job.DvdTitle;
                // Only the whole-title feature takes a part number; every other movie job has
                // none.
                job.Part = isFeature ? FeaturePart : null;
                if (job.NameManual) job.NameSource = NameSource.Manual;
                else if (job.IsWholeTitle && Map.GetTitle(job.DvdTitle) is { } title && IsAlternateVersion(title))
                { job.Version = VersionName(job.SourceLabel); job.NameSource = source; }
                else if (isFeature && job.Part is null && Identity.DiscNumber is { } disc && disc > 1)
                { job.Version = $"Disc {disc}"; job.NameSource = NameSource.Placeholder; }
                else if (isFeature) { job.Version = null; if (job.NameSource == NameSource.Placeholder) job.NameSource = NameSource.None; }
            }
            job.RelativePath = PlexPathBuilder.Build(Identity, job, naming);
        }
        // Paths are deduplicated only after every job has one, because two jobs can build the same
        // path.
        PlexPathBuilder.Deduplicate(queue);
    }

    private MetadataEpisode? EpisodeNamed(RipJob job, IList<RipJob> queue)
    {
        if (Identity.Kind != DiscKind.TvShow || _season is not { Count: > 0 } || job is not { IsWholeTitle: true, SpecialDeclined: false }) return null;
        var t = Map.GetTitle(job.DvdTitle);
        if (t is null || t.Duration <= EpisodeMax || IsPlayAll(t)) return null;
        // Numbers the rest of the queue already holds are not on offer.
        var standing = queue.Where(j => j != job && j.Episode is not null).Select(j => j.Episode!.Value).ToHashSet();
        return SpecialsMatcher.Match(job.ExtraName, _season, standing);
    }

    /// <summary>An extra whose name matches one of the show's specials is numbered as that special.</summary>
    private void ApplySpecial(RipJob job, HashSet<int> taken, LabelOrigin? origin)
    {
        job.SpecialEpisode = null;
        if (Identity.Kind != DiscKind.TvShow || job.SpecialDeclined || _specials is not { Count: > 0 }) return;
        if (SpecialsMatcher.Match(job.ExtraName, _specials, taken) is not { } hit) return;
        taken.Add(hit.Number);
        job.SpecialEpisode = hit.Number;
        if (!job.NameManual)
        {
            job.EpisodeTitle = hit.Name;
            job.NameSource = origin is LabelOrigin.Scout ? NameSource.ScoutOcr : NameSource.MetadataMatched;
        }
        else job.EpisodeTitle = job.ExtraName;
    }

    /// <summary>The catalogue's episodes of this season, or empty if none has been loaded.</summary>
    public IReadOnlyList<MetadataEpisode> SeasonEpisodes => _season ?? (IReadOnlyList<MetadataEpisode>)[];

    /// <summary>Positions in the episode order whose label names one of the show's specials
    /// rather than an episode of the season.</summary>
    private Dictionary<int, MetadataEpisode> FindSpecialsInEpisodeOrder(HashSet<int> taken)
    {
        var found = new Dictionary<int, MetadataEpisode>();
        if (Identity.Kind != DiscKind.TvShow || _specials is not { Count: > 0 }) return found;
        var order = EpisodeOrder;
        for (var i = 0; i < order.Count; i++)
        {
            var (ttn, start, end) = order[i];
            if (LabelInfoForTitle(ttn, start, start <= 1 && end is null) is not { } info) continue;
            // A label close to an episode of the season (.6 or more) is that episode, never a
            // special.
            if (_season is { Count: > 0 } && _season.Max(e => TextTools.Similarity(e.Name, info.label)) >= .6) continue;
            if (SpecialsMatcher.Match(info.label, _specials, taken) is { } hit)
            {
                taken.Add(hit.Number);
                found[i] = hit;
            }
        }
        return found;
    }

    /// <summary>EpisodeOrder positions of the bonus playlists riding along behind episode buttons.</summary>
    private HashSet<int> BonusPositions(IEnumerable<int> exclude)
    {
        var bonus = new HashSet<int>();
        if (Identity.Kind != DiscKind.TvShow || _season is not { Count: > 0 }) return bonus;
        var skip = exclude.ToHashSet();
        var order = EpisodeOrder;
        for (var i = 0; i < order.Count; i++)
        {
            var (ttn, start, end) = order[i];
            // Only whole titles can be bonus playlists; chapter segments never are.
            if (skip.Contains(i) || start > 1 || end is not null) continue;
            // Labelled, named like no episode of the season, and listed beside short clips.
            var same = SameVideo(ttn);
            var titles = same.Select(t => LabelForTitle(t, wholeTitle: true)).OfType<string>().ToList();
            // No season loaded means nothing is counted as bonus, so without a catalogue match
            // every position stays an episode.
            if (titles.Count > 0 && !titles.Any(l => _season.Max(e => SpecialsMatcher.Score(e.Name, l)) >= .5)
                && same.Any(OnFeaturesPage)) bonus.Add(i);
        }
        return bonus;
    }

    /// <summary>The pages whose reading can name this job — the main menu plus every title and
    /// root menu, the pages its buttons sit on, and the pages that open those.</summary>
    public HashSet<string> PagesThatName(RipJob job)
    {
        var pages = Map.Menus.Where(m => ReferenceEquals(m, Map.StartMenu) || m.MenuType is MenuType.Title or MenuType.Root)
                    .Select(m => m.LayoutKey).ToHashSet();
        if (Identity.Kind == DiscKind.TvShow)
        {
            pages.UnionWith(Map.Menus.Where(m => m.Buttons.Any(b => b.Target.Kind == TargetKind.Title)).Select(m => m.LayoutKey));
            return pages;
        }
        if (job.Role is ContentRole.Movie && job.Version is null && job.IsWholeTitle) return pages;
        var titles = SameVideoAs(job.DvdTitle);
        var menus = Map.Menus.Where(m => m.Buttons.Any(b =>
            b.Target.Landing is { } land && titles.Contains(land.Ttn) && (job.IsWholeTitle || land.Chapter == job.StartChapter))).ToList();
        // A whole title is named by the pages that show it whole, not by its chapter pages.
        if (job.IsWholeTitle && menus.Any(m => !IsChapterPageFor(m, job.DvdTitle))) menus.RemoveAll(m => IsChapterPageFor(m, job.DvdTitle));
        var keys = menus.Select(m => m.LayoutKey).ToHashSet();
        pages.UnionWith(keys);
        pages.UnionWith(Map.Menus.Where(m => m.Buttons.Any(b =>
            b.Target.Kind == TargetKind.Menu && b.Target.Menu is { } d && keys.Contains(d.LayoutKey))).Select(m => m.LayoutKey));
        return pages;
    }

    /// <summary>Titles sharing one video — this title and its duplicates.</summary>
    private List<int> SameVideo(int ttn) =>
        Map.Titles.Where(t => t.Ttn == ttn || t.DuplicateOf == ttn).Select(t => t.Ttn).ToList();

    /// <summary>Identical titles count as one video — a button pressed on any of them names the
    /// same scene.</summary>
    private HashSet<int> SameVideoAs(int ttn)
    {
        var original = Map.GetTitle(ttn)?.DuplicateOf ?? ttn;
        return Map.Titles.Where(t => t.Ttn == original || t.DuplicateOf == original).Select(t => t.Ttn)
                  .Append(ttn).ToHashSet();
    }

    /// <summary>The best way any equivalent title can be reached.</summary>
    public Reachability ReachOf(int ttn) =>
        SameVideoAs(ttn).Select(n => Map.GetTitle(n)?.Reach ?? Reachability.Orphaned)
                        .OrderBy(r => r switch { Reachability.Lives => 0, Reachability.Hidden => 1, Reachability.OffMenu => 2, _ => 3 })
                        .First();

    /// <summary>A title with no name anywhere: "Off-Menu Title N" when no menu reaches it,
    /// "Hidden Menu Title N" behind a hidden button or on pages that were all read without
    /// naming it, "Title N" otherwise. See <see cref="IsPlaceholderName"/>.</summary>
    public string PlaceholderName(int ttn, bool fromHiddenButton = false)
    {
        var reach = ReachOf(ttn);
        if (reach is Reachability.OffMenu or Reachability.Orphaned) return $"Off-Menu Title {ttn}";
        if (fromHiddenButton || reach is Reachability.Hidden) return $"Hidden Menu Title {ttn}";
        var same = SameVideoAs(ttn);
        var authored = Map.Menus.Where(m => m.Buttons.Any(b => b.Target.Kind == TargetKind.Title && b.Target.Landing is { } l && same.Contains(l.Ttn))).ToList();
        return authored.Count > 0 && authored.All(HasLabels) ? $"Hidden Menu Title {ttn}" : $"Title {ttn}";
    }

    /// <summary>Whether a name is one of the planner's own placeholders rather than the menus'.</summary>
    public static bool IsPlaceholderName(string? name) =>
        name is { } && System.Text.RegularExpressions.Regex.IsMatch(name,
            @"^(Hidden Menu Title|Off-Menu Title|Title) \d+$");

    /// <summary>
    /// Titles the menus reach openly sort ahead of longer hidden ones. On a disc above 1, unreached
    /// titles are left out.
    /// </summary>
    private DvdTitleInfo? LargestTitle(TimeSpan min) => RealTitles
        .Where(t => t.Duration >= min)
        .Where(t => !(Identity.DiscNumber > 1) || ReachOf(t.Ttn) is Reachability.Lives or Reachability.Hidden)
        .OrderByDescending(t => ReachOf(t.Ttn) == Reachability.Lives)
        .ThenByDescending(t => t.Duration).FirstOrDefault();

    /// <summary>Whether the title sits on a page beside short clips — a features page.</summary>
    private bool OnFeaturesPage(int ttn) => Map.Menus.Any(m =>
        m.Buttons.Any(b => b.Target.Kind == TargetKind.Title && b.Target.Landing is { } l && l.Ttn == ttn)
        && m.Buttons.Any(b => b.Target.Kind == TargetKind.Title && b.Target.Landing is { } l && l.Ttn != ttn
            && Map.GetTitle(l.Ttn) is { JunkReason: null } c
            && c.Duration >= TimeSpan.FromSeconds(15) && c.Duration < EpisodeMin));

    /// <summary>The episode order without the bonus playlists.</summary>
    private IEnumerable<(int ttn, int start, int? end)> EpisodesOnly
    {
        get
        {
            // A fresh taken set: specials are found only so their positions are not taken for
            // bonus ones. Specials themselves stay in the list.
            var specials = FindSpecialsInEpisodeOrder([]);
            var bonus = BonusPositions(specials.Keys);
            return EpisodeOrder.Where((_, i) => !bonus.Contains(i));
        }
    }

    /// <summary>Episode positions whose menu label matches an episode of the season. Labels read
    /// off the screen always count; the others only where they agree with the offset between
    /// episode number and position that the most labels share.</summary>
    private Dictionary<int, MetadataEpisode> MatchEpisodeNames(ISet<int>? skip = null, Func<int, int>? eff = null)
    {
        // Reset first, so any early return leaves the flag false.
        _inAiredOrder = false;
        eff ??= i => i;
        var names = new Dictionary<int, MetadataEpisode>();
        if (_season is null || _season.Count == 0 || Identity.Kind != DiscKind.TvShow) return names;
        var order = EpisodeOrder;
        var hits = new List<(int position, MetadataEpisode episode, bool screen)>();
        for (var i = 0; i < order.Count; i++)
        {
            if (skip is not null && skip.Contains(i)) continue;
            var (ttn, start, end) = order[i];
            if (LabelInfoForTitle(ttn, start, start <= 1 && end is null) is not { } info) continue;
            var best = _season.Select(e => (episode: e, score: TextTools.Similarity(e.Name, info.label)))
                              .OrderByDescending(x => x.score).First();
            if (best.score >= .6) hits.Add((i, best.episode, info.origin == LabelOrigin.Screen));
        }
        if (hits.Count == 0) return names;
        foreach (var hit in hits.Where(h => h.screen)) names[hit.position] = hit.episode;
        // Offset is episode number minus effective position, i.e. the number of the first episode.
        // Labels matching episodes 9 and 10 at positions 0 and 1 both give offset 9.
        var offsets = hits.GroupBy(h => h.episode.Number - eff(h.position))
            .Select(g => (offset: g.Key, screen: g.Count(h => h.screen), total: g.Count()))
            .OrderByDescending(g => g.screen).ThenByDescending(g => g.total).ToList();
        var chosen = offsets[0];
        // Without a screen-read hit, a single scout hit is too weak to set the offset, so only
        // screen names are kept. Here that means none.
        if (chosen.screen == 0 && chosen.total < 2) return names;
        foreach (var hit in hits.Where(h => !h.screen && h.episode.Number - eff(h.position) == chosen.offset))
            names.TryAdd(hit.position, hit.episode);
        // An offset of zero or below still gives episode 1 as the first.
        if (!FirstEpisodeManual) Identity.FirstEpisode = Math.Max(1, chosen.offset);
        // In aired order only when every kept name, screen-read ones included, agrees with the
        // chosen offset.
        _inAiredOrder = names.All(kv => kv.Value.Number - eff(kv.Key) == chosen.offset);
        return names;
    }

    /// <summary>
    /// Exact (title, start, end) match; -1 for a job that is not in the episode order.
    /// </summary>
    private int IndexInEpisodeOrder(RipJob job)
    {
        var order = EpisodeOrder;
        for (var i = 0; i < order.Count; i++)
            if (order[i].ttn == job.DvdTitle && order[i].start == job.StartChapter && order[i].end == job.EndChapter)
                return i;
        return -1;
    }

    public IReadOnlyList<MetadataEpisode> Specials => _specials ?? (IReadOnlyList<MetadataEpisode>)[];

    public MetadataHit? Match { get; private set; }

    /// <summary>The catalogue's own runtime for the matched film.</summary>
    public TimeSpan? CatalogueRuntime { get; set; }

    public bool MatchChosen { get; private set; }
    public MetadataHit? ChosenMatch { get; private set; }

    /// <summary>Pin the match to a hit the user picked; <see cref="RefreshMetadataAsync"/>
    /// respects it until the user picks again. Null means "none of these is mine".</summary>
    public void ChooseMatch(MetadataHit? hit)
    {
        MatchChosen = true;
        ChosenMatch = hit;
        if (hit is null)
        {
            Match = null;
            // Clearing the runtime key too makes the next chosen match fetch its runtime again.
            Identity.TvdbId = Identity.TmdbId = null; CatalogueRuntime = null; _runtimeKey = null;
            Identity.Source = "your choice: no catalogue entry";
            return;
        }
        // The user has chosen: a typed title must no longer stand in the way.
        TitleLocked = false;
        Identity.Kind = hit.Kind;
    }

    public void ClearMatchChoice()
    {
        MatchChosen = false;
        ChosenMatch = null;
        // With Match null, ResolveIdentity takes the title and its source from the disc's guesses
        // again; the kind and year the pick brought go back to the disc's own.
        Match = null;
        Identity.Kind = GuessKind(FolderGuess);
        Identity.Title = ""; Identity.Year = null;
        ResolveIdentity();
    }

    /// <summary>Search across every provider and merge the hits, keeping each title's best score.</summary>
    public static async Task<List<MetadataCandidate>> SearchAsync(IReadOnlyList<IMetadataProvider> providers,
        string query, DiscKind kind, int? year = null, CancellationToken ct = default)
    {
        var found = new Dictionary<(string provider, string id), MetadataCandidate>();
        foreach (var provider in providers)
            try
            {
                foreach (var (hit, score) in MetadataProviders.Scored(await provider.SearchAsync(query, kind, year, ct), query, year))
                    Keep(found, new(hit, score, "your search"));
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested) { }
        return Ranked(found);
    }

    private static void Keep(Dictionary<(string provider, string id), MetadataCandidate> found, MetadataCandidate c)
    {
        var key = (c.Hit.Provider, c.Hit.Id);
        // Hits are keyed by provider and id; repeated hits keep their best score.
        if (!found.TryGetValue(key, out var had) || c.Score > had.Score)
            found[key] = c;
    }

    private static List<MetadataCandidate> Ranked(Dictionary<(string provider, string id), MetadataCandidate> found) =>
        found.Values.OrderByDescending(c => c.Score).Take(40).ToList();

    /// <summary>Look the disc up: the user's own choice when there is one, otherwise the title
    /// screen's, the identity's and the folder's titles in turn, on each provider.</summary>
    public async Task<string> RefreshMetadataAsync(IReadOnlyList<IMetadataProvider> providers, CancellationToken ct = default)
    {
        if (providers.Count == 0) return "";
        if (MatchChosen)
        {
            var chosen = ChosenMatch;
            if (chosen is null) return "No catalogue entry (your choice).";
            // The chosen hit's provider is also looked up among those configured for its kind when
            // the list passed in lacks it.
            var owner = providers.FirstOrDefault(p => p.Name == chosen.Provider)
                        ?? MetadataProviders.Configured(chosen.Kind).FirstOrDefault(p => p.Name == chosen.Provider);
            if (owner is null) return chosen.Provider + " isn't available in this build.";
            return await ApplyMatchAsync(chosen, "your choice", owner, ct);
        }
        var candidates = new List<(string title, string source)>();
        void AddCandidate(string? title, string source)
        {
            // Titles differing only after normalising are searched once; the first source given
            // wins.
            if (!string.IsNullOrWhiteSpace(title) && candidates.All(c => TextTools.Normalize(c.title) != TextTools.Normalize(title)))
                candidates.Add((title, source));
        }
        if (TitleLocked) AddCandidate(Identity.Title, "your title");
        else
        {
            var screenTitle = ScreenGuess?.Title;
            // A screen title that is only part of the folder's is left out; the folder's fuller
            // title is searched instead.
            if (screenTitle is not null && !PartOfFolderName(screenTitle)) AddCandidate(screenTitle, "menu screen");
            if (!PartOfFolderName(Identity.Title)) AddCandidate(Identity.Title, Identity.Source);
            AddCandidate(FolderGuess?.Title, FolderGuess?.Source ?? "folder name");
        }
        if (candidates.Count == 0) return "Nothing to look up yet.";
        (MetadataHit hit, double score, string source, IMetadataProvider provider)? best = null;
        var found = new Dictionary<(string provider, string id), MetadataCandidate>();
        var errors = new List<string>();
        foreach (var provider in providers)
        {
            var failed = false;
            foreach (var (title, source) in candidates)
            {
                foreach (var query in MetadataProviders.Searches(title, 6))
                {
                    List<MetadataHit> hits;
                    try
                    {
                        hits = await provider.SearchAsync(query, Identity.Kind, Identity.Year, ct);
                    }
                    catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
                    {
                        errors.Add(provider.Name + ": " + e.Message);
                        failed = true;
                        // One failure stops this provider's remaining queries and candidates; the
                        // other providers still run.
                        break;
                    }
                    var scored = MetadataProviders.Scored(hits, title, Identity.Year).ToList();
                    foreach (var (hit, score) in scored) Keep(found, new(hit, score, source));
                    // A shortened query only counts where the hit still agrees with the full title.
                    if (query != title) scored.RemoveAll(x => !MetadataProviders.Corroborates(x.Item1.Name, title));
                    if (scored.Count == 0) continue;
                    var top = scored.MaxBy(x => x.Item2);
                    // A top score under .72 tries the next query. An accepted one stops this
                    // title's queries.
                    if (top.Item2 < .72) continue;
                    // Strictly greater: on a tie the earlier provider and candidate keep the
                    // match.
                    if (best is null || top.Item2 > best.Value.score) best = (top.Item1, top.Item2, source, provider);
                    break;
                }
                // A .97 hit ends this provider's search; a .9 hit, below, ends the search across
                // providers.
                if (failed || best is { score: >= .97 }) break;
            }
            if (best is { score: >= .9 }) break;
        }
        Candidates = Ranked(found);
        if (best is not { } pick)
        {
            Match = null;
            Identity.TvdbId = Identity.TmdbId = null; CatalogueRuntime = null; _runtimeKey = null;
            // Names the first candidate, i.e. the highest-ranked title searched.
            return $"No {(Identity.Kind == DiscKind.TvShow ? "show" : "movie")} named \"{candidates[0].title}\" on {string.Join(" or ", providers.Select(p => p.Name))}."
                 + (Candidates.Count > 0 ? " Pick one under \"Match\"." : "")
                 + (errors.Count > 0 ? " " + string.Join(" ", errors) : "");
        }
        return await ApplyMatchAsync(pick.hit, pick.source, pick.provider, ct);
    }

    private async Task<string> ApplyMatchAsync(MetadataHit hit, string source, IMetadataProvider provider, CancellationToken ct)
    {
        Match = hit;
        // A typed title stays; the catalogue still supplies ids, year and episodes.
        if (!TitleLocked) Identity.Title = hit.Name;
        if (hit.Year is { } year) Identity.Year = year;
        Identity.TmdbId = hit.Provider == "TMDb" && int.TryParse(hit.Id, out var tmdb) ? tmdb : null;
        Identity.TvdbId = hit.Provider == "TVDB" && int.TryParse(hit.Id, out var tvdb) ? tvdb : null;
        Identity.Source = TitleLocked && !MatchChosen ? "your title, " + provider.Name : source + ", " + provider.Name;
        if (Identity.Kind == DiscKind.Movie)
        {
            var runtimeKey = provider.Name + ":" + hit.Id;
            if (runtimeKey != _runtimeKey)
            {
                try
                {
                    CatalogueRuntime = await provider.GetRuntimeAsync(hit.Id, ct);
                    // The key is set only after success, so a failed runtime lookup is tried again
                    // on the next refresh.
                    _runtimeKey = runtimeKey;
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
                {
                    CatalogueRuntime = null;
                }
            }
        }
        else CatalogueRuntime = null;
        if (Identity.Kind == DiscKind.TvShow && Identity.Season is { } season)
        {
            var key = $"{provider.Name}:{hit.Id}:{season}";
            if (key != _seasonKey)
            {
                try
                {
                    _season = await provider.GetSeasonAsync(hit.Id, season, ct);
                    // The season key is set only on success, so a failed season load leaves the
                    // old list and is retried next time.
                    _seasonKey = key;
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
                {
                    return $"{hit.Name}: couldn't load season {season} from {provider.Name} ({e.Message}).";
                }
                try
                {
                    // When the disc is season 0 itself, no separate specials are loaded.
                    _specials = season == 0 ? [] : await provider.GetSeasonAsync(hit.Id, 0, ct);
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
                {
                    // A failed specials load leaves the season loaded and no specials; the key is
                    // already set, so it is not retried.
                    _specials = [];
                }
            }
            return $"{hit.Name} ({hit.Year}) season {season}: {_season?.Count ?? 0} episodes"
                 + (_specials is { Count: > 0 } specials ? $" and {specials.Count} specials" : "")
                 + " from " + provider.Name + ".";
        }
        return $"{hit.Name} ({hit.Year}) from {provider.Name}.";
    }
}
