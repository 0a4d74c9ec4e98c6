/*
 * Defines the navigation events as one abstract record with a nested sealed record for each kind,
 * so callers can switch on the concrete type, and every kind inherits the optional Time.
 */
using System.Collections.Generic;

namespace OpenVideoMenu;

public abstract record NavEvent {
    /// <summary>
    /// Init-only, so it is attached with an object initializer or a with-expression, e.g. new Ended
    /// { Time = 4.5 }; null means no time was given.
    /// </summary>
    public double? Time { get; init; }

    /// <summary>
    /// Every parameter has a default, so new Start() is valid: no player values, seed or session,
    /// and Resume false.
    /// </summary>
    public sealed record Start(
        IReadOnlyDictionary<string, Scalar>? Player = null, long? Seed = null,
        NavSession? Session = null, bool Resume = false) : NavEvent;
    public sealed record PlayerChanged(IReadOnlyDictionary<string, Scalar> Values) : NavEvent;
    public sealed record Press(Key Key, double? Position = null) : NavEvent;
    public sealed record Select(string Button) : NavEvent;
    public sealed record Activate(string Button) : NavEvent;
    public sealed record Ended() : NavEvent;
    public sealed record Stopped(double Position) : NavEvent;
    public sealed record ButtonsReady() : NavEvent;
    public sealed record TransitionEnded() : NavEvent;
    public sealed record Timeout(string Menu) : NavEvent;
    public sealed record Cue(string Id) : NavEvent;     // an anchor waypoint crossed
    public sealed record CueEnd(string Id) : NavEvent;  // its playback finished
    public sealed record ButtonSetChanged(int? Index) : NavEvent; // a {nav} swap ({replace} or {reset})
    public sealed record NavTimer(double? Position = null) : NavEvent; // the nav-idle clock fired
    public sealed record Parental(bool Granted) : NavEvent; // the viewer's age unlocked a locked row
}
