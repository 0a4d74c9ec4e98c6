namespace OpenVideoMenu;

/// <summary>Asks for a parental level and runs one of two actions by the answer.</summary>
public sealed class RequestParentalAction : MenuAction
{
    public override string Type => "requestParental";

    public int Level { get; set; }
    public MenuAction Then { get; set; } = null!;
    public MenuAction? Else { get; set; }
}
