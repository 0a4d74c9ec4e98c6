using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>What the remote's menu keys do, at the manifest, a menu, a media or a play item.</summary>
public sealed class MenuKeys
{
    public MenuAction? Menu { get; set; }
    public MenuAction? Title { get; set; }
    public MenuAction? AudioMenu { get; set; }
    public MenuAction? SubtitleMenu { get; set; }
    public MenuAction? AngleMenu { get; set; }
    public MenuAction? ChapterMenu { get; set; }

    /// <summary>Unknown and <c>x-</c> members, written back unchanged.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extensions { get; set; }

    /// <summary>The action for a pressed key; null for a key that is not a menu key or has none here.</summary>
    public MenuAction? For(Key key) => key switch
    {
        Key.Menu => Menu,
        Key.Title => Title,
        Key.AudioMenu => AudioMenu,
        Key.SubtitleMenu => SubtitleMenu,
        Key.AngleMenu => AngleMenu,
        Key.ChapterMenu => ChapterMenu,
        _ => null,
    };
}
