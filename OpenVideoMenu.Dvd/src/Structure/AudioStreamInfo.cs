namespace OpenVideoMenu.Dvd.Structure;

/// <summary>
/// IFO audio stream attribute: index, language, coding ("AC3", "MPEG1", "MPEG2", "LPCM", "DTS")
/// and channel count, so rips can name and map their audio tracks.
/// </summary>
public sealed record AudioStreamInfo(int Index, string Language, string Codec, int Channels);
