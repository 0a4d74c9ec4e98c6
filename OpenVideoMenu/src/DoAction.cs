namespace OpenVideoMenu;

/// <summary>Runs actions in a row until one navigates.</summary>
public sealed class DoAction : MenuAction
{
    public override string Type => "do";

    public List<MenuAction> Steps { get; set; } = [];
}
