/*
 * Builds what a room shows: line lists of items, NPCs and exits for display, and single spoken
 * sentences joining names with commas and a localised "and". Items the player holds are left out
 * of room lists, and ItemStacks groups identical items so a stack shows once with a count
 * formatted through state.Text. Display lines use short descriptions, spoken lists use labels.
 */
using FenteZo.Core.Models;
using FenteZo.Core.Parsing;

namespace FenteZo.Core.Services;

/// <summary>
/// The lines and spoken lists a room shows when it is looked at.
/// </summary>
internal static class RoomText
{
    /// <summary>
    /// Null items and items the player has are dropped; a group of more than one is shown with its
    /// count, a single item by its short description.
    /// </summary>
    public static List<string> ItemLines(GameState state, int locationId)
    {
        return ItemStacks.Group(state.GetVisibleItems(locationId).Where(i => i != null && !state.Player.HasItem(i.Id)))
            .Select(g => g.Count > 1
                ? ItemStacks.Format(state.Text, g.Item, g.Count)
                : g.Item.GetShortDescription()).ToList();
    }

    /// <summary>
    /// Disabled NPCs and NPCs whose short description is blank are left out.
    /// </summary>
    public static List<string> NpcLines(GameState state, int locationId)
    {
        return state.GetVisibleNpcs(locationId)
            .Where(n => n != null && n.IsEnabled)
            .Select(n => n.GetShortDescription())
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .ToList();
    }

    /// <summary>
    /// Each enabled exit is indented two spaces; " — " and the exit description follow only when
    /// that description is not blank.
    /// </summary>
    public static List<string> ExitLines(GameState state, Location loc)
    {
        return loc.Links.Where(l => l.IsEnabled).Select(link =>
        {
            var exitDescription = link.GetExitDescription();
            var direction = state.Text.Direction(link.Direction);
            return string.IsNullOrWhiteSpace(exitDescription) ? "  " + direction : "  " + direction + " — " + exitDescription;
        }).ToList();
    }

    public static string VisibleItemsText(GameState state, int locationId) =>
        Spoken(state, SpokenItems(state, state.GetVisibleItems(locationId).Where(i => i != null && !state.Player.HasItem(i.Id))));

    public static string VisibleNpcsText(GameState state, int locationId) =>
        Spoken(state, state.GetVisibleNpcs(locationId).Where(n => n != null && n.IsEnabled).Select(n => n.Label).ToList());

    public static string ExitsText(GameState state, Location loc) =>
        Spoken(state, loc.Links.Where(l => l.IsEnabled).Select(l => state.Text.Direction(l.Direction)).ToList());

    /// <summary>
    /// Carried ids that GetItem cannot find are skipped.
    /// </summary>
    public static string CarriedItemsText(GameState state) =>
        Spoken(state, SpokenItems(state, state.Player.CarriedItemIds.Select(id => state.Adventure.GetItem(id)).Where(i => i != null).Select(i => i!)));

    public static string ContentsText(GameState state, Item container)
    {
        // Hidden contents yield an empty string, not an empty sentence.
        if (!container.ContentsVisible)
        {
            return string.Empty;
        }
        var visible = new List<Item>();
        state.AddVisibleContents(container, visible, 0);
        return Spoken(state, SpokenItems(state, visible));
    }

    static List<string> SpokenItems(GameState state, IEnumerable<Item> items)
    {
        return ItemStacks.Group(items)
            .Select(g => g.Count > 1 ? ItemStacks.Format(state.Text, g.Item, g.Count) : g.Item.Label)
            .ToList();
    }

    /// <summary>
    /// Zero parts give an empty string and one part is returned as is; ["lamp", "key", "rope"]
    /// gives "lamp, key and rope", with no comma before the localised "and".
    /// </summary>
    public static string Spoken(GameState state, IReadOnlyList<string> parts)
    {
        if (parts.Count == 0)
        {
            return string.Empty;
        }
        if (parts.Count == 1)
        {
            return parts[0];
        }
        var and = state.Text.Get("list", "and", "and");
        return string.Join(", ", parts.Take(parts.Count - 1)) + " " + and + " " + parts[^1];
    }
}
