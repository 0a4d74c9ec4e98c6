namespace OpenVideoMenu.Dvd.Machine;

/// <summary>What one VM step ends in.</summary>
public enum VmStepKind
{
    /// <summary>A place to play was landed on.</summary>
    Land,

    /// <summary>A cell that reaches a control (buttons) is to be rendered.</summary>
    Render,
}
