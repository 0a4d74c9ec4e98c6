namespace OpenVideoMenu.Dvd.Machine;

/// <summary>The player preferences the VM reads as system parameters (the parental
/// country and level, the audio/subtitle/menu languages, the region, the display and
/// audio capabilities); a player configures these once, and <see cref="ApplyTo"/> seeds a
/// <see cref="VmState"/>.</summary>
/// <remarks>Language and country codes compare as their two-letter code,
/// so <c>EN</c> and <c>en</c> are the same language.</remarks>
public sealed record DvdPlayerSettings
{
    /// <summary>The defaults: English throughout, the United States for parental control, parental level 15, region 1.</summary>
    public static DvdPlayerSettings Default { get; } = new();

    /// <summary>The two-letter menu language code, SPRM 0.</summary>
    public string MenuLanguage { get; init; } = "en";

    /// <summary>The two-letter default audio language code, SPRM 16.</summary>
    public string AudioLanguage { get; init; } = "en";

    /// <summary>The two-letter default subtitle language code, SPRM 18.</summary>
    public string SubtitleLanguage { get; init; } = "en";

    /// <summary>The two-letter parental country code, SPRM 12.</summary>
    public string ParentalCountry { get; init; } = "US";

    /// <summary>The parental level, SPRM 13.</summary>
    public int ParentalLevel { get; init; } = 15;

    /// <summary>The player's region, SPRM 20.</summary>
    public int Region { get; init; } = 1;

    /// <summary>The display configuration, SPRM 14.</summary>
    public ushort VideoConfiguration { get; init; } = 0b000110000000_00_0;

    /// <summary>The audio capabilities, SPRM 15.</summary>
    public ushort AudioCapabilities { get; init; } = 0b01111100_11111100;

    /// <summary>The two-letter language/country code as a 16 bit value.</summary>
    /// <param name="twoLetters">A two-letter code; anything shorter is 0 (&quot;not specified&quot;).</param>
    /// <returns>The first letter in the high byte, both lower-cased; 0 for anything shorter than two letters.</returns>
    public static ushort Code(string twoLetters) =>
        twoLetters is { Length: >= 2 } ? (ushort)(char.ToLowerInvariant(twoLetters[0]) << 8 | char.ToLowerInvariant(twoLetters[1])) : (ushort)0;

    /// <summary>
    /// Only the parental country uses this. It is stored upper-cased, so "us" becomes 0x5553, the
    /// same value the constructor writes, while the languages go through Code and are lower-cased.
    /// </summary>
    private static ushort Upper(string twoLetters) =>
        twoLetters is { Length: >= 2 } ? (ushort)(char.ToUpperInvariant(twoLetters[0]) << 8 | char.ToUpperInvariant(twoLetters[1])) : (ushort)0;

    //
    //  State installation
    //

    /// <summary>Writes the settings into a <see cref="VmState"/>'s system parameters, as the player does when the VM starts.</summary>
    /// <param name="s">The VM state to configure.</param>
    public void ApplyTo(VmState s)
    {
        // Only these eight SPRMs are written. Audio stream, sub-picture, angle, title and button
        // keep the values the constructor set.
        s.Sprm[0] = Code(MenuLanguage);
        s.Sprm[12] = Upper(ParentalCountry);
        // The cast keeps the low 16 bits, so an out-of-range level is stored truncated rather than
        // rejected.
        s.Sprm[13] = (ushort)ParentalLevel;
        s.Sprm[14] = VideoConfiguration;
        s.Sprm[15] = AudioCapabilities;
        s.Sprm[16] = Code(AudioLanguage);
        s.Sprm[18] = Code(SubtitleLanguage);
        // Like the parental level, the region is stored truncated to 16 bits and is not
        // range-checked.
        s.Sprm[20] = (ushort)Region;
    }
}

/// <summary>One VM step's outcome.</summary>
/// <param name="Kind">Whether to land somewhere to play, or to render to a control-reaching cell.</param>
/// <param name="State">The register state after the step.</param>
public sealed record VmStep(VmStepKind Kind, VmState State);

/// <summary>Where a DVD title was cut, to resume from: the VTS, program chain, cell, title,
/// title-in-VTS and the PTT the title was in at the time.</summary>
/// <param name="Vtsn">The VTS, 0 for the VMGM.</param>
/// <param name="Pgcn">The program chain entered for the title.</param>
/// <param name="Cell">The cell to play on resume.</param>
/// <param name="Ttn">The title number, 1-based.</param>
/// <param name="VtsTtn">The title's number within its VTS, 1-based.</param>
/// <param name="TtPgcn">The title's entry program chain within the VTS.</param>
/// <param name="Ptt">The part of title to land back in, 1-based.</param>
public sealed record ResumePoint(int Vtsn, int Pgcn, int Cell, ushort Ttn, ushort VtsTtn, ushort TtPgcn, ushort Ptt);

/// <summary>The mutable VM registers and current position.</summary>
/// <remarks>Domain plus Vtsn identify the current PGC; PGCN selects it within the
/// domain. Resume holds the resume point while a title is being played;
/// ChapterHeldPgn holds a chapter stop's PGN while its stop PGC plays.</remarks>
public sealed class VmState
{
    /// <summary>Creates a state with the default system parameters.</summary>
    public VmState()
    {
        // This equals Code("en") from the settings. A default settings object writes the same
        // values again, so both constructors agree.
        Sprm[0] = 0x656E;                       //  Player menu language = "en"
        Sprm[1] = 0;                            //  Audio stream 0
        Sprm[2] = 0x3E;                         //  Sub-picture stream
        Sprm[3] = 1;                            //  Angle 1
        Sprm[4] = 1;                            //  Title number
        Sprm[5] = 1;
        Sprm[7] = 1;
        // 1024 is button 1 shifted into the six upper bits, as HighlightedButton reads it.
        Sprm[8] = 1024;                         //  Highlighted button 1
        Sprm[12] = 0x5553;                      //  Parental country "US"
        Sprm[13] = 15;                          //  Parental level 15
        // These two defaults must stay equal to the DvdPlayerSettings initializers, or a
        // default-settings state would differ from one built by the parameterless constructor.
        Sprm[14] = 0b000110000000_00_0;         //  Display configuration
        Sprm[15] = 0b01111100_11111100;         //  Audio capabilities
        Sprm[16] = 0x656E;                      //  Default audio language "en"
        Sprm[18] = 0x656E;                      //  Default subtitle language "en"
        Sprm[20] = 1;
    }

    /// <summary>A fresh state configured with the caller's player preferences.</summary>
    /// <param name="settings">The player settings to configure.</param>
    public VmState(DvdPlayerSettings settings) : this() { settings.ApplyTo(this); }

    /// <summary>The VMGM or the VTS.</summary>
    public OpenVideoMenu.Dvd.Structure.DvdDomain Domain { get; set; }

    /// <summary>The current VTS number; 0 in the VMGM.</summary>
    public int Vtsn { get; set; }

    /// <summary>The current program chain number.</summary>
    public int Pgcn { get; set; } = 1;

    /// <summary>The current program.</summary>
    public int Pgn { get; set; } = 1;

    /// <summary>The current cell, 1-based.</summary>
    public int Cell { get; set; } = 1;

    /// <summary>The values of the 16 GPRMs.</summary>
    public ushort[] Gprm { get; private set; } = new ushort[16];

    /// <summary>The values of the 24 SPRMs, with the defaults.</summary>
    /// <remarks>SPRM[0] is the player menu language "en"; SPRM[4] the title number; SPRM[8] the highlighted button in the 6 upper bits (button 1 is 1024); SPRM[20] the region.</remarks>
    public ushort[] Sprm { get; private set; } = new ushort[24];

    /// <summary>The resume point while a title is being played.</summary>
    public ResumePoint? Resume { get; set; }

    /// <summary>The current PGCN's program order; null while the program map is used.</summary>
    public int[]? ProgramOrder { get; set; }

    /// <summary>The 0-based index into <see cref="ProgramOrder"/>.</summary>
    public int OrderIndex { get; set; }

    /// <summary>The chapter stop's PGN while its stop PGC expands.</summary>
    public int? ChapterHeldPgn { get; set; }

    /// <summary>Reads a system parameter; an index outside the 24 defined reads 0.</summary>
    /// <param name="i">The 0-based SPRM index.</param>
    /// <returns>The SPRM value, or 0 for an undefined index.</returns>
    public ushort GetSprm(int i) => i < 0 || i >= Sprm.Length ? (ushort)0 : Sprm[i];

    /// <summary>Writes a system parameter; an index outside the 24 defined is ignored.</summary>
    /// <param name="i">The 0-based SPRM index.</param>
    /// <param name="v">The value to store.</param>
    public void SetSprm(int i, ushort v) { if (i >= 0 && i < Sprm.Length) Sprm[i] = v; }

    /// <summary>The highlighted button number, from SPRM 8's six upper bits.</summary>
    public int HighlightedButton
    {
        // Only the six upper bits hold the button. Button 1 is stored as 1024, and the lower ten
        // bits are ignored on read.
        get => Sprm[8] >> 10;
        // This clears the lower ten bits. The ushort cast drops any button above 63, so 64 is
        // stored as 0.
        set => Sprm[8] = (ushort)(value << 10);
    }

    /// <summary>The next value of the Generate Random Number instruction, 1 up to <paramref name="max"/>, from a seeded linear congruential generator so each run is reproducible.</summary>
    internal int NextRandom(int max)
    {
        // The product stays below 2^31 times 1103515245, about 2.4e18, so it fits in a long before
        // the modulo by 2^31. From the seed 1 the first value is 1103527590.
        _rng = (_rng * 1103515245 + 12345) % 2147483648;
        // A max of 0 throws DivideByZeroException. For max 6 the first call returns 1103527590 % 6
        // + 1 = 1, since 1103527590 is divisible by 6.
        return (int)(_rng % max) + 1;
    }
    /// <summary>
    /// MemberwiseClone copies this counter, so a clone goes on to produce the same sequence as its
    /// source.
    /// </summary>
    private long _rng = 1;

    //
    //  Comparing states
    //

    /// <summary>A duplicate of the state, with independent register arrays.</summary>
    /// <returns>An independent copy of this VM state.</returns>
    public VmState Clone()
    {
        // MemberwiseClone copies references, so the clone shares the same ProgramOrder array. Only
        // the two register arrays are copied below.
        VmState other = (VmState)MemberwiseClone();
        // Without these copies, a register write made while exploring a cloned state would also
        // change the original.
        other.Gprm = (ushort[])Gprm.Clone();
        other.Sprm = (ushort[])Sprm.Clone();
        return other;
    }

    /// <summary>The register bank rendered as text, for comparing states between steps.</summary>
    /// <returns>The GPRMs in hex, then SPRMs 1, 2 and 3 (audio stream, sub-picture stream, angle).</returns>
    public string RegisterKey()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder(80);

        foreach (ushort r in Gprm)
        {
            // Values are hex without padding. The trailing comma keeps adjacent registers apart,
            // so 1,23 and 12,3 give different keys.
            sb.Append(r.ToString("X")).Append(',');
        }
        // SPRMs 1 to 3 are appended in decimal. The position, the button and the other SPRMs are
        // left out, so two states differing only in those give the same key.
        sb.Append(Sprm[1]).Append(',').Append(Sprm[2]).Append(',').Append(Sprm[3]);

        return sb.ToString();
    }

    /// <summary>The state's current position, for trace output.</summary>
    /// <returns>The domain, VTS, program chain, program and cell.</returns>
    public override string ToString() => $"{Domain} vts{Vtsn} pgc{Pgcn} pg{Pgn} c{Cell}";
}
