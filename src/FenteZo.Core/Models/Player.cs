using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace FenteZo.Core.Models;

public class Player
{
    public string Name { get; set; } = string.Empty;
    public int CurrentLocationId { get; set; }

    /// <summary>The location the player came from. 0 = none.</summary>
    public int PreviousLocationId { get; set; }
    public List<int> CarriedItemIds { get; set; } = new List<int>();
    public HashSet<int> VisitedLocationIds { get; set; } = new HashSet<int>();
    public List<JournalEntry> Journal { get; set; } = new List<JournalEntry>();
    public int HintsUsed { get; set; }

    /// <summary>Named score entries. A plain score assignment writes the "default" entry.</summary>
    public Dictionary<string, int> ScoredEntries { get; set; } = new Dictionary<string, int>();
    public List<Variable> Variables { get; set; } = new List<Variable>();

    /// <summary>The sum of all score entries.</summary>
    [JsonIgnore]
    public int ScoreTotal => ScoredEntries.Values.Sum();

    /// <summary>Only items carried directly count; items inside a carried container do not.</summary>
    public bool HasItem(int itemId) => CarriedItemIds.Contains(itemId);

    public void MarkVisited(int locationId) => VisitedLocationIds.Add(locationId);

    public bool HasVisited(int locationId) => VisitedLocationIds.Contains(locationId);

    /// <summary>Total weight of the items carried directly.</summary>
    public float GetCarryWeight(IEnumerable<Item> items) => items.Where(i => HasItem(i.Id)).Sum(i => i.Weight);

    /// <summary>Total size of the items carried directly.</summary>
    public float GetCarrySize(IEnumerable<Item> items) => items.Where(i => HasItem(i.Id)).Sum(i => i.Size);

    /// <summary>Case-insensitive. Returns null when no variable has this name.</summary>
    public Variable GetVariable(string name) => Variable.Find(Variables, name);

    /// <summary>Because names match case-insensitively, an existing variable keeps its spelling.</summary>
    public void SetVariable(string name, object value) => Variable.Set(Variables, name, value);
}
