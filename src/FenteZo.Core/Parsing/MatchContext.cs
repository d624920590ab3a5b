/*
 * Gathers what the matcher can refer to in one parse: items the player can see, NPCs at the
 * location, enabled exit directions, carried ids, the last-mentioned item or NPC, and the
 * adventure's strictness. FromGameState builds it from GameState and leaves the candidate
 * overrides and ItemPref at their defaults.
 */
using FenteZo.Core.Models;

namespace FenteZo.Core.Parsing;

public class MatchContext
{
    public List<Item> VisibleItems { get; set; } = new();
    public List<NPC> VisibleNPCs { get; set; } = new();
    public List<string> Directions { get; set; } = new();
    public MatchStrictness Strictness { get; set; } = MatchStrictness.Standard;
    public int SkipWordThreshold { get; set; } = 3;
    public HashSet<int> CarriedItemIds { get; set; } = new();
    public Item? LastMentionedItem { get; set; }
    public NPC? LastMentionedNPC { get; set; }
    public bool LastMentionedIsNpc { get; set; }
    public List<NPC>? NpcCandidatesOverride { get; set; }
    public List<Item>? ItemCandidatesOverride { get; set; }
    public ItemPreference ItemPref { get; set; }

    public static MatchContext FromGameState(GameState state)
    {
        var loc = state.CurrentLocation;
        return new MatchContext
        {
            VisibleItems = GetVisibleItems(state),
            VisibleNPCs = loc is not null ? state.GetVisibleNpcs(loc.Id).ToList() : new(),
            Directions = loc?.Links.Where(l => l.IsEnabled).Select(l => l.Direction).ToList() ?? new(),
            CarriedItemIds = new HashSet<int>(state.Player.CarriedItemIds),
            LastMentionedItem = state.LastMentionedItem,
            LastMentionedNPC = state.LastMentionedNPC,
            LastMentionedIsNpc = state.LastMentionedIsNpc,
            Strictness = state.Adventure.MatchStrictness,
        };
    }

    public static List<Item> GetVisibleItems(GameState state)
    {
        var items = new List<Item>();
        // Carried items come first, each followed by whatever AddVisibleContents appends for it;
        // an invisible carried item is skipped.
        foreach (var id in state.Player.CarriedItemIds)
        {
            var item = state.Adventure.GetItem(id);
            if (item is not null && item.IsVisible)
            {
                items.Add(item);
                state.AddVisibleContents(item, items, 0);
            }
        }
        var loc = state.CurrentLocation;
        if (loc is not null)
            foreach (var item in state.GetVisibleItems(loc.Id))
                if (!items.Any(i => i.Id == item.Id))
                    items.Add(item);
        return items;
    }
}
