namespace OpenVideoMenu;

/// <summary>A four-way remote direction.</summary>
public enum Direction { Up, Down, Left, Right }
