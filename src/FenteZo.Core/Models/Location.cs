using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace FenteZo.Core.Models;

public class Location
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ShortDescription { get; set; } = string.Empty;
    public string LongDescription { get; set; } = string.Empty;

    /// <summary>
    /// Runtime replacements set by scripts. Null means the authored text is shown; they are saved
    /// with the game because the state carries the adventure.
    /// </summary>
    public string CurrentShortDescription { get; set; }
    public string CurrentLongDescription { get; set; }

    /// <summary>Map position in the Designer.</summary>
    public int GridX { get; set; }
    public int GridY { get; set; }

    /// <summary>Media aliases. Empty = none.</summary>
    public string ImageAlias { get; set; } = string.Empty;
    public string AudioAlias { get; set; } = string.Empty;
    public bool AudioLoop { get; set; }

    /// <summary>Times entered; reset when the long description changes.</summary>
    public int VisitCount { get; set; }

    /// <summary>Times entered; never reset.</summary>
    public int VisitAbsolute { get; set; }

    public bool SkipReachabilityWarning { get; set; }

    public List<Link> Links { get; set; } = new List<Link>();
    public List<int> ItemIds { get; set; } = new List<int>();
    public List<int> NpcIds { get; set; } = new List<int>();
    public List<FurnitureItem> Furniture { get; set; } = new List<FurnitureItem>();
    public List<Variable> Variables { get; set; } = new List<Variable>();
    public List<CommandPattern> Patterns { get; set; } = new List<CommandPattern>();
    public Dictionary<string, string> Events { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Older files can still be read; AdventureMigrations moves the scripts into Events and
    /// clears this, so it is left out on save.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Dictionary<string, string> Scripts { get; set; }

    public string GetShortDescription() => CurrentShortDescription ?? ShortDescription;

    public string GetLongDescription() => CurrentLongDescription ?? LongDescription;

    /// <summary>Case-insensitive. Returns null when no variable has this name.</summary>
    public Variable GetVariable(string name) => Variable.Find(Variables, name);

    /// <summary>Because names match case-insensitively, an existing variable keeps its spelling.</summary>
    public void SetVariable(string name, object value) => Variable.Set(Variables, name, value);
}
