/*
 * Checks the menu art made for the test disc's start menu. The first test runs MenuArtMaker end to
 * end in a fresh temp folder and inspects what it writes there: a JPEG still, an MP4 clip and a
 * pair of PNG images for each button. Cleanup must be called before that folder is deleted. The
 * second test renders highlights straight from the sub-picture and palette and reads single pixels
 * from them.
 */
using OpenVideoMenu.Dvd.Art;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Tests;

/// <summary>Menu art made with ffmpeg and the disc's sub-picture.</summary>
public class ArtTests
{
    [Fact]
    public async Task MenuArtHasTheStillTheButtonHighlightsAndTheMotionClip()
    {
        using var disc = new DvdDisc(TestDisc.VideoTs);
        var map = DiscMapBuilder.Build(disc);
        var assets = Path.Combine(Path.GetTempPath(), "ovm-art-" + Guid.NewGuid().ToString("N"));
        var warnings = new DvdWarnings();
        // The maker gets a null decoder path, and any problem it hits goes into warnings, which
        // the test requires to stay empty.
        var maker = new MenuArtMaker(disc, (string?)null, assets, warnings);
        try
        {
            var art = await maker.MakeAsync(map.StartMenu!, "main", MenuArtKinds.All, CancellationToken.None);

            Assert.Empty(warnings);
            Assert.Equal("menus/main.jpg", art.Image);
            // A JPEG file begins with the bytes FF D8, so the first two bytes of the written still
            // must match them.
            Assert.Equal([0xFF, 0xD8], File.ReadAllBytes(Path.Combine(assets, art.Image!))[..2]);
            Assert.Equal("menus/main.mp4", art.Video);
            Assert.True(new FileInfo(Path.Combine(assets, art.Video!)).Length > 1000);
            Assert.Equal([1, 2, 3], art.Buttons.Keys.Order());
            foreach (var (selected, activated) in art.Buttons.Values)
            {
                Assert.NotNull(activated);
                // Each value in Buttons holds paths relative to the assets folder, one for the
                // selected image and one for the activated image.
                var png = File.ReadAllBytes(Path.Combine(assets, selected!));
                // Bytes 1 to 3 of a PNG signature spell PNG. The IHDR chunk holds the width at
                // byte 16 and the height at byte 20, each as a big-endian 32-bit integer.
                Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(png, 1, 3));
                // The image is the button's own size (the test disc's buttons are 411 x 61).
                Assert.Equal(411, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
                Assert.Equal(61, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
            }
        }
        finally
        {
            // Cleanup runs before the folder is deleted, even when an assertion has failed.
            maker.Cleanup();
            Directory.Delete(assets, true);
        }
    }

    [Fact]
    public void HighlightsTakeTheButtonColoursFromThePaletteOnlyWhereTheSubpictureDraws()
    {
        using var disc = new DvdDisc(TestDisc.VideoTs);
        var menu = DiscMapBuilder.Build(disc).StartMenu!;
        var spu = MenuStreams.ReadSubpicture(disc.ReadMenuCell(menu.Domain, menu.Vtsn, menu.Pgcn, menu.Cell, menu.MenuUnit)!)!;
        var palette = disc.GetPgc(menu.Domain, menu.Vtsn, menu.Pgcn, menu.MenuUnit)!.Palette;
        var button = menu.Highlight.Buttons[0];
        // ColorTable is one-based, hence the minus one. Each entry pairs the colour set for the
        // selected state with the one for the activated state.
        var (select, action) = menu.Highlight.ColorTables[button.ColorTable - 1];

        using var selected = HighlightRenderer.Render(spu, button, select, palette)!;
        using var activated = HighlightRenderer.Render(spu, button, action, palette)!;
        // The bar left of the label (160-185, 170-210 on screen) is red when selected, green when
        // activated; the label area beside it stays transparent.
        uint At(HighlightImage i, int x, int y) => i.Pixels[(y - button.Y0) * i.Width + (x - button.X0)];
        // Pixels are indexed from the button's top-left corner. The checks read the top byte as
        // red, the next as green and the low byte as opacity: at (172, 190) the selected image is
        // opaque red and the activated one green, and at (300, 190) the opacity is zero.
        Assert.True(At(selected, 172, 190) >> 24 > 0xE0 && (At(selected, 172, 190) >> 16 & 0xFF) < 0x30);
        Assert.True((At(activated, 172, 190) >> 16 & 0xFF) > 0xE0 && At(activated, 172, 190) >> 24 < 0x30);
        Assert.Equal(0xFFu, At(selected, 172, 190) & 0xFF);
        Assert.Equal(0u, At(selected, 300, 190) & 0xFF);
    }
}
