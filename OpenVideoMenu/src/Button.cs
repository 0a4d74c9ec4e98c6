using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>A button on a menu or overlay: where it is, how it looks, where the arrows lead and what it does.</summary>
public sealed class Button
{
    /// <summary>The id links, defaults and <c>@focus</c> name it by.</summary>
    public string Id { get; set; } = "";

    /// <summary>Where it sits on the canvas.</summary>
    public Rect Rect { get; set; }

    /// <summary>Its text, for players that draw it and for lists.</summary>
    public string? Label { get; set; }

    /// <summary>What a screen reader says for it, when the label is not enough.</summary>
    public string? A11yLabel { get; set; }

    /// <summary>Whether the player draws the label itself.</summary>
    public bool? ShowLabel { get; set; }

    /// <summary>How it looks when normal, selected and activated.</summary>
    public Dictionary<string, ButtonState>? States { get; set; }

    /// <summary>The buttons the arrow keys lead to.</summary>
    public ButtonNav? Nav { get; set; }

    /// <summary>Whether focusing it already activates it.</summary>
    public bool? AutoAction { get; set; }

    /// <summary>What activating it does.</summary>
    public MenuAction Action { get; set; } = null!;

    /// <summary>Where it sits when the picture is shown letterboxed or pan-and-scan.</summary>
    public AltRects? AltRects { get; set; }

    /// <summary>Unknown and <c>x-</c> members, written back unchanged.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extensions { get; set; }
}
