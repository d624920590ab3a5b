using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FenteZo.Core.Models;

public class AdventureTimer
{
    // Low-level round-trip escape hatch for un-modelled JSON.
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement> ExtensionData { get; set; }

    public string Name { get; set; } = string.Empty;
    public int CycleLength { get; set; } = 24;
    public int TurnsPerStep { get; set; } = 1;
    public int StartValue { get; set; } = 1;
    public int ElapsedTurns { get; set; }
    public bool IsRunning { get; set; } = true;

    /// <summary>1-based position in the cycle, based on elapsed turns and StartValue.</summary>
    public int GetCurrentValue()
    {
        // Max guards against a zero or negative step or cycle, which would divide by zero.
        int steps = Math.Max(1, TurnsPerStep);
        int cycle = Math.Max(1, CycleLength / steps);
        int elapsedSteps = ElapsedTurns / steps;
        // With TurnsPerStep 2, CycleLength 24, StartValue 1 and ElapsedTurns 5, the cycle is 12
        // and 2 steps have elapsed, giving 3.
        return ((StartValue - 1 + elapsedSteps) % cycle) + 1;
    }
}
