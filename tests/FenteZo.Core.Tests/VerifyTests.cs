/*
 * Checks AdventureVerifier, which scans an adventure and reports each finding with its severity,
 * level, owner, trigger and line. The Verify helper defaults to the Structure level, which in
 * these tests also reports syntax, reference and semantic findings. The tests break the fixture
 * adventure on purpose and check that each fault is found at the right level and line, that a
 * Syntax-level run reports nothing deeper, and that library scripts report lines in the library
 * file. They also check that the JSON report matches the result.
 */
using System.Text.Json;
using FenteZo.Core.Scripting;
using FenteZo.Core.Services;
using FenteZo.Core.Services.Headless;

namespace FenteZo.Core.Tests;

public class VerifyTests
{
    private static AdventureVerificationResult Verify(Models.Adventure a, VerificationLevel level = VerificationLevel.Structure)
        => new AdventureVerifier(a, a.LanguageProfile, null, false).Verify(level);

    [Fact]
    public void BrokenExitAndScriptErrorAreFoundAndWrittenAsJson()
    {
        var adventure = Fixtures.LoadAdventure();
        // The Garden's first exit now points to location 9, which does not exist.
        adventure.GetLocation(3).Links[0].Destinations[0].LocationId = 9;
        adventure.Items[0].Events["OnExamine"] = "OutputText(\"x\")\nif then\nendif";
        var result = Verify(adventure);

        var syntax = Assert.Single(result.Errors, i => i.TriggerName == "OnExamine");
        Assert.Equal((VerificationLevel.Syntax, 2, "lamp"), (syntax.Level, syntax.Line, syntax.OwnerName));
        Assert.Single(result.Errors, i => i.OwnerName == "Garden" && i.Message.Contains("ID 9"));
        Assert.False(result.IsValid);

        // The JSON holds the two errors added above. The lamp's syntax error comes first, its
        // level written as the number 1 and its owner labelled with the kind.
        using var json = JsonDocument.Parse(VerifyReport.ToJson("house.json", result));
        Assert.Equal(2, json.RootElement.GetProperty("errors").GetInt32());
        var first = json.RootElement.GetProperty("findings")[0];
        Assert.Equal("error", first.GetProperty("severity").GetString());
        Assert.Equal(1, first.GetProperty("level").GetInt32());
        Assert.Equal("Item 'lamp'", first.GetProperty("owner").GetString());
        Assert.Equal(2, first.GetProperty("line").GetInt32());
    }

    [Fact]
    public void ReferenceFindingsCarryTheirLevelAndStopAtTheRequestedDepth()
    {
        var adventure = Fixtures.LoadAdventure();
        adventure.GlobalEvents["OnTurn"] = "OutputText(\"tick\")\ncall \"Nowhere\"\nItem(\"spoon\").Take()";
        var full = Verify(adventure);
        var call = Assert.Single(full.Warnings, i => i.Message.StartsWith("call \"Nowhere\""));
        Assert.Equal((VerificationLevel.Reference, 2), (call.Level, call.Line));
        Assert.Contains(full.Warnings, i => i.Level == VerificationLevel.Semantic && i.Message.Contains("'Take'"));
        // A run limited to Syntax must report nothing from a deeper level.
        Assert.DoesNotContain(Verify(adventure, VerificationLevel.Syntax).Issues, i => i.Level > VerificationLevel.Syntax);
    }

    [Fact]
    public void LibraryFindingsUseLibraryLines()
    {
        var library = ScriptLibraryParser.Parse("library: L\nformat: 1\n\nprocedure P\n  OutputText(\"a\")\n  if then\n  endif\nendscript\n", "L.gnl").Library!;
        var issue = Assert.Single(AdventureVerifier.VerifyLibraryStandalone(library), i => i.Severity == VerificationSeverity.Error);
        Assert.Equal(("Library", "P", 6), (issue.OwnerType, issue.TriggerName, issue.Line));
    }

    [Fact]
    public void EnterScriptThatPrintsWithoutDescribingIsNoted()
    {
        var adventure = Fixtures.LoadAdventure();
        // The enter script prints something but never a description, which gives an Info finding.
        // Referring to Location.Description is enough to clear it.
        adventure.GlobalEvents["OnLocationEnter"] = "OutputText(\"You step in.\")";
        Assert.True(RoomDescriptionCheck.IsMissing(adventure, null));
        Assert.Contains(Verify(adventure).Issues, i => i.Severity == VerificationSeverity.Info && i.Message.StartsWith("Nothing prints a room description"));
        adventure.GlobalEvents["OnLocationEnter"] = "OutputText(Location.Description)";
        Assert.False(RoomDescriptionCheck.IsMissing(adventure, null));
    }

    [Fact]
    public async Task DefaultDescribeRoomDescribesTheRoomAndItsExits()
    {
        var adventure = Fixtures.LoadAdventure();
        // The default DescribeRoom prints the room's description followed by an "Exits:" line, and
        // the verifier neither asks for a description nor flags the call.
        adventure.GlobalEvents["OnLocationEnter"] = "call \"DescribeRoom\"";
        var engine = Fixtures.Start(adventure, out _);
        Assert.Contains("You are in a narrow hallway. A door leads north to the kitchen.\nExits: north.", string.Join("\n", engine.Initialise().OutputLines));
        Assert.Contains("You are in a warm kitchen. The hallway is south and the garden north.\nExits: south and north.", string.Join("\n", (await engine.ProcessTurnAsync("n")).OutputLines));
        Assert.DoesNotContain(Verify(adventure).Issues, i => i.Message.StartsWith("Nothing prints a room description") || i.Message.Contains("DescribeRoom"));
    }

    [Fact]
    public void SampleAdventureHasNoErrors()
    {
        var result = Verify(Fixtures.LoadAdventure());
        Assert.True(result.IsValid, string.Join("\n", result.Errors));
        Assert.True(result.ScriptCount > 0);
    }

    [Fact]
    public void SoundAlikeCheckKeepsTheKSoundOfCk()
    {
        var adventure = Fixtures.LoadAdventure();
        // "ck" in "black" is read as a k sound, so this name must not trigger a sound-alike
        // finding.
        adventure.GetItem(2)!.Name = "black box";
        Assert.DoesNotContain(Verify(adventure).Issues, i => i.Message.Contains("sound alike"));
    }
}
