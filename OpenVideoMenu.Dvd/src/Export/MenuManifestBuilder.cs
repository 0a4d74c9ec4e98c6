using OpenVideoMenu.Dvd.Art;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Export;

/// <summary>
/// Builds the OpenVideoMenu manifest of a converted disc: runs the menu compiler over the mapped
/// menus, lays the compiled menus out with their buttons and art, adds the media, keys, named
/// actions and the fallback shelf, and tidies the actions with the chosen passes.
/// </summary>
public sealed class MenuManifestBuilder
{
    private readonly DvdDisc _disc;
    private readonly DiscMap _map;
    private readonly Dictionary<string, MediaEntry> _media;
    private readonly CellMediaIndex _cells;
    private readonly DvdManifestOptions _options;
    private readonly DvdWarnings _warnings = new();
    private DvdMenuCompiler? _compiler;

    /// <summary>A builder over the disc, its map and the media made from it; nothing is compiled until asked for.</summary>
    public MenuManifestBuilder(DvdDisc disc, DiscMap map, Dictionary<string, MediaEntry> media, CellMediaIndex cells,
        DvdManifestOptions options)
    {
        _disc = disc;
        _map = map;
        _media = media;
        _cells = cells;
        _options = options;
    }

    /// <summary>The menu compiler, run over the disc's mapped menus the first time it is asked for.</summary>
    public DvdMenuCompiler Compiler
    {
        get
        {
            if (_compiler is null)
            {
                _compiler = new DvdMenuCompiler(_disc, _cells, new DvdCompileOptions
                {
                    TrackChoices = _options.TrackChoices,
                    Transitions = _options.Transitions,
                    TitleButtonVobus = _options.TitleButtonVobus,
                    Trace = _options.CompileTrace,
                    // Read when a transition is met, so one set after the builder was made still counts.
                    Transition = cells => Transition?.Invoke(cells),
                });
                _compiler.Compile(Menus.Select(n => (KeyOf(n), n.Highlight)));
            }
            return _compiler;
        }
    }

    /// <summary>The menus that go into the manifest (none when menus are left out).</summary>
    public IEnumerable<MenuNode> Menus => _options.Menus ? _map.Menus : [];

    /// <summary>The art made for each menu, set before <see cref="Build"/>.</summary>
    public IDictionary<MenuNode, MenuArtSet> Art { get; } = new Dictionary<MenuNode, MenuArtSet>();

    /// <summary>Draws the highlight images of a title's button overlay: (title set, PGC, cell, highlight) to button images.</summary>
    public Func<int, int, int, HighlightInfo, Dictionary<int, (string?, string?)>>? OverlayArt { get; set; }

    /// <summary>Makes the clip played on the way from menu cells into a menu; null gives no transition.</summary>
    public Func<IReadOnlyList<MenuCellRef>, string?>? Transition { get; set; }

    /// <summary>What the build had to leave out.</summary>
    public IEnumerable<DvdWarning> Warnings => _warnings.Concat(_compiler?.Warnings ?? []);

    /// <summary>How many menu buttons lead to a title no media holds.</summary>
    public int UnrippedButtons => Menus.SelectMany(n => n.Buttons)
        .Count(b => !b.IsHidden && b.Target is { Kind: TargetKind.Title, Landing: { } l } && Compiler.MissingTitles.Contains(l.Ttn));

    /// <summary>Titles the compiled plays need that no media holds.</summary>
    public IReadOnlyCollection<int> MissingTitles => Compiler.MissingTitles;

    /// <summary>The manifest id of a mapped menu.</summary>
    public string IdOf(MenuNode menu) => KeyOf(menu).ToString();

    /// <summary>The mapped menu a menu's motion runs on into (the next cell of its PGC with its buttons in the same places).</summary>
    public MenuNode? LoopContinuation(MenuNode menu)
    {
        var pgc = _disc.GetPgc(menu.Domain, menu.Vtsn, menu.Pgcn, menu.MenuUnit);
        if (pgc is null || menu.Cell >= pgc.Cells.Count || pgc.Cells[menu.Cell - 1].StillTime == 255) return null;
        return _map.Menus.FirstOrDefault(n => n.Domain == menu.Domain && n.Vtsn == menu.Vtsn && n.Pgcn == menu.Pgcn
            && n.MenuUnit == menu.MenuUnit && n.Cell == menu.Cell + 1
            && n.Highlight.Buttons.Select(b => (b.X0, b.Y0, b.X1, b.Y1))
                .SequenceEqual(menu.Highlight.Buttons.Select(b => (b.X0, b.Y0, b.X1, b.Y1))));
    }

    /// <summary>The highlight levels of a menu cell whose buttons differ from its still, in time order; null when there are none.</summary>
    public IReadOnlyList<HighlightInfo>? ButtonSetHighlights(MenuNode menu)
    {
        var levels = DvdMenuCompiler.WindowLevels(menu.Highlight,
            _disc.MenuCellHighlights(menu.Domain, menu.Vtsn, menu.Pgcn, menu.Cell, menu.MenuUnit));
        return levels.Count > 0 ? levels : null;
    }

    private MenuCellKey KeyOf(MenuNode n)
    {
        var unit = n.MenuUnit >= 0 ? n.MenuUnit : Math.Max(0, _disc.DefaultMenuUnit(n.Domain, n.Vtsn));
        return new MenuCellKey(n.Domain, n.Domain == DvdDomain.VmgMenu ? 0 : n.Vtsn, n.Pgcn, n.Cell, unit);
    }

    /// <summary>Builds the manifest (compiling the menus first when that hasn't happened).</summary>
    public Manifest Build()
    {
        var compiler = Compiler;
        var nodes = new Dictionary<MenuCellKey, MenuNode>();
        foreach (var n in Menus) nodes.TryAdd(KeyOf(n), n);

        var manifest = new Manifest
        {
            Title = new Title
            {
                Name = _options.Title ?? _disc.VolumeLabel ?? Path.GetFileName(_disc.SourcePath.TrimEnd('/', '\\')),
                Year = _options.Year,
                Season = _options.Season,
                Volume = _options.Volume,
                Ids = _options.Ids is { Count: > 0 } ids ? new(ids) : null,
            },
            Source = new Source { Kind = "dvd", Generator = _options.Generator },
        };
        foreach (var (id, entry) in _media)
        {
            if (_options.RoleOf?.Invoke(id) is { } role) entry.Kind = role.ToString().ToLowerInvariant();
            manifest.Media[id] = entry;
        }
        foreach (var (id, entry) in _cells.Composites) manifest.Media.TryAdd(id, entry);

        // Holds, overlays and prohibited-operation windows that sit on a media's own clock.
        foreach (var (id, cues) in compiler.MediaCues)
        {
            if (!manifest.Media.TryGetValue(id, out var entry)) continue;
            if (cues.Holds.Count > 0) entry.Holds = [.. cues.Holds.Values];
            if (cues.Overlays.Count > 0) entry.Cues = [.. (entry.Cues ?? []), .. cues.Overlays.Values];
            if (cues.Windows.Count > 0) entry.ProhibitsAt = [.. cues.Windows.Values];
        }

        if (_options.Menus && compiler.Menus.Count > 0)
        {
            manifest.Menus = [];
            foreach (var compiled in compiler.Menus.Values)
            {
                nodes.TryGetValue(compiled.Key, out var node);
                manifest.Menus[compiled.Id] = MenuOf(compiled, node, node is null ? null : Art.TryGetValue(node, out var a) ? a : null);
            }
            var start = _map.StartMenu is { } sm && manifest.Menus.ContainsKey(IdOf(sm)) ? IdOf(sm)
                : compiler.Menus.Values.FirstOrDefault(m => m.Key.Domain == DvdDomain.VmgMenu && m.MenuType == MenuType.Title)?.Id
                  ?? compiler.Menus.Values.First().Id;
            manifest.RootMenu = start;
            manifest.FirstPlay = compiler.FirstPlay ?? new GotoAction { Menu = start };
            manifest.Keys = compiler.ManifestKeys;
            // A disc's jump out of a playing title replaces it (its resume point is saved explicitly).
            manifest.CuePlayback = "replace";
        }

        if (_options.Menus)
        {
            manifest.Actions = new(compiler.Actions);
            // _none is the no-op's target, which the tidying passes may leave anywhere.
            var vars = compiler.Vars.Append("_none").Distinct().Where(v => !v.StartsWith('@')).OrderBy(v => v, StringComparer.Ordinal).ToList();
            if (vars.Count > 0) manifest.Vars = vars.ToDictionary(v => v, _ => (Scalar)0);
            var counters = compiler.Counters.Where(vars.Contains).OrderBy(c => c, StringComparer.Ordinal).ToList();
            if (counters.Count > 0) manifest.Counters = counters;
            compiler.FillResumeItems(() => ActionTidy.AllActions(manifest), manifest.Media);
        }
        foreach (var loss in compiler.ResumeLosses)
            _warnings.Add(DvdWarningCode.ManifestWarning, loss.Where);

        manifest.Fallback = _options.Fallback?.Invoke() ?? DefaultFallback(manifest);
        return Tidy(manifest);
    }

    /// <summary>Runs the chosen tidying passes.</summary>
    private Manifest Tidy(Manifest manifest)
    {
        var passes = _options.Passes;
        if (passes.HasFlag(ManifestPasses.HighlightIds)) ActionTidy.TrackHighlightId(manifest);
        if (passes.HasFlag(ManifestPasses.HoistToMedia)) ActionTidy.HoistToMedia(manifest);
        if (passes.HasFlag(ManifestPasses.DropUnreadSets)) ActionTidy.DropUnreadSets(manifest);
        if (passes.HasFlag(ManifestPasses.MergeIdentical)) manifest = ActionTidy.MergeIdenticalActions(manifest);
        if (passes.HasFlag(ManifestPasses.Share)) manifest = ActionShare.Compact(manifest);
        if (passes.HasFlag(ManifestPasses.LimitDepth) && ActionTidy.LimitDepth(manifest) is > 0 and var cut)
            _warnings.Add(DvdWarningCode.ManifestWarning, $"{cut} action branches nest too deep for the menu file and were cut.");
        if (manifest.Actions is { Count: 0 }) manifest.Actions = null;
        // The level the menus need, so a player that can't run them shows the fallback shelf.
        using (var json = System.Text.Json.JsonSerializer.SerializeToDocument(manifest, DvdMenuCompiler.DeepJson))
            manifest.Level = Levels.Used(json.RootElement);
        return manifest;
    }

    /// <summary>One shelf of every media with a file of its own, in title order.</summary>
    private static List<FallbackGroup> DefaultFallback(Manifest manifest) =>
    [
        new FallbackGroup
        {
            Label = "Titles",
            Items = [.. manifest.Media.Where(m => m.Value.Ref is not null)
                .Select(m => new FallbackItem { Label = m.Value.Label ?? m.Key, Action = new PlayAction { Media = m.Key } })],
        },
    ];

    /// <summary>A compiled menu laid out as a manifest menu: canvas, background art, buttons with their images and links, timeout, keys.</summary>
    private Menu MenuOf(CompiledMenu compiled, MenuNode? node, MenuArtSet? art)
    {
        var video = compiled.Video;
        var menu = new Menu
        {
            Canvas = new Canvas { Width = video.Width, Height = video.Height, Aspect = new Aspect(video.IsWide ? "16:9" : "4:3") },
            Label = node is null ? null : _options.MenuHeading?.Invoke(node),
            Buttons = ButtonsOf(compiled.Highlight.Buttons, compiled.Buttons, node, art?.Buttons),
            Back = compiled.GoUp,
            Keys = Compiler.KeysFor(compiled.Key.Domain, compiled.Key.Vtsn),
            Prohibits = DvdMenuCompiler.Prohibits(_disc.GetPgc(compiled.Key.Domain, compiled.Key.Vtsn, compiled.Key.Pgcn, compiled.Key.Unit)?.ProhibitedUserOps ?? 0),
        };
        if (art is { Image: not null } or { Video: not null } or { Audio: not null })
            menu.Background = new Background
            {
                Image = art!.Image,
                Video = art.Video is { } v ? new LoopingMedia { Src = v, LoopStart = art.LoopStart, Loop = art.PlaysOnce ? false : null } : null,
                Audio = art.Audio is { } a ? new LoopingMedia { Src = a, Loop = art.PlaysOnce ? false : null } : null,
            };
        else
            menu.Background = new Background { Color = "#000000" };
        if (art?.ButtonsAt is { } at) menu.ButtonsAt = at;
        var first = compiled.Highlight.ForcedSelect > 0 ? compiled.Highlight.ForcedSelect : node?.InitialButton ?? 0;
        if (menu.Buttons.Any(b => b.Id == $"b{first}")) menu.DefaultButton = $"b{first}";
        if (compiled.Timeout is { } timeout)
            menu.Timeout = new MenuTimeout { After = compiled.TimeoutAfter, Action = timeout };
        if (compiled.Windows.Count > 0)
        {
            menu.ButtonSets = [];
            for (var i = 0; i < compiled.Windows.Count; i++)
            {
                var w = compiled.Windows[i];
                var setArt = art is not null && i < art.SetButtons.Count ? art.SetButtons[i] : null;
                menu.ButtonSets.Add(new ButtonSet
                {
                    From = w.From,
                    To = w.To,
                    Buttons = ButtonsOf(w.Highlight.Buttons, w.Buttons, node, setArt),
                    DefaultButton = w.Highlight.ForcedSelect > 0 && w.Buttons.ContainsKey(w.Highlight.ForcedSelect) ? $"b{w.Highlight.ForcedSelect}" : null,
                });
            }
        }
        return menu;
    }

    private List<Button> ButtonsOf(IReadOnlyList<DvdButton> buttons, Dictionary<int, MenuAction> actions, MenuNode? node,
        Dictionary<int, (string? Selected, string? Activated)>? art)
    {
        var shown = buttons.Where(b => actions.ContainsKey(b.Number)).ToList();
        var ids = shown.Select(b => b.Number).ToHashSet();
        string? Link(int n) => ids.Contains(n) ? $"b{n}" : null;
        var list = new List<Button>();
        foreach (var b in shown)
        {
            var button = new Button
            {
                Id = $"b{b.Number}",
                Rect = new Rect(b.X0, b.Y0, b.Width, b.Height),
                Label = node is null ? null : _options.ButtonLabel?.Invoke(node, b.Number),
                Action = actions[b.Number],
                AutoAction = b.AutoAction ? true : null,
            };
            var nav = new ButtonNav { Up = Link(b.Up), Down = Link(b.Down), Left = Link(b.Left), Right = Link(b.Right) };
            if ((nav.Up ?? nav.Down ?? nav.Left ?? nav.Right) is not null) button.Nav = nav;
            if (art is not null && art.TryGetValue(b.Number, out var images))
            {
                button.States = [];
                if (images.Selected is { } s) button.States["selected"] = new ButtonState { Image = s };
                if (images.Activated is { } a) button.States["activated"] = new ButtonState { Image = a };
                if (button.States.Count == 0) button.States = null;
            }
            list.Add(button);
        }
        return list;
    }
}
