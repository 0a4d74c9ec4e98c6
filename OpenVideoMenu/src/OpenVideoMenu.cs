#pragma warning disable SA1206, SA1649, SA1505
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>
/// A pending parental-level check: the action to run when it passes, the action to run otherwise.
/// </summary>
public sealed record ParentalRequest(int Level, MenuAction Then, MenuAction Else, bool PushHistory, bool Up, double? CueAt);

/// <summary>
/// A delayed navigation action and the time it is due.
/// </summary>
public sealed record NavTimerState(MenuAction Action, double? Ends);

/// <summary>
/// Everything a navigation consumer reads.
/// </summary>
public sealed record NavState
{
    public NavMode Mode { get; init; }

    /// <summary>
    /// null! only silences the nullable warning. A snapshot built without setting Menu holds null.
    /// </summary>
    public string Menu { get; init; } = null!;

    public string Focus { get; init; } = null!;

    public bool Intro { get; init; }

    /// <summary>
    /// Defaults to true unless set.
    /// </summary>
    public bool ButtonsReady { get; init; } = true;

    public (string To, string? Button)? TransitionTo { get; init; }

    /// <summary>
    /// The default is one shared empty array. A with-expression copies only the reference, and
    /// record equality compares lists by reference, not contents.
    /// </summary>
    public IReadOnlyList<MenuPosition> History { get; init; } = Array.Empty<MenuPosition>();

    public Playback Playing { get; init; }

    public OverlayFocus Overlay { get; init; }

    public int? ButtonSet { get; init; }

    public string FocusWanted { get; init; } = null!;

    public ChapterHold ChapterHeld { get; init; }

    public double? Now { get; init; }

    public IReadOnlyDictionary<string, double> Counters { get; init; } = null!;

    public NavTimerState NavTimer { get; init; } = null!;

    public ParentalRequest Parental { get; init; } = null!;

    public LastStop LastStop { get; init; }

    /// <summary>
    /// Each new snapshot gets its own empty dictionary, but a with-expression reuses the same
    /// reference.
    /// </summary>
    public IReadOnlyDictionary<string, Scalar> Vars { get; init; } = new Dictionary<string, Scalar>();

    public IReadOnlyDictionary<string, Scalar> Player { get; init; } = new Dictionary<string, Scalar>();

    public long Seed { get; init; } = 1;

    public int Seq { get; init; }
}
