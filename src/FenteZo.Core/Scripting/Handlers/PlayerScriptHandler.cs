/*
 * Implements the script-side Player object: reads of Player members, writes to Player properties,
 * and the inventory moves behind them. Reads enter through TryEvaluate, which handles the Score
 * forms itself and passes every other member to the static Table, whose lambdas call back into
 * this handler's private helpers. Writes enter through Assign. All helpers read and change the
 * shared game state reached through _ctx, moving item ids between location lists, container lists
 * and the carried list.
 */
using System.Text.RegularExpressions;
using FenteZo.Core.Models;
using FenteZo.Core.Parsing;
using FenteZo.Core.Services;

namespace FenteZo.Core.Scripting.Handlers;

/// <summary>
/// Player.* members: inventory checks, items, movement and scores.
/// </summary>
internal class PlayerScriptHandler
{
    /// <summary>
    /// Gives access to game state, expression evaluation, item resolution and value conversion;
    /// every member here goes through it.
    /// </summary>
    private readonly IScriptInterpreterContext _ctx;

    internal PlayerScriptHandler(IScriptInterpreterContext ctx)
    {
        _ctx = ctx;
    }

    /// <summary>
    /// Resolves a Player item argument. With interchangeable copies present it prefers
    /// the one in the preferred spot - carried, or lying in the room.
    /// </summary>
    private Item? ResolvePlayerItem(List<ScriptNode> args, bool preferCarried)
    {
        // If there are no arguments, whatever ResolveItem returned is used as it is.
        var item = _ctx.ResolveItem(args);
        if (item == null || args.Count == 0)
        {
            return item;
        }

        // Copies are items with the same name, compared without regard to case.
        var copies = _ctx.State.Adventure.Items.Where(i => string.Equals(i.Name, item.Name, StringComparison.OrdinalIgnoreCase)).ToList();
        // If the item is the only one with its name, or it is not among the copies, no choice is
        // needed.
        if (copies.Count <= 1 || !copies.Contains(item))
        {
            return item;
        }

        // A numeric first argument names an exact item id, so that item is kept even when copies
        // exist.
        var first = _ctx.Evaluate(args[0]);
        if (first is int or float)
        {
            return item;
        }

        var carried = _ctx.State.Player.CarriedItemIds;
        // Takes the first copy whose carried state matches the preference. For example, with three
        // "coin" items and only the second carried, preferCarried true yields the second and false
        // yields the first. With no match, the resolved item is returned.
        return copies.FirstOrDefault(i => carried.Contains(i.Id) == preferCarried) ?? item;
    }

    /// <summary>
    /// The player's carried items, resolved and in carried order.
    /// </summary>
    private List<Item> CarriedItems()
    {
        // Ids that GetItem cannot resolve are skipped, so the list can be shorter than
        // CarriedItemIds.
        return _ctx.State.Player.CarriedItemIds.Select(id => _ctx.State.Adventure.GetItem(id)).Where(i => i != null).Select(i => i!).ToList();
    }

    /// <summary>
    /// Casts the member context's handler to this class, so table lambdas can reach private
    /// helpers; minArgs is passed through unchanged.
    /// </summary>
    private static ScriptMember Call(string name, string signature, string summary,
        Func<PlayerScriptHandler, List<ScriptNode>, object?> read, int minArgs = 0)
    {
        return ScriptMember.Call(name, signature, summary, c => read((PlayerScriptHandler)c.Handler, c.Args), minArgs);
    }

    private static ScriptMember Property(string name, string summary,
        Func<PlayerScriptHandler, List<ScriptNode>, object?> read, bool writable = false)
    {
        // The signature is built as "Player." plus the name, and writable marks the property as
        // assignable.
        return ScriptMember.Any(name, "Player." + name, summary, c => read((PlayerScriptHandler)c.Handler, c.Args), writable);
    }

    /// <summary>
    /// The dot-suggestion table.
    /// </summary>
    internal static IReadOnlyList<ScriptMemberInfo> Members => Table.Info;

    /// <summary>
    /// Score members are evaluated here; every other member is read from the table.
    /// </summary>
    internal bool TryEvaluate(MemberCallExpr mem, List<string> chain, List<ScriptNode> args, out object? result)
    {
        // chain[1] is the member after Player, so any Score form (call, bare, .Total, .Reset) is
        // routed away from the table.
        if (chain.Count >= 2 && _ctx.Eq(chain[1], "Score"))
        {
            return TryEvaluateScore(mem, chain, args, out result);
        }

        return Table.TryRead(_ctx, this, mem, chain, args, out result);
    }

    private bool Carries(ScriptNode arg)
    {
        // Prefers a carried copy, so a name is counted as carried when any of its copies is held.
        var item = ResolvePlayerItem(new List<ScriptNode> { arg }, true);
        return item != null && _ctx.State.Player.HasItem(item.Id);
    }

    /// <summary>
    /// Moves the item into the inventory, or with a count that many copies: copies the
    /// player does not carry yet first, then new duplicates for the rest.
    /// </summary>
    private object? GiveItem(List<ScriptNode> args)
    {
        // The two-argument form (item, count) works on interchangeable copies instead of a single
        // item.
        if (args.Count == 2)
        {
            // Only the first argument is used to resolve the item, so the count is not read as
            // part of the item reference.
            var item = _ctx.ResolveItem(args.Take(1).ToList());
            var count = _ctx.ToInt(_ctx.Evaluate(args[1]));
            if (item != null)
            {
                var carried = _ctx.State.Player.CarriedItemIds;
                // The uncarried copies are copied into a list first, because the loop adds to the
                // carried list as it runs.
                foreach (var copy in ItemStacks.Members(item, _ctx.State.Adventure.Items)
                             .Where(i => !carried.Contains(i.Id)).ToList())
                {
                    // A count of zero or less stops early; a negative count gives nothing, because
                    // the while loop below is skipped as well.
                    if (count <= 0)
                    {
                        break;
                    }

                    // The copy is removed from every location and every container, so after the
                    // move it is listed only in the inventory.
                    foreach (var location in _ctx.State.Adventure.Locations)
                    {
                        location.ItemIds.Remove(copy.Id);
                    }

                    foreach (var holder in _ctx.State.Adventure.Items)
                    {
                        holder.ContainedItemIds.Remove(copy.Id);
                    }

                    carried.Add(copy.Id);
                    // A given item is never worn and is always visible, whatever its state was
                    // before.
                    copy.IsWorn = false;
                    copy.IsVisible = true;
                    count--;
                }

                // Not enough copies left: duplicates make up the rest.
                while (count > 0)
                {
                    _ctx.DuplicateItem(item);
                    // Relies on DuplicateItem appending the new item to the end of Items.
                    var copy = _ctx.State.Adventure.Items[^1];
                    foreach (var location in _ctx.State.Adventure.Locations)
                    {
                        location.ItemIds.Remove(copy.Id);
                    }

                    foreach (var holder in _ctx.State.Adventure.Items)
                    {
                        holder.ContainedItemIds.Remove(copy.Id);
                    }

                    // Removing before adding keeps the id from appearing twice if the duplicate
                    // already starts out carried.
                    carried.Remove(copy.Id);
                    carried.Add(copy.Id);
                    copy.IsWorn = false;
                    copy.IsVisible = true;
                    count--;
                }
            }

            return null;
        }

        // Without a count, an uncarried copy is preferred, so giving a second coin picks one not
        // already held.
        var one = ResolvePlayerItem(args, false);
        // An item that is already carried is left as it is.
        if (one != null && !_ctx.State.Player.HasItem(one.Id))
        {
            foreach (var location in _ctx.State.Adventure.Locations)
            {
                location.ItemIds.Remove(one.Id);
            }

            foreach (var holder in _ctx.State.Adventure.Items)
            {
                holder.ContainedItemIds.Remove(one.Id);
            }

            _ctx.State.Player.CarriedItemIds.Add(one.Id);
            one.IsWorn = false;
            one.IsVisible = true;
        }

        return null;
    }

    private object? TakeItem(List<ScriptNode> args)
    {
        if (args.Count == 2)
        {
            var item = _ctx.ResolveItem(args.Take(1).ToList());
            var count = _ctx.ToInt(_ctx.Evaluate(args[1]));
            if (item != null)
            {
                // Candidates are the carried copies first, then visible copies in the current room
                // that are not carried.
                var carried = ItemStacks.Members(item, CarriedItems());
                var here = _ctx.State.CurrentLocation == null
                    ? Enumerable.Empty<Item>()
                    : _ctx.State.GetVisibleItems(_ctx.State.CurrentLocation.Id).Where(i => !_ctx.State.Player.HasItem(i.Id));
                // Distinct drops overlaps, and Take caps the total. For example, a count of 3 with
                // two carried copies and two in the room removes both carried copies and one from
                // the room.
                foreach (var copy in carried.Concat(ItemStacks.Members(item, here)).Distinct().Take(count).ToList())
                {
                    // Remove returns false for an item that is not carried; that item is then
                    // taken out of the room and any container instead. Either way it is not placed
                    // anywhere else.
                    if (!_ctx.State.Player.CarriedItemIds.Remove(copy.Id))
                    {
                        _ctx.State.CurrentLocation?.ItemIds.Remove(copy.Id);
                        foreach (var holder in _ctx.State.Adventure.Items)
                        {
                            holder.ContainedItemIds.Remove(copy.Id);
                        }
                    }
                }
            }

            return null;
        }

        // Prefers a carried copy, so the inventory is emptied before the room.
        var one = ResolvePlayerItem(args, true);
        if (one != null && !_ctx.State.Player.CarriedItemIds.Remove(one.Id))
        {
            _ctx.State.CurrentLocation?.ItemIds.Remove(one.Id);
            foreach (var holder in _ctx.State.Adventure.Items)
            {
                holder.ContainedItemIds.Remove(one.Id);
            }
        }

        return null;
    }

    private object? DropItem(List<ScriptNode> args)
    {
        var one = ResolvePlayerItem(args, true);
        // Only a carried item can be dropped, and it lands in the current location.
        if (one != null && _ctx.State.Player.HasItem(one.Id))
        {
            _ctx.State.Player.CarriedItemIds.Remove(one.Id);
            _ctx.State.CurrentLocation?.ItemIds.Add(one.Id);
        }

        return null;
    }

    private bool TryEvaluateScore(MemberCallExpr mem, List<string> chain, List<ScriptNode> args, out object? result)
    {
        result = null;
        // Player.Score("key") returns that entry, or 0 when the key has never been set.
        if (chain.Count == 2 && mem.IsCall && args.Count >= 1)
        {
            var name = _ctx.Str(_ctx.Evaluate(args[0]), true)!;
            result = _ctx.State.Player.ScoredEntries.TryGetValue(name, out var score) ? (object)score : 0;
            return true;
        }
        if (chain.Count == 3 && _ctx.Eq(chain[2], "Total"))
        {
            // The score results here are not converted to float, unlike the Count, TakeAll and
            // HintsUsed members.
            result = _ctx.State.Player.ScoreTotal;
            return true;
        }
        if (chain.Count == 3 && _ctx.Eq(chain[2], "Reset"))
        {
            // Reset clears every entry and leaves the result null.
            _ctx.State.Player.ScoredEntries.Clear();
            return true;
        }

        // A bare Player.Score reads the entry stored under "default".
        if (chain.Count == 2 && !mem.IsCall)
        {
            result = _ctx.State.Player.ScoredEntries.TryGetValue("default", out var score) ? (object)score : 0;
            return true;
        }

        // Other shapes, such as an unknown third segment, are reported as not handled.
        return false;
    }

    internal void Assign(AssignStmt assign, List<string> chain, object? value, List<object?> args)
    {
        // Only direct properties such as Player.Name can be assigned; deeper chains throw.
        if (chain.Count != 2)
        {
            throw new ScriptException("Unexpected Player assignment: " + string.Join(".", chain));
        }

        switch (chain[1].ToLowerInvariant())
        {
            case "locationid": _ctx.State.Player.CurrentLocationId = _ctx.ToInt(value); break;
            case "name":
                // HTML is stripped and markup brackets dropped on the way in.
                _ctx.State.Player.Name = Regex.Replace(_ctx.Str(value, true) ?? string.Empty, "<[^>]*>", string.Empty)
                    .Replace("<", string.Empty).Replace(">", string.Empty).Trim();
                break;
            // args are already evaluated, and the first one is the variable's name.
            case "variable": _ctx.State.Player.SetVariable(_ctx.Str(args[0], true)!, value); break;
            // Player.Score("key") = v evaluates the target's call arguments and uses the first one
            // as the entry key.
            case "score" when assign.Target.IsCall:
                // For example, "<b>Ann</b>" becomes "Ann" once the regex removes both tags, while
                // a stray "<" with no closing ">" is removed by the Replace calls.
                _ctx.State.Player.ScoredEntries[_ctx.Str(_ctx.EvalArgs(assign.Target.Args).FirstOrDefault(), true)!] = _ctx.ToInt(value);
                break;
            case "score": _ctx.State.Player.ScoredEntries["default"] = _ctx.ToInt(value); break;
            case "hintsused": _ctx.State.Player.HintsUsed = _ctx.ToInt(value); break;
            // Members that are only readable, such as ItemCount, also end up here and throw.
            default: throw new ScriptException("Unknown Player property: " + chain[1]);
        }
    }

    /// <summary>
    /// Provides both the suggestion info and the read lambdas. The Score entry returns NotHandled
    /// because TryEvaluate handles Score before the table is consulted.
    /// </summary>
    private static readonly MemberTable Table = new("Player", "Player",
        Call("HasItem", "Player.HasItem(id|\"name\")", "True if the player carries the item", (h, a) =>
        {
            var item = h.ResolvePlayerItem(a, true);
            return item != null && h._ctx.State.Player.HasItem(item.Id);
        }),
        Call("HasAll", "Player.HasAll(\"a\", \"b\", ...)", "True if the player carries every listed item", (h, a) => a.All(h.Carries)),
        Call("HasAny", "Player.HasAny(\"a\", \"b\", ...)", "True if the player carries at least one listed item", (h, a) => a.Any(h.Carries)),
        Property("CarriedItemsText", "Carried items as a spoken list (empty when none)",
            (h, _) => RoomText.CarriedItemsText(h._ctx.State)),
        Property("ItemCount", "How many items the player carries", (h, _) => h._ctx.State.Player.CarriedItemIds.Count),
        Property("LocationId", "The player's location", (h, _) => h._ctx.State.Player.CurrentLocationId, true),
        ScriptMember.Call("Variable", "Player.Variable(\"name\")", "A variable on the player",
            c => c.Ctx.State.Player.GetVariable(c.Ctx.Str(c.Ctx.Evaluate(c.Args[0]), true)!)?.Value, 0, true),
        Call("Count", "Player.Count(\"name\")", "How many interchangeable copies of the item the player carries", (h, a) =>
        {
            var item = h._ctx.ResolveItem(a.Take(1).ToList());
            // The conditional gives both branches the type float, so the count is returned as a
            // float.
            return (object)(item == null ? 0f : ItemStacks.Members(item, h.CarriedItems()).Count);
        }, 1),
        Call("GiveItem", "Player.GiveItem(id|\"name\" [, n])", "Adds the item, or n copies, to the inventory", (h, a) => h.GiveItem(a)),
        Call("TakeItem", "Player.TakeItem(id|\"name\" [, n])", "Removes the item, or n copies: carried first, then lying here", (h, a) => h.TakeItem(a)),
        Call("Move", "Player.Move(locationId)", "Full move once the script ends: OnExit, description, OnEnter", (h, a) =>
        {
            // Only records the target; the move itself, with OnExit, the description and OnEnter,
            // happens after the script ends.
            h._ctx.State.Turn.PendingGoTo = h._ctx.ToLocationId(h._ctx.Evaluate(a[0]));
            return null;
        }),
        Call("DropItem", "Player.DropItem(id|\"name\")", "Moves the item from the inventory to this location", (h, a) => h.DropItem(a)),
        Call("TakeAll", "Player.TakeAll()", "Picks up everything takeable here with no OnPickUp; returns the number taken", (h, _) =>
        {
            var taken = BulkItemActions.TakeAllHere(h._ctx.State);
            foreach (var item in taken)
            {
                // Taken items are made visible, matching how GiveItem treats items entering the
                // inventory.
                item.IsVisible = true;
            }

            // The count is returned as a float, like DropAll.
            return (object)(float)taken.Count;
        }),
        Call("DropAll", "Player.DropAll()", "Drops everything carried with no OnDrop; returns the number dropped", (h, _) =>
            (object)(float)BulkItemActions.DropAllCarried(h._ctx.State).Count),
        Call("GoTo", "Player.GoTo(locationId)", "Silent teleport: no scripts or description", (h, a) =>
        {
            // Sets the location and marks it visited at once, without a pending move, so no
            // location scripts run.
            h._ctx.State.Player.CurrentLocationId = h._ctx.ToLocationId(h._ctx.Evaluate(a[0]));
            h._ctx.State.Player.MarkVisited(h._ctx.State.Player.CurrentLocationId);
            return null;
        }),
        Call("HasVisited", "Player.HasVisited(locationId)", "True if the player has been there", (h, a) =>
            h._ctx.State.Player.HasVisited(h._ctx.ToInt(h._ctx.Evaluate(a[0])))),
        Property("CarryWeight", "Total weight carried", (h, _) => h._ctx.State.Player.GetCarryWeight(h._ctx.State.Adventure.Items)),
        Property("CarrySize", "Total size carried", (h, _) => h._ctx.State.Player.GetCarrySize(h._ctx.State.Adventure.Items)),
        Property("Name", "The player's name", (h, _) => h._ctx.State.Player.Name, true),
        Property("TurnCount", "Turns taken so far", (h, _) => h._ctx.State.TurnCount),
        Property("PreviousLocationId", "The location before this one (same value as Location.PreviousID)", (h, _) => (object)(float)h._ctx.State.Player.PreviousLocationId),
        Property("HintsUsed", "Hints the player has used", (h, _) => (object)(float)h._ctx.State.Player.HintsUsed, true),
        ScriptMember.Any("Score", "Player.Score(\"key\") / .Score / .Score.Total / .Score.Reset",
            "Named score entries, the default entry, their sum, or clear them all", _ => ScriptMember.NotHandled, true));
}
