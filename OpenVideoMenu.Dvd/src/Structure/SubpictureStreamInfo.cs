namespace OpenVideoMenu.Dvd.Structure;

/// <summary>
/// IFO subpicture stream attribute: index + language of the stream.
/// </summary>
public sealed record SubpictureStreamInfo(int Index, string Language);
