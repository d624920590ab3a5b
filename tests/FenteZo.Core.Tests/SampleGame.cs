using FenteZo.Core.Models;
using FenteZo.Core.Scripting;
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

    /// <summary><paramref name="tweak"/> changes the loaded adventure before the game starts.</summary>
    public SampleGame(string saveFilePath = "", Action<Adventure>? tweak = null, ScriptLibrary? library = null, int seed = 42)
    {
        var adventure = Fixtures.LoadAdventure();
        tweak?.Invoke(adventure);
        Engine = Fixtures.Start(adventure, out var state, seed, library);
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
