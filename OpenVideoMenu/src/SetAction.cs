namespace OpenVideoMenu;

/// <summary>Changes a variable, then runs what follows.</summary>
public sealed class SetAction : MenuAction
{
    public override string Type => "set";

    /// <summary>The variable: an author variable or a writable "@" register.</summary>
    public string Var { get; set; } = "";
    public Value? Value { get; set; }
    /// <summary>One of <see cref="PlayerState.SetOps"/>; "set" when null.</summary>
    public string? Op { get; set; }
    public MenuAction? Then { get; set; }
}
