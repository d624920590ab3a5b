/*
 * These xUnit tests check how adventures and games in progress are saved and loaded. Adventures
 * are written as a package through AdventurePackageService or as JSON through JsonService, then
 * read back through PackageLoader or JsonService. The result is compared with the original through
 * the snapshot from SaveGameService.Baseline. The game tests share PlayAndSave, which plays three
 * turns and saves, and then alter a second, unplayed copy of the adventure before loading the save
 * into it. The last two tests call AdventureDiff.Compute and Apply directly on JSON nodes.
 */
using System.IO.Compression;
using FenteZo.Core.Models;
using FenteZo.Core.Services;
using FenteZo.Core.Services.Headless;
using FenteZo.Core.Services.Saving;

namespace FenteZo.Core.Tests;

public class PackageAndSaveTests
{
    /// <summary>
    /// Library source passed to SavePackageAsync in the first test, which later finds its procedure
    /// Knock in the loaded library.
    /// </summary>
    private const string LibraryText = "library: House\nformat: 1\n\nprocedure Knock\n    OutputText(\"Knock knock.\")\nendscript\n";

    // ---- adventures: package, JSON, migration, compatibility ----

    [Fact]
    public async Task PackageSavedAsTheDesignerDoesLoadsBackTheSame()
    {
        var folder = Fixtures.TempFolder();
        var media = Directory.CreateDirectory(Path.Combine(folder, "media")).FullName;
        File.WriteAllBytes(Path.Combine(media, "door.png"), new byte[] { 1, 2, 3 });
        var adventure = Fixtures.LoadAdventure();
        // The package names this library, and LibraryText supplies its content; without that text
        // the same name produces a diagnostic, as PackageNamingAMissingLibraryReportsIt shows.
        adventure.ScriptLibrary = "Library.gnl";
        adventure.MediaFiles.Add(new MediaFile { FileName = "door.png", Alias = "door", MediaType = MediaType.Image });
        var path = Path.Combine(folder, "house.gnp");

        await new AdventurePackageService().SavePackageAsync(adventure, path, media, LibraryText);
        // The second argument is the folder the package is extracted into, where door.png is read
        // back from.
        var loaded = await PackageLoader.LoadAsync(path, Path.Combine(folder, "out"));

        Assert.Equal(SaveGameService.Baseline(adventure), loaded.Baseline);
        Assert.NotNull(loaded.Library!.FindProcedure("Knock"));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(folder, "out", "door.png")));
        Assert.True(loaded.Compatibility.CanPlay);
    }

    [Fact]
    public async Task JsonSavedAsTheDesignerDoesReadsBackTheSame()
    {
        var adventure = Fixtures.LoadAdventure();
        var path = Path.Combine(Fixtures.TempFolder(), "house.gna");
        await new JsonService().SaveAdventureAsync(adventure, path);
        // A plain .gna JSON file goes through the same PackageLoader entry point but carries no
        // library.
        var loaded = await PackageLoader.LoadAsync(path);
        Assert.Equal(SaveGameService.Baseline(adventure), loaded.Baseline);
        Assert.Null(loaded.Library);
    }

    [Fact]
    public async Task OlderFileIsMigratedOnLoad()
    {
        // This is the old shape: a destination given as the string "2", ExamineDescription, a
        // variable with no type, and event and helper scripts mixed together under GlobalScripts,
        // plus a top-level PlayingScript.
        const string old = """
            { "AdventureName": "Old", "StartLocationId": 1,
              "Locations": [ { "Id": 1, "Name": "A", "Links": [ { "Direction": "north", "Destinations": [ { "Destination": "2" } ] } ] },
                             { "Id": 2, "Name": "B" } ],
              "NPCs": [ { "Id": 1, "Name": "Ann", "ExamineDescription": "Tall." } ],
              "GlobalVariables": [ { "Name": "count", "Value": 3 } ],
              "GlobalScripts": { "OnGameStart": "OutputText(\"hi\")", "ShowHints": "OutputText(\"hint\")", "Helper": "OutputText(\"x\")" },
              "PlayingScript": "OutputText(\"entered\")" }
            """;
        var path = Path.Combine(Fixtures.TempFolder(), "old.json");
        File.WriteAllText(path, old);
        var adventure = await new JsonService().LoadAdventureAsync(path);

        // The string destination "2" becomes the numeric LocationId 2.
        Assert.Equal(2, adventure.Locations[0].Links[0].Destinations[0].LocationId);
        Assert.Equal("Tall.", adventure.NPCs[0].Description);
        // The type is taken from the value 3.
        Assert.Equal(VarType.Int, adventure.GlobalVariables[0].Type);
        // The keys are sorted before comparing: OnGameStart is kept, and ShowHints and
        // PlayingScript end up as OnHelp and OnLocationEnter, while Helper does not become an
        // event.
        Assert.Equal(new[] { "OnGameStart", "OnHelp", "OnLocationEnter" }, adventure.GlobalEvents.Keys.Order());
        Assert.Equal("OutputText(\"x\")", adventure.GlobalProcedures["Helper"]);
        // The old property name must not survive into the migrated snapshot.
        Assert.DoesNotContain("GlobalScripts", SaveGameService.Baseline(adventure));
    }

    [Fact]
    public async Task NewerAdventureIsNotPlayable()
    {
        var adventure = Fixtures.LoadAdventure();
        adventure.MinEngineLevel = 2;
        var path = Path.Combine(Fixtures.TempFolder(), "new.gnp");
        await new AdventurePackageService().SavePackageAsync(adventure, path);
        var result = (await PackageLoader.LoadAsync(path)).Compatibility;
        Assert.False(result.CanPlay);
        Assert.Equal((2, 1), (result.Required, result.Supported));
        Assert.NotEmpty(result.Message);
    }

    [Fact]
    public async Task NewerPackageFormatIsRefused()
    {
        var path = Path.Combine(Fixtures.TempFolder(), "future.gnp");
        // The zip is hand-built with only meta.json declaring FormatVersion 2; the loader must
        // throw rather than return a result.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("meta.json").Open()))
            writer.Write("{ \"FormatVersion\": 2 }");
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => PackageLoader.LoadAsync(path));
        Assert.Contains("newer", ex.Message);
    }

    [Fact]
    public async Task PackageNamingAMissingLibraryReportsIt()
    {
        var adventure = Fixtures.LoadAdventure();
        adventure.ScriptLibrary = "Library.gnl";
        var path = Path.Combine(Fixtures.TempFolder(), "nolib.gnp");
        await new AdventurePackageService().SavePackageAsync(adventure, path);
        // With ScriptLibrary set but no library text saved, the library is null and exactly one
        // diagnostic explains why.
        var loaded = await new AdventurePackageService().LoadPackageAsync(path, Fixtures.TempFolder());
        Assert.Null(loaded.Library);
        Assert.Contains("does not contain it", Assert.Single(loaded.LibraryDiagnostics).Message);
    }

    [Fact]
    public async Task BrokenExitInJsonIsRefusedWithEveryError()
    {
        var path = Path.Combine(Fixtures.TempFolder(), "broken.json");
        // The file breaks two rules at once, an empty name and an exit to location 9 that does not
        // exist; the message counts 2 errors, so both are reported in one exception.
        File.WriteAllText(path, """{ "AdventureName": "", "StartLocationId": 1, "Locations": [ { "Id": 1, "Links": [ { "Direction": "up", "Destinations": [ { "LocationId": 9 } ] } ] } ] }""");
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => new JsonService().LoadAdventureAsync(path));
        Assert.Contains("2 error(s)", ex.Message);
        Assert.Contains("non-existent location 9", ex.Message);
    }

    // ---- games in progress ----

    private static async Task<(string SavePath, Adventure Installed)> PlayAndSave()
    {
        var engine = Fixtures.Start(Fixtures.LoadAdventure(), out var state);
        // SaveFilePath is set before the turns run, so that the "save" command writes to this
        // path.
        state.SaveFilePath = Path.Combine(Fixtures.TempFolder(), "game.gns");
        engine.Initialise();
        // The lamp (item 1) is taken at location 1, the player moves north to location 2, then the
        // game is saved.
        foreach (var input in new[] { "take lamp", "north", "save" })
            await engine.ProcessTurnAsync(input);
        // A fresh copy stands as the installed adventure, and each caller changes it to simulate
        // an update.
        return (state.SaveFilePath, Fixtures.LoadAdventure());
    }

    [Fact]
    public async Task SavedGameRestoresWhereThePlayerWas()
    {
        var (path, installed) = await PlayAndSave();
        var loaded = await new JsonService().LoadGameAsync(path, installed);
        // An unchanged installed adventure gives Same and no notes.
        Assert.Equal(SaveLoadOutcome.Same, loaded.Outcome);
        Assert.Empty(loaded.Notes);

        var engine = new GameEngine(loaded.State, new MockLLMService());
        Assert.Equal(2, loaded.State.Player.CurrentLocationId);
        Assert.Contains("brass lamp", string.Join("\n", (await engine.ProcessTurnAsync("inventory")).OutputLines));
        // Taking the lamp must have removed item 1 from location 1 in the restored adventure.
        Assert.DoesNotContain(1, loaded.State.Adventure.GetLocation(1).ItemIds);
    }

    [Fact]
    public async Task SaveSurvivesAnAdventureUpdateAndTakesItsFixes()
    {
        var (path, installed) = await PlayAndSave();
        // Raising the revision and editing a description makes the load report Updated.
        installed.RevisionNumber = 1;
        installed.GetLocation(2).LongDescription = "You are in a spotless kitchen.";

        var loaded = await new JsonService().LoadGameAsync(path, installed);
        Assert.Equal(SaveLoadOutcome.Updated, loaded.Outcome);
        var engine = new GameEngine(loaded.State, new MockLLMService());
        Assert.NotEmpty(engine.LoadNote(loaded.Outcome));
        Assert.Contains("spotless", string.Join("\n", (await engine.ProcessTurnAsync("look")).OutputLines));
        Assert.Contains(1, loaded.State.Player.CarriedItemIds);
    }

    [Fact]
    public async Task SaveOlderThanTheAdventureAcceptsIsRefused()
    {
        var (path, installed) = await PlayAndSave();
        installed.RevisionNumber = 3;
        // The save comes from an earlier revision than 2, the oldest revision the installed
        // adventure accepts, so it is refused and no State is produced.
        installed.SavesCompatibleFromRevision = 2;
        var loaded = await new JsonService().LoadGameAsync(path, installed);
        Assert.Equal(SaveLoadOutcome.Incompatible, loaded.Outcome);
        Assert.Null(loaded.State);
    }

    [Fact]
    public async Task SaveWhosePlayerLocationWasRemovedIsRefused()
    {
        var (path, installed) = await PlayAndSave();
        // Location 2 is where the save left the player.
        installed.Locations.RemoveAll(l => l.Id == 2);
        installed.GetLocation(1).Links.Clear();
        installed.GetLocation(3).Links.Clear();
        var loaded = await new JsonService().LoadGameAsync(path, installed);
        // With the player's location gone, the load is refused, and the note names location 2.
        Assert.Equal(SaveLoadOutcome.Incompatible, loaded.Outcome);
        Assert.Contains(loaded.Notes, n => n.Contains("location 2"));
    }

    [Fact]
    public async Task CarriedItemRemovedFromTheAdventureIsDroppedWithANote()
    {
        var (path, installed) = await PlayAndSave();
        installed.Items.RemoveAll(i => i.Id == 1);
        // Item 1 is removed both from the items list and from location 1, and the load still
        // succeeds with the item dropped from the inventory.
        installed.GetLocation(1).ItemIds.Remove(1);
        var loaded = await new JsonService().LoadGameAsync(path, installed);
        Assert.Empty(loaded.State.Player.CarriedItemIds);
        Assert.Contains(loaded.Notes, n => n.StartsWith("Dropped 1 carried item"));
    }

    [Fact]
    public void SaveFromANewerEngineThrows()
    {
        var ex = Assert.Throws<InvalidDataException>(() => SaveGameService.Load("""{ "engineLevel": 2, "gameState": {}, "changes": [] }""", Fixtures.LoadAdventure()));
        Assert.Contains("engine level 2", ex.Message);
    }

    [Fact]
    public void FileThatIsNotASaveIsIncompatible()
    {
        var result = SaveGameService.Load("[1]", Fixtures.LoadAdventure());
        Assert.Equal((SaveLoadOutcome.Incompatible, "Not a save in the current format."), (result.Outcome, Assert.Single(result.Notes)));
    }

    [Fact]
    public async Task RestoreIntoARunningGameKeepsItsObjects()
    {
        var (path, installed) = await PlayAndSave();
        var engine = Fixtures.Start(installed, out var running);
        engine.Initialise();
        // Keep the running game's own lamp object, so that identity can be checked after the
        // restore.
        var lamp = running.Adventure.GetItem(1);
        var loaded = await new JsonService().LoadGameAsync(path, Fixtures.LoadAdventure());

        // Restore copies the loaded state into the running game; Assert.Same shows that existing
        // item objects are reused, not replaced.
        StateRestore.Restore(running, loaded.State);
        Assert.Same(lamp, running.Adventure.GetItem(1));
        Assert.Equal(2, running.Player.CurrentLocationId);
        Assert.Contains("brass lamp", string.Join("\n", (await engine.ProcessTurnAsync("inventory")).OutputLines));
    }

    [Fact]
    public void DiffChangeToARemovedElementIsSkippedWithItsReason()
    {
        var baseline = System.Text.Json.Nodes.JsonNode.Parse("""{ "Items": [ { "Id": 1, "Name": "a" } ] }""")!;
        var current = System.Text.Json.Nodes.JsonNode.Parse("""{ "Items": [ { "Id": 1, "Name": "b" } ] }""")!;
        // The only change here renames item 1 from "a" to "b".
        var changes = AdventureDiff.Compute(baseline, current);
        var target = System.Text.Json.Nodes.JsonNode.Parse("""{ "Items": [] }""")!;
        // The target has no item 1, so the change is skipped and its reason is recorded instead of
        // throwing.
        var result = AdventureDiff.Apply(target, changes);
        Assert.Contains("no longer exists", Assert.Single(result.Skipped));
    }

    [Fact]
    public void DiffAddsAndRemovesEveryElementThatSharesAKey()
    {
        // All three timers share the Name "t", so the diff cannot tell them apart by name alone.
        var three = System.Text.Json.Nodes.JsonNode.Parse("""{ "Timers": [ { "Name": "t", "V": 1 }, { "Name": "t", "V": 2 }, { "Name": "t", "V": 3 } ] }""")!;
        var one = System.Text.Json.Nodes.JsonNode.Parse("""{ "Timers": [ { "Name": "t", "V": 1 } ] }""")!;
        // Both directions are run: from three down to one, then from one up to three.
        foreach (var (baseline, current) in new[] { (three, one), (one, three) })
        {
            // Apply mutates its target, and three and one are reused in the next pass, so the
            // target is a clone.
            var target = baseline.DeepClone();
            var result = AdventureDiff.Apply(target, AdventureDiff.Compute(baseline, current));
            Assert.Empty(result.Skipped);
            // After the diff is applied, the clone must equal current exactly, including how many
            // elements share the name.
            Assert.True(System.Text.Json.Nodes.JsonNode.DeepEquals(current, target));
        }
    }
}
