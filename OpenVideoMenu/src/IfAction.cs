namespace OpenVideoMenu;

/// <summary>Runs one of two actions by a condition.</summary>
public sealed class IfAction : MenuAction
{
    public override string Type => "if";

    public Test Test { get; set; } = null!;
    public MenuAction? Then { get; set; }
    public MenuAction? Else { get; set; }
}
