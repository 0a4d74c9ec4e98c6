namespace OpenVideoMenu;

/// <summary>The navigator's playback mode.</summary>
public enum NavMode { Idle, Menu, Playing, Fallback, Transition }
