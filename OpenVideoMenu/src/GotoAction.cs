namespace OpenVideoMenu;

/// <summary>Opens a menu, optionally on a given button and through a transition.</summary>
public sealed class GotoAction : MenuAction
{
    public override string Type => "goto";

    public string Menu { get; set; } = "";
    /// <summary>The button focused there, instead of the menu's default.</summary>
    public ButtonRef? Button { get; set; }
    /// <summary>A video played on the way.</summary>
    public string? Transition { get; set; }
    /// <summary>"push" (default) keeps the menu left in the history; "replace" does not.</summary>
    public string? History { get; set; }
}
