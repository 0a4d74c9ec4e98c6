namespace OpenVideoMenu.Dvd.Export;

/// <summary>The tidying passes the manifest builder runs over the compiled actions; each can be left out to see the raw compile.</summary>
[Flags]
public enum ManifestPasses
{
    None = 0,

    /// <summary>Mirror SPRM 8 into the overlays' highlight variable (<see cref="ActionTidy.TrackHighlightId"/>).</summary>
    HighlightIds = 1,

    /// <summary>Move keys and prohibitions every play of a media shares onto the media (<see cref="ActionTidy.HoistToMedia"/>).</summary>
    HoistToMedia = 2,

    /// <summary>Drop writes to variables nothing reads (<see cref="ActionTidy.DropUnreadSets"/>).</summary>
    DropUnreadSets = 4,

    /// <summary>Merge named actions that are the same (<see cref="ActionTidy.MergeIdenticalActions"/>).</summary>
    MergeIdentical = 8,

    /// <summary>Share repeated action trees as named actions (<see cref="ActionShare.Compact"/>).</summary>
    Share = 16,

    /// <summary>Keep every action within the JSON depth budget (<see cref="ActionTidy.LimitDepth"/>).</summary>
    LimitDepth = 32,

    All = HighlightIds | HoistToMedia | DropUnreadSets | MergeIdentical | Share | LimitDepth,
}
