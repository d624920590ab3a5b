/*
 * Drives single features of play through SampleGame with typed commands and compares the joined
 * reply text exactly. Each test starts from the sample adventure with its OnGameStart event
 * removed. Then its own tweak runs before the engine starts, so changed items, NPCs, scripts and
 * timers are in place from the first turn. Seed 7 is fixed for every test.
 */
using FenteZo.Core.Models;
using FenteZo.Core.Scripting;
using FenteZo.Core.Services;

namespace FenteZo.Core.Tests;

/// <summary>
/// The parts of the Play job the play-through and turn-rule tests leave out, each walked once by
/// typed commands through a GameEngine joined as ReplayRunner joins it.
/// </summary>
public class PlayFeatureTests
{
    /// <summary>The sample adventure, tweaked, without its ticking clock so replies read exactly.</summary>
    private static SampleGame Start(Action<Adventure>? tweak = null, ScriptLibrary? library = null)
        => new SampleGame(tweak: adventure =>
        {
            // Without OnGameStart the clock daemon is never started, so no ticking line is added
            // to the replies compared below.
            adventure.GlobalEvents.Remove("OnGameStart");
            // The test's tweak runs after the removal, so it can also set global events of its
            // own.
            tweak?.Invoke(adventure);
        }, library: library, seed: 7);

    // ── Items ────────────────────────────────────────────────────────────

    [Fact]
    public async Task OpenShowsContentsAndCloseShutsTheContainer()
    {
        var game = Start(a =>
        {
            // The box starts closed and the lamp (item 1) is moved out of the hallway into it.
            // Opening the box is then the only way to see the lamp.
            var box = a.GetItemByName("box");
            box.IsOpen = false;
            box.ContainedItemIds.Add(1);
            a.GetLocation(1).ItemIds.Remove(1);
        });
        // The box is in the kitchen, north of the start.
        await game.Type("n");

        Assert.Equal("You open the wooden box.\nInside you can see: brass lamp.", await game.Type("open box"));
        Assert.True(game.Item("box").IsOpen);
        Assert.Equal("You close the wooden box.", await game.Type("close box"));
        Assert.False(game.Item("box").IsOpen);
    }

    [Fact]
    public async Task DrinkRunsTheItemScriptAndEatWithoutOneIsRefused()
    {
        var game = Start(a =>
        {
            // A new item with only an OnDrink script. The lamp has no eat script here, so eating
            // it gets the default refusal and the turn counts as a failure.
            a.Items.Add(new Item { Id = 7, Name = "water", Events = { ["OnDrink"] = "OutputText(\"Cold and clear.\")" } });
            a.GetLocation(1).ItemIds.Add(7);
        });

        Assert.Equal("Cold and clear.", await game.Type("drink water"));
        Assert.Equal("You can't eat the brass lamp.", await game.Type("eat lamp"));
        Assert.True(game.Last.IsFailure);
    }

    // ── NPCs and conversation ────────────────────────────────────────────

    [Fact]
    public async Task ShowUseOnAndGiveGoThroughTheirScripts()
    {
        var game = Start(a =>
        {
            var bob = a.GetNPCByName("Bob");
            bob.Events["OnShow"] = "OutputText(\"Bob admires it.\")";
            // OnGive prints its own line and then calls DefaultGive with "quiet". The asserts
            // expect only that line, together with the lamp moved to Bob.
            bob.Events["OnGive"] = "OutputText(\"Bob takes it.\")\nDefaultGive(\"quiet\")";
            a.GetItemByName("lamp").Events["OnUseOn"] = "OutputText(\"You shine the lamp at \" + Input.Target + \".\")";
        });
        // The lamp is taken in the hallway, then the player goes north to Bob.
        await game.Type("take lamp");
        await game.Type("n");

        Assert.Equal("Bob admires it.", await game.Type("show lamp to bob"));
        // Input.Target gives the NPC's name as shown, Bob, not the typed bob.
        Assert.Equal("You shine the lamp at Bob.", await game.Type("use lamp on bob"));
        Assert.Equal("Bob takes it.", await game.Type("give lamp to bob"));
        Assert.False(game.State.Player.HasItem(1));
        Assert.Contains(1, game.State.Adventure.GetNPCByName("Bob").CarriedItemIds);
    }

    [Fact]
    public async Task TopicsListUnaskedThenAskedTopics()
    {
        var game = Start();
        await game.Type("n");

        // Only weather is listed at first. Asking about rain then counts as asking about weather,
        // so the second listing reports it as already asked. "topics for bob" is read as the same
        // command.
        Assert.Equal("You could ask Bob about weather.", await game.Type("topics bob"));
        await game.Type("ask bob about rain");
        Assert.Equal("You've already asked about weather.", await game.Type("topics for bob"));
    }

    // ── Time, score, hints, journal ──────────────────────────────────────

    [Fact]
    public async Task WaitPassesATurn()
    {
        var game = Start();

        // With the clock off, wait gives only its own line and counts one turn.
        Assert.Equal("Time passes.", await game.Type("wait"));
        Assert.Equal(1, game.State.TurnCount);
    }

    [Fact]
    public async Task ScoreReportsWhatAScriptedEventScored()
    {
        // OnPickUp takes the place of the default take, so the script calls DefaultPickUp itself
        // to get "Taken.". It then records 5 points under the key lamp, and both score and
        // ScoreTotal report that 5.
        var game = Start(a => a.GetItemByName("lamp").Events["OnPickUp"] = "DefaultPickUp()\nPlayer.Score(\"lamp\") = 5");

        Assert.Equal("Taken.", await game.Type("take lamp"));
        Assert.Equal("Your score is 5.", await game.Type("score"));
        Assert.Equal(5, game.State.Player.ScoreTotal);
    }

    [Fact]
    public async Task HintRunsTheLocationHintThenContinuesToTheGlobalOne()
    {
        var game = Start(a =>
        {
            // Hint.Continue after the location's line passes the hint on to the global OnHint.
            // Both lines appear in that order and one hint is counted.
            a.GetLocation(1).Events["OnHint"] = "OutputText(\"Try the lamp.\")\nHint.Continue";
            a.GlobalEvents["OnHint"] = "OutputText(\"Look around.\")";
        });

        Assert.Equal("Try the lamp.\nLook around.", await game.Type("hint"));
        Assert.Equal(1, game.State.Player.HintsUsed);
    }

    [Fact]
    public async Task JournalRecapAndLastEntryShowAScriptedEntry()
    {
        var game = Start(a => a.GetItemByName("lamp").Events["OnUse"] = "Journal.Add(\"You lit the lamp.\")");

        // Before any journal entry, recap has a fixed empty reply. Afterwards journal, recap and
        // last entry each show the single entry.
        Assert.Equal("Nothing to recap yet.", await game.Type("recap"));
        await game.Type("take lamp");
        await game.Type("use lamp");

        Assert.Equal("You lit the lamp.", await game.Type("journal"));
        Assert.Equal("You lit the lamp.", await game.Type("recap"));
        Assert.Equal("You lit the lamp.", await game.Type("last entry"));
    }

    // ── Keyword fallback ─────────────────────────────────────────────────

    [Fact]
    public async Task UnmatchedInputFallsBackToTheKeywordService()
    {
        var game = Start();

        // No command pattern matches this sentence, so it goes to the mock language service. That
        // service still finds the lamp and gives its examine text, and WasLLMInterpreted marks the
        // path.
        Assert.Equal("An old brass lamp.", await game.Type("could you check the brass lamp"));
        Assert.True(game.Last.WasLLMInterpreted);
    }

    // ── Scripts, timers, NPC movement, media ─────────────────────────────

    [Fact]
    public async Task ScriptCallsAProcedureALibraryProcedureAndAFunction()
    {
        // A library parsed from text: a header with name and format, then one procedure block
        // closed by endscript.
        var library = ScriptLibraryParser.Parse(
            "library: Helpers\nformat: 1\n\nprocedure Chime\n    OutputText(\"Ding.\")\nendscript\n", "helpers.gnl").Library!;
        var game = Start(a =>
        {
            a.GlobalProcedures["Greet"] = "OutputText(\"Hello.\")";
            a.GlobalFunctions["Twice"] = "function.Twice(n)\n    return n * 2\nendfunction";
            // One script calls the adventure's procedure, the library's procedure and the
            // adventure function, with Twice(21) giving 42. The output follows the call order.
            a.GetItemByName("lamp").Events["OnUse"] = "call Greet\ncall Chime\nOutputText(\"Twice 21 is \" + function.Twice(21) + \".\")";
        }, library);
        await game.Type("take lamp");

        Assert.Equal("Hello.\nDing.\nTwice 21 is 42.", await game.Type("use lamp"));
        Assert.Empty(game.Last.ScriptErrors);
    }

    [Fact]
    public async Task TimerReachesItsValueOnTheThirdTurn()
    {
        var game = Start(a =>
        {
            // A timer with a cycle of 3 turns. OnTurn prints only when its value is 3, which
            // happens on the third wait and not before.
            a.Timers.Add(new AdventureTimer { Name = "bell", CycleLength = 3 });
            a.GlobalEvents["OnTurn"] = "if Timer.Value(\"bell\") = 3 then\n    OutputText(\"The bell rings.\")\nendif";
        });

        Assert.Equal("Time passes.", await game.Type("wait"));
        Assert.Equal("Time passes.", await game.Type("wait"));
        Assert.Equal("Time passes.\nThe bell rings.", await game.Type("wait"));
        Assert.Equal(3, game.State.Adventure.GetTimer("bell").ElapsedTurns);
    }

    [Fact]
    public async Task PatrollingNpcArrivesAndLeavesWithItsMessages()
    {
        var game = Start(a =>
        {
            // Cat starts in the kitchen (2) and patrols between locations 1 and 2. The first wait
            // brings it to the hallway where the player stands, and the second takes it back
            // north. {NpcName} and {DirectionName} are filled in its messages.
            a.NPCs.Add(new NPC
            {
                Id = 2, Name = "Cat", CurrentLocationId = 2, MovementMode = NpcMovementMode.PatrolRoute,
                PatrolRoute = { 1, 2 }, EnterMessage = "{NpcName} pads in.", LeaveMessage = "{NpcName} slinks off {DirectionName}."
            });
            a.GetLocation(2).NpcIds.Add(2);
        });

        Assert.Equal("Time passes.\nCat pads in.", await game.Type("wait"));
        Assert.Contains(2, game.State.Adventure.GetLocation(1).NpcIds);
        Assert.Equal("Time passes.\nCat slinks off north.", await game.Type("wait"));
        Assert.Equal(2, game.State.Adventure.GetNPCByName("Cat").CurrentLocationId);
    }

    [Fact]
    public async Task ScriptAudioImageAndVoiceCommandsReachTheTurnResult()
    {
        // The Audio, Image and Voice lines add no text. Each comes back as one command on the turn
        // result.
        var game = Start(a => a.GetItemByName("lamp").Events["OnUse"] =
            "OutputText(\"The lamp hums.\")\nAudio(\"bell\").Play\nImage.Show(\"map\", \"red\")\nVoice.Set(\"Bob\")");
        await game.Type("take lamp");

        Assert.Equal("The lamp hums.", await game.Type("use lamp"));
        var audio = Assert.Single(game.Last.AudioCommands);
        Assert.Equal((AudioCommandType.Play, "bell"), (audio.Type, audio.Alias));
        Assert.Equal(new ImageShow("map", "red"), Assert.Single(game.Last.ImagesToShow));
        var voice = Assert.Single(game.Last.VoiceCommands);
        Assert.Equal((VoiceCommandType.SetVoice, "Bob"), (voice.Type, voice.ProfileName));
    }
}
