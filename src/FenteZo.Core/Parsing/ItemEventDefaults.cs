/*
 * Default effects of item commands. Each move method checks its precondition and returns false
 * with nothing changed when it fails. Otherwise it edits the id lists of the player, location,
 * container or NPC and the worn flag, then returns true. IsScripted tells callers whether an item
 * or NPC has non-blank script text for a trigger. CanHold and IsFull share the capacity rule,
 * where a capacity of zero or less means unlimited.
 */
using FenteZo.Core.Models;

namespace FenteZo.Core.Parsing;

public static class ItemEventDefaults
{
    /// <summary>
    /// False for a null item, a missing trigger, or script text that is empty or only whitespace.
    /// </summary>
    public static bool IsScripted(Item item, string trigger) =>
        item is not null && item.Events.TryGetValue(trigger, out var s) && !string.IsNullOrWhiteSpace(s);

    public static bool IsScripted(NPC npc, string trigger) =>
        npc is not null && npc.Events.TryGetValue(trigger, out var s) && !string.IsNullOrWhiteSpace(s);

    public static bool PickUp(GameState state, Item item)
    {
        if (state.Player.HasItem(item.Id))
            return false;

        // With no current location this removal is skipped; the loop also pulls the item out of
        // any container, so it ends up only in the carried list.
        state.CurrentLocation?.ItemIds.Remove(item.Id);
        foreach (var other in state.Adventure.Items)
            other.ContainedItemIds.Remove(item.Id);
        state.Player.CarriedItemIds.Add(item.Id);
        item.IsWorn = false;
        return true;
    }

    public static bool Drop(GameState state, Item item)
    {
        // A worn item has to be removed before it can be dropped.
        if (!state.Player.HasItem(item.Id) || item.IsWorn)
            return false;

        state.Player.CarriedItemIds.Remove(item.Id);
        // The contains check keeps the location's list free of duplicate ids.
        if (state.CurrentLocation is not null && !state.CurrentLocation.ItemIds.Contains(item.Id))
            state.CurrentLocation.ItemIds.Add(item.Id);
        return true;
    }

    public static bool Wear(GameState state, Item item)
    {
        if (!state.Player.HasItem(item.Id) || !item.IsWearable || item.IsWorn)
            return false;

        item.IsWorn = true;
        return true;
    }

    public static bool Remove(GameState state, Item item)
    {
        if (!state.Player.HasItem(item.Id) || !item.IsWorn)
            return false;
        item.IsWorn = false;
        return true;
    }

    public static bool Give(GameState state, Item item, NPC npc)
    {
        if (!state.Player.HasItem(item.Id))
            return false;

        state.Player.CarriedItemIds.Remove(item.Id);
        item.IsWorn = false;
        if (!npc.CarriedItemIds.Contains(item.Id))
            npc.CarriedItemIds.Add(item.Id);
        return true;
    }

    public static bool CanHold(GameState state, Item container, Item item)
    {
        // Refuses to put a container into itself, or into an item that already holds it at any
        // depth the search reaches, since that would form a loop.
        if (item.Id == container.Id) return false;
        if (ContainsTransitively(state, item, container.Id, 8)) return false;
        // An item already inside passes even when the container is full. For example, with
        // capacity 2 and two items inside, one of those two is allowed but a third item is not.
        if (container.ContainerCapacity > 0
            && !container.ContainedItemIds.Contains(item.Id)
            && container.ContainedItemIds.Count >= container.ContainerCapacity)
            return false;
        return true;
    }

    public static bool IsFull(Item container, Item item) =>
        container.ContainerCapacity > 0
        && !container.ContainedItemIds.Contains(item.Id)
        && container.ContainedItemIds.Count >= container.ContainerCapacity;

    /// <summary>
    /// Depth-first search of holder's contents for targetId, spending one unit of depth per level.
    /// With a depth of 8, anything nested more than 8 levels below holder is not found.
    /// </summary>
    private static bool ContainsTransitively(GameState state, Item holder, int targetId, int depth)
    {
        if (depth <= 0) return false;
        foreach (var childId in holder.ContainedItemIds)
        {
            if (childId == targetId) return true;
            var child = state.Adventure.GetItem(childId);
            if (child is not null && ContainsTransitively(state, child, targetId, depth - 1))
                return true;
        }
        return false;
    }

    public static bool PutIn(GameState state, Item item, Item container)
    {
        if (!state.Player.HasItem(item.Id))
            return false;
        if (!CanHold(state, container, item))
            return false;

        // Only carried items can be put in; the item leaves the player's list, loses its worn
        // state and is added to the container once.
        state.Player.CarriedItemIds.Remove(item.Id);
        item.IsWorn = false;
        if (!container.ContainedItemIds.Contains(item.Id))
            container.ContainedItemIds.Add(item.Id);
        return true;
    }
}
