namespace OpenVideoMenu.Dvd.Art;

/// <summary>Whether a decode wrote its file, and the decoder's own reason when it didn't.</summary>
public sealed record DecodeResult(bool Ok, string? Error = null)
{
    public static DecodeResult Success { get; } = new(true);

    public static DecodeResult Failed(string error) => new(false, error);
}
