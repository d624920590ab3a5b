/*
 * Plays one long sequence through SampleGame with the default seed. After each command it checks
 * the reply's opening text and the state that command changed: location, inventory, worn flag,
 * container contents, topic and journal. Later steps rely on earlier ones, such as the lamp and
 * coat being carried when the player goes back north.
 */
namespace FenteZo.Core.Tests;

/// <summary>A play through the sample adventure by typed commands, as the example host plays it.</summary>
public class PlayThroughTests
{
    [Fact]
    public async Task TypedCommands_MoveTakeDropPutWearTalkAskAndUndo()
    {
        var game = new SampleGame();
        var lamp = game.Item("lamp");
        var coat = game.Item("coat");
        var box = game.Item("box");
        // After undo this topic is looked up again through the adventure rather than read through
        // this reference.
        var weather = game.State.Adventure.GetNPCByName("Bob").Topics[0];

        Assert.StartsWith("You are in a warm kitchen.", await game.Type("n"));
        Assert.Equal(2, game.Here);
        Assert.StartsWith("You are in the hallway.", await game.Type("south"));   // second visit: short text
        Assert.Equal(1, game.Here);

        Assert.StartsWith("Taken.", await game.Type("take lamp"));
        Assert.True(game.State.Player.HasItem(lamp.Id));
        Assert.StartsWith("Dropped.", await game.Type("drop lamp"));
        Assert.False(game.State.Player.HasItem(lamp.Id));
        Assert.Contains(lamp.Id, game.State.CurrentLocation.ItemIds);

        await game.Type("take lamp");
        await game.Type("take coat");
        Assert.StartsWith("You put on the green coat.", await game.Type("wear coat"));
        Assert.True(coat.IsWorn);
        // The inventory line marks worn items.
        Assert.Equal("You are carrying brass lamp and green coat (worn).", await game.Type("i"));
        Assert.Equal("An old brass lamp.", await game.Type("examine lamp"));

        await game.Type("n");
        Assert.StartsWith("You put the brass lamp in the wooden box.", await game.Type("put lamp in box"));
        Assert.Contains(lamp.Id, box.ContainedItemIds);
        Assert.False(game.State.Player.HasItem(lamp.Id));
        Assert.Contains("Inside you can see: brass lamp.", await game.Type("examine box"));

        Assert.StartsWith("Bob smiles. \"Ask me about the weather.\"", await game.Type("talk to bob"));
        Assert.StartsWith("\"Rain again tomorrow,\" says Bob.", await game.Type("ask bob about weather"));
        Assert.True(weather.IsDiscussed);
        Assert.Single(game.State.Player.Journal);

        // Undo takes back only the last turn, the question to Bob: the topic is unasked again and
        // the journal entry it added is gone.
        Assert.StartsWith("Undone.", await game.Type("undo"));
        weather = game.State.Adventure.GetNPCByName("Bob").Topics[0];
        Assert.False(weather.IsDiscussed);
        Assert.Empty(game.State.Player.Journal);

        // Input nothing can place gets the fixed reply and counts as a failed turn.
        Assert.Equal("I'm not sure what you mean.", await game.Type("xyzzy"));
        Assert.True(game.Last.IsFailure);
    }
}
