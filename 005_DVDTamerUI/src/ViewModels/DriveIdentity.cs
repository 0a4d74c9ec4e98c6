namespace DVDTamer.Core.Services;

// TEMPORARY (h005vm): stands in until h003b adds DriveIdentity to 003; delete then.
public static class DriveIdentity
{
    public static string? Key(string path) => null;
}
