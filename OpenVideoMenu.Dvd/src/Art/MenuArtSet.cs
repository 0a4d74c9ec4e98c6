namespace OpenVideoMenu.Dvd.Art;

/// <summary>The files made for one menu (paths relative to the bundle root), read by the manifest builder.</summary>
public sealed class MenuArtSet
{
    /// <summary>The still picture.</summary>
    public string? Image { get; set; }

    /// <summary>The motion clip.</summary>
    public string? Video { get; set; }

    /// <summary>The music of a still menu.</summary>
    public string? Audio { get; set; }

    /// <summary>Where the clip's looping part starts, in seconds; null loops the whole clip.</summary>
    public double? LoopStart { get; set; }

    /// <summary>When the buttons appear, in seconds; null from the start.</summary>
    public double? ButtonsAt { get; set; }

    /// <summary>The menu plays once and stays on its last picture instead of looping.</summary>
    public bool PlaysOnce { get; set; }

    /// <summary>Per button number: the selected and activated highlight images.</summary>
    public Dictionary<int, (string? Selected, string? Activated)> Buttons { get; } = [];

    /// <summary>The same for each timed button set, in the order of the menu's button windows.</summary>
    public List<Dictionary<int, (string?, string?)>> SetButtons { get; } = [];
}
