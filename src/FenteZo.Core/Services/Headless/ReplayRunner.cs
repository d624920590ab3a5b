using FenteZo.Core.Models;
using FenteZo.Core.Scripting;

namespace FenteZo.Core.Services.Headless;

public sealed class ReplayOptions
{
    /// <summary>Overrides the seed recorded in the .gni.</summary>
    public int? Seed { get; set; }
    /// <summary>
    /// Passed straight to the GameEngine.
    /// </summary>
    public ScriptLimits? Limits { get; set; }
}

public sealed class ReplayResult
{
    /// <summary>Exactly what output windows would have shown, in order.</summary>
    public string Transcript { get; init; } = string.Empty;

    /// <summary>How many inputs were actually processed before the game ended (or could not be).</summary>
    public int Turns { get; init; }

    /// <summary>The seed the run used, whether supplied or recorded.</summary>
    public int Seed { get; init; }

    /// <summary>True when the adventure ended the game.</summary>
    public bool GameOver { get; init; }

    /// <summary>
    /// The most steps any single turn used, and the input that caused it. This is the number to
    /// read against a <c>[limits] max-steps-per-turn</c> ceiling when deciding whether a game is
    /// healthy.
    /// </summary>
    public long MaxStepsPerTurn { get; init; }
    /// <summary>
    /// Null when no later turn used more steps than the opening, which has no input.
    /// </summary>
    public string? MaxStepsInput { get; init; }

    /// <summary>Wall time the costliest turn spent in a script; see <see cref="TurnResult.ScriptMs"/>.</summary>
    public long MaxScriptMsPerTurn { get; init; }

    /// <summary>How many turns hit a script limit during this run.</summary>
    public int BudgetStops { get; init; }

    /// <summary>Every <c>[Script error in …]</c> line produced, across the whole run.</summary>
    public List<string> ScriptErrors { get; init; } = new();

    /// <summary>The game as it stood, for callers that need more than the transcript.</summary>
    public GameState State { get; init; } = null!;
}

/// <summary>
/// Runs a game from recorded inputs with no player. The same seed and the same inputs produce the
/// same output, so a test is one string comparison.
/// </summary>
public static class ReplayRunner
{
    public const string ScriptErrorPrefix = "[Script error in";

    /// <summary>
    /// Plays a <c>.gni</c>. Its seed is used unless overridden.
    /// </summary>
    public static Task<ReplayResult> RunAsync(Adventure adventure, ScriptLibrary? library,
        GniFile gni, ReplayOptions? options = null)
        => RunAsync(adventure, library, gni.Lines.Where(l => !GniFile.IsComment(l)),
            options?.Seed ?? gni.Seed, options?.Limits);

    /// <summary>
    /// Plays raw input lines. A seed still applies when there are none, so a test can check what a
    /// seeded game opens with.
    /// </summary>
    public static async Task<ReplayResult> RunAsync(Adventure adventure, ScriptLibrary? library,
        IEnumerable<string> inputs, int? seed = null, ScriptLimits? limits = null)
    {
        var state = new GameState
        {
            Adventure = adventure,
            Player = new Player { CurrentLocationId = adventure.StartLocationId }
        };

        // The seed is applied before the engine is created, so the opening text already draws from it.
        var used = seed ?? state.Rng.Next();
        state.SetSeed(used);

        // A replay never uses a real LLM.
        var engine = new GameEngine(state, new MockLLMService(), library, limits);
        var writer = new TranscriptWriter(adventure.AdventureName, used);
        var errors = new List<string>();

        var opening = engine.Initialise();
        // The opening is recorded as turn 0 with no input. It counts toward the maxima and budget
        // stops but not toward Turns.
        writer.AddTurn(0, null, opening);
        CollectErrors(opening, errors);
        long maxSteps = opening.StepsUsed;
        long maxMs = opening.ScriptMs;
        string? maxStepsInput = null;
        int stops = opening.ScriptBudgetDetail != null ? 1 : 0;

        int turns = 0;
        var gameOver = opening.IsGameOver;
        foreach (var input in inputs)
        {
            // Inputs left over after the game ends are neither processed nor counted.
            if (gameOver)
            {
                break;
            }

            var result = await engine.ProcessTurnAsync(input).ConfigureAwait(false);
            turns++;

            // A strict comparison keeps the earliest input when turns tie.
            if (result.StepsUsed > maxSteps)
            {
                maxSteps = result.StepsUsed;
                maxStepsInput = input;
            }
            if (result.ScriptMs > maxMs)
            {
                maxMs = result.ScriptMs;
            }
            if (result.ScriptBudgetDetail != null)
            {
                stops++;
            }

            writer.AddTurn(turns, input, result);
            CollectErrors(result, errors);
            // A quit also ends the run and is reported as GameOver. The opening is checked only
            // for IsGameOver.
            gameOver = result.IsGameOver || result.QuitRequested;
        }

        return new ReplayResult
        {
            Transcript = writer.ToString(),
            Turns = turns,
            Seed = used,
            GameOver = gameOver,
            MaxStepsPerTurn = maxSteps,
            MaxStepsInput = maxStepsInput,
            MaxScriptMsPerTurn = maxMs,
            BudgetStops = stops,
            ScriptErrors = errors,
            State = state
        };
    }

    private static void CollectErrors(TurnResult r, List<string> errors)
        => errors.AddRange(r.OutputLines.Where(l => l.StartsWith(ScriptErrorPrefix, StringComparison.Ordinal)));
}
