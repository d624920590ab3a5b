/*
 * Gives scripts read and write access to items: members under Item are looked up in a static
 * table, and property assignments go through a switch in Assign. Each table entry finds its item
 * through the context. For forms like Item("x").Name it uses the call's own arguments; when the
 * member takes arguments itself, as in Item("x").Give("npc"), it uses the outer arguments. The
 * moving members share one pattern: they first detach the item from its current owner through the
 * context, then add its id to the new owner's list. An unresolved item generally makes reads
 * return null, false, 0 or empty text and makes actions do nothing.
 */
using System.Collections.Generic;
using System.Linq;
using FenteZo.Core.Models;
using FenteZo.Core.Services;

namespace FenteZo.Core.Scripting.Handlers
{
    /// <summary>
    /// Handler for Item("...") script objects
    /// </summary>
    class ItemScriptHandler
    {
        /// <summary>
        /// Used by TryEvaluate and Assign; the table entries reach the context through their call
        /// object instead.
        /// </summary>
        private readonly IScriptInterpreterContext _ctx;

        internal ItemScriptHandler(IScriptInterpreterContext ctx)
        {
            _ctx = ctx;
        }

        // === Shared helpers ===
        private static Item Named(MemberCall c) => c.Ctx.ResolveItem(c.Args);
        /// <summary>
        /// Named reads the selector from the call's own arguments, and Outer reads it from the
        /// enclosing Item(...). For example, in Item("lamp").MoveTo(3) the args hold 3 and
        /// OuterArgs hold "lamp".
        /// </summary>
        private static Item Outer(MemberCall c) => c.Ctx.ResolveItem(c.Mem.OuterArgs);

        // === Evaluation ===
        internal bool TryEvaluate(MemberCallExpr mem, List<string> chain, List<ScriptNode> args, out object result)
        {
            // Matching the chain against names and aliases happens inside the shared Table.
            return Table.TryRead(_ctx, this, mem, chain, args, out result);
        }

        // === Property assignment ===
        internal void Assign(AssignStmt assign, List<string> chain, object value, List<object> args)
        {
            // Only two-part targets such as Item("x").IsOpen can be assigned; a deeper chain like
            // Item("x").Contents.Count throws.
            if (chain.Count != 2)
            {
                throw new ScriptException("Unexpected Item assignment: " + string.Join(".", chain));
            }

            // Property names are compared lower-cased, so IsOpen and isopen both match; several
            // spellings share the description cases, mirroring the table's aliases.
            switch (chain[1].ToLowerInvariant())
            {
                case "variable":
                    // For Variable, the item comes from the outer arguments and args[0] holds the
                    // variable name. An unresolved item skips the write silently, as it does in
                    // every case below.
                    _ctx.ResolveItem(assign.Target.OuterArgs)?.SetVariable(_ctx.Str(args[0]), value);
                    break;
                case "longdesc":
                case "description":
                case "desc":
                case "longdescription":
                    var descItem = _ctx.ResolveItem(assign.Target.Args);
                    if (descItem != null)
                    {
                        // The effective description is compared before and after the write, so
                        // Interacted is reset only on a real change. Assigning the same text
                        // leaves it set, and the next Describe still shows the short text.
                        string before = descItem.GetDescription();
                        descItem.CurrentDescription = _ctx.Str(value);
                        if (descItem.GetDescription() != before)
                        {
                            descItem.Interacted = false;
                        }
                    }
                    break;
                case "shortdescription":
                case "shortdesc":
                case "short":
                    // Writes go to the current short text, not to the fixed Name, which has no
                    // case here.
                    var shortDescItem = _ctx.ResolveItem(assign.Target.Args);
                    if (shortDescItem != null)
                    {
                        shortDescItem.CurrentShortDescription = _ctx.Str(value);
                    }
                    break;
                case "displayname":
                    var displayItem = _ctx.ResolveItem(assign.Target.Args);
                    if (displayItem != null)
                    {
                        displayItem.DisplayName = _ctx.Str(value);
                    }
                    break;
                case "interacted":
                    var interactedItem = _ctx.ResolveItem(assign.Target.Args);
                    if (interactedItem != null)
                    {
                        // Boolean properties take the context's truthiness of the value, integer
                        // properties go through ToInt, and text properties go through Str.
                        interactedItem.Interacted = _ctx.IsTruthy(value);
                    }
                    break;
                case "ispickable":
                    var pickItem = _ctx.ResolveItem(assign.Target.Args);
                    if (pickItem != null)
                    {
                        pickItem.IsPickable = _ctx.IsTruthy(value);
                    }
                    break;
                case "isvisible":
                    var visItem = _ctx.ResolveItem(assign.Target.Args);
                    if (visItem != null)
                    {
                        visItem.IsVisible = _ctx.IsTruthy(value);
                    }
                    break;
                case "lastseenlocationid":
                    var seenLocItem = _ctx.ResolveItem(assign.Target.Args);
                    if (seenLocItem != null)
                    {
                        // The table treats -1 as never seen, which HasBeenSeen tests with >= 0.
                        seenLocItem.LastSeenLocationId = _ctx.ToInt(value);
                    }
                    break;
                case "lastseenturn":
                    var seenTurnItem = _ctx.ResolveItem(assign.Target.Args);
                    if (seenTurnItem != null)
                    {
                        seenTurnItem.LastSeenTurn = _ctx.ToInt(value);
                    }
                    break;
                case "isopen":
                    var openItem = _ctx.ResolveItem(assign.Target.Args);
                    if (openItem != null)
                    {
                        openItem.IsOpen = _ctx.IsTruthy(value);
                    }
                    break;
                case "iswearable":
                    var wearableItem = _ctx.ResolveItem(assign.Target.Args);
                    if (wearableItem != null)
                    {
                        wearableItem.IsWearable = _ctx.IsTruthy(value);
                    }
                    break;
                case "isworn":
                    var wornItem = _ctx.ResolveItem(assign.Target.Args);
                    if (wornItem != null)
                    {
                        wornItem.IsWorn = _ctx.IsTruthy(value);
                    }
                    break;
                default:
                    // Any name not listed, including read-only members such as Weight or Name,
                    // fails the script with this error.
                    throw new ScriptException("Unknown Item property: " + chain[1]);
            }
        }

        // === The member table ===
        internal static readonly MemberTable Table = new MemberTable("Item", "Item(\"\")", new[]
        {
            ScriptMember.Any("Exists", "Item(\"x\").Exists",
                "True if the player is carrying it",
                (c) => { Item i = Named(c); return i != null && c.Ctx.State.Player.HasItem(i.Id); }),

            ScriptMember.Call("Variable", "Item(\"x\").Variable(\"name\")",
                "A variable on the item",
                (c) => Outer(c)?.GetVariable(c.Ctx.Str(c.Ctx.Evaluate(c.Args[0])))?.Value,
                0, true),

            ScriptMember.Any("Script.Exists", "Item(\"x\").Script(\"OnPickUp\").Exists",
                "True if the item has its own script for that trigger",
                (c) => ScriptInterpreter.ScriptExists(Outer(c)?.Events,
                    c.Args.Count > 0 ? c.Ctx.Str(c.Ctx.Evaluate(c.Args[0])) : "")),

            ScriptMember.Any("Contents.Count", "Item(\"x\").Contents.Count",
                "Items inside it",
                (c) => Named(c)?.ContainedItemIds.Count ?? 0),

            ScriptMember.Call("Duplicate", "Item.Duplicate(id|\"name\")",
                "Copies the item, beside its source",
                (c) => { Item item = Named(c); if (item != null) c.Ctx.DuplicateItem(item); return null; },
                noSelector: true),

            ScriptMember.Call("Create", "Item.Create(name, shortDescription, longDescription, isPickable)",
                "Creates an item and returns its name. Place it before the script ends",
                (c) => c.Ctx.CreateItem(c.Args),
                noSelector: true),

            ScriptMember.Prop("LastSeenLocationId", "Item(\"x\").LastSeenLocationId",
                "Where the player last saw it (-1 = never)",
                (c) => Named(c)?.LastSeenLocationId,
                writable: true),
            ScriptMember.Prop("LastSeenLocation", "Item(\"x\").LastSeenLocation",
                "The name of that location",
                (c) => { Item item = Named(c); if (item == null) return ""; return c.Ctx.State.Adventure.GetLocation(item.LastSeenLocationId)?.Name ?? ""; }),
            ScriptMember.Prop("LastSeenTurn", "Item(\"x\").LastSeenTurn",
                "The turn the player last saw it",
                (c) => Named(c)?.LastSeenTurn,
                writable: true),
            ScriptMember.Prop("HasBeenSeen", "Item(\"x\").HasBeenSeen",
                "True if the player has seen it",
                (c) => { Item h = Named(c); return h != null && h.LastSeenLocationId >= 0; }),
            ScriptMember.Prop("DisplayName", "Item(\"x\").DisplayName",
                "The name the player sees and types",
                (c) => Named(c)?.Label,
                writable: true),
            ScriptMember.Any("Name", "Item(\"x\").Name",
                "The item's fixed name",
                (c) => Named(c)?.Name),
            ScriptMember.Any("LongDescription", "Item(\"x\").LongDescription",
                "The long description",
                (c) => Named(c)?.GetDescription(), writable: true, aliases: new[] { "Description", "Desc", "LongDesc" }),
            ScriptMember.Any("ShortDescription", "Item(\"x\").ShortDescription",
                "The short description",
                (c) => Named(c)?.GetShortDescription(), writable: true, aliases: new[] { "ShortDesc", "Short" }),
            ScriptMember.Any("Weight", "Item(\"x\").Weight",
                "Its weight",
                (c) => Named(c)?.Weight),
            ScriptMember.Any("Size", "Item(\"x\").Size",
                "Its size",
                (c) => Named(c)?.Size),
            ScriptMember.Any("IsPickable", "Item(\"x\").IsPickable",
                "True if it can be picked up",
                (c) => Named(c)?.IsPickable,
                writable: true),
            ScriptMember.Any("IsWearable", "Item(\"x\").IsWearable",
                "True if it can be worn",
                (c) => Named(c)?.IsWearable,
                writable: true),
            ScriptMember.Any("IsWorn", "Item(\"x\").IsWorn",
                "True if worn; only counts while carried",
                (c) => { Item wi = Named(c); return wi != null && wi.IsWorn && c.Ctx.State.Player.HasItem(wi.Id); },
                writable: true),
            ScriptMember.Any("IsVisible", "Item(\"x\").IsVisible",
                "True if it can be seen",
                (c) => Named(c)?.IsVisible,
                writable: true),
            ScriptMember.Any("IsInLocation", "Item(\"x\").IsInLocation",
                "True if it is in this location",
                (c) => { Item item = Named(c); return item != null && c.Ctx.State.CurrentLocation?.ItemIds.Contains(item.Id) == true; }),
            ScriptMember.Any("IsCarried", "Item(\"x\").IsCarried",
                "True if the player is carrying it",
                (c) => { Item ci = Named(c); return ci != null && c.Ctx.State.Player.HasItem(ci.Id); }),

            ScriptMember.Call("Give", "Item(\"x\").Give(Player|\"npc\")",
                "Hands it to the player or an NPC",
                (c) =>
                {
                    // Give uses Outer because its own argument is the recipient, not the item.
                    Item gv = Outer(c);
                    if (gv == null) return null;
                    if (c.Args.Count > 0)
                    {
                        string target = c.Ctx.Str(c.Ctx.Evaluate(c.Args[0]));
                        // A recipient equal to "Player" goes to the player's carried list. Any
                        // other text is looked up as an NPC name, and if none matches, the item
                        // stays where it was.
                        if (c.Ctx.Eq(target, "Player"))
                        {
                            // The item is detached before being added; only the player branch also
                            // clears the worn flag on arrival.
                            c.Ctx.RemoveItemFromOwner(gv.Id);
                            c.Ctx.State.Player.CarriedItemIds.Add(gv.Id);
                            gv.IsWorn = false;
                        }
                        else
                        {
                            var npc = c.Ctx.State.Adventure.GetNPCByName(target);
                            if (npc != null)
                            {
                                c.Ctx.RemoveItemFromOwner(gv.Id);
                                npc.CarriedItemIds.Add(gv.Id);
                            }
                        }
                    }
                    return null;
                }),

            ScriptMember.Call("Drop", "Item(\"x\").Drop()",
                "Moves it to this location",
                (c) =>
                {
                    // Drop takes no argument of its own, so the item comes from the outer
                    // selector.
                    Item dv = Outer(c);
                    if (dv != null)
                    {
                        // The item is detached from its owner first, then its id is added to the
                        // current location's item list.
                        c.Ctx.RemoveItemFromOwner(dv.Id);
                        c.Ctx.State.CurrentLocation?.ItemIds.Add(dv.Id);
                    }
                    return null;
                }),

            ScriptMember.Call("MoveTo", "Item(\"x\").MoveTo(locationId|\"name\")",
                "Moves it to a location",
                (c) =>
                {
                    Item mov = Outer(c);
                    if (mov != null && c.Args.Count > 0)
                    {
                        // The argument is evaluated and resolved as a location id or name. An
                        // unknown destination leaves the item untouched, because removal happens
                        // only after dest is found.
                        var dest = c.Ctx.ResolveLocation(c.Ctx.Evaluate(c.Args[0]));
                        if (dest != null)
                        {
                            c.Ctx.RemoveItemFromOwner(mov.Id);
                            dest.ItemIds.Add(mov.Id);
                        }
                    }
                    return null;
                }),

            ScriptMember.Call("Destroy", "Item(\"x\").Destroy()",
                "Removes it from the game",
                (c) =>
                {
                    Item dst = Outer(c);
                    if (dst != null)
                    {
                        // The item leaves its owner through the context and is also removed from
                        // the adventure's item list.
                        c.Ctx.RemoveItemFromOwner(dst.Id);
                        c.Ctx.State.Adventure.Items.Remove(dst);
                    }
                    return null;
                }),

            ScriptMember.Call("Contents.HasItem", "Item(\"x\").Contents.HasItem(\"y\")",
                "True if y is inside it",
                (c) =>
                {
                    Item hv = Outer(c);
                    // With no container or no argument, the answer is false rather than an error.
                    if (hv == null || c.Args.Count < 1) return false;
                    Item item = c.Ctx.ResolveItemById(c.Ctx.Evaluate(c.Args[0]));
                    // Only the container's direct ContainedItemIds are checked, so an item nested
                    // one level deeper does not count.
                    return item != null && hv.ContainedItemIds.Contains(item.Id);
                }),
            ScriptMember.Call("Contents.AddItem", "Item(\"x\").Contents.AddItem(\"y\")",
                "Puts y inside it",
                (c) =>
                {
                    Item cv = Outer(c);
                    if (cv != null && c.Args.Count > 0)
                    {
                        Item add = c.Ctx.ResolveItemById(c.Ctx.Evaluate(c.Args[0]));
                        // An item already inside is left alone, so adding it twice keeps a single
                        // entry.
                        if (add != null && !cv.ContainedItemIds.Contains(add.Id))
                        {
                            c.Ctx.RemoveItemFromOwner(add.Id);
                            cv.ContainedItemIds.Add(add.Id);
                        }
                    }
                    return null;
                }),
            ScriptMember.Call("Contents.RemoveItem", "Item(\"x\").Contents.RemoveItem(\"y\")",
                "Takes y out of it",
                (c) =>
                {
                    Item rv = Outer(c);
                    if (rv != null && c.Args.Count > 0)
                    {
                        Item rem = c.Ctx.ResolveItemById(c.Ctx.Evaluate(c.Args[0]));
                        if (rem != null)
                        {
                            // Only this container's list changes; the item is not put anywhere
                            // else.
                            rv.ContainedItemIds.Remove(rem.Id);
                        }
                    }
                    return null;
                }),

            ScriptMember.Call("Describe", "Item(\"x\").Describe()",
                "Prints the long description the first time, then the short",
                (c) =>
                {
                    Item desc = Outer(c);
                    if (desc != null)
                    {
                        string longDesc = desc.GetDescription();
                        // For example, a first call with Interacted false and long text "A brass
                        // lamp." prints the long text. Interacted then becomes true, so later
                        // calls print the short text. A blank long text falls back to the short
                        // one even on the first call.
                        string text = (!desc.Interacted && !string.IsNullOrWhiteSpace(longDesc))
                            ? longDesc
                            : desc.GetShortDescription();
                        desc.Interacted = true;
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            // The text goes both to this run's result lines and to the state's
                            // output. Blank text prints nothing but still marks the item as
                            // interacted.
                            c.Ctx.Result.OutputLines.Add(text);
                            c.Ctx.State.Output(text);
                        }
                    }
                    return null;
                }),
            ScriptMember.Prop("Interacted", "Item(\"x\").Interacted",
                "True once it has been described",
                (c) => Named(c)?.Interacted,
                writable: true),
            ScriptMember.Any("IsOpen", "Item(\"x\").IsOpen",
                "True if it is open",
                (c) => Named(c)?.IsOpen,
                writable: true),
            ScriptMember.Any("ContentsText", "Item(\"x\").ContentsText",
                "Visible contents as a spoken list",
                (c) => { Item ct = Named(c); return ct == null ? "" : RoomText.ContentsText(c.Ctx.State, ct); }),
            ScriptMember.Any("ContentsVisible", "Item(\"x\").ContentsVisible",
                "True if its contents can be seen",
                (c) => Named(c)?.ContentsVisible)
        });
    }
}
