/*
 * Packs a manifest written into a per-test temp folder into an .ovmz bundle and validates the
 * result. Dispose removes the folder after each test. Pack reports its problems but still writes a
 * bundle, which Validate then judges on its own.
 */
namespace OpenVideoMenu.Tests;

public sealed class BundleTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ovm-test-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Manifest(string json)
    {
        // The manifest goes in the same folder as the art it refers to, under the entry name that
        // Bundle uses.
        var path = Path.Combine(_dir, Bundle.ManifestEntry);
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public void PackedBundleValidates()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "menus"));
        // The menu image the sample refers to, written as just three JPEG start bytes.
        File.WriteAllBytes(Path.Combine(_dir, "menus", "main.jpg"), [0xFF, 0xD8, 0xFF]);
        var bundle = Path.Combine(_dir, "show.ovmz");

        var pack = Bundle.Pack(Manifest(Samples.Menus), bundle);

        Assert.Empty(pack.Problems);
        var result = Bundle.Validate(bundle);
        Assert.True(result.Ok, string.Join("\n", result.Errors));
        Assert.Equal("main", result.Manifest!.RootMenu);
    }

    [Fact]
    public void MissingArtIsReportedAndFailsTheCheck()
    {
        var bundle = Path.Combine(_dir, "show.ovmz");

        var pack = Bundle.Pack(Manifest(Samples.Menus), bundle);

        // Without menus/main.jpg, Pack reports one problem, and Validate places the error at the
        // menu's background image.
        Assert.Single(pack.Problems);
        var result = Bundle.Validate(bundle);
        Assert.False(result.Ok);
        Assert.Equal("/menus/main/background/image", Assert.Single(result.Errors).Path);
    }

    [Fact]
    public void UnreadableManifestFails()
    {
        var bundle = Path.Combine(_dir, "bad.ovmz");
        Assert.NotEmpty(Bundle.Pack(Manifest("{ not json"), bundle).Problems);
        var result = Bundle.Validate(bundle);
        Assert.False(result.Ok);
        // A manifest that is not JSON gives one error with the empty JSON Pointer, which refers to
        // the whole document.
        Assert.Equal("", Assert.Single(result.Errors).Path);
    }
}
