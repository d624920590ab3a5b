/*
 * Result of GameState.FindItemOwner: the kind of holder and, for locations, NPCs and containers,
 * that holder's id.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FenteZo.Core.Models;

public class ItemOwner
{
    // Low-level round-trip escape hatch for un-modelled JSON.
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement> ExtensionData { get; set; }

    public OwnerType OwnerType { get; set; }
    public int OwnerId { get; set; }
}
