/*
 * Checks that the sample adventure.json loads into the expected model and that a new game opens in
 * the hallway and moves north. The load test pins the exact ids the other test files rely on:
 * hallway 1, kitchen 2, the lamp as item 1, Bob in the kitchen with one topic, and the clock
 * daemon off until OnGameStart turns it on.
 */
namespace FenteZo.Core.Tests;

/// <summary>Loading the sample adventure and starting a new game.</summary>
public class SampleAdventureTests
{
    [Fact]
    public void JsonService_LoadsLocationsLinksItemsAndNpc()
    {
        var adventure = Fixtures.LoadAdventure();

        Assert.Equal("The Little House", adventure.AdventureName);
        Assert.Equal(new[] { "Hallway", "Kitchen", "Garden" }, adventure.Locations.Select(l => l.Name));
        var kitchen = adventure.GetLocation(2);
        Assert.Equal(new[] { "south", "north" }, kitchen.Links.Select(l => l.Direction));
        // Each kitchen link has a single destination: south leads to 1 and north to 3.
        Assert.Equal(new[] { 1, 3 }, kitchen.Links.Select(l => l.Destinations.Single().LocationId));
        Assert.Equal(new[] { 2, 4, 5 }, kitchen.ItemIds);

        var box = adventure.GetItemByName("box");
        Assert.True(box.IsContainer && box.ContentsVisible && !box.IsPickable);
        Assert.True(adventure.GetItemByName("coat").IsWearable);
        Assert.Equal("brass lamp", adventure.GetItem(1).Label);

        var bob = adventure.GetNPCByName("Bob");
        Assert.Equal(2, bob.CurrentLocationId);
        Assert.Equal(new[] { 1 }, kitchen.NpcIds);
        Assert.Equal("weather", bob.Topics.Single().Keyword);
        Assert.Contains("OnGameStart", adventure.GlobalEvents.Keys);
        Assert.False(adventure.GetDaemon("clock").IsEnabled);
    }

    [Fact]
    public async Task NewGame_OpensInTheHallwayAndMovesNorth()
    {
        var game = new SampleGame();

        // The opening gives two lines from game start, then the hallway's text and its exits.
        Assert.Equal(new[]
        {
            "Welcome to the little house.",
            "You hear a clock somewhere.",
            "You are in a narrow hallway. A door leads north to the kitchen.",
            "Exits: north."
        }, game.Opening.OutputLines);
        Assert.Equal(1, game.Here);
        Assert.True(game.State.Adventure.GetDaemon("clock").IsEnabled);   // started by OnGameStart

        string text = await game.Type("north");

        Assert.Equal(2, game.Here);
        Assert.StartsWith("You are in a warm kitchen.", text);
        // Moving records where the player came from and marks the kitchen visited.
        Assert.Equal(1, game.State.Player.PreviousLocationId);
        Assert.True(game.State.Player.HasVisited(2));
    }
}
