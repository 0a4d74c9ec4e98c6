/*
 * Holds the settings for building a disc's manifest: descriptive metadata, callbacks that supply
 * headings, button labels, title roles and fallback groups, and switches for which passes and
 * optional features run. Every property is init-only, and Generator, Menus and Passes start from
 * non-null defaults.
 */
using OpenVideoMenu.Dvd.Machine;
using System;
using System.Collections.Generic;

namespace OpenVideoMenu.Dvd.Export;

public sealed class DvdManifestOptions
{
    public string? Title { get; init; }
    public int? Year { get; init; }
    public Dictionary<string, string>? Ids { get; init; }
    public int? Season { get; init; }
    public int? Volume { get; init; }
    // menu → heading
    public Func<MenuNode, string>? MenuHeading { get; init; }
    // the text a highlighted button takes
    public Func<MenuNode, int, string>? ButtonLabel { get; init; }
    public string Generator { get; init; } = "OpenVideoMenu.Dvd";
    // Match an action target to the disc's title role.
    public Func<string, MediaRole?>? RoleOf { get; init; }
    public bool Menus { get; init; } = true;
    public ManifestPasses Passes { get; init; } = ManifestPasses.All;
    public Func<System.Collections.Generic.List<FallbackGroup>>? Fallback { get; init; }
    public bool TrackChoices { get; init; }
    public bool Transitions { get; init; }
    public int? TitleButtonVobus { get; init; }
    public Action<string>? CompileTrace { get; init; }
}
