using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace FenteZo.Core.Models;

public class Item
{
    public int Id { get; set; }

    /// <summary>The technical name scripts use.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The name the player sees. Null or blank = Name.</summary>
    public string DisplayName { get; set; }

    /// <summary>The plural the player may type, e.g. "coins". Null or empty = none.</summary>
    public string PluralName { get; set; }
    public List<string> Aliases { get; set; } = new List<string>();

    public string ShortDescription { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Runtime replacements set by scripts. Null means the authored text is shown; they are saved
    /// with the game because the state carries the adventure.
    /// </summary>
    public string CurrentShortDescription { get; set; }
    public string CurrentDescription { get; set; }

    public float Weight { get; set; }
    public float Size { get; set; }
    public bool IsPickable { get; set; } = true;
    public bool IsWearable { get; set; }
    public bool IsWorn { get; set; }
    public bool IsVisible { get; set; } = true;
    public bool IsOpen { get; set; }

    /// <summary>0 = not a container, -1 = a container without limit, otherwise the most items it holds.</summary>
    public int ContainerCapacity { get; set; }
    public List<int> ContainedItemIds { get; set; } = new List<int>();

    /// <summary>True once it has been described; the long text is shown until then.</summary>
    public bool Interacted { get; set; }

    /// <summary>Where and when the player last saw it. -1 = never.</summary>
    public int LastSeenLocationId { get; set; } = -1;
    public int LastSeenTurn { get; set; }

    public bool SkipOrphanWarning { get; set; }

    public List<Variable> Variables { get; set; } = new List<Variable>();
    public List<CommandPattern> Patterns { get; set; } = new List<CommandPattern>();
    public Dictionary<string, string> Events { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Older files can still be read; AdventureMigrations moves the scripts into Events and
    /// clears this, so it is left out on save.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Dictionary<string, string> Scripts { get; set; }

    /// <summary>The name shown to the player: DisplayName, or Name when that is blank.</summary>
    [JsonIgnore]
    public string Label => string.IsNullOrWhiteSpace(DisplayName) ? Name : DisplayName;

    [JsonIgnore]
    public bool IsContainer => ContainerCapacity != 0;

    /// <summary>Only an open container shows what it holds.</summary>
    [JsonIgnore]
    public bool ContentsVisible => IsContainer && IsOpen;

    /// <summary>The short description in force, or null when there is none.</summary>
    [JsonIgnore]
    public string EffectiveShortDescription => CurrentShortDescription ?? ShortDescription;

    /// <summary>With no short description in force, the description's first line stands in.</summary>
    public string GetShortDescription()
    {
        string shortDesc = EffectiveShortDescription;
        return string.IsNullOrEmpty(shortDesc) ? (GetDescription() ?? string.Empty).Split('\n')[0] : shortDesc;
    }

    public string GetDescription() => CurrentDescription ?? Description;

    /// <summary>Names a script may refer to it by: Name, DisplayName and the aliases.</summary>
    public IEnumerable<string> ScriptNames()
    {
        yield return Name;
        if (!string.IsNullOrWhiteSpace(DisplayName))
        {
            yield return DisplayName;
        }
        foreach (var alias in Aliases)
        {
            yield return alias;
        }
    }

    /// <summary>Every name the player may type: the script names and the plural.</summary>
    public IEnumerable<string> AllNames()
    {
        foreach (var name in ScriptNames())
        {
            yield return name;
        }
        if (!string.IsNullOrWhiteSpace(PluralName))
        {
            yield return PluralName;
        }
    }

    /// <summary>Case-insensitive. Returns null when no variable has this name.</summary>
    public Variable GetVariable(string name) => Variable.Find(Variables, name);

    /// <summary>Because names match case-insensitively, an existing variable keeps its spelling.</summary>
    public void SetVariable(string name, object value) => Variable.Set(Variables, name, value);
}
