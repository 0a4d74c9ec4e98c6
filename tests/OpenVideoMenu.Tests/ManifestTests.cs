/*
 * Checks how manifests are read and written. It covers Parse with errors located by JSON Pointer,
 * Validate on a model built in code, a full round trip through JsonSerializer with
 * Manifest.JsonOptions, exact action type names, whole-number fields, and the Levels and Place
 * helpers.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OpenVideoMenu.Tests;

public class ManifestTests
{
    [Fact]
    public void ValidateFindsLocatedErrors()
    {
        Assert.True(Manifest.Parse(Samples.Menus).Ok);
        var bad = JsonNode.Parse(Samples.Menus)!;
        // Three faults at once: a goto to a menu that does not exist, an unknown action type and a
        // missing title name. Each must be reported at its own path.
        bad["menus"]!["extras"]!["buttons"]![0]!["action"] = JsonNode.Parse("""{"type": "goto", "menu": "nowhere"}""");
        bad["menus"]!["main"]!["buttons"]![1]!["action"] = JsonNode.Parse("""{"type": "dance"}""");
        bad["title"]!.AsObject().Remove("name");

        var result = Manifest.Parse(bad.ToJsonString());

        Assert.False(result.Ok);
        // When there is any error, no manifest is returned.
        Assert.Null(result.Manifest);
        var paths = result.Errors.Select(e => e.Path).ToList();
        Assert.Contains("/menus/extras/buttons/0/action/menu", paths);
        Assert.Contains("/title/name", paths);
        Assert.Contains(result.Errors, e => e.Path.StartsWith("/menus/main/buttons/1/action") && e.Message.Contains("dance"));
    }

    [Fact]
    public void ModelValidateLeavesNullsOut()
    {
        var manifest = Samples.Load(Samples.Menus);
        // A button added in code must pass validation, and serialising must leave unset optional
        // properties out rather than write them as null.
        manifest.Menus!["extras"].Buttons.Add(new Button
        {
            Id = "more", Rect = new Rect(10, 60, 100, 40),
            Action = new GotoAction { Menu = "main", Button = "b2" },
        });

        var result = manifest.Validate();

        Assert.True(result.Ok, string.Join("\n", result.Errors));
        // Validate on a model returns that same instance.
        Assert.Same(manifest, result.Manifest);
        Assert.DoesNotContain("null", JsonSerializer.Serialize(manifest, Manifest.JsonOptions));
    }

    [Fact]
    public void EveryActionCueHoldAndWindowSurvivesARoundTrip()
    {
        var json = Samples.Everything;
        var check = Manifest.Parse(json);
        Assert.True(check.Ok && check.Warnings.Count == 0, string.Join("\n", check.Errors.Concat(check.Warnings)));
        var manifest = JsonSerializer.Deserialize<Manifest>(json, Manifest.JsonOptions)!;

        var written = JsonSerializer.Serialize(manifest, Manifest.JsonOptions);

        // The original JSON and the rewritten JSON are compared as parsed trees, so a difference
        // in whitespace alone does not fail the test.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(json), JsonNode.Parse(written)), written);
        var play = (PlayAction)manifest.Menus!["main"].Buttons[0].Action;
        Assert.IsType<PointCue>(play.Cues![0]);
        Assert.IsType<Overlay>(play.Cues![1]);
        Assert.Equal(HoldTime.Input, play.Holds![1].For);
        Assert.True(manifest.Extensions!.ContainsKey("x-tool"));
    }

    /// <summary>
    /// The action type must match exactly: the capitalised "Play" fails to deserialize.
    /// </summary>
    [Fact]
    public void UnknownActionTypeCannotBeRead() =>
        Assert.Throws<JsonException>(() =>
            JsonSerializer.Deserialize<MenuAction>("""{"type": "Play", "media": "a"}""", Manifest.JsonOptions));

    [Fact]
    public void WholeNumbersMustBeWhole()
    {
        // 2.0 is accepted as the whole number 2, while 2.5 for audio throws.
        var read = JsonSerializer.Deserialize<PlayAction>("""{"media": "a", "chapter": 2.0, "audio": 3}""", Manifest.JsonOptions)!;
        Assert.Equal(2, read.Chapter);
        Assert.Equal(3, read.Audio!.Value);
        Assert.Throws<JsonException>(() =>
            JsonSerializer.Deserialize<PlayAction>("""{"media": "a", "audio": 2.5}""", Manifest.JsonOptions));
    }

    [Fact]
    public void LevelAndPlaceFromPath()
    {
        using var plain = JsonDocument.Parse(Samples.Menus);
        // The plain menus sample uses level 1; the document with holds and the typed x-set entry
        // uses level 2.
        Assert.Equal(1, Levels.Used(plain.RootElement));
        using var timed = JsonDocument.Parse("""{"menus": {}, "x-set": {"type": "set"}, "media": {"a": {"holds": []}}}""");
        Assert.Equal(2, Levels.Used(timed.RootElement));
        // The pair (2, 3) comes from S2D3 rather than from the Season 1 folder, and Specials/Disc
        // 1 gives (0, 1).
        Assert.Equal((2, 3), Place.FromPath("Show/Season 1/S2D3/x.mkv"));
        Assert.Equal((0, 1), Place.FromPath("Show/Specials/Disc 1"));
    }
}
