namespace DVDTamer.Core.Menus;

/// <summary>
/// Result of a menu export.
/// </summary>
/// <param name="BundlePath">Where the bundle zip was written, or <c>null</c>
/// when nothing was written.</param>
/// <param name="Level">How much of the real menu was captured.</param>
/// <param name="Menus">How many menu screens the bundle holds.</param>
/// <param name="UnrippedButtons">Jump-table entries not resolvable to a title.</param>
/// <param name="Warnings">Human-readable notes about anything less than perfect.</param>
public sealed record MenuExportResult(
    string? BundlePath,
    MenuExportLevel Level,
    int Menus,
    int UnrippedButtons,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// True exactly when a bundle path was recorded; a non-null path is taken as proof the zip was
    /// written, so failed exports must leave it null.
    /// </summary>
    public bool Written => BundlePath is not null;
}
