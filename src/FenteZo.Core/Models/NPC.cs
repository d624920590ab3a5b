using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace FenteZo.Core.Models;

public class NPC
{
    // Low-level round-trip escape hatch for un-modelled JSON.
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement> ExtensionData { get; set; }

    public int Id { get; set; }

    /// <summary>The technical name scripts use.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The name the player sees. Null or blank = Name.</summary>
    public string DisplayName { get; set; }
    public List<string> Aliases { get; set; } = new List<string>();

    public string ShortDescription { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Runtime replacements set by scripts. Null means the authored text is shown; they are saved
    /// with the game because the state carries the adventure.
    /// </summary>
    public string CurrentShortDescription { get; set; }
    public string CurrentDescription { get; set; }

    public int CurrentLocationId { get; set; }
    public List<int> CarriedItemIds { get; set; } = new List<int>();

    public bool IsEnabled { get; set; } = true;
    public bool IsVisible { get; set; } = true;
    public bool IsAlive { get; set; } = true;

    /// <summary>A static NPC never moves, whatever its movement mode.</summary>
    public bool IsStatic { get; set; }
    public bool FollowsPlayer { get; set; }

    /// <summary>Whether the items it carries can be seen.</summary>
    public bool ItemsVisible { get; set; }

    /// <summary>True once it has been described; the long text is shown until then.</summary>
    public bool Interacted { get; set; }

    /// <summary>Where and when the player last saw it. -1 = never.</summary>
    public int LastSeenLocationId { get; set; } = -1;
    public int LastSeenTurn { get; set; }

    /// <summary>Key into Adventure.VoiceProfiles. Null = the narrator's voice.</summary>
    public string VoiceProfile { get; set; }

    public NpcMovementMode MovementMode { get; set; }

    /// <summary>The locations a RandomFromList NPC may roam.</summary>
    public List<int> MovementLocationIds { get; set; } = new List<int>();

    /// <summary>Location id -> weight for WeightedRandom. Locations not listed weigh 1.</summary>
    public Dictionary<int, int> LocationWeights { get; set; } = new Dictionary<int, int>();
    public List<int> PatrolRoute { get; set; } = new List<int>();

    /// <summary>The next PatrolRoute entry.</summary>
    public int PatrolIndex { get; set; }
    public string MovementScript { get; set; } = string.Empty;

    /// <summary>The direction it last arrived from. Null = unknown.</summary>
    public string LastArrivalDirection { get; set; }

    /// <summary>Announcement templates ({NpcName}, {LocationName}, {DirectionName}). Empty = silent.</summary>
    public string LeaveMessage { get; set; } = string.Empty;
    public string EnterMessage { get; set; } = string.Empty;

    public List<Topic> Topics { get; set; } = new List<Topic>();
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

    public string GetShortDescription() => CurrentShortDescription ?? ShortDescription;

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

    /// <summary>Every name the player may type. An NPC has no plural, so these are the script names.</summary>
    public IEnumerable<string> AllNames() => ScriptNames();

    /// <summary>Case-insensitive. Returns null when no variable has this name.</summary>
    public Variable GetVariable(string name) => Variable.Find(Variables, name);

    /// <summary>Because names match case-insensitively, an existing variable keeps its spelling.</summary>
    public void SetVariable(string name, object value) => Variable.Set(Variables, name, value);
}
