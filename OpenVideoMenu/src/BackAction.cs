namespace OpenVideoMenu;

/// <summary>Goes back to the previous menu in the history.</summary>
public sealed class BackAction : MenuAction
{
    public override string Type => "back";
}
