/*
 * Root data model of an adventure, read from and written as JSON: metadata and settings, the lists
 * of locations, items, NPCs, daemons, timers and variables, name-keyed script dictionaries and the
 * media library. Lookups scan the lists in order and return the first match or null, and name
 * lookups ignore case. Id counters hand out ids by post-increment and are serialized, so numbering
 * carries across saves.
 */
using FenteZo.Core.Parsing;
using FenteZo.Core.Scripting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace FenteZo.Core.Models;

public class Adventure
{
    // Low-level round-trip escape hatch for un-modelled JSON.
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement> ExtensionData { get; set; }

    public string AdventureName { get; set; } = string.Empty;
    public string Language { get; set; } = "en-GB";
    public int RevisionNumber { get; set; }

    /// <summary>The adventure file's format version.</summary>
    public int FormatVersion { get; set; }

    /// <summary>The lowest engine level that can run this adventure.</summary>
    public int MinEngineLevel { get; set; }

    /// <summary>The oldest revision this one can read a save from.</summary>
    public int SavesCompatibleFromRevision { get; set; }
    public MatchStrictness MatchStrictness { get; set; } = MatchStrictness.Standard;
    public string Author { get; set; } = string.Empty;
    public string Version { get; set; } = "1.0";
    public string Description { get; set; } = string.Empty;
    public bool ShowRoomsExplored { get; set; } = true;
    public bool ShowScore { get; set; } = true;

    /// <summary>The maximum score.</summary>
    public int TotalScore { get; set; }
    public string IntroText { get; set; } = string.Empty;

    /// <summary>Path to the cover image. Empty = none.</summary>
    public string FrontScreenImage { get; set; } = string.Empty;

    /// <summary>Path to a shared script library. Empty = none.</summary>
    public string ScriptLibrary { get; set; } = string.Empty;

    /// <summary>Text shown on the front screen before the play button: game description, author info, licensing.</summary>
    public string FrontScreenText { get; set; } = string.Empty;

    /// <summary>The default voice id for narration.</summary>
    public string NarratorVoiceId { get; set; } = string.Empty;

    public int StartLocationId { get; set; }

    /// <summary>Default volume, 0-100.</summary>
    public int DefaultVolume { get; set; } = 80;

    [JsonConverter(typeof(SoundModeJsonConverter))]
    public SoundMode SoundMode { get; set; }

    public List<Location> Locations { get; set; } = new List<Location>();
    public List<Item> Items { get; set; } = new List<Item>();
    public List<NPC> NPCs { get; set; } = new List<NPC>();
    public List<Daemon> Daemons { get; set; } = new List<Daemon>();
    public List<AdventureTimer> Timers { get; set; } = new List<AdventureTimer>();
    public List<Variable> GlobalVariables { get; set; } = new List<Variable>();

    /// <summary>
    /// These script dictionaries use the default comparer, so their keys are case-sensitive, unlike
    /// the name lookups below, which ignore case.
    /// </summary>
    public Dictionary<string, string> GlobalEvents { get; set; } = new Dictionary<string, string>();
    public Dictionary<string, string> GlobalProcedures { get; set; } = new Dictionary<string, string>();
    public Dictionary<string, string> GlobalFunctions { get; set; } = new Dictionary<string, string>();
    /// <summary>
    /// Both obsolete maps have no initializer, so they stay null unless JSON supplies them, and the
    /// ignore condition leaves them out of written JSON while they are null.
    /// </summary>
    [System.Obsolete("Use GlobalEvents or GlobalProcedures")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Dictionary<string, string> GlobalScripts { get; set; }
    [System.Obsolete("Use GlobalFunctions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Dictionary<string, string> Functions { get; set; }
    /// <summary>
    /// Post-increment counters: with NextItemId at 1, AllocateItemId returns 1 and leaves 2, so the
    /// next call returns 2; an id is handed out again only if a counter is set back.
    /// </summary>
    public int NextItemId { get; set; } = 1;
    public int NextNpcId { get; set; } = 1;

    public int AllocateNpcId()
    {
        return NextNpcId++;
    }

    public string AdventurePatterns { get; set; } = string.Empty;

    public Dictionary<string, PatternOverride> PatternOverrides { get; set; } = new Dictionary<string, PatternOverride>();
    public LanguageProfile LanguageProfile { get; set; } = new LanguageProfile();
    public int NextPatternId { get; set; } = 1;

    public int AllocatePatternId()
    {
        return NextPatternId++;
    }

    /// <summary>Project-wide media library.</summary>
    public List<MediaFile> MediaFiles { get; set; } = new List<MediaFile>();

    /// <summary>
    /// Matches the file name without regard to case and returns null when no entry matches; if two
    /// names differ only by case, the first entry in the list wins.
    /// </summary>
    public MediaFile GetMediaFile(string fileName)
    {
        return MediaFiles.FirstOrDefault(m => m.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Computed filters over MediaFiles, evaluated again on each enumeration and kept out of JSON,
    /// so the media list is stored only once.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<MediaFile> Sounds => MediaFiles.Where(m => m.MediaType == MediaType.Sound);

    [JsonIgnore]
    public IEnumerable<MediaFile> Images => MediaFiles.Where(m => m.MediaType == MediaType.Image);

    /// <summary>Voice id -> voice profile.</summary>
    public Dictionary<string, VoiceProfile> VoiceProfiles { get; set; } = new Dictionary<string, VoiceProfile>();

    /// <summary>The available voice packs. Not serialized.</summary>
    [JsonIgnore]
    public List<VoicePackInfo> AvailableVoicePacks { get; set; } = new List<VoicePackInfo>();

    /// <summary>
    /// Returns null for an unknown id; GameState.CurrentLocation passes that null on, while the
    /// visibility queries check for it.
    /// </summary>
    public Location GetLocation(int id)
    {
        return Locations.FirstOrDefault(l => l.Id == id);
    }

    public Item GetItem(int id)
    {
        return Items.FirstOrDefault(i => i.Id == id);
    }

    public Item GetItemByName(string name)
    {
        // Compares the name, ignoring case, against every script name of each item and returns the
        // first item in list order that has a hit.
        return Items.FirstOrDefault(i => i.ScriptNames().Any(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)));
    }

    public NPC GetNPC(int id)
    {
        return NPCs.FirstOrDefault(n => n.Id == id);
    }

    public NPC GetNPCByName(string name)
    {
        // Two passes: an exact display-name match anywhere in the list beats any script-name
        // match, so an NPC named "Guard" wins over an earlier NPC whose script names include
        // "guard".
        return NPCs.FirstOrDefault(n => n.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? NPCs.FirstOrDefault(n => n.ScriptNames().Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase)));
    }

    public Variable GetGlobalVariable(string name)
    {
        return GlobalVariables.FirstOrDefault(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Updates in place when a variable of that name exists, ignoring case, so setting "score"
    /// changes an existing "Score" and keeps its spelling; otherwise it appends a new variable with
    /// the name as given.
    /// </summary>
    public void SetGlobalVariable(string name, object value)
    {
        var existing = GetGlobalVariable(name);
        if (existing != null)
        {
            existing.Value = value;
        }
        else
        {
            GlobalVariables.Add(new Variable { Name = name, Value = value });
        }
    }

    public int AllocateItemId()
    {
        return NextItemId++;
    }

    public Daemon GetDaemon(string name)
    {
        return Daemons.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    public AdventureTimer GetTimer(string name)
    {
        return Timers.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    [Obsolete("Use GlobalEvents[\"OnLocationEnter\"] instead")]
    public string PlayingScript { get; set; } = string.Empty;
}
