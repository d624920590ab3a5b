namespace FenteZo.Core.Services.Saving;

using FenteZo.Core.Models;

using System.Collections.Generic;

/// <summary>
/// The result of loading a saved game: the resulting game state, the outcome of the load, and the notes collected along the way.
/// </summary>
public sealed record SaveLoadResult(GameState State, SaveLoadOutcome Outcome, IReadOnlyList<string> Notes);
