namespace OpenVideoMenu.Dvd.Machine;

/// <summary>What pressing a menu button really does, once the VM has run its command.</summary>
public enum TargetKind
{
    /// <summary>The VM could not tell (the command's destination is unknown or it never settled).</summary>
    Unresolved,

    /// <summary>A title plays (see <see cref="ButtonTarget.Landing"/>).</summary>
    Title,

    /// <summary>Another menu shows (see <see cref="ButtonTarget.Menu"/>).</summary>
    Menu,

    /// <summary>The same menu stays, with a setting changed (audio, subtitles, a register).</summary>
    Setting,
}
