namespace OpenVideoMenu;

/// <summary>Ends the disc.</summary>
public sealed class ExitAction : MenuAction
{
    public override string Type => "exit";
}
