/*
 * Data for a question the game is waiting for the player to answer, kept in
 * GameState.PendingQuestion; it holds only strings and a string-to-string map of collected
 * answers, all non-null by default.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FenteZo.Core.Models;

public class PendingQuestion
{
    // Low-level round-trip escape hatch for un-modelled JSON.
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement> ExtensionData { get; set; }

    public string Question { get; set; } = string.Empty;
    public string TargetVariable { get; set; } = string.Empty;
    public string PendingScript { get; set; } = string.Empty;
    public string TriggerName { get; set; } = string.Empty;
    public Dictionary<string, string> CollectedAnswers { get; set; } = new Dictionary<string, string>();
}
