using FenteZo.Core.Models;
using FenteZo.Core.Services;

namespace FenteZo.Core.Tests;

/// <summary>
/// A game of the sample adventure (<see cref="Fixtures"/>), played by typed commands through the
/// GameEngine as the example host builds it.
/// </summary>
internal sealed class SampleGame
{
    public GameState State { get; }
    public GameEngine Engine { get; }
    public TurnResult Opening { get; }
    public TurnResult Last { get; private set; }

    public SampleGame(string saveFilePath = "")
    {
        Engine = Fixtures.Start(Fixtures.LoadAdventure(), out var state, seed: 42);
        State = state;
        State.SaveFilePath = saveFilePath;
        Opening = Last = Engine.Initialise();
    }

    /// <summary>Plays one typed command and returns its output lines joined by newlines.</summary>
    public async Task<string> Type(string input)
    {
        Last = await Engine.ProcessTurnAsync(input);
        return string.Join("\n", Last.OutputLines);
    }

    public Item Item(string name) => State.Adventure.GetItemByName(name);

    public int Here => State.Player.CurrentLocationId;
}
