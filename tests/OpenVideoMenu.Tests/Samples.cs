/*
 * Supplies shared manifest JSON for the tests as raw string constants, and Load, which turns such
 * text into a Manifest or stops the test with the parser's messages. Menus is a small layout: its
 * two main buttons reach each other through up and down navigation, and the first one chains a
 * goto to the extras menu after playback. Everything packs many parts of the format into one
 * document, so a single parse exercises most of the parser. Load relies only on Manifest.Parse and
 * the Ok, Manifest and Errors members of its result.
 */
namespace OpenVideoMenu.Tests;

/// <summary>Small manifests the tests share.</summary>
internal static class Samples
{
    /// <summary>A title menu with two stacked buttons and an extras menu; episode 1 ends on the extras menu.</summary>
    public const string Menus = """
    {
      "format": "openvideomenu", "version": "1.0",
      "title": {"name": "Test Show", "season": 1, "volume": 1},
      "media": {
        "ep1": {"ref": "Test Show S01E01.mkv", "duration": 12, "chapters": [{"time": 0}, {"time": 4}, {"time": 8}]},
        "ep2": {"ref": "Test Show S01E02.mkv", "duration": 8}
      },
      "menus": {
        "main": {
          "canvas": {"width": 720, "height": 480, "aspect": "4:3"},
          "background": {"image": "menus/main.jpg"},
          "defaultButton": "b1",
          "buttons": [
            {"id": "b1", "rect": [100, 100, 300, 50], "label": "Episode One", "nav": {"down": "b2"},
             "action": {"type": "play", "media": "ep1", "after": {"type": "goto", "menu": "extras"}}},
            {"id": "b2", "rect": [100, 200, 300, 50], "label": "Episode Two", "nav": {"up": "b1"},
             "action": {"type": "play", "media": "ep1", "chapter": 2}}
          ]
        },
        "extras": {
          "canvas": {"width": 720, "height": 480},
          "buttons": [{"id": "back", "rect": [10, 10, 100, 40], "action": {"type": "back"}}]
        }
      },
      "rootMenu": "main",
      "fallback": [{"label": "Episodes", "items": [{"label": "Episode One", "action": {"type": "play", "media": "ep1"}}]}]
    }
    """;

    /// <summary>A manifest that uses every action type, cues, holds, prohibit windows and x- members.</summary>
    public const string Everything = """
    {
      "format": "openvideomenu", "version": "1.0", "level": 3,
      "title": {"name": "All", "x-sort": "all"},
      "x-tool": {"name": "test", "n": [1, 2]},
      "vars": {"seen": 0, "who": "b1"},
      "counters": ["seen"],
      "resumePoint": "untilUsed",
      "cuePlayback": "interrupt",
      "actions": {
        "toMain": {"type": "goto", "menu": "main", "button": {"var": "who"}, "x-why": "shared"},
        "skip": {"type": "seek", "chapter": 2}
      },
      "keys": {"menu": {"type": "run", "action": "toMain"}, "title": {"type": "resume", "otherwise": {"type": "exit"}}},
      "media": {
        "a": {"ref": "a.mkv", "duration": 20, "chapters": [{"time": 0, "label": "Start"}, {"time": 10}],
              "angles": ["a2.mkv"], "number": 1,
              "prohibitsAt": [{"from": 0, "to": 5, "ops": ["seek", "next"]}],
              "holds": [{"at": 19.5, "for": 3}]},
        "b": {"ref": {"scheme": "dvd", "id": "title-2"}, "duration": 5}
      },
      "menus": {
        "main": {
          "canvas": {"width": 720, "height": 480, "aspect": "4:3"},
          "background": {"color": "#000000", "video": {"src": "menus/main.mp4", "loopStart": 1.5}},
          "defaultButton": "b1", "autoNav": true, "buttonsAt": 1,
          "timeout": {"after": 30, "action": {"type": "activate", "button": "b1"}, "restartOnInput": false},
          "back": {"type": "back"},
          "buttons": [
            {"id": "b1", "rect": [0, 0, 100, 50], "nav": {"right": "b2"},
             "states": {"selected": {"image": "menus/b1.png", "rect": [0, 0, 100, 50]}},
             "action": {"type": "play", "media": "a", "start": 1.5, "end": 19.9, "audio": {"var": "@audio"}, "subtitle": 1, "angle": 1,
                        "cues": [{"at": 4, "action": {"type": "run", "action": "skip"}},
                                 {"from": 6, "to": 9, "canvas": {"width": 720, "height": 480},
                                  "buttons": [{"id": "o1", "rect": [10, 10, 50, 20], "action": {"type": "playAll", "items": [{"media": "b"}], "order": "shuffle"}}]}],
                        "keys": {"chapterMenu": {"type": "goto", "menu": "main"}},
                        "prohibits": ["fastForward"],
                        "prohibitsAt": [{"from": 1, "ops": ["stop"]}],
                        "holds": [{"at": 2, "for": 1}, {"at": 3, "for": "input"}],
                        "after": {"type": "saveResume", "media": "a", "at": 12, "after": {"type": "clearResume"}}}},
            {"id": "b2", "rect": [200, 0, 100, 50], "x-hint": true,
             "action": {"type": "do", "steps": [
               {"type": "set", "var": "seen", "op": "add", "value": 1, "then": {"type": "cancelTimer"}},
               {"type": "if", "test": {"var": "seen", "gt": 2}, "then": {"type": "timer", "after": 5, "action": {"type": "exit"}},
                "else": {"type": "requestParental", "level": 4, "then": {"type": "goto", "menu": "main", "transition": "menus/t.mp4"}}}]}}
          ]
        }
      },
      "rootMenu": "main",
      "firstPlay": {"type": "goto", "menu": "main", "history": "replace"},
      "fallback": [{"label": "Extras", "hidden": true, "items": [{"label": "B", "action": {"type": "play", "media": "b"}}]}, {"label": "All", "items": [{"label": "A", "action": {"type": "play", "media": "a", "chapter": 2}}]}]
    }
    """;

    /// <summary>
    /// Parses the text and succeeds only when Ok is true and Manifest is non-null; the property
    /// pattern binds that manifest to m and returns it. Any other result goes to the throw branch,
    /// including Ok being true with a null Manifest. That branch calls Manifest.Parse a second time
    /// on the same text to read its Errors, then joins them with newlines, so the failing test
    /// shows each reported message on its own line. If that second parse reports no errors, the
    /// exception message is empty.
    /// </summary>
    public static Manifest Load(string json) => Manifest.Parse(json) is { Ok: true, Manifest: { } m }
        ? m
        : throw new InvalidOperationException(string.Join("\n", Manifest.Parse(json).Errors));
}
