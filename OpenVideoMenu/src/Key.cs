namespace OpenVideoMenu;

/// <summary>A remote/keyboard key.</summary>
public enum Key { Up, Down, Left, Right, Enter, Back, Menu, Title, AudioMenu, SubtitleMenu, AngleMenu, ChapterMenu }
