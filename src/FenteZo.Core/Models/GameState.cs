/*
 * Holds a game in play: the adventure, the player, runtime id counters, the output log, turn and
 * end-of-game flags, and a seeded random generator. Members marked JsonIgnore, such as the turn
 * context, playing sounds, last-mentioned references and delegate hooks, last only for the session
 * and are not written out. Ownership and visibility queries read the adventure's lists and the
 * player's carried ids directly at the moment of the call.
 */
using FenteZo.Core.Parsing;
using FenteZo.Core.Scripting;
using FenteZo.Core.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace FenteZo.Core.Models;

public class GameState
{
    // First id handed to runtime-created items and NPCs.
    public const int RuntimeIdStart = 1000000;

    // Low-level round-trip escape hatch for un-modelled JSON.
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement> ExtensionData { get; set; }

    public Adventure Adventure { get; set; } = new Adventure();
    public Player Player { get; set; } = new Player();

    /// <summary>Per-turn runtime context. Not serialized.</summary>
    [JsonIgnore]
    public TurnContext Turn { get; } = new TurnContext();
    public int NextRuntimeItemId { get; set; } = RuntimeIdStart;
    public int NextRuntimeNpcId { get; set; } = RuntimeIdStart;

    /// <summary>Text output so far.</summary>
    public List<string> OutputHistory { get; set; } = new List<string>();

    public string SaveFilePath { get; set; } = string.Empty;

    /// <summary>
    /// Each new state draws a fresh seed. RngSeed and Rng are not serialized, so a loaded state
    /// gets a new generator unless SetSeed or SetRngState restores one.
    /// </summary>
    public GameState()
    {
        RngSeed = Random.Shared.Next();
        Rng = new GameRandom(RngSeed);
    }

    public int EngineLevel { get; set; }

    /// <summary>Ephemeral. Not serialized.</summary>
    [JsonIgnore]
    public TurnBudget Budget { get; set; }

    /// <summary>Ephemeral. Not serialized.</summary>
    [JsonIgnore]
    public Dictionary<string, PlayingSound> PlayingSounds { get; set; } = new Dictionary<string, PlayingSound>(StringComparer.OrdinalIgnoreCase);

    [JsonIgnore]
    public string AdventureBaselineJson { get; set; }

    public bool IsGameOver { get; set; }
    public int TurnCount { get; set; }

    /// <summary>The seed the random generator was created from. Not serialized.</summary>
    [JsonIgnore]
    public int RngSeed { get; private set; }

    [JsonIgnore]
    public Random Rng { get; private set; }

    /// <summary>
    /// The cast holds because Rng has a private setter and both assignments in this class create a
    /// GameRandom.
    /// </summary>
    public int[] GetRngState() => ((GameRandom)Rng).GetState();

    public void SetRngState(int[] state) => ((GameRandom)Rng).SetState(state);

    public void SetSeed(int seed)
    {
        RngSeed = seed;
        Rng = new GameRandom(seed);
    }

    /// <summary>
    /// The alias lookup ignores case through the dictionary's comparer; an alias that is not
    /// playing reports full volume, 100.
    /// </summary>
    public double GetSoundVolume(string alias)
    {
        if (!PlayingSounds.TryGetValue(alias, out var playing))
        {
            return 100;
        }
        return playing.CurrentVolume;
    }

    public int AllocateRuntimeItemId() => NextRuntimeItemId++;

    public int AllocateRuntimeNpcId() => NextRuntimeNpcId++;

    [JsonIgnore]
    public string ActiveBlockVoice { get; set; }
    [JsonIgnore]
    public bool TTSEnabled { get; set; }

    /// <summary>The item last referred to.</summary>
    [JsonIgnore]
    public Item LastMentionedItem
    {
        get => _lastMentionedItem;
        // A non-null item makes the item the latest mention; assigning null clears only the item
        // and leaves LastMentionedIsNpc and the NPC reference unchanged.
        set
        {
            _lastMentionedItem = value;
            if (value != null)
            {
                LastMentionedIsNpc = false;
            }
        }
    }

    /// <summary>True when the last mention was an NPC rather than an item.</summary>
    [JsonIgnore]
    public bool LastMentionedIsNpc { get; set; }

    /// <summary>The NPC last referred to.</summary>
    [JsonIgnore]
    public NPC LastMentionedNPC
    {
        get => _lastMentionedNpc;
        set
        {
            _lastMentionedNpc = value;
            if (value != null)
            {
                LastMentionedIsNpc = true;
            }
        }
    }

    /// <summary>Indirect object of the last command.</summary>
    [JsonIgnore]
    public Item LastMentionedTarget { get; set; }

    /// <summary>The topic last referred to.</summary>
    [JsonIgnore]
    public Topic LastMentionedTopic { get; set; }

    [JsonIgnore]
    public Func<string, string, ScriptResult> ResponseProvider { get; set; }

    [JsonIgnore]
    public ScriptResolver ScriptResolver { get; set; }

    [JsonIgnore]
    public Func<string, ScriptResult> CommandRunner { get; set; }

    // Marks the current action as one that saves the game.
    public bool LastActionWasSave { get; set; }

    /// <summary>
    /// Records the text and hands it back, so a caller can log and return output in one expression.
    /// </summary>
    public string Output(string text)
    {
        OutputHistory.Add(text);
        return text;
    }

    public PendingQuestion PendingQuestion { get; set; }

    public bool AwaitingQuitConfirm { get; set; }

    public bool QuitRequested { get; set; }

    public string GameOverMessage { get; set; }

    private Item _lastMentionedItem;
    private NPC _lastMentionedNpc;

    [JsonIgnore]
    public bool ConfirmVoiceGuesses { get; set; } = true;

    public Location CurrentLocation => Adventure.GetLocation(Player.CurrentLocationId);

    [JsonIgnore]
    public EngineText Text { get; set; } = EngineText.FallbackOnly;

    /// <summary>
    /// Searches in a fixed order (player, locations, NPCs, then containers) and returns the first
    /// holder found, so an id listed in two places reports the earlier one. It returns null when
    /// nothing holds the id, and a player owner leaves OwnerId at 0.
    /// </summary>
    public ItemOwner FindItemOwner(int itemId)
    {
        if (Player.CarriedItemIds.Contains(itemId))
        {
            return new ItemOwner { OwnerType = OwnerType.Player };
        }

        foreach (var loc in Adventure.Locations)
        {
            if (loc.ItemIds.Contains(itemId))
            {
                return new ItemOwner { OwnerType = OwnerType.Location, OwnerId = loc.Id };
            }
        }

        foreach (var npc in Adventure.NPCs)
        {
            if (npc.CarriedItemIds.Contains(itemId))
            {
                return new ItemOwner { OwnerType = OwnerType.NPC, OwnerId = npc.Id };
            }
        }

        foreach (var item in Adventure.Items)
        {
            if (item.ContainedItemIds.Contains(itemId))
            {
                return new ItemOwner { OwnerType = OwnerType.Container, OwnerId = item.Id };
            }
        }

        return null;
    }

    /// <summary>Containers whose contents are visible are walked recursively.</summary>
    public IReadOnlyList<Item> GetVisibleItems(int locationId)
    {
        var visible = new List<Item>();
        var location = Adventure.GetLocation(locationId);
        if (location == null)
        {
            return visible;
        }

        // Each visible top-level item is added and followed at once by its visible contents, which
        // gives a depth-first order; ids already collected are skipped.
        foreach (int id in location.ItemIds)
        {
            var item = Adventure.GetItem(id);
            if (item != null && item.IsVisible && !visible.Any(i => i.Id == id))
            {
                visible.Add(item);
                AddVisibleContents(item, visible, depth: 0);
            }
        }

        return visible;
    }

    public void AddVisibleContents(Item container, List<Item> visible, int depth)
    {
        // GetVisibleItems starts at depth 0, so contents are collected down to six container
        // levels below a room item. An item already in the list is not added or walked again,
        // which also stops a container cycle. Hidden containers, and those with ContentsVisible
        // false, contribute nothing below them.
        if (depth > 5 || !container.ContentsVisible)
        {
            return;
        }

        foreach (int id in container.ContainedItemIds)
        {
            var item = Adventure.GetItem(id);
            if (item != null && item.IsVisible && !visible.Any(i => i.Id == id))
            {
                visible.Add(item);
                AddVisibleContents(item, visible, depth + 1);
            }
        }
    }

    public IReadOnlyList<NPC> GetVisibleNpcs(int locationId)
    {
        var visible = new List<NPC>();
        var location = Adventure.GetLocation(locationId);
        if (location == null)
        {
            return visible;
        }

        // Only NPCs that are both enabled and visible are listed, and ids with no matching NPC are
        // skipped.
        foreach (int id in location.NpcIds)
        {
            var npc = Adventure.GetNPC(id);
            if (npc != null && npc.IsEnabled && npc.IsVisible)
            {
                visible.Add(npc);
            }
        }

        return visible;
    }
}
