/*
 * Opens the test disc as a VIDEO_TS folder, as an ISO and as a disc root, and checks that all
 * three read alike. It then covers the BUP fallback, title VOBs split across files, clear errors
 * for paths that hold no DVD, highlights and button commands taken from the menu cell, the command
 * decoder against the raw evaluator, the VM's run from first play to the menu and each title, and
 * the disc map. Tests that alter files work on a temp copy and delete it in finally. Inventory
 * reduces a disc to one tuple per title so that different sources can be compared.
 */
using OpenVideoMenu.Dvd.Commands;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Tests;

/// <summary>The test disc: open it, read its menu, run its VM, map it.</summary>
public class DiscTests
{
    /// <summary>
    /// For each title in the VMG table, gives its title set, its chapter count and its rounded
    /// total seconds. The total sums each distinct PGC that the title's part-of-title entries point
    /// to, so several chapters sharing one PGC count it only once. VtsTtn is one-based.
    /// </summary>
    static (int Vtsn, int Chapters, double Seconds)[] Inventory(DvdDisc d) =>
        d.Vmg.Titles.Select(t => (t.Vtsn, t.ChapterCount,
            Math.Round(d.TitleSets[t.Vtsn].Ptts[t.VtsTtn - 1].Select(p => p.Pgcn).Distinct()
                .Sum(p => d.GetPgc(DvdDomain.Title, t.Vtsn, p)!.Duration.TotalSeconds)))).ToArray();

    [Fact]
    public void FolderAndIsoGiveTheSameDisc()
    {
        using var folder = new DvdDisc(TestDisc.VideoTs);
        using var iso = new DvdDisc(TestDisc.Iso);
        using var root = new DvdDisc(TestDisc.Root);
        // Three titles, all in title set 1: 3 chapters over 12 s, 2 over 8 s and 2 over 10 s.
        Assert.Equal([(1, 3, 12.0), (1, 2, 8.0), (1, 2, 10.0)], Inventory(folder));
        Assert.Equal(Inventory(folder), Inventory(iso));
        Assert.Equal(Inventory(folder), Inventory(root));
        Assert.Equal(folder.TitleSets.Keys, iso.TitleSets.Keys);
        Assert.Equal("TEST_SHOW_S1_D1", iso.VolumeLabel);
        // Sectors 0 through 9 of title set 1 must be byte-identical whether they are read from the
        // image or from the folder.
        Assert.Equal(iso.ReadTitleSectors(1, 0, 9), folder.ReadTitleSectors(1, 0, 9));
        Assert.Equal(0, PgcStreamTable.Read(TestDisc.Iso, 1, 1)!.Audio[0]);
    }

    [Fact]
    public void MissingIfoFallsBackToBup()
    {
        var copy = Path.Combine(Path.GetTempPath(), "dvd-bup-" + Guid.NewGuid().ToString("N"), "VIDEO_TS");
        Directory.CreateDirectory(copy);
        try
        {
            // Copies every file except the .IFO ones, so the disc can only be read from the backup
            // files.
            foreach (var f in Directory.GetFiles(TestDisc.VideoTs).Where(f => !f.EndsWith(".IFO")))
                File.Copy(f, Path.Combine(copy, Path.GetFileName(f)));
            using var bup = new DvdDisc(copy);
            using var disc = new DvdDisc(TestDisc.VideoTs);
            Assert.Equal(Inventory(disc), Inventory(bup));
        }
        finally { Directory.Delete(Path.GetDirectoryName(copy)!, true); }
    }

    [Fact]
    public void TitleVobsSplitOverFilesReadAsOneRunOfSectors()
    {
        var copy = Path.Combine(Path.GetTempPath(), "dvd-split-" + Guid.NewGuid().ToString("N"), "VIDEO_TS");
        Directory.CreateDirectory(copy);
        try
        {
            foreach (var f in Directory.GetFiles(TestDisc.VideoTs).Where(f => !f.EndsWith("_1.VOB")))
                File.Copy(f, Path.Combine(copy, Path.GetFileName(f)));
            var vob = File.ReadAllBytes(Path.Combine(TestDisc.VideoTs, "VTS_01_1.VOB"));
            // Cuts VTS_01_1.VOB at sector 100 into _1 and _2 files, so the title data spans two
            // files.
            File.WriteAllBytes(Path.Combine(copy, "VTS_01_1.VOB"), vob[..(100 * 2048)]);
            File.WriteAllBytes(Path.Combine(copy, "VTS_01_2.VOB"), vob[(100 * 2048)..]);
            using var split = new DvdDisc(copy);
            // The end sector is inclusive: sectors 98 to 102 are five sectors, bytes 98*2048 to
            // 103*2048, and they cross the cut at sector 100.
            Assert.Equal(vob[(98 * 2048)..(103 * 2048)], split.ReadTitleSectors(1, 98, 102));
            var sink = new MemoryStream();
            // Copies sectors 0 through the last one (the file length in sectors minus one) into
            // the stream, and expects the whole original VOB back.
            Assert.True(split.CopyTitleSectors(1, 0, (uint)(vob.Length / 2048 - 1), sink));
            Assert.Equal(vob, sink.ToArray());
        }
        finally { Directory.Delete(Path.GetDirectoryName(copy)!, true); }
    }

    [Fact]
    public void PathThatIsNoDvdGivesAClearError()
    {
        // The empty temp folder stands for a directory without a disc, and the text file named
        // .iso stands for a bad image.
        var empty = Directory.CreateTempSubdirectory().FullName;
        var text = Path.Combine(empty, "notes.iso");
        File.WriteAllText(text, "not a disc image");
        try
        {
            Assert.Contains("not a DVD", Assert.Throws<DvdFormatException>(() => new DvdDisc(empty)).Message);
            Assert.Contains("not a DVD image", Assert.Throws<DvdFormatException>(() => new DvdDisc(text)).Message);
            Assert.Contains("does not exist", Assert.Throws<DvdFormatException>(() => new DvdDisc(Path.Combine(empty, "gone"))).Message);
        }
        finally { Directory.Delete(empty, true); }
    }

    [Fact]
    public void MenuHighlightAndButtonCommandsComeFromTheNavPacks()
    {
        using var disc = new DvdDisc(TestDisc.Iso);
        var pgcn = disc.FindMenuPgc(DvdDomain.VmgMenu, 0, MenuType.Title);
        var hl = disc.GetHighlight(DvdDomain.VmgMenu, 0, pgcn, 1, -1)!;
        // Each tuple is a button's top-left corner and the button numbers that Up and Down lead
        // to. Navigation wraps: Up from button 1 goes to 3, and Down from button 3 goes to 1.
        Assert.Equal([(150, 160, 3, 2), (150, 240, 1, 3), (150, 320, 2, 1)], hl.Buttons.Select(b => (b.X0, b.Y0, b.Up, b.Down)));
        // Every highlight in the cell carries three buttons, not only the first highlight.
        Assert.All(disc.MenuCellHighlights(DvdDomain.VmgMenu, 0, pgcn, 1, -1), h => Assert.Equal(3, h.Buttons.Count));
        // The command of button i disassembles to a jump to title i.
        for (var i = 1; i <= 3; i++)
            Assert.EndsWith($"JumpTT {i}", DvdCommands.Disassemble(hl.Buttons[i - 1].Command));
    }

    [Fact]
    public void DecodedCommandsRunLikeTheRawOnes()
    {
        using var disc = new DvdDisc(TestDisc.VideoTs);
        // Gathers the PGCs whose commands are checked: the VMG menus, the title set 1 menus, the
        // title set 1 titles and first play.
        var pgcs = disc.Vmg.Menus.Concat(disc.TitleSets[1].Menus).SelectMany(u => u.Pgcs).Concat(disc.TitleSets[1].TitlePgcs).Append(disc.Vmg.FirstPlay!);
        var buttons = disc.GetHighlight(DvdDomain.VmgMenu, 0, 1, 1, -1)!.Buttons.Select(b => b.Command);
        foreach (var cmd in pgcs.SelectMany(p => p.PreCommands.Concat(p.PostCommands).Concat(p.CellCommands)).Concat(buttons))
        {
            // Each command gets fresh states, so the raw evaluator and the decoded executor start
            // alike and no register values carry over between commands.
            VmState raw = new(), decoded = new();
            // Both the returned outcome and the system registers left after the call must match.
            Assert.Equal(DvdCommands.Evaluate(cmd, raw), DvdCommands.Execute(DvdCommands.Decode(cmd), decoded));
            Assert.Equal(raw.Sprm, decoded.Sprm);
        }
    }

    [Fact]
    public void VmReachesTheMenuPlaysEachTitleAndComesBack()
    {
        using var disc = new DvdDisc(TestDisc.VideoTs);
        var vm = new DvdVm(disc);
        var menu = vm.StartFromFirstPlay();
        Assert.Equal(VmStopKind.Menu, menu.Kind);
        Assert.Equal(3, menu.Highlight!.Buttons.Count);
        for (var i = 1; i <= 3; i++)
        {
            var title = vm.ActivateButton(menu.State, menu.Highlight.Buttons[i - 1]);
            // Button i lands on title i at chapter 1.
            Assert.Equal((VmStopKind.Title, i, 1), (title.Kind, title.Landing.Ttn, title.Landing.Chapter));
            // After the title ends, its post-commands lead to a menu whose layout key equals that
            // of the start menu.
            var back = vm.ContinueAfterTitle(title.State);
            Assert.Equal(DiscMapBuilder.LayoutKey(menu.State), DiscMapBuilder.LayoutKey(back.State));
            Assert.Equal(VmStopKind.Menu, vm.MenuCall(title.State).Kind);
        }
        var chapter = vm.JumpToTitle(1, 3);
        Assert.Equal((1, 3), (chapter.Landing.Ttn, chapter.Landing.Chapter));
        // With a budget of only two steps, the run stops on the step limit before it reaches the
        // menu.
        Assert.Equal(VmStopKind.StepLimit, new DvdVm(disc) { StepBudget = 2 }.StartFromFirstPlay().Kind);
    }

    [Fact]
    public void MapHasTheTitleMenuButtonsAndTitleInventory()
    {
        using var disc = new DvdDisc(TestDisc.VideoTs);
        var map = DiscMapBuilder.Build(disc);
        Assert.NotNull(map.StartMenu);
        Assert.Equal(MenuType.Title, map.StartMenu.MenuType);
        // Buttons that do not target a title map to 0, so a wrong target fails the comparison.
        Assert.Equal([1, 2, 3], map.StartMenu.Buttons.Select(b => b.Target.Kind == TargetKind.Title ? b.Target.Landing!.Ttn : 0));
        Assert.Equal([(12.0, 3), (8.0, 2), (10.0, 2)], map.Titles.Select(t => (Math.Round(t.Duration.TotalSeconds), t.ChapterCount)));
        Assert.All(map.Titles, t => Assert.Equal(Reachability.Lives, t.Reach));
        // Title 1's second chapter starts at about 4 s, within half a second.
        Assert.Equal(4, map.Titles[0].ChapterStarts[1].TotalSeconds, 0.5);
    }
}
