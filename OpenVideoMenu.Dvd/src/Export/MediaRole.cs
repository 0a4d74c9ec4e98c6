namespace OpenVideoMenu.Dvd.Export;

/// <summary>What a media is to the person watching, written as the media's kind in the manifest.</summary>
public enum MediaRole
{
    Feature,
    Episode,
    Extra,
}
