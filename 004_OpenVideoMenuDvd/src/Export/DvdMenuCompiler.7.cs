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
    }

    /// <summary>
    /// Steps the simulated player passes through while running a program chain, from entering it
    /// through pre commands, cells and post commands to button handling.
    /// </summary>
    private enum Phase { EnterPgc, Pre, PlayProgram, PlayCell, CellCommand, NextCell, Post, AfterPost, Button }
    private enum HlKind { Focus, Known, Variable }
    private enum CommandSource { List, Cell, Button }

    /// <summary>
    /// Identifies a played cell by title set, program chain and cell number.
    /// </summary>
    private readonly record struct PlayedCellRef(int Vtsn, int Pgcn, int Cell);
}
