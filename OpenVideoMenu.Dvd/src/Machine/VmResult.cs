using System;
using System.Collections.Generic;
using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Machine;

/// <summary>Why the match-walk stopped.</summary>
public enum VmStopKind
{
    /// <summary>The walk stopped in a menu.</summary>
    Menu,

    /// <summary>A TT_SRPTI entry resolved to a title.</summary>
    Title,

    /// <summary>The title index is out of range.</summary>
    InvalidTitle,

    /// <summary>A command's destination could not be resolved (see the detail).</summary>
    Unresolved,

    /// <summary>The command-step budget ran out before the walk settled.</summary>
    StepLimit,

    /// <summary>The disc has no usable VMG navigation (no IFO / MAIN_TT).</summary>
    NoDisc,

    /// <summary>The command changed registers only and linked nowhere, so the menu stays (a setting).</summary>
    NoNavigation,
}

/// <summary>
/// The outcome of running the match-walk for one remote request.
/// </summary>
public sealed class VmResult
{
    public VmStopKind Kind { get; init; }

    /// <summary>
    /// The highlight-palette region that was live, if any.
    /// </summary>
    public HighlightInfo? Highlight { get; init; }

    public TitleLanding Landing { get; init; }

    /// <summary>
    /// ToString prints this only for non-Menu, non-Title kinds.
    /// </summary>
    public string? Detail { get; init; }

    public TimeSpan MenuVideoPlayed { get; init; }

    public bool OffersResume { get; init; }

    /// <summary>
    /// Menu results show the final state and Title results show the landing; every other kind shows
    /// the kind name, followed by the detail only when it is not null.
    /// </summary>
    public override string ToString() => Kind switch
    {
        VmStopKind.Menu => $"Menu {State}",
        VmStopKind.Title => $"{Landing}",
        _ => $"{Kind}{(Detail is null ? "" : ": " + Detail)}",
    };

    /// <summary>
    /// Defaults to a fresh state, so State is never null when a result omits it.
    /// </summary>
    public VmState State { get; init; } = new();

    /// <summary>
    /// These lists default to empty arrays rather than null, so callers can enumerate them without
    /// checks.
    /// </summary>
    public IReadOnlyList<MenuCellRef> LeadInCells { get; init; } = Array.Empty<MenuCellRef>();

    public IReadOnlyList<TitleLanding> TitlesPassed { get; init; } = Array.Empty<TitleLanding>();
}
