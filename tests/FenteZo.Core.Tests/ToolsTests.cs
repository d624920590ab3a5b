/*
 * Tests the editor tools that work over a loaded adventure. AdventureSearcher finds text in
 * descriptions and scripts and reports where each match sits. LocationRenumberer builds an
 * old-to-new id mapping from grid positions, applies it, and lists script lines that mention
 * location ids. LibraryScriptListing lays out library and engine-default scripts as rows, with
 * override flags. StateInspector turns a running GameState into a labelled tree. Each test loads
 * the fixture adventure afresh, so one test's edits never reach another.
 */
using FenteZo.Core.Scripting;
using FenteZo.Core.Services;

namespace FenteZo.Core.Tests;

public class ToolsTests
{
    // ---- find ----

    [Fact]
    public void SearchFindsAWordInADescriptionAndInAScript()
    {
        var rows = AdventureSearcher.Search(Fixtures.LoadAdventure(), new SearchOptions("clock"));
        Assert.Equal(new[] { 1, 2 }, rows.Where(r => r.OwnerKind == FindOwnerKind.GlobalEvent).Select(r => r.Line));
        var script = rows.First(r => r.OwnerKind == FindOwnerKind.GlobalEvent);
        Assert.Equal(("Script", "OnGameStart", true), (script.Category, script.Trigger, script.IsScript));
        Assert.Contains(rows, r => r.OwnerKind == FindOwnerKind.Daemon && r.IsScript);

        var kitchen = AdventureSearcher.Search(Fixtures.LoadAdventure(), new SearchOptions("kitchen"));
        var hall = Assert.Single(kitchen, r => r.OwnerName == "Hallway");
        Assert.Equal(("Description", "Long description", 1), (hall.Category, hall.Field, hall.OwnerId));
        // Column and MatchLength index into Snippet, so slicing the snippet with them gives back
        // the searched word.
        Assert.Equal("kitchen", hall.Snippet.Substring(hall.Column, hall.MatchLength));
    }

    [Fact]
    public void WholeWordAndMatchCaseNarrowTheSearch()
    {
        var adventure = Fixtures.LoadAdventure();
        Assert.Contains(AdventureSearcher.Search(adventure, new SearchOptions("ticks")), r => r.OwnerKind == FindOwnerKind.Daemon);
        // A plain search finds "tick" inside "ticks", but whole-word matching does not. The
        // default search also ignores case, so "BOB" finds a match that MatchCase rules out.
        Assert.Empty(AdventureSearcher.Search(adventure, new SearchOptions("tick", WholeWord: true)));
        Assert.NotEmpty(AdventureSearcher.Search(adventure, new SearchOptions("BOB")));
        Assert.Empty(AdventureSearcher.Search(adventure, new SearchOptions("BOB", MatchCase: true)));
    }

    // ---- renumber ----

    [Fact]
    public async Task RenumberFollowsTheGridAndReportsScriptReferences()
    {
        var adventure = Fixtures.LoadAdventure();
        // Garden top-left, kitchen below it, hallway last: 3 -> 1, 2 -> 2, 1 -> 3.
        (adventure.GetLocation(3).GridX, adventure.GetLocation(3).GridY) = (0, 0);
        (adventure.GetLocation(2).GridX, adventure.GetLocation(2).GridY) = (0, 100);
        (adventure.GetLocation(1).GridX, adventure.GetLocation(1).GridY) = (0, 200);
        // This script tests for location 3, which is about to become 1, so it should come back as
        // a script reference.
        adventure.GlobalEvents["OnTurn"] = "if Player.LocationId = 3 then\n  OutputText(\"Birds sing.\")\nendif";

        // With the grid set above, the mapping is 3 to 1, 2 to 2 and 1 to 3; location 2 keeps its
        // id, so only two locations change.
        var mapping = LocationRenumberer.BuildMapping(adventure, 140, 100, 10);
        var result = LocationRenumberer.Apply(adventure, mapping);

        Assert.Equal(2, result.ChangedCount);
        var reference = Assert.Single(result.ScriptReferences);
        // The reference carries the old id, the new id and the text of the script line where the
        // id appears.
        Assert.Equal((3, (int?)1, "if Player.LocationId = 3 then"), (reference.OldId, reference.NewId, reference.Snippet));
        // Other location ids are remapped as well: the start, the hallway at 1, is now 3, and
        // Bob's location 2 keeps its number.
        Assert.Equal(3, adventure.StartLocationId);
        Assert.Equal(2, adventure.NPCs[0].CurrentLocationId);
        Assert.Equal("Garden", adventure.GetLocation(1).Name);

        // Two moves north from the renumbered start go hallway, kitchen, garden, so the exits
        // still lead to the right rooms under their new ids.
        var engine = Fixtures.Start(adventure, out var state);
        engine.Initialise();
        await engine.ProcessTurnAsync("north");
        await engine.ProcessTurnAsync("north");
        Assert.Equal("Garden", state.CurrentLocation.Name);
    }

    [Fact]
    public void RenumberReportsAReferenceToALocationThatDoesNotExist()
    {
        var adventure = Fixtures.LoadAdventure();
        // Location 7 does not exist, so its reference comes back with a null NewId; the fixture's
        // own grid leaves every id unchanged.
        adventure.GlobalEvents["OnTurn"] = "Player.GoTo(7)";
        var result = LocationRenumberer.Apply(adventure, LocationRenumberer.BuildMapping(adventure, 140, 100, 10));
        Assert.Equal(0, result.ChangedCount);
        var reference = Assert.Single(result.ScriptReferences);
        Assert.Equal((7, (int?)null), (reference.OldId, reference.NewId));
    }

    // ---- library listing ----

    [Fact]
    public void LibraryListingListsBySourceWithOverrides()
    {
        var adventure = Fixtures.LoadAdventure();
        adventure.ScriptLibrary = "Library.gnl";
        adventure.GlobalProcedures["Greet"] = "OutputText(\"Hi\")";
        // The adventure library "House" (version 2) defines Greet and Wave, the engine default
        // "Core" also defines Wave, and the adventure's own Greet sits in GlobalProcedures.
        var library = ScriptLibraryParser.Parse("library: House\nversion: 2\n\nprocedure Greet\n  OutputText(\"Hello\")\nendscript\n\nscript Wave\n  OutputText(\"Bye\")\nendscript\n", "Library.gnl").Library!;
        var engine = ScriptLibraryParser.Parse("library: Core\n\nscript Wave\n  OutputText(\"Ciao\")\nendscript\n", "default.gnl").Library!;

        var rows = LibraryScriptListing.Build(adventure, library, engine);

        // Rows list the adventure library first, then the engine default. The library's Greet is
        // overridden by the adventure's procedure, and the engine's Wave by the library's Wave,
        // while the library's Wave is overridden by nothing.
        Assert.Equal(new[] { ("Greet", ScriptSource.AdventureLibrary, true), ("Wave", ScriptSource.AdventureLibrary, false), ("Wave", ScriptSource.DefaultLibrary, true) },
            rows.Select(r => (r.Name, r.Source, r.IsOverridden)));
        Assert.Equal(("Library: House", "Library.gnl · v2"), (rows[0].Owner, rows[0].Details));
        Assert.Equal("Engine default: Core", rows[2].Owner);
        // Text is the script body without its header and endscript lines, with its indentation
        // kept.
        Assert.Equal("  OutputText(\"Bye\")", rows[1].Text);
        // An engine-default script that nothing overrides is hidden when engine defaults are
        // switched off.
        Assert.False(LibraryScriptListing.IsShown(isEngineDefault: true, isOverridden: false, showEngineDefaults: false));
        Assert.True(LibraryScriptListing.OverridesLibrary("greet", library));
    }

    // ---- state inspector ----

    [Fact]
    public async Task StateInspectorDescribesARunningGame()
    {
        var engine = Fixtures.Start(Fixtures.LoadAdventure(), out var state);
        engine.Initialise();
        // After one turn the counter reads 1 and the lamp is carried; the clock daemon, started at
        // game start, is still running.
        await engine.ProcessTurnAsync("take lamp");

        var root = StateInspector.Build(state);
        // The first child of the root is the ActiveNow section; the NPCs section sits among the
        // later children.
        var active = root.Children[0];
        Assert.Equal(StateInspector.ActiveNow, active.Label);
        StateNode Child(string label) => Assert.Single(active.Children, c => c.Label == label);
        Assert.Equal("1", Child("Turn").Value);
        Assert.Equal("Hallway (1)", Child("Location").Value);
        Assert.Equal("lamp", Assert.Single(Child("Carrying").Children).Label);
        Assert.Equal("clock", Assert.Single(Child("Daemons Running").Children).Label);
        Assert.Equal("(none)", Child("Waiting For An Answer").Value);
        Assert.Contains(root.Children, c => c.Label == StateInspector.Npcs && c.Children.Any(n => n.Label == "Bob (1)"));
    }
}
