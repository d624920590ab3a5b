using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using FenteZo.Core.Models;

namespace FenteZo.Core.Services.Saving;

/// <summary>
/// Saves and loads play state as a small JSON file rather than a serialised object graph.
/// </summary>
public static class SaveGameService
{
    /// <summary>Message shown when the adventure changed and the save still works.</summary>
    public const string UpdatedMessage =
        "This adventure has been updated since you saved. Your progress has been kept.";

    /// <summary>Message shown when the adventure changed too much for the save to work.</summary>
    public const string IncompatibleMessage =
        "This adventure has changed too much for this save to work. You'll need to start again.";

    /// <summary>
    /// The canonical JSON of the currently installed adventure. Store this when an adventure is
    /// installed or its updates are accepted, so later saves and updates have a baseline.
    /// </summary>
    public static string Baseline(Adventure adventure)
        => JsonSerializer.Serialize(adventure, JsonService.Canonical);

    /// <summary>
    /// Serialises a live game. The adventure is stored as a diff against its baseline; everything
    /// else is stored whole. This is why a saved game survives an adventure update.
    /// </summary>
    public static string Write(GameState state)
    {
        var original = state.AdventureBaselineJson
            ?? throw new InvalidOperationException(
                "This game has no adventure baseline, so it cannot be saved. " +
                "A GameEngine sets one when it is created.");

        // Set before the state is serialised below, so the stored game state carries the level
        // this engine writes.
        state.EngineLevel = EngineInfo.Level;

        var baseline = JsonNode.Parse(original)!;
        var current = JsonSerializer.SerializeToNode(state.Adventure, JsonService.Canonical)!;
        // The changes are relative to the baseline, and Load applies them to whatever baseline is
        // installed then. This is how installed fixes reach old saves.
        var changes = AdventureDiff.Compute(baseline, current);

        // Everything except the adventure itself.
        var game = JsonSerializer.SerializeToNode(state, JsonService.Canonical)!.AsObject();
        // The adventure travels only as "changes", so it is not stored a second time here.
        game.Remove(nameof(GameState.Adventure));

        var diff = new JsonArray();
        foreach (var change in changes)
        {
            var entry = new JsonObject { ["op"] = change.Op, ["path"] = change.Path };
            if (change.Value != null)
            {
                // Cloned because a JsonNode can belong to only one parent, and this value may
                // still be attached inside the current tree.
                entry["value"] = change.Value.DeepClone();
            }
            diff.Add(entry);
        }

        // Name, revision and version come from the baseline the diff was taken against, not from
        // the live adventure. Load compares "revision" with the installed adventure.
        var save = new JsonObject
        {
            ["adventureName"] = baseline[nameof(Adventure.AdventureName)]?.GetValue<string>() ?? string.Empty,
            ["revision"] = baseline[nameof(Adventure.RevisionNumber)]?.GetValue<int>() ?? 0,
            ["version"] = baseline[nameof(Adventure.Version)]?.GetValue<string>() ?? string.Empty,
            ["engineLevel"] = EngineInfo.Level,
            ["gameState"] = game,
            ["changes"] = diff
        };

        return save.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Restores a save against the installed adventure. The installed adventure wins for anything
    /// the save did not change, so fixing a typo in an installed game fixes every save.
    /// </summary>
    public static SaveLoadResult Load(string json, Adventure packageAdventure)
    {
        var notes = new List<string>();

        JsonObject root;
        try
        {
            // Valid JSON that is not an object, such as an array or a number, also ends up null
            // here.
            root = JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            root = null;
        }

        if (root == null ||
            root["gameState"] is not JsonObject gameState ||
            root["changes"] is not JsonArray changes)
        {
            notes.Add("Not a save in the current format.");
            return new SaveLoadResult(null, SaveLoadOutcome.Incompatible, notes);
        }

        // Checked before anything else is applied, because a save from a newer engine may contain
        // things this engine misreads silently.
        int level = root["engineLevel"]?.GetValue<int>() ?? 0;
        // A newer level throws rather than returning Incompatible, so callers must catch it. A
        // missing level reads as 0 and is accepted.
        if (level > EngineInfo.Level)
        {
            throw new InvalidDataException(
                $"This save was made by a newer version of FenteZo (engine level {level}; " +
                $"this version supports {EngineInfo.Level}). Update FenteZo to continue it.");
        }

        int savedRevision = root["revision"]?.GetValue<int>() ?? 0;
        int currentRevision = packageAdventure.RevisionNumber;

        // Only older saves are checked. For example, a save at revision 3 with revision 5
        // installed is refused if saves are compatible from 4, and accepted if from 3. A save
        // newer than the installed adventure is not refused here.
        if (savedRevision < currentRevision &&
            packageAdventure.SavesCompatibleFromRevision > savedRevision)
        {
            notes.Add($"Save from revision {savedRevision}; the adventure needs revision " +
                      $"{packageAdventure.SavesCompatibleFromRevision} or later.");
            return new SaveLoadResult(null, SaveLoadOutcome.Incompatible, notes);
        }

        // This is the installed adventure's baseline. It also becomes the restored state's
        // baseline, so the next Write diffs against what is installed now.
        var baseline = Baseline(packageAdventure);
        var baselineNode = JsonNode.Parse(baseline)!;

        // Entries that are not objects are ignored. A missing op or path becomes an empty string,
        // and Apply deals with it.
        var diff = changes.OfType<JsonObject>()
            .Select(o => new SaveChange(
                o["op"]?.GetValue<string>() ?? "",
                o["path"]?.GetValue<string>() ?? "",
                o["value"]?.DeepClone()))
            .ToList();

        // Changes that cannot be applied become notes rather than failures. The adventure is read
        // back from baselineNode after this call.
        var applied = AdventureDiff.Apply(baselineNode, diff);
        foreach (var skipped in applied.Skipped)
        {
            notes.Add("Skipped: " + skipped);
        }

        Adventure restoredAdventure;
        GameState state;
        try
        {
            restoredAdventure = baselineNode.Deserialize<Adventure>(JsonService.Canonical)!;
            state = gameState.Deserialize<GameState>(JsonService.Canonical)!;
        }
        catch (JsonException exception)
        {
            notes.Add("Could not read the save: " + exception.Message);
            return new SaveLoadResult(null, SaveLoadOutcome.Incompatible, notes);
        }

        state.Adventure = restoredAdventure;
        state.AdventureBaselineJson = baseline;

        // A missing location is fatal, because the player would have nowhere to be. Missing items
        // are only repaired.
        if (restoredAdventure.GetLocation(state.Player.CurrentLocationId) == null)
        {
            notes.Add($"The player's location {state.Player.CurrentLocationId} no longer exists.");
            return new SaveLoadResult(null, SaveLoadOutcome.Incompatible, notes);
        }

        RepairItems(state, notes);

        // Same is about revisions only, so notes can still hold skipped changes or repairs.
        var outcome = savedRevision == currentRevision
            ? SaveLoadOutcome.Same
            : SaveLoadOutcome.Updated;

        return new SaveLoadResult(state, outcome, notes);
    }

    /// <summary>
    /// Drops item ids that no longer point at an item, and any item held in two places.
    /// </summary>
    private static void RepairItems(GameState state, List<string> notes)
    {
        var adventure = state.Adventure;

        int dropped = state.Player.CarriedItemIds.RemoveAll(id => adventure.GetItem(id) == null);
        if (dropped > 0)
        {
            notes.Add($"Dropped {dropped} carried item(s) that no longer exist.");
        }

        // Shared across every owner, so an id listed by two different places is caught.
        var seen = new HashSet<int>();

        void Repair(List<int> ids, string owner)
        {
            var kept = new List<int>();
            foreach (var id in ids)
            {
                // Ids in places other than the player's inventory are dropped here without a note.
                if (adventure.GetItem(id) == null)
                {
                    continue;
                }
                if (!seen.Add(id))
                {
                    // Listed twice. Keep the first.
                    notes.Add($"Item {id} was in more than one place; kept the first ({owner} listed it again).");
                    continue;
                }
                kept.Add(id);
            }
            // Refilled so the owner's own list object holds the result.
            ids.Clear();
            ids.AddRange(kept);
        }

        // Order decides who keeps a duplicated item: locations, then containers, then NPCs, then
        // the player. The player loses any item someone else also lists.
        foreach (var location in adventure.Locations)
        {
            Repair(location.ItemIds, $"location {location.Id}");
        }
        foreach (var item in adventure.Items)
        {
            Repair(item.ContainedItemIds, $"container {item.Id}");
        }
        foreach (var npc in adventure.NPCs)
        {
            Repair(npc.CarriedItemIds, $"NPC {npc.Id}");
        }
        Repair(state.Player.CarriedItemIds, "the player");
    }
}
