using FenteZo.Core.Models;
using FenteZo.Core.Scripting;
using FenteZo.Core.Services;

namespace FenteZo.Core.Tests;

/// <summary>The example host's sample adventure and a fresh temp folder, shared by the job tests.</summary>
internal static class Fixtures
{
    /// <summary>The example's adventure.json, copied beside the tests by the project file.</summary>
    public static string AdventurePath => Path.Combine(AppContext.BaseDirectory, "adventure.json");

    public static Adventure LoadAdventure() => new JsonService().LoadAdventure(AdventurePath);

    public static GameEngine Start(Adventure adventure, out GameState state, int seed = 1, ScriptLibrary? library = null)
    {
        state = new GameState { Adventure = adventure, Player = new Player { CurrentLocationId = adventure.StartLocationId } };
        state.SetSeed(seed);
        return new GameEngine(state, new MockLLMService(), library);
    }

    public static string TempFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "fentezo-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
