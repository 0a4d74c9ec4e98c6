using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>A menu screen: its picture, its buttons and what its keys and timeout do.</summary>
public sealed class Menu
{
    /// <summary>The coordinate space the button rectangles are given in.</summary>
    public Canvas Canvas { get; set; } = new();

    /// <summary>The picture, video or sound behind the buttons.</summary>
    public Background? Background { get; set; }

    /// <summary>A name for lists and accessibility.</summary>
    public string? Label { get; set; }

    /// <summary>The button focused on entry; the first button when null.</summary>
    public ButtonRef? DefaultButton { get; set; }

    /// <summary>Whether arrows without an explicit link go to the nearest button that way.</summary>
    public bool? AutoNav { get; set; }

    /// <summary>The menu's own buttons; none makes the menu a clip.</summary>
    public List<Button> Buttons { get; set; } = [];

    /// <summary>Seconds into the intro before the buttons take input.</summary>
    public double? ButtonsAt { get; set; }

    /// <summary>What the back key does on this menu.</summary>
    public MenuAction? Back { get; set; }

    /// <summary>What happens when the menu is left alone.</summary>
    public MenuTimeout? Timeout { get; set; }

    /// <summary>Remote keys while this menu is up.</summary>
    public MenuKeys? Keys { get; set; }

    /// <summary>Operations forbidden while this menu is up.</summary>
    public List<string>? Prohibits { get; set; }

    /// <summary>Button sets that take over the buttons for stretches of the menu's video.</summary>
    public List<ButtonSet>? ButtonSets { get; set; }

    /// <summary>Unknown and <c>x-</c> members, written back unchanged.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extensions { get; set; }
}
