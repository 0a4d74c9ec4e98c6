namespace OpenVideoMenu;

/// <summary>Runs a named action from <see cref="Manifest.Actions"/>.</summary>
public sealed class RunAction : MenuAction
{
    public override string Type => "run";

    /// <summary>The action's name.</summary>
    public string Action { get; set; } = "";
}
