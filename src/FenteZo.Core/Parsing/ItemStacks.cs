using FenteZo.Core.Models;
using FenteZo.Core.Services;

namespace FenteZo.Core.Parsing;

/// <summary>
/// Identical-stackable grouping — pure engine state in, output strings out.
/// A stack is identical items sharing all built-ins: Name, Label, and the
/// resolved CurrentDescription. Player-defined properties, events, and open
/// state are not built-ins and do not affect identity. One rule at all
/// scopes: only items that hold nothing stack.
/// </summary>
public static class ItemStacks
{
    /// <summary>True when the item is not holding anything.</summary>
    public static bool CanStack(Item i) => i.ContainedItemIds.Count == 0;

    /// <summary>Same built-ins — Name, Label, resolved description.</summary>
    public static bool SameStack(Item a, Item b)
    {
        // Items holding anything never stack, even with an identical twin.
        if (!CanStack(a) || !CanStack(b)) return false;
        // Name and Label are compared trimmed and ignoring case. The description is compared
        // exactly, case included, with null treated as empty.
        return string.Equals(a.Name?.Trim(), b.Name?.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.Label.Trim(), b.Label.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.CurrentDescription ?? string.Empty, b.CurrentDescription ?? string.Empty, StringComparison.Ordinal);
    }

    /// <summary>Every item identical to the first — enables "all" resolution.</summary>
    public static bool AllSameStack(IReadOnlyList<Item> items) =>
        items.Count > 1 && items.All(i => SameStack(items[0], i));

    /// <summary>The representative plus every pool item identical to it.</summary>
    public static List<Item> Members(Item rep, IEnumerable<Item> pool) =>
        pool.Where(i => i.Id == rep.Id || SameStack(rep, i)).Distinct().ToList();

    /// <summary>Grouping of an ordered item list, counting identical items with the same worn state.</summary>
    public static List<(Item Item, int Count)> Group(IEnumerable<Item> items)
    {
        var groups = new List<(Item Item, int Count)>();
        foreach (var item in items)
        {
            // Worn and unworn copies group apart. For example, two worn gloves and one carried
            // glove give (glove, 2) and (glove, 1). Groups keep the order in which each first
            // appears.
            int idx = CanStack(item)
                ? groups.FindIndex(g => g.Item.IsWorn == item.IsWorn && SameStack(g.Item, item))
                : -1;
            if (idx >= 0)
                groups[idx] = (groups[idx].Item, groups[idx].Count + 1);
            else
                groups.Add((item, 1));
        }
        return groups;
    }

    /// <summary>"name x count", or "count PluralName" when a plural name is defined.</summary>
    public static string Format(EngineText text, Item item, int count, string? nameOverride = null)
    {
        string name = nameOverride ?? item.Label;
        // A count of 0 or 1 gives the bare name.
        if (count <= 1) return name;
        var p = new Dictionary<string, string> { ["name"] = name, ["count"] = count.ToString() };
        if (!string.IsNullOrWhiteSpace(item.PluralName))
        {
            p["name"] = item.PluralName!;
            // The placeholders are filled here too, so the result is complete whatever System
            // returns. For example, 3 coins gives "3 coins" when PluralName is "coins", otherwise
            // "coin x 3".
            return text.System("stackplural", "{count} {name}", p).Replace("{count}", p["count"]).Replace("{name}", p["name"]);
        }
        return text.System("stack", "{name} x {count}", p).Replace("{count}", p["count"]).Replace("{name}", p["name"]);
    }
}
