namespace OpenVideoMenu.Dvd.Art;

/// <summary>Which kinds of menu art to make; the export levels ask for more or less of them.</summary>
[Flags]
public enum MenuArtKinds
{
    None = 0,

    /// <summary>The still picture of each menu.</summary>
    Stills = 1,

    /// <summary>The motion clip of a moving menu (and transitions).</summary>
    Motion = 2,

    /// <summary>The music of a still menu.</summary>
    Music = 4,

    /// <summary>The buttons' selected and activated highlight images.</summary>
    Highlights = 8,

    /// <summary>A menu as a picture with its highlights.</summary>
    Image = Stills | Highlights,

    /// <summary>The picture with its highlights, and its motion to preview.</summary>
    ImageAndPreview = Image | Motion,

    All = Stills | Motion | Music | Highlights,
}
