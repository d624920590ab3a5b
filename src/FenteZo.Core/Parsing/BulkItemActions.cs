/*
 * Finds and applies the items a take-all or drop-all command affects. The two candidate methods
 * only read state. The other two move the same sets: visible, pickable, not-yet-carried items at
 * the current location go into the player's carried ids, and carried, non-worn items go onto the
 * location. Every method returns an empty list when there is no current location.
 */
using FenteZo.Core.Models;

namespace FenteZo.Core.Parsing;

public static class BulkItemActions
{
    public static List<Item> TakeAllCandidates(GameState state)
    {
        var loc = state.CurrentLocation;
        if (loc is null) return new List<Item>();
        var items = state.GetVisibleItems(loc.Id);
        return items.Where(i => i.IsPickable && !state.Player.HasItem(i.Id)).ToList();
    }

    public static List<Item> DropAllCandidates(GameState state)
    {
        var carried = new List<Item>();
        if (state.CurrentLocation is null) return carried;
        foreach (var id in state.Player.CarriedItemIds.ToList())
        {
            var item = state.Adventure.GetItem(id);
            if (item is not null && !item.IsWorn)
                carried.Add(item);
        }
        return carried;
    }

    public static List<Item> TakeAllHere(GameState state)
    {
        var taken = new List<Item>();
        var loc = state.CurrentLocation;
        if (loc is null) return taken;

        var items = state.GetVisibleItems(loc.Id);
        // Loops over a snapshot, since each pass edits the location and container lists.
        foreach (var item in items.ToList())
        {
            if (!item.IsPickable || state.Player.HasItem(item.Id)) continue;
            loc.ItemIds.Remove(item.Id);
            // An item taken out of a container is detached from every item's contents, so it is
            // not both carried and contained.
            foreach (var other in state.Adventure.Items)
                other.ContainedItemIds.Remove(item.Id);
            state.Player.CarriedItemIds.Add(item.Id);
            item.IsWorn = false;
            taken.Add(item);
        }
        return taken;
    }

    public static List<Item> DropAllCarried(GameState state)
    {
        var dropped = new List<Item>();
        var loc = state.CurrentLocation;
        if (loc is null) return dropped;

        // Copies the ids first because the loop removes from CarriedItemIds; worn items stay
        // carried.
        foreach (var id in state.Player.CarriedItemIds.ToList())
        {
            var item = state.Adventure.GetItem(id);
            if (item is not null && !item.IsWorn)
            {
                state.Player.CarriedItemIds.Remove(id);
                loc.ItemIds.Add(id);
                dropped.Add(item);
            }
        }
        return dropped;
    }
}
