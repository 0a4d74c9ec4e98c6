using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using OpenVideoMenu.Dvd;
using OpenVideoMenu.Dvd.Commands;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Export;

public sealed partial class DvdMenuCompiler
{
    public sealed partial record TitlePosition
    {
        /// <summary>SPRMs 4-7 (TTN, VTS_TTN, TT_PGCN, PTTN) as the player holds them at this position.</summary>
        public IReadOnlyList<ushort> S4to7 { get; init; } = [];

        /// <summary>The parental level the title needs there; 0 = none.</summary>
        public int ParentalLevel { get; init; }

        /// <summary>The audio stream (SPRM 1) in force; 15 = none.</summary>
        public int Audio { get; init; } = 15;

        /// <summary>The sub-picture stream (SPRM 2) in force; 63 = none.</summary>
        public int Subpicture { get; init; } = 63;

        /// <summary>Whether the chapter (SPRM 7) is known exactly: the cell lies in a program a PTT lists.</summary>
        public bool Fine { get; init; }
    }

    /// <summary>
    /// Steps the simulated player passes through while running a program chain, from entering it
    /// through pre commands, cells and post commands to button handling.
    /// </summary>
    private enum Phase { EnterPgc, Pre, PlayProgram, PlayCell, CellCommand, NextCell, Post, AfterPost, Button, EnableButtons }
    private enum HlKind { Unknown, Known, Variable }
    private enum CommandSource { Inline, Cell, Button }

    /// <summary>
    /// Identifies a played cell by title set, program chain and cell number.
    /// </summary>
    private readonly record struct PlayedCellRef(int Vtsn, int Pgcn, int Cell);
}
