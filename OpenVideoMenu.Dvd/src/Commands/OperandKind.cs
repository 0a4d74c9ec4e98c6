namespace OpenVideoMenu.Dvd.Commands;

/// <summary>Where an <see cref="Operand"/>'s value comes from.</summary>
public enum OperandKind
{
    /// <summary>The value itself.</summary>
    Immediate,

    /// <summary>A general parameter (g0-g15).</summary>
    Gprm,

    /// <summary>A system parameter (s0-s23).</summary>
    Sprm,
}
