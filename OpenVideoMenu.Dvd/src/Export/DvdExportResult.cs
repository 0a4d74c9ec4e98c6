namespace OpenVideoMenu.Dvd.Export;

// What an export wrote (when anything did) and what the conversion left out.
public sealed record DvdExportResult(string? BundlePath, int Menus, int UnrippedButtons, DvdWarnings Warnings)
{
    /// <summary>
    /// True only when a bundle was actually moved into place.
    /// </summary>
    public bool Written => BundlePath is not null;
}
