using FenteZo.Core.Models;
using FenteZo.Core.Services;

namespace FenteZo.Core.Tests;

/// <summary>T1's sample adventure and a fresh temp folder, shared by the job tests.</summary>
internal static class Fixtures
{
    /// <summary>The copy in the test output, else the example's own file beside this source.</summary>
    public static string AdventurePath([System.Runtime.CompilerServices.CallerFilePath] string source = "")
    {
        var path = Path.Combine(AppContext.BaseDirectory, "adventure.json");
        return File.Exists(path) ? path
            : Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "examples", "FenteZo.Example", "adventure.json");
    }

    public static Adventure LoadAdventure() => new JsonService().LoadAdventure(AdventurePath());

    public static GameEngine Start(Adventure adventure, out GameState state, int seed = 1)
    {
        state = new GameState { Adventure = adventure, Player = new Player { CurrentLocationId = adventure.StartLocationId } };
        state.SetSeed(seed);
        return new GameEngine(state, new MockLLMService());
    }

    public static string TempFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "fentezo-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
