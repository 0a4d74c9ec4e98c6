namespace OpenVideoMenu;

/// <summary>Activates a button of the menu on screen, as if the viewer had.</summary>
public sealed class ActivateAction : MenuAction
{
    public override string Type => "activate";

    public string Button { get; set; } = "";
}
