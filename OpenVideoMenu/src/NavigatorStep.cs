namespace OpenVideoMenu;

/// <summary>
/// A player model's step, shaped like <see cref="Navigator.Step"/>, so a verifier can drive any
/// model through the same events.
/// </summary>
public delegate (NavState State, IReadOnlyList<Effect> Effects) NavigatorStep(Manifest manifest, NavState state,
    NavEvent navEvent);
