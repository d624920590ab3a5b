/*
 * Gives scripts access to NPCs through NPC("x") expressions. Reads and calls go through the static
 * Table, which matches member names. Assignments go through Assign, which switches on the
 * lower-cased property name. Plain properties find the NPC from the call's own arguments, while
 * method-style members, Topic and Variable use the outer arguments of NPC("x"), so that their own
 * arguments stay free for method input. Assignments to an NPC that cannot be resolved are dropped
 * without error, but an unknown property or a chain of the wrong length throws ScriptException.
 * Move and Destroy update both the NPC and the location NpcIds lists, so the two stay in step.
 */
using FenteZo.Core.Models;

namespace FenteZo.Core.Scripting.Handlers;

/// <summary>
/// NPC("name") - lookup, movement, carrying, conversation, enable flag.
/// </summary>
internal class NpcScriptHandler
{
    /// <summary>
    /// Interpreter context used by Assign for NPC lookup and value conversion; the table lambdas
    /// get theirs from MemberCall.Ctx instead.
    /// </summary>
    private readonly IScriptInterpreterContext _ctx;
    internal NpcScriptHandler(IScriptInterpreterContext ctx) => _ctx = ctx;

    /// <summary>
    /// Finds the NPC from the member's own arguments, which is where the NPC name ends up for
    /// property-style members such as NPC("x").Name.
    /// </summary>
    private static NPC? Named(MemberCall c) => c.Ctx.ResolveNPC(c.Args);
    /// <summary>
    /// Finds the NPC from the arguments of the enclosing NPC(...) call; for NPC("x").Move(3),
    /// OuterArgs holds "x" and Args holds 3.
    /// </summary>
    private static NPC? Outer(MemberCall c) => c.Ctx.ResolveNPC(c.Mem.OuterArgs);

    /// <summary>
    /// Both the result and the match outcome come from Table.TryRead, so adding a readable member
    /// only means adding a table entry.
    /// </summary>
    internal bool TryEvaluate(MemberCallExpr mem, List<string> chain, List<ScriptNode> args, out object? result)
        => Table.TryRead(_ctx, this, mem, chain, args, out result);

    /// <summary>
    /// Expects chain[0] to be the NPC root, chain[1] the property and, for topics, chain[2] the
    /// topic field; args are the already evaluated arguments of the target call.
    /// </summary>
    internal void Assign(AssignStmt assign, List<string> chain, object? value, List<object?> args)
    {
        // Only two shapes are accepted: NPC(...).Property, with 2 parts, and
        // NPC(...).Topic(...).Field, with 3 parts.
        if (chain.Count != 2 && chain.Count != 3) throw new ScriptException("Unexpected NPC assignment: " + string.Join(".", chain));
        // For NPC("x").Topic("hello").IsDiscussed = true, the NPC comes from OuterArgs and the
        // keyword from args[0].
        if (chain.Count == 3 && _ctx.Eq(chain[1], "Topic"))
        {
            var npc = _ctx.ResolveNPC(assign.Target.OuterArgs);
            var name = args.Count >= 1 ? _ctx.Str(args[0], true) : string.Empty;
            var topic = FindTopic(npc, name);
            // An unresolved NPC, an unknown topic or any field other than the two below is ignored
            // silently; there is no default case here.
            if (topic != null)
            {
                switch (chain[2].ToLowerInvariant())
                {
                    case "isvisible": topic.IsVisible = _ctx.IsTruthy(value); break;
                    case "isdiscussed": topic.IsDiscussed = _ctx.IsTruthy(value); break;
                }
            }

            return;
        }

        // Any other three-part chain is an error rather than being ignored.
        if (chain.Count == 3)
        {
            throw new ScriptException("Unexpected NPC assignment: " + string.Join(".", chain));
        }

        // Matching is case-insensitive through ToLowerInvariant, and stacked case labels let
        // several spellings share one property.
        switch (chain[1].ToLowerInvariant())
        {
            case "isvisible":
                {
                    var npc = _ctx.ResolveNPC(assign.Target.Args);
                    if (npc != null) npc.IsVisible = _ctx.IsTruthy(value);
                    break;
                }

            case "locationid":
            case "currentlocationid":
                {
                    var npc = _ctx.ResolveNPC(assign.Target.Args);
                    // This changes only the field, and the location NpcIds lists stay as they are;
                    // Move is the member that updates both.
                    if (npc != null) npc.CurrentLocationId = _ctx.ToInt(value);
                    break;
                }

            case "variable":
                // The NPC comes from OuterArgs and the variable name from args[0], so this case
                // needs at least one argument.
                _ctx.ResolveNPC(assign.Target.OuterArgs)?.SetVariable(_ctx.Str(args[0], true), value);
                break;

            case "shortdesc":
            case "shortdescription":
            case "short":
                {
                    var npc = _ctx.ResolveNPC(assign.Target.Args);
                    if (npc != null) npc.CurrentShortDescription = _ctx.Str(value, true);
                    break;
                }

            case "longdesc":
            case "desc":
            case "description":
            case "longdescription":
                {
                    var npc = _ctx.ResolveNPC(assign.Target.Args);
                    if (npc != null)
                    {
                        // Comparing through GetDescription before and after means Interacted is
                        // reset only when the text actually seen changes, so the next Describe
                        // shows the long text again.
                        var before = npc.GetDescription();
                        npc.CurrentDescription = _ctx.Str(value, true);
                        if (npc.GetDescription() != before) npc.Interacted = false;
                    }

                    break;
                }

            case "displayname":
                {
                    var npc = _ctx.ResolveNPC(assign.Target.Args);
                    if (npc != null) npc.DisplayName = _ctx.Str(value, true);
                    break;
                }

            case "interacted":
                {
                    var npc = _ctx.ResolveNPC(assign.Target.Args);
                    if (npc != null) npc.Interacted = _ctx.IsTruthy(value);
                    break;
                }

            case "isenabled":
            case "enabled":
                {
                    var npc = _ctx.ResolveNPC(assign.Target.Args);
                    if (npc != null) npc.IsEnabled = _ctx.IsTruthy(value);
                    break;
                }

            case "name":
                {
                    var npc = _ctx.ResolveNPC(assign.Target.Args);
                    if (npc != null) npc.Name = _ctx.Str(value, true);
                    break;
                }

            case "isalive":
                {
                    var npc = _ctx.ResolveNPC(assign.Target.Args);
                    if (npc != null) npc.IsAlive = _ctx.IsTruthy(value);
                    break;
                }

            case "locations":
                {
                    var npc = _ctx.ResolveNPC(assign.Target.Args);
                    if (npc != null)
                    {
                        // Parses a comma list, keeping only positive integers. For example, "3, x,
                        // 0,7" yields [3, 7], because "x" maps to -1 and is dropped along with the
                        // 0.
                        npc.MovementLocationIds = (value?.ToString() ?? "")
                            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                            .Select(s => int.TryParse(s, out var id) ? id : -1)
                            .Where(id => id > 0)
                            .ToList();
                        // Replacing the list also forgets the last arrival direction, just as
                        // ClearLocations does.
                        npc.LastArrivalDirection = null;
                    }

                    break;
                }

            case "whereabouts":
                // Stored as an NPC variable named Whereabouts, which is the variable the
                // Whereabouts read member returns.
                _ctx.ResolveNPC(assign.Target.Args)?.SetVariable("Whereabouts", _ctx.Str(value, true));
                break;

            case "lastseenlocationid":
                {
                    var npc = _ctx.ResolveNPC(assign.Target.Args);
                    if (npc != null) npc.LastSeenLocationId = _ctx.ToInt(value);
                    break;
                }

            case "lastseenturn":
                {
                    var npc = _ctx.ResolveNPC(assign.Target.Args);
                    if (npc != null) npc.LastSeenTurn = _ctx.ToInt(value);
                    break;
                }

            case "leavemessage":
                {
                    var npc = _ctx.ResolveNPC(assign.Target.Args);
                    if (npc != null) npc.LeaveMessage = _ctx.Str(value, true);
                    break;
                }

            case "entermessage":
                {
                    var npc = _ctx.ResolveNPC(assign.Target.Args);
                    if (npc != null) npc.EnterMessage = _ctx.Str(value, true);
                    break;
                }

            case "movementmode":
                {
                    var npc = _ctx.ResolveNPC(assign.Target.Args);
                    // Accepts an int, a double truncated to int (2.9 becomes 2) or an enum name
                    // ignoring case. Anything else, or a number that is not a defined value, gives
                    // null and leaves the mode unchanged.
                    NpcMovementMode? mode = value switch
                    {
                        int i when Enum.IsDefined(typeof(NpcMovementMode), i) => (NpcMovementMode)i,
                        double d when Enum.IsDefined(typeof(NpcMovementMode), (int)d) => (NpcMovementMode)(int)d,
                        string s when Enum.TryParse<NpcMovementMode>(s, true, out var m) => m,
                        _ => null,
                    };
                    if (npc != null && mode != null)
                    {
                        npc.MovementMode = mode.Value;
                        // Only a valid mode change restarts the patrol at index 0.
                        npc.PatrolIndex = 0;
                    }

                    break;
                }

            default:
                // Property names that match none of the cases are rejected, so a typo in a script
                // fails loudly.
                throw new ScriptException("Unknown NPC property: " + chain[1]);
        }
    }

    /// <summary>
    /// Matches the keyword or any alias, ignoring case, and returns the first match in list order;
    /// a null NPC gives null.
    /// </summary>
    private static Topic? FindTopic(NPC? npc, string name)
        => npc?.Topics.FirstOrDefault(t =>
            t.Keyword.Equals(name, StringComparison.OrdinalIgnoreCase) ||
            t.Aliases.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Each entry gives a member name, a usage sample, a description and the function that computes
    /// it. Any and Prop entries are reached as properties, Call entries as methods.
    /// </summary>
    internal static readonly MemberTable Table = new("NPC", "NPC(\"\")",
        ScriptMember.Any("LocationId", "NPC(\"x\").LocationId", "Where the NPC is", (MemberCall c) => Named(c)?.CurrentLocationId,
            true, new[] { "CurrentLocationId" }, 0),
        ScriptMember.Call("Create", "NPC.Create(name, shortDescription, longDescription, locationId)", "Creates an NPC and returns its name",
            (MemberCall c) => c.Ctx.CreateNPC(c.Args), 0, false, null, true),
        ScriptMember.Call("Destroy", "NPC(\"x\").Destroy()", "Removes the NPC from the game", (MemberCall c) =>
        {
            // The NPC is removed from its current location's NpcIds first and then from the
            // adventure's NPC list.
            var npc = Outer(c);
            if (npc != null)
            {
                c.Ctx.State.Adventure.GetLocation(npc.CurrentLocationId)?.NpcIds.Remove(npc.Id);
                c.Ctx.State.Adventure.NPCs.Remove(npc);
            }

            return null;
        }, 0, false, null, false),
        ScriptMember.Call("Variable", "NPC(\"x\").Variable(\"name\")", "A variable on the NPC", (MemberCall c) =>
            Outer(c)?.GetVariable(c.Ctx.Str(c.Ctx.Evaluate(c.Args[0]), true))?.Value, 0, true, null, false),
        ScriptMember.Any("Script.Exists", "NPC(\"x\").Script(\"OnTalk\").Exists", "True if the NPC has its own script for that trigger",
            (MemberCall c) => ScriptInterpreter.ScriptExists(Outer(c)?.Events,
                c.Args.Count > 0 ? c.Ctx.Str(c.Ctx.Evaluate(c.Args[0]), true) : string.Empty), false, null, 0),
        ScriptMember.Any("HasUndiscoveredTopics", "NPC(\"x\").HasUndiscoveredTopics", "True if a visible topic has not been discussed",
            (MemberCall c) => Named(c)?.Topics.Any(t => t.IsVisible && !t.IsDiscussed) ?? false, false, null, 0),
        ScriptMember.Any("Topic.*", "NPC(\"x\").Topic(\"keyword\").IsVisible / .IsDiscussed", "A conversation topic", (MemberCall c) =>
        {
            // chain[2] chooses the field. A missing topic reads as false, and an unknown field
            // returns null.
            var topic = FindTopic(Outer(c), c.Args.Count >= 1 ? c.Ctx.Str(c.Ctx.Evaluate(c.Args[0]), true) : string.Empty);
            return c.Chain[2].ToLowerInvariant() switch
            {
                "isvisible" => (object?)(topic?.IsVisible ?? false),
                "isdiscussed" => topic?.IsDiscussed ?? false,
                _ => null,
            };
        }, true, null, 0),
        ScriptMember.Call("Move", "NPC(\"x\").Move(id [, id...])", "Moves the NPC, to a random one of several", (MemberCall c) =>
        {
            var npc = Outer(c);
            if (npc == null) return null;
            // Every argument is evaluated and converted to int. A single id is used directly; with
            // several, one is picked at random, each equally likely.
            var ids = c.Ctx.EvalArgs(c.Args).Select(c.Ctx.ToInt).ToList();
            var target = ids.Count == 1 ? ids[0] : ids[c.Ctx.Rng.Next(ids.Count)];
            // Moving to the current location does nothing, so no move is announced.
            if (target != npc.CurrentLocationId)
            {
                var before = c.Ctx.State.Adventure.GetLocation(npc.CurrentLocationId);
                before?.NpcIds.Remove(npc.Id);
                var to = c.Ctx.State.Adventure.GetLocation(target);
                // The Contains check keeps the id from being listed twice. An unknown target still
                // sets CurrentLocationId, with a null destination passed to the announcement.
                if (to != null && !to.NpcIds.Contains(npc.Id)) to.NpcIds.Add(npc.Id);
                npc.CurrentLocationId = target;
                // The announcement runs after the location lists and CurrentLocationId have been
                // updated, so it sees the new state.
                c.Ctx.AnnounceNpcMove(npc, before, to);
            }

            return null;
        }, 0, false, null, false),
        ScriptMember.Call("ItemDrop", "NPC(\"x\").ItemDrop(id|\"name\")", "Moves an item from the NPC to this location", (MemberCall c) =>
        {
            var npc = Outer(c);
            if (npc == null || c.Args.Count == 0) return null;
            var value = c.Ctx.Evaluate(c.Args[0]);
            // Numeric strings are treated as ids: "12" calls GetItem(12), while "lamp" is looked
            // up by name. Other value types resolve to no item.
            Item? item = value switch
            {
                string name => int.TryParse(name, out var id) ? c.Ctx.State.Adventure.GetItem(id) : c.Ctx.State.Adventure.GetItemByName(name),
                int id => c.Ctx.State.Adventure.GetItem(id),
                _ => null,
            };
            // An item is dropped only if the NPC carries it, and it lands in the player's current
            // location from State, not in the NPC's own location.
            if (item != null && npc.CarriedItemIds.Contains(item.Id))
            {
                npc.CarriedItemIds.Remove(item.Id);
                c.Ctx.State.CurrentLocation?.ItemIds.Add(item.Id);
            }

            return null;
        }, 0, false, null, false),
        ScriptMember.Any("IsEnabled", "NPC(\"x\").IsEnabled", "True if the NPC is in play",
            (MemberCall c) => Named(c)?.IsEnabled, true, new[] { "Enabled" }, 0),

        ScriptMember.Any("ShortDescription", "NPC(\"x\").ShortDescription", "The short description",
            (MemberCall c) => Named(c)?.GetShortDescription(), true, new[] { "ShortDesc", "Short" }, 0),
        ScriptMember.Any("LongDescription", "NPC(\"x\").LongDescription", "The long description",
            (MemberCall c) => Named(c)?.GetDescription(), true, new[] { "Description", "Desc", "LongDesc" }, 0),
        ScriptMember.Prop("DisplayName", "NPC(\"x\").DisplayName", "The name the player sees and types",
            (MemberCall c) => Named(c)?.Label, true, null),
        ScriptMember.Any("Name", "NPC(\"x\").Name", "The NPC's name", (MemberCall c) => Named(c)?.Name, true, null, 0),
        ScriptMember.Any("LeaveMessage", "NPC(\"x\").LeaveMessage", "Printed when it leaves", (MemberCall c) => Named(c)?.LeaveMessage, true, null, 0),
        ScriptMember.Any("EnterMessage", "NPC(\"x\").EnterMessage", "Printed when it arrives", (MemberCall c) => Named(c)?.EnterMessage, true, null, 0),
        ScriptMember.Any("MovementMode", "NPC(\"x\").MovementMode", "How it moves, as a number",
            (MemberCall c) => Named(c) is { } n ? (object?)(int)n.MovementMode : null, true, null, 0),

        ScriptMember.Any("IsHere", "NPC(\"x\").IsHere", "True if it is with the player",
            (MemberCall c) => Named(c) is { } n && n.CurrentLocationId == c.Ctx.State.Player.CurrentLocationId, false, null, 0),
        ScriptMember.Prop("LastSeenLocationId", "NPC(\"x\").LastSeenLocationId", "Where the player last saw it (-1 = never)",
            (MemberCall c) => Named(c)?.LastSeenLocationId, true, null),
        ScriptMember.Prop("LastSeenLocation", "NPC(\"x\").LastSeenLocation", "The name of that location",
            (MemberCall c) => Named(c) is { } n ? c.Ctx.State.Adventure.GetLocation(n.LastSeenLocationId)?.Name ?? "" : "", false, null),
        ScriptMember.Prop("LastSeenTurn", "NPC(\"x\").LastSeenTurn", "The turn the player last saw it",
            (MemberCall c) => Named(c)?.LastSeenTurn, true, null),
        ScriptMember.Prop("HasBeenMet", "NPC(\"x\").HasBeenMet", "True if the player has seen it",
            (MemberCall c) => Named(c) is { } n && n.LastSeenLocationId >= 0, false, null),
        ScriptMember.Prop("Whereabouts", "NPC(\"x\").Whereabouts", "Where the player believes it went",
            (MemberCall c) => Named(c)?.GetVariable("Whereabouts")?.Value?.ToString() ?? "", true, null),

        ScriptMember.Call("HasItem", "NPC(\"x\").HasItem(id|\"name\")", "True if it carries the item", (MemberCall c) =>
        {
            var npc = Outer(c);
            // If the NPC does not resolve or no argument is given, item resolution is skipped and
            // the result is false.
            var item = npc != null && c.Args.Count >= 1 ? c.Ctx.ResolveItemById(c.Ctx.Evaluate(c.Args[0])) : null;
            return npc != null && item != null && npc.CarriedItemIds.Contains(item.Id);
        }, 0, false, null, false),
        ScriptMember.Call("GiveItem", "NPC(\"x\").GiveItem(id|\"name\")", "Gives the item to the NPC", (MemberCall c) =>
        {
            var npc = Outer(c);
            if (npc != null && c.Args.Count > 0)
            {
                var item = c.Ctx.ResolveItemById(c.Ctx.Evaluate(c.Args[0]));
                // The item is first removed from whoever holds it, so it does not end up with two
                // owners, and then added to the NPC.
                if (item != null) { c.Ctx.RemoveItemFromOwner(item.Id); npc.CarriedItemIds.Add(item.Id); }
            }

            return null;
        }, 0, false, null, false),
        ScriptMember.Call("TakeItem", "NPC(\"x\").TakeItem(id|\"name\")", "Takes the item from the NPC; it disappears", (MemberCall c) =>
        {
            var npc = Outer(c);
            if (npc != null && c.Args.Count > 0)
            {
                var item = c.Ctx.ResolveItemById(c.Ctx.Evaluate(c.Args[0]));
                // The item is removed only from the NPC's carried list and is not placed anywhere
                // else, so it leaves play.
                if (item != null) npc.CarriedItemIds.Remove(item.Id);
            }

            return null;
        }, 0, false, null, false),
        ScriptMember.Call("Describe", "NPC(\"x\").Describe()", "Prints the long description the first time, then the short", (MemberCall c) =>
        {
            var npc = Outer(c);
            if (npc != null)
            {
                var full = npc.GetDescription();
                // The long text is used only before the first interaction and only when it is not
                // blank; otherwise the short text is used. Interacted is set either way, and blank
                // text prints nothing.
                var text = !npc.Interacted && !string.IsNullOrWhiteSpace(full) ? full : npc.GetShortDescription();
                npc.Interacted = true;
                // The text goes both to this script's result lines and to the game state's output.
                if (!string.IsNullOrWhiteSpace(text)) { c.Ctx.Result.OutputLines.Add(text); c.Ctx.State.Output(text); }
            }

            return null;
        }, 0, false, null, false),
        ScriptMember.Prop("Interacted", "NPC(\"x\").Interacted", "True once it has been described",
            (MemberCall c) => Named(c)?.Interacted, true, null),
        ScriptMember.Call("Say", "NPC(\"x\").Say(\"text\")", "Prints the text as the NPC's speech", (MemberCall c) =>
        {
            var npc = Outer(c);
            var text = c.Args.Count > 0 ? c.Ctx.Str(c.Ctx.Evaluate(c.Args[0]), true) : string.Empty;
            // The Label is the speaker shown. If the NPC has Name "guard" and Label "Old Guard",
            // Say("Halt") prints Old Guard: "<VOICE:guard>Halt</VOICE>"; an unresolved NPC prints
            // Someone: "Halt".
            var who = npc?.Label ?? "Someone";
            var spoken = string.IsNullOrEmpty(npc?.Name) ? text : $"<VOICE:{npc!.Name}>{text}</VOICE>";
            var line = who + ": \"" + spoken + "\"";
            c.Ctx.Result.OutputLines.Add(line);
            c.Ctx.State.Output(line);
            return null;
        }, 0, false, null, false),
        ScriptMember.Any("IsAlive", "NPC(\"x\").IsAlive", "True if it is alive", (MemberCall c) => Named(c)?.IsAlive, true, null, 0),
        ScriptMember.Any("IsVisible", "NPC(\"x\").IsVisible", "True if it can be seen", (MemberCall c) => Named(c)?.IsVisible, true, null, 0),
        ScriptMember.Call("FollowPlayer", "NPC(\"x\").FollowPlayer(bool)", "Makes it follow the player, or stop", (MemberCall c) =>
        {
            var npc = Outer(c);
            // With no argument the flag is left as it was rather than being cleared.
            if (npc != null && c.Args.Count > 0) npc.FollowsPlayer = c.Ctx.IsTruthy(c.Ctx.Evaluate(c.Args[0]));
            return null;
        }, 0, false, null, false),
        ScriptMember.Prop("Locations", "NPC(\"x\").Locations", "Where it may move, as comma-separated ids",
            (MemberCall c) => Named(c) is { } n ? string.Join(",", n.MovementLocationIds) : "", true, null),
        ScriptMember.Any("ClearLocations", "NPC(\"x\").ClearLocations", "Clears that list and its direction", (MemberCall c) =>
        {
            // Although it is read like a property, this member changes state: it empties the
            // movement list and resets the arrival direction.
            var npc = Named(c);
            if (npc != null) { npc.MovementLocationIds.Clear(); npc.LastArrivalDirection = null; }
            return null;
        }, false, null, 0),
        ScriptMember.Call("AddLocation", "NPC(\"x\").AddLocation(id)", "Adds a location to that list", (MemberCall c) =>
        {
            var npc = Outer(c);
            if (npc != null && c.Args.Count > 0)
            {
                var id = c.Ctx.ToInt(c.Ctx.Evaluate(c.Args[0]));
                // Ids of zero or less and ids already in the list are ignored, which keeps the
                // same rules that the Locations assignment applies.
                if (id > 0 && !npc.MovementLocationIds.Contains(id)) npc.MovementLocationIds.Add(id);
            }

            return null;
        }, 0, false, null, false),
        ScriptMember.Call("RemoveLocation", "NPC(\"x\").RemoveLocation(id)", "Removes a location from that list", (MemberCall c) =>
        {
            var npc = Outer(c);
            // Removes one occurrence of the id; an id that is not in the list leaves it unchanged.
            if (npc != null && c.Args.Count > 0) npc.MovementLocationIds.Remove(c.Ctx.ToInt(c.Ctx.Evaluate(c.Args[0])));
            return null;
        }, 0, false, null, false));
}
