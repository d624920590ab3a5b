/*
 * Evaluates and assigns the Location.* script members for the interpreter. TryEvaluate turns two
 * retired one-word names into an error and declines any chain that does not start with Location,
 * so another handler can try it. It passes every other chain to the static Table, whose entries
 * reach game state only through the MemberCall context. Assign handles writes itself by switching
 * on the second chain element, and sends furniture writes on to AssignFurniture. Most members act
 * on the state's current location, but Name, the descriptions and the visit counts can pick
 * another place through Selected. The printing members send each line through Emit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenteZo.Core.Models;
using FenteZo.Core.Parsing;
using FenteZo.Core.Services;

namespace FenteZo.Core.Scripting.Handlers
{
    /// <summary>
    /// Holds the interpreter context only for the instance paths, TryEvaluate and Assign; the
    /// static Table entries get their context from each MemberCall instead.
    /// </summary>
    internal class LocationScriptHandler
    {
        /// <summary>
        /// Used to compare names, evaluate target arguments, resolve locations and reach the
        /// current state during assignment.
        /// </summary>
        private readonly IScriptInterpreterContext _ctx;

        internal LocationScriptHandler(IScriptInterpreterContext ctx)
        {
            _ctx = ctx;
        }

        /// <summary>The place a member is about: its own when none is given.</summary>
        private static Location Selected(MemberCall c) =>
            c.Mem.OuterArgs.Count > 0 ? c.Ctx.ResolveLocation(c.Ctx.Evaluate(c.Mem.OuterArgs[0])) : c.Ctx.State.CurrentLocation;

        /// <summary>
        /// Each printed line goes both into the result's OutputLines and to the state's Output, so
        /// the caller's collected result and the live output stay in step.
        /// </summary>
        private static void Emit(MemberCall c, string s)
        {
            c.Ctx.Result.OutputLines.Add(s);
            c.Ctx.State.Output(s);
        }

        /// <summary>Furniture aliases are one text joined with commas, and the member that reads one splits them back.</summary>
        private static List<string> Aliases(string text) =>
            text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        /// <summary>
        /// Returns false when the chain is not a Location member, so the caller can offer it to
        /// other handlers. A true result comes from Table.TryRead with the value in result.
        /// </summary>
        internal bool TryEvaluate(MemberCallExpr mem, List<string> chain, List<ScriptNode> args, out object result)
        {
            result = null;
            // Only a bare call with a one-element chain is caught here, so a property read of
            // either old name falls through to the Location check below and is declined.
            if (chain.Count == 1 && mem.IsCall
                && (_ctx.Eq(chain[0], "LocationDescribeNPCs") || _ctx.Eq(chain[0], "LocationDescribeItems")))
            {
                // The suggested name keeps the text after the first eight characters. For example,
                // LocationDescribeItems becomes Location.DescribeItems, with the tail's casing as
                // the script wrote it.
                string replacement = "Location." + chain[0].Substring("Location".Length);
                throw new ScriptException(chain[0] + "(...) is no longer valid — use " + replacement + "(...) instead.");
            }

            // A single-element chain is declined as well, so plain Location with no member never
            // reaches the table.
            if (chain.Count < 2 || !_ctx.Eq(chain[0], "Location")) return false;

            return Table.TryRead(_ctx, this, mem, chain, args, out result);
        }

        /// <summary>
        /// Accepts only two- or three-element chains and matches the property name without regard
        /// to case. A null target location makes every case a silent no-op rather than an error.
        /// </summary>
        internal void Assign(AssignStmt assign, List<string> chain, object value, List<object> args)
        {
            if (chain.Count != 2 && chain.Count != 3)
                throw new ScriptException("Unexpected Location assignment: " + string.Join(".", chain));

            switch (chain[1].ToLowerInvariant())
            {
                case "variable":
                    // The two-argument form names a location and a variable. Both are evaluated
                    // here from the target's own arguments, so an unknown location id just drops
                    // the write.
                    if (assign.Target.Args.Count >= 2)
                    {
                        object id = _ctx.Evaluate(assign.Target.Args[0]);
                        string name = _ctx.Str(_ctx.Evaluate(assign.Target.Args[1]), true);
                        _ctx.ResolveLocation(id)?.SetVariable(name, value);
                        return;
                    }

                    // The one-argument form takes the name from args, which holds
                    // already-evaluated values, rather than evaluating the target argument again.
                    _ctx.State.CurrentLocation?.SetVariable(_ctx.Str(args[0], true), value);
                    return;
                case "visitcount":
                    // Unlike the description and name cases, this write always goes to the current
                    // location, whatever target arguments the assignment has.
                    if (_ctx.State.CurrentLocation != null) _ctx.State.CurrentLocation.VisitCount = _ctx.ToInt(value);
                    return;
                case "longdesc":
                case "description":
                case "desc":
                case "longdescription":
                    {
                        Location target = assign.Target.Args.Count > 0
                            ? _ctx.ResolveLocation(_ctx.Evaluate(assign.Target.Args[0]))
                            : _ctx.State.CurrentLocation;
                        if (target != null)
                        {
                            // The long description is read before and after the write, so that
                            // VisitCount is reset only when the visible text actually changes.
                            // After a reset, Describe prints the long text again, because it picks
                            // the long form while VisitCount is 0 or 1.
                            string before = target.GetLongDescription();
                            target.CurrentLongDescription = _ctx.Str(value, true);
                            if (target.GetLongDescription() != before) target.VisitCount = 0;
                        }

                        return;
                    }
                case "shortdescription":
                case "shortdesc":
                case "short":
                    {
                        Location target = assign.Target.Args.Count > 0
                            ? _ctx.ResolveLocation(_ctx.Evaluate(assign.Target.Args[0]))
                            : _ctx.State.CurrentLocation;
                        // Changing the short description leaves VisitCount as it is; only
                        // long-description changes reset it.
                        if (target != null) target.CurrentShortDescription = _ctx.Str(value, true);

                        return;
                    }
                case "name":
                    {
                        // A target arg picks another location, as the getter can read another
                        // place.
                        Location target = assign.Target.Args.Count > 0
                            ? _ctx.ResolveLocation(_ctx.Evaluate(assign.Target.Args[0]))
                            : _ctx.State.CurrentLocation;
                        if (target != null) target.Name = _ctx.Str(value, true);
                        return;
                    }
                case "furniture":
                    // The third chain element names the furniture field being written, such as
                    // Description or Alias, so a two-element furniture chain is rejected here.
                    if (chain.Count != 3) throw new ScriptException("Furniture requires 3-element chain");
                    AssignFurniture(assign, chain, value);
                    return;
                default:
                    throw new ScriptException("Unknown Location property: " + chain[1]);
            }
        }

        /// <summary>
        /// Finds a piece of furniture by case-insensitive name and writes one field. A missing
        /// location, a missing piece, or a field other than Description or Alias ends the call
        /// without changing anything.
        /// </summary>
        private void AssignFurniture(AssignStmt assign, List<string> chain, object value)
        {
            Location here;
            string name;
            // With two target arguments, the first picks the location and the second the piece.
            // With one, the piece is looked up in the current location. With none, the name is
            // empty.
            if (assign.Target.Args.Count >= 2)
            {
                here = _ctx.ResolveLocation(_ctx.Evaluate(assign.Target.Args[0]));
                name = _ctx.Str(_ctx.Evaluate(assign.Target.Args[1]), true);
            }
            else
            {
                here = _ctx.State.CurrentLocation;
                name = assign.Target.Args.Count >= 1 ? _ctx.Str(_ctx.Evaluate(assign.Target.Args[0]), true) : string.Empty;
            }

            FurnitureItem piece = here?.Furniture.FirstOrDefault(f =>
                f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (piece == null) return;

            if (_ctx.Eq(chain[2], "Description"))
            {
                piece.Description = _ctx.Str(value, true);
                return;
            }

            // The alias text replaces the whole list. For example, "door, gate" becomes the two
            // aliases door and gate.
            if (_ctx.Eq(chain[2], "Alias")) piece.Aliases = Aliases(_ctx.Str(value, true));
        }

        // The Location.* members, by name, alone in one table.
        internal static readonly MemberTable Table = new MemberTable("Location", "Location",
            ScriptMember.Call("Variable", "Location.Variable(\"name\") / Location.Variable(id, \"name\")",
                "A variable on this location, or on another", (c) =>
                {
                    // The two-argument form reads from the location the first argument resolves
                    // to. Any other count reads a variable of the current location named by the
                    // first argument, and minArgs keeps that argument present.
                    if (c.Args.Count == 2)
                    {
                        object id = c.Ctx.Evaluate(c.Args[0]);
                        string name = c.Ctx.Str(c.Ctx.Evaluate(c.Args[1]), true);
                        // A missing location or variable gives null instead of an error.
                        return c.Ctx.ResolveLocation(id)?.GetVariable(name)?.Value;
                    }

                    return c.Ctx.State.CurrentLocation?.GetVariable(
                        c.Ctx.Str(c.Ctx.Evaluate(c.Args[0]), true))?.Value;
                }, minArgs: 1, writable: true),
            ScriptMember.Any("Id", "Location.Id", "This location's id", (c) => c.Ctx.State.CurrentLocation?.Id),
            ScriptMember.Prop("Name", "Location.Name / Location(id).Name",
                "The location's name", (c) => Selected(c)?.Name, writable: true),
            ScriptMember.Call("HasItem", "Location.HasItem(id|\"name\")", "True if the item is here",
                (c) => c.Ctx.ResolveItem(c.Args) is Item item
                    && (c.Ctx.State.CurrentLocation?.ItemIds.Contains(item.Id) ?? false)),
            ScriptMember.Call("AddItem", "Location.AddItem(id|\"name\")", "Puts the item here",
                (c) =>
                {
                    Item item = c.Ctx.ResolveItem(c.Args);
                    Location here = c.Ctx.State.CurrentLocation;
                    // The contains check keeps an item id from being listed twice in the same
                    // location.
                    if (item != null && here != null && !here.ItemIds.Contains(item.Id)) here.ItemIds.Add(item.Id);
                    return null;
                }),
            ScriptMember.Call("RemoveItem", "Location.RemoveItem(id|\"name\")", "Takes the item away from here",
                (c) =>
                {
                    Item item = c.Ctx.ResolveItem(c.Args);
                    if (item != null) c.Ctx.State.CurrentLocation?.ItemIds.Remove(item.Id);
                    return null;
                }),
            ScriptMember.Call("HasNPC", "Location.HasNPC(id|\"name\")", "True if the NPC is here",
                (c) => c.Ctx.ResolveNPC(c.Args) is NPC npc
                    && (c.Ctx.State.CurrentLocation?.NpcIds.Contains(npc.Id) ?? false)),
            ScriptMember.Any("ItemCount", "Location.ItemCount", "Items here, seen or not",
                (c) => c.Ctx.State.CurrentLocation?.ItemIds.Count ?? 0),
            ScriptMember.Any("VisibleItemCount", "Location.VisibleItemCount", "Items the player can see here",
                (c) => c.Ctx.State.GetVisibleItems(c.Ctx.State.Player.CurrentLocationId).Count),
            ScriptMember.Any("VisibleNPCCount", "Location.VisibleNPCCount", "NPCs the player can see here",
                (c) => c.Ctx.State.GetVisibleNpcs(c.Ctx.State.Player.CurrentLocationId).Count),
            ScriptMember.Prop("VisibleItemsText", "Location.VisibleItemsText", "Visible items as a spoken list",
                (c) => RoomText.VisibleItemsText(c.Ctx.State, c.Ctx.State.Player.CurrentLocationId)),
            ScriptMember.Prop("VisibleNPCsText", "Location.VisibleNPCsText", "Visible NPCs as a spoken list",
                (c) => RoomText.VisibleNpcsText(c.Ctx.State, c.Ctx.State.Player.CurrentLocationId)),
            ScriptMember.Prop("ExitsText", "Location.ExitsText", "Exits as a spoken list",
                (c) => c.Ctx.State.CurrentLocation is Location here
                    ? RoomText.ExitsText(c.Ctx.State, here)
                    : string.Empty),
            ScriptMember.Call("LookItems", "Location.LookItems()", "Prints the items part of LOOK", (c) =>
            {
                Location here = c.Ctx.State.CurrentLocation;
                if (here == null) return null;

                List<string> lines = RoomText.ItemLines(c.Ctx.State, here.Id);
                if (lines.Count > 0)
                {
                    // The block is a blank line, a localized "You can see:" header, then each item
                    // line indented by two spaces. Nothing at all is printed when no items are
                    // listed.
                    Emit(c, "");
                    Emit(c, c.Ctx.State.Text.System("youcansee", "You can see:"));
                    foreach (string line in lines) Emit(c, "  " + line);
                }

                return null;
            }),
            ScriptMember.Call("LookNPCs", "Location.LookNPCs()", "Prints the NPCs part of LOOK", (c) =>
            {
                Location here = c.Ctx.State.CurrentLocation;
                if (here == null) return null;

                List<string> lines = RoomText.NpcLines(c.Ctx.State, here.Id);
                if (lines.Count > 0)
                {
                    Emit(c, "");
                    // NPC lines are printed after a blank line with no header and no indent,
                    // unlike the items and exits blocks.
                    foreach (string line in lines) Emit(c, line);
                }

                return null;
            }),
            ScriptMember.Call("LookExits", "Location.LookExits()", "Prints the exits part of LOOK", (c) =>
            {
                Location here = c.Ctx.State.CurrentLocation;
                if (here == null) return null;

                List<string> lines = RoomText.ExitLines(c.Ctx.State, here);
                if (lines.Count > 0)
                {
                    Emit(c, "");
                    // The exits block uses the localized "You can go:" header, and its lines are
                    // printed without the two-space indent used for items.
                    Emit(c, c.Ctx.State.Text.System("youcango", "You can go:"));
                    foreach (string line in lines) Emit(c, line);
                }

                return null;
            }),
            ScriptMember.Any("Visited", "Location.Visited", "True if the player has been here",
                (c) => c.Ctx.State.Player.HasVisited(c.Ctx.State.Player.CurrentLocationId)),
            ScriptMember.Call("HasExit", "Location.HasExit(\"direction\")", "True if that exit is open",
                (c) =>
                {
                    string dir = c.Ctx.Str(c.Ctx.Evaluate(c.Args[0]), true);

                    // The direction match ignores case, and only an enabled link counts, so a
                    // closed exit reads as false.
                    return c.Ctx.State.CurrentLocation is Location here
                        && here.Links.Any(l => l.Direction.Equals(dir, StringComparison.OrdinalIgnoreCase) && l.IsEnabled);
                }),
            ScriptMember.Call("ExitEnabled", "Location.ExitEnabled(\"direction\", bool)", "Opens or closes an exit",
                (c) =>
                {
                    // Any argument count other than two gives NotHandled instead of acting.
                    if (c.Args.Count != 2) return ScriptMember.NotHandled;

                    string dir = c.Ctx.Str(c.Ctx.Evaluate(c.Args[0]), true);
                    bool open = c.Ctx.IsTruthy(c.Ctx.Evaluate(c.Args[1]));
                    // Only the first link whose direction matches is opened or closed; an unknown
                    // direction changes nothing.
                    Link link = c.Ctx.State.CurrentLocation?.Links.FirstOrDefault(l =>
                        l.Direction.Equals(dir, StringComparison.OrdinalIgnoreCase));
                    if (link != null) link.IsEnabled = open;

                    return null;
                }),
            ScriptMember.Any("FurnitureCount", "Location.FurnitureCount", "Furniture here",
                (c) => c.Ctx.State.CurrentLocation?.Furniture.Count ?? 0),
            ScriptMember.Call("AddFurniture", "Location.AddFurniture(\"name\", \"desc\" [, \"aliases\"])",
                "Adds or updates furniture here", (c) =>
                {
                    // Works as add-or-update. An existing piece with the same name in any case is
                    // reused, and its description is always overwritten, even to empty when only a
                    // name is given.
                    string name = c.Args.Count >= 1 ? c.Ctx.Str(c.Ctx.Evaluate(c.Args[0]), true) : string.Empty;
                    string desc = c.Args.Count >= 2 ? c.Ctx.Str(c.Ctx.Evaluate(c.Args[1]), true) : string.Empty;
                    Location here = c.Ctx.State.CurrentLocation;
                    if (here == null || string.IsNullOrEmpty(name)) return null;

                    FurnitureItem piece = here.Furniture.FirstOrDefault(f =>
                        f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (piece == null)
                    {
                        piece = new FurnitureItem { Name = name };
                        here.Furniture.Add(piece);
                    }

                    piece.Description = desc;
                    // Aliases are replaced only when a third argument is supplied, so a
                    // two-argument update keeps the old aliases.
                    if (c.Args.Count >= 3) piece.Aliases = Aliases(c.Ctx.Str(c.Ctx.Evaluate(c.Args[2]), true));

                    return null;
                }),
            ScriptMember.Call("RemoveFurniture", "Location.RemoveFurniture(\"name\")", "Removes furniture from here",
                (c) =>
                {
                    string name = c.Args.Count >= 1 ? c.Ctx.Str(c.Ctx.Evaluate(c.Args[0]), true) : string.Empty;
                    // RemoveAll drops every piece whose name matches without regard to case, not
                    // just the first one.
                    c.Ctx.State.CurrentLocation?.Furniture.RemoveAll(f =>
                        f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

                    return null;
                }),
            ScriptMember.Any("Furniture.*", "Location.Furniture(\"name\").Exists / .Name / .Description / .Alias",
                "A piece of furniture", (c) =>
                {
                    // Two arguments mean a location and a name, one means a name in the current
                    // location, and none leaves the name empty.
                    Location here = c.Args.Count >= 2
                        ? c.Ctx.ResolveLocation(c.Ctx.Evaluate(c.Args[0]))
                        : c.Ctx.State.CurrentLocation;
                    string name = c.Args.Count >= 2 ? c.Ctx.Str(c.Ctx.Evaluate(c.Args[1]), true)
                        : c.Args.Count == 1 ? c.Ctx.Str(c.Ctx.Evaluate(c.Args[0]), true) : string.Empty;
                    FurnitureItem piece = here?.Furniture.FirstOrDefault(f =>
                        f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

                    // The third chain element picks the field. A missing piece gives false for
                    // Exists and null for the others, and an unknown field gives null. Alias joins
                    // the list with ", ", so writing back what was read gives the same list.
                    return c.Chain[2].ToLowerInvariant() switch
                    {
                        "exists"         => piece != null,
                        "name"           => piece?.Name,
                        "description"    => piece?.Description,
                        "alias"          => piece == null ? null : string.Join(", ", piece.Aliases),
                        _                => null,
                    };
                }),
            ScriptMember.Any("Script.Exists", "Location.Script(\"OnEnter\").Exists",
                "True if this location has its own script for that trigger", (c) =>
                    ScriptInterpreter.ScriptExists(c.Ctx.State.CurrentLocation?.Events,
                        c.Args.Count > 0 ? c.Ctx.Str(c.Ctx.Evaluate(c.Args[0]), true) : string.Empty)),
            ScriptMember.Prop("LongDescription", "Location.LongDescription", "The long description",
                (c) => Selected(c)?.GetLongDescription(),
                true, new[] { "Description", "Desc", "LongDesc" }),
            ScriptMember.Prop("ShortDescription", "Location.ShortDescription", "The short description",
                (c) => Selected(c)?.GetShortDescription(),
                true, new[] { "ShortDesc", "Short" }),
            ScriptMember.Any("PreviousID", "Location.PreviousID", "The location the player came from (0 = none)",
                (c) => (float)c.Ctx.State.Player.PreviousLocationId, false, new[] { "PreviousLocationId" }),
            ScriptMember.Prop("VisitAbsolute", "Location.VisitAbsolute", "Times entered; never reset",
                (c) => (float)(Selected(c)?.VisitAbsolute ?? 0)),
            ScriptMember.Prop("VisitCount", "Location.VisitCount",
                "Times entered; reset when the long description changes",
                (c) => (float)(Selected(c)?.VisitCount ?? 0), writable: true),
            ScriptMember.Any("ExitsCount", "Location.ExitsCount", "Open exits here",
                (c) => (float)(c.Ctx.State.CurrentLocation?.Links.Count(l => l.IsEnabled) ?? 0)),
            ScriptMember.Any("NPCCount", "Location.NPCCount", "Enabled NPCs here",
                (c) => (float)(c.Ctx.State.CurrentLocation?.NpcIds
                    .Select(id => c.Ctx.State.Adventure.GetNPC(id))
                    .Count(n => n != null && n.IsEnabled) ?? 0)),
            ScriptMember.Call("Describe", "Location.Describe()",
                "Prints the long description on the first visit, then the short", (c) =>
                {
                    Location here = c.Ctx.State.CurrentLocation;
                    if (here == null) return null;

                    // For example, a VisitCount of 1 prints the long description and a count of 2
                    // prints the short one. Blank text prints nothing.
                    string text = here.VisitCount <= 1 ? here.GetLongDescription() : here.GetShortDescription();
                    if (!string.IsNullOrWhiteSpace(text)) Emit(c, text);

                    return null;
                }),
            ScriptMember.Call("DescribeExits", "Location.DescribeExits([\"prefix\" [, continued [, \"word\"]]])",
                "Lists open exits", (c) =>
                {
                    Location here = c.Ctx.State.CurrentLocation;
                    // Only enabled exits are listed, by direction. The prefix, continuation flag
                    // and joining word in c.Args are left for EmitDescribeList to interpret.
                    if (here != null) c.Ctx.EmitDescribeList(here.Links.Where(l => l.IsEnabled).Select(l => l.Direction).ToList(), c.Args);

                    return null;
                }),
            ScriptMember.Call("DescribeNPCs", "Location.DescribeNPCs([\"prefix\" [, continued [, \"word\"]]])",
                "Lists visible NPCs", (c) =>
                {
                    Location here = c.Ctx.State.CurrentLocation;
                    if (here != null)
                        c.Ctx.EmitDescribeList(
                            c.Ctx.State.GetVisibleNpcs(here.Id).Select(n => n.Label).ToList(),
                            c.Args);

                    return null;
                }),
            ScriptMember.Call("DescribeItems", "Location.DescribeItems([\"prefix\" [, continued [, \"word\"]]])",
                "Lists visible items", (c) =>
                {
                    Location here = c.Ctx.State.CurrentLocation;
                    if (here != null)
                        c.Ctx.EmitDescribeList(
                            ItemStacks.Group(c.Ctx.State.GetVisibleItems(here.Id))
                                .Select(g => g.Count > 1
                                    ? ItemStacks.Format(c.Ctx.State.Text, g.Item, g.Count)
                                    : g.Item.GetShortDescription())
                                .ToList(),
                            c.Args);

                    return null;
                }));

    }
}
