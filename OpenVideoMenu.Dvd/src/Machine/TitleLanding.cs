namespace OpenVideoMenu.Dvd.Machine;

/// <summary>Where a title starts: the title's entry point and the part of
/// title to land in.</summary>
/// <param name="Ttn">The title number, 1-based.</param>
/// <param name="Vtsn">The title set number.</param>
/// <param name="VtsTtn">The title's number within its VTS, 1-based.</param>
/// <param name="Pgcn">The title's entry program chain within the VTS.</param>
/// <param name="Pgn">The program to play.</param>
/// <param name="Chapter">The PTT the entry lands in.</param>
/// <param name="PgcDuration">The entry program chain's duration.</param>
public sealed record TitleLanding(int Ttn, int Vtsn, int VtsTtn, int Pgcn, int Pgn, int Chapter, TimeSpan PgcDuration)
{
    /// <summary>Renders the landing for trace output.</summary>
    /// <returns>The title, chapter, VTS parameters and duration.</returns>
    public override string ToString() => $"Title {Ttn} ch {Chapter} (vts{Vtsn} ttn{VtsTtn} pgc{Pgcn} pg{Pgn}, {PgcDuration:hh\\:mm\\:ss})";
}
