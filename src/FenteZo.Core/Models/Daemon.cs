/*
 * Data for a named script with an enabled flag and three turn counters; it has no behaviour, the
 * counters default to 0 and IsEnabled defaults to false.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FenteZo.Core.Models;

public class Daemon
{
    // Low-level round-trip escape hatch for un-modelled JSON.
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement> ExtensionData { get; set; }

    public string Name { get; set; } = string.Empty;
    public string Script { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public int StartTurn { get; set; }
    public int TurnCount { get; set; }

    public int StopAfterTurns { get; set; }
}
