/*
 * Carries out one parsed player command against the shared GameState and returns an outcome, an
 * outcome key for message lookup, and an optional ScriptResult. Execute picks a per-verb handler
 * from the ActionType. Each handler checks the MatchResult's items, NPC, topic and roles, then
 * either applies a built-in effect through ItemEventDefaults or runs the owner's event script
 * through an interpreter from MakeInterpreter. RunOwned wraps scripts that replace a default
 * effect: it fills the turn's event fields and points the input's noun at the item for the
 * script's duration, then clears them. Bulk and stack take and drop record the items that actually
 * changed hands in the turn state, and many handlers update the last-mentioned item, NPC, target
 * or topic.
 */
using System;
using System.Linq;
using FenteZo.Core.Models;
using FenteZo.Core.Scripting;

namespace FenteZo.Core.Parsing;

/// <summary>
/// Handlers read and change the single GameState given to the constructor, so results depend on
/// whatever earlier commands left in that state.
/// </summary>
public class BuiltInActionHandler
{
    private readonly GameState _state;

    public BuiltInActionHandler(GameState state) => _state = state;

    /// <summary>
    /// DefaultRan is read while the turn flag still holds the script's value, because RunOwned's
    /// finally block resets it before returning.
    /// </summary>
    private sealed record OwnedRun(ScriptResult Script, bool DefaultRan);

    /// <summary>
    /// Runs an item/NPC script with the event's item, NPC and container exposed on the
    /// turn and the input's noun pointed at the item; everything is restored afterwards.
    /// </summary>
    private OwnedRun RunOwned(System.Func<ScriptResult> run, Item item, NPC npc = null, Item container = null, bool bulk = false) {
        // The input's noun is saved first so the script can see the event item as the noun and the
        // player's own noun can be put back afterwards.
        var input = _state.Turn.CurrentInput;
        var savedItem = input?.NounItem;
        var savedNoun = input?.Noun;
        _state.Turn.EventItem = item;
        _state.Turn.EventNpc = npc;
        _state.Turn.EventContainer = container;
        _state.Turn.EventIsBulk = bulk;
        // Reset before the script runs, so only a default effect the script itself triggers is
        // reported.
        _state.Turn.EventDefaultRan = false;
        // The noun is repointed only when there is both an input and an item; for example, a give
        // with no input object leaves the noun untouched.
        if (input != null && item != null) {
            input.NounItem = item;
            input.Noun = item.Name;
        }
        try {
            // A script that yields null becomes an empty result, so callers of RunOwned never
            // receive a null Script.
            var script = run() ?? new ScriptResult();
            // The flag is captured here, inside try, because the finally block below sets it back
            // to false before the caller sees the record.
            return new OwnedRun(script, _state.Turn.EventDefaultRan);
        } finally {
            if (input != null) {
                input.NounItem = savedItem;
                // A null saved noun comes back as an empty string, so Noun is non-null after any
                // run that had an input.
                input.Noun = savedNoun ?? string.Empty;
            }
            // Cleared in finally, so even a throwing script leaves no event item, NPC, container
            // or bulk flag for later commands.
            _state.Turn.EventItem = null;
            _state.Turn.EventNpc = null;
            _state.Turn.EventContainer = null;
            _state.Turn.EventIsBulk = false;
            _state.Turn.EventDefaultRan = false;
        }
    }

    /// <summary>
    /// Every owned script reports Custom with the "scripted" key, whatever the script printed or
    /// whether it ran the default; the script result is passed through for display.
    /// </summary>
    private static (ActionOutcome, string, ScriptResult) FinishOwned(OwnedRun run)
        => (ActionOutcome.Custom, "scripted", run.Script);

    /// <summary>
    /// Picks up each listed item in order: an item with a scripted OnPickUp runs that script in
    /// bulk mode, and any other item gets the default pickup. The return is null when no item was
    /// scripted. For three coins where only one is scripted, the single result holds that one
    /// script's output.
    /// </summary>
    private ScriptResult TakeEach(System.Collections.Generic.List<Item> items) {
        ScriptResult script = null;
        foreach (var item in items) {
            if (ItemEventDefaults.IsScripted(item, "OnPickUp")) {
                var run = RunOwned(() => RunItemScript(item, "OnPickUp"), item, bulk: true);
                // Created lazily, so a null return tells callers that no pickup script ran.
                script ??= new ScriptResult();
                script.AddResult(run.Script);
            } else ItemEventDefaults.PickUp(_state, item);
        }
        return script;
    }

    /// <summary>
    /// How many of a stack's members the input covers: the spoken number when it named
    /// one ("7 coins"), everything for "all coins", otherwise one.
    /// </summary>
    private static int StackWant(MatchResult match, int available) => match.StackCount ?? (match.StackAll ? available : 1);

    /// <summary>
    /// "take 5 coins" / "take all coins": picks up the named number of visible, pickable
    /// members of the representative's stack. Null when the input named no count or the
    /// stack shortcut doesn't apply.
    /// </summary>
    private (ActionOutcome, string, ScriptResult)? TakeStack(MatchResult match, Item rep) {
        // Only inputs that name a count ("take 5 coins") or "all" of a stack take this path;
        // otherwise the caller continues with its single-item handling.
        if (match.StackCount is null && !match.StackAll) return null;
        var room = _state.CurrentLocation;
        if (room is null) return null;
        // Candidates must be visible in the current room, pickable, and not already carried, so
        // carried coins never count toward the stack.
        var visible = _state.GetVisibleItems(room.Id).Where(i => i.IsPickable && !_state.Player.HasItem(i.Id)).ToList();
        // Narrows the candidates to the members of the representative item's stack; an empty
        // result hands the command back to the caller.
        var stack = ItemStacks.Members(rep, visible);
        if (stack.Count == 0) return null;
        int want = StackWant(match, stack.Count);
        // Asking for more than is present takes nothing. For "take 7 coins" with 5 visible,
        // StackWanted is 7, StackHave is 5 and the outcome is "notenough".
        if (want > stack.Count) {
            _state.Turn.StackWanted = want;
            _state.Turn.StackHave = stack.Count;
            _state.LastMentionedItem = rep;
            return (ActionOutcome.Failed, "notenough", null);
        }
        // A request for one item goes back to the normal single-item path. This covers "take 1
        // coin" and also "take all coins" when only one coin is visible, since StackAll then wants
        // the available count of 1.
        if (want <= 1) return null;
        var group = stack.Take(want).ToList();
        var script = TakeEach(group);
        // Success is measured by what the player holds afterwards, because a pickup script may
        // leave an item where it was.
        var taken = group.Where(i => _state.Player.HasItem(i.Id)).ToList();
        _state.Turn.LastBulkItems = taken;
        _state.Turn.LastBulkIsStack = true;
        // When nothing was taken, the outcome is failure but any script output is still returned
        // for display.
        if (taken.Count == 0) return (ActionOutcome.Failed, "failed", script);
        // The last item actually taken becomes the referent for later pronouns.
        _state.LastMentionedItem = taken[^1];
        return (ActionOutcome.Succeed, "succeedall", script);
    }

    /// <summary>
    /// Works like TakeStack but over carried items that are not worn, with no visibility or room
    /// check. For "drop 3 coins" while carrying 2, the outcome is "notenough" with StackWanted 3
    /// and StackHave 2.
    /// </summary>
    private (ActionOutcome, string, ScriptResult)? DropStack(MatchResult match, Item rep) {
        if (match.StackCount is null && !match.StackAll) return null;
        // Carried ids that don't resolve to an item are filtered out before the stack is formed.
        var stack = ItemStacks.Members(rep, _state.Player.CarriedItemIds.Select(id => _state.Adventure.GetItem(id))
            .Where(i => i is not null && !i.IsWorn).ToList());
        if (stack.Count == 0) return null;
        int want = StackWant(match, stack.Count);
        if (want > stack.Count) {
            _state.Turn.StackWanted = want;
            _state.Turn.StackHave = stack.Count;
            _state.LastMentionedItem = rep;
            return (ActionOutcome.Failed, "notenough", null);
        }
        if (want <= 1) return null;
        var group = stack.Take(want).ToList();
        var script = DropEach(group);
        // An item counts as dropped once the player no longer carries it, whichever way a script
        // moved it.
        var dropped = group.Where(i => !_state.Player.HasItem(i.Id)).ToList();
        _state.Turn.LastBulkItems = dropped;
        _state.Turn.LastBulkIsStack = true;
        if (dropped.Count == 0) return (ActionOutcome.Failed, "failed", script);
        _state.LastMentionedItem = dropped[^1];
        return (ActionOutcome.Succeed, "succeedall", script);
    }

    /// <summary>
    /// Drops each item in order: a scripted OnDrop runs in bulk mode, and any other item gets the
    /// default drop. The result is null when no drop script ran.
    /// </summary>
    private ScriptResult DropEach(System.Collections.Generic.List<Item> items) {
        ScriptResult script = null;
        foreach (var item in items) {
            if (ItemEventDefaults.IsScripted(item, "OnDrop")) {
                var run = RunOwned(() => RunItemScript(item, "OnDrop"), item, bulk: true);
                script ??= new ScriptResult();
                script.AddResult(run.Script);
            } else ItemEventDefaults.Drop(_state, item);
        }
        return script;
    }

    /// <summary>
    /// Single entry point for built-in verbs. The tuple holds the outcome, a key such as "succeed",
    /// "failed" or "notenough", and any script output.
    /// </summary>
    public (ActionOutcome, string, ScriptResult) Execute(ActionType action, MatchResult match) {
        // Stack state belongs to this input's own execution, not a leftover from an earlier one.
        _state.Turn.LastBulkIsStack = false;
        // Enter shares the Go handler, and Break, Push and Pull share the generic item-script
        // handler. Any action type without a case returns Custom.
        switch (action) {
            case ActionType.Get:         return ExecuteGet(match);
            case ActionType.Drop:        return ExecuteDrop(match);
            case ActionType.Put:         return ExecutePut(match);
            case ActionType.Use:         return ExecuteUse(match);
            case ActionType.UseOn:       return ExecuteUseOn(match);
            case ActionType.Give:        return ExecuteGive(match);
            case ActionType.Break:       return ExecuteItemScript(match, "OnBreak", "break");
            case ActionType.Eat:         return ExecuteEat(match);
            case ActionType.Drink:       return ExecuteDrink(match);
            case ActionType.Wear:        return ExecuteWear(match);
            case ActionType.Remove:      return ExecuteRemove(match);
            case ActionType.Climb:       return ExecuteClimb(match);
            case ActionType.Look:        return ExecuteLook(match);
            case ActionType.Examine:     return ExecuteExamine(match);
            case ActionType.Read:        return ExecuteRead(match);
            case ActionType.Listen:      return ExecuteListen(match);
            case ActionType.Talk:        return ExecuteTalk(match);
            case ActionType.Ask:         return ExecuteAsk(match);
            case ActionType.Topics:      return ExecuteTopics(match);
            case ActionType.Open:        return ExecuteOpen(match);
            case ActionType.Close:       return ExecuteClose(match);
            case ActionType.Push:        return ExecuteItemScript(match, "OnPush", "push");
            case ActionType.Pull:        return ExecuteItemScript(match, "OnPull", "pull");
            case ActionType.Go:          return ExecuteGo(match);
            // Compass and vertical verbs pass a fixed direction name that ExecuteDirection
            // compares with link directions, ignoring case.
            case ActionType.North:       return ExecuteDirection("North");
            case ActionType.South:       return ExecuteDirection("South");
            case ActionType.East:        return ExecuteDirection("East");
            case ActionType.West:        return ExecuteDirection("West");
            case ActionType.NorthEast:   return ExecuteDirection("NorthEast");
            case ActionType.NorthWest:   return ExecuteDirection("NorthWest");
            case ActionType.SouthEast:   return ExecuteDirection("SouthEast");
            case ActionType.SouthWest:   return ExecuteDirection("SouthWest");
            case ActionType.Up:          return ExecuteDirection("Up");
            case ActionType.Down:        return ExecuteDirection("Down");
            case ActionType.Enter:       return ExecuteGo(match);
            case ActionType.Leave:       return ExecuteLeave(match);
            case ActionType.Inventory:   return ExecuteInventory();
            // Wait, Help and Again change nothing here; they only report success.
            case ActionType.Wait:        return (ActionOutcome.Succeed, "succeed", null);
            case ActionType.Help:        return (ActionOutcome.Succeed, "succeed", null);
            case ActionType.Hint:        return ExecuteHint();
            case ActionType.Recap:       return ExecuteRecap();
            case ActionType.QuickRecap:  return ExecuteQuickRecap();
            case ActionType.LastEntry:   return ExecuteLastEntry();
            case ActionType.Show:        return ExecuteShow(match);
            case ActionType.Again:       return (ActionOutcome.Succeed, "succeed", null);
            default:                     return (ActionOutcome.Custom, "succeed", null);
        }
    }

    // ── GET ──────────────────────────────────────────────────────────────

    private (ActionOutcome, string, ScriptResult) ExecuteGet(MatchResult match) {
        // A QUANTITY role ("take all") switches to bulk mode, which ignores single-target
        // ambiguity.
        if (match.Roles.ContainsKey("QUANTITY")) {
            var bulkCandidates = BulkItemActions.TakeAllCandidates(_state);
            Item bulkSource = null;
            // With a SOURCE, the first matched item is the source. It must be an open container,
            // and candidates are limited to items it holds, looking up to five nested open
            // containers deep.
            if (match.Roles.ContainsKey("SOURCE") && match.MatchedItems.Count > 0) {
                bulkSource = match.MatchedItems[0];
                if (!bulkSource.IsContainer || !bulkSource.IsOpen)
                    return (ActionOutcome.Failed, "failed", null);
                bulkCandidates = bulkCandidates.Where(i => ContainerHolds(bulkSource, i.Id, 5)).ToList();
            }
            // The first pass keeps each pickup script's full result. Later passes add only output
            // lines.
            var script = TakeEach(bulkCandidates);
            // Nested items become candidates once their holder opens: after each pass,
            // sweep for candidates revealed since. Capped at a fixed number of passes.
            const int maxPasses = 5;
            for (int pass = 0; pass < maxPasses; pass++) {
                // The offered set is rebuilt from the growing candidate list on each pass, so no
                // item is offered twice. For example, a box picked up and opened by its script in
                // pass 0 reveals its contents in pass 1.
                var offered = bulkCandidates.Select(c => c.Id).ToHashSet();
                var revealed = BulkItemActions.TakeAllCandidates(_state)
                    .Where(i => !offered.Contains(i.Id) && !_state.Player.HasItem(i.Id)
                        && (bulkSource is null || ContainerHolds(bulkSource, i.Id, 5))).ToList();
                // The loop stops early once a pass reveals nothing new. Otherwise it ends after
                // five passes, even if more items are still appearing.
                if (revealed.Count == 0) break;
                bulkCandidates.AddRange(revealed);
                var more = TakeEach(revealed);
                if (more is not null) { script ??= new ScriptResult(); script.OutputLines.AddRange(more.OutputLines); }
            }
            // Taken items are those now carried; these feed the "succeedall" or "failedall"
            // message and the next pronoun referent.
            var taken = bulkCandidates.Where(i => _state.Player.HasItem(i.Id)).ToList();
            _state.Turn.LastBulkItems = taken;
            if (taken.Count == 0) return (ActionOutcome.Failed, "failedall", script);
            _state.LastMentionedItem = taken[^1];
            return (ActionOutcome.Succeed, "succeedall", script);
        }
        // Ambiguity is checked only after the bulk path, so "take all" never asks which item was
        // meant.
        if (match.IsAmbiguous) return (ActionOutcome.Ambiguous, "ambiguous", null);
        if (match.MatchedItems.Count == 0) return (ActionOutcome.NoTarget, "failed", null);
        // A plural noun matching several items takes every match not already carried. The outcome
        // is "succeed" even if scripts or defaults left some items behind.
        if (match.IsPlural && match.MatchedItems.Count > 1) {
            var available = match.MatchedItems.Where(i => !_state.Player.HasItem(i.Id)).ToList();
            var script = TakeEach(available);
            return (ActionOutcome.Succeed, "succeed", script);
        }
        { var stacked = TakeStack(match, match.MatchedItems[0]); if (stacked is not null) return stacked.Value; }
        // From here the first matched item is the single target, and it becomes the last-mentioned
        // item even when a check below fails.
        var target = match.MatchedItems[0];
        _state.LastMentionedItem = target;
        // "take shell from cart": only allowed when the SOURCE is an open container
        // that actually holds the target, directly or through open containers.
        if (match.Roles.ContainsKey("SOURCE") && match.MatchedItems.Count > 1) {
            // The source is the second matched item. A target the player already carries skips
            // this check and reaches the "already" reply below.
            var sourceItem = match.MatchedItems[1];
            if (!_state.Player.HasItem(target.Id)
                && !(sourceItem.IsContainer && sourceItem.IsOpen && ContainerHolds(sourceItem, target.Id, depth: 5)))
                return (ActionOutcome.Failed, "failed", null);
        }
        // The order matters: "already" is checked before pickability, so a carried but unpickable
        // item reports "already" rather than "cant".
        if (_state.Player.HasItem(target.Id)) return (ActionOutcome.Already, "already", null);
        if (!target.IsPickable) return (ActionOutcome.Cant, "cant", null);
        // A scripted OnPickUp replaces the default pickup; the target is exposed to the script as
        // the event item and the input noun.
        if (ItemEventDefaults.IsScripted(target, "OnPickUp"))
            return FinishOwned(RunOwned(() => RunItemScript(target, "OnPickUp"), target));
        ItemEventDefaults.PickUp(_state, target);
        return (ActionOutcome.Succeed, "succeed", null);
    }

    /// <summary>
    /// Whether itemId is (transitively) inside a container, through containers that are
    /// themselves open. Capped by depth so a containment cycle can't walk forever.
    /// </summary>
    private bool ContainerHolds(Item container, int itemId, int depth) {
        // Direct contents are checked before the depth limit, so depth 0 still finds an item
        // directly inside. With depth 5 the walk reaches the container and up to five open
        // containers nested beneath it.
        if (container.ContainedItemIds.Contains(itemId)) return true;
        if (depth <= 0) return false;
        foreach (var heldId in container.ContainedItemIds) {
            var held = _state.Adventure.GetItem(heldId);
            // Closed inner containers stop the walk, and ids that resolve to no item are skipped.
            if (held is not null && held.IsContainer && held.IsOpen && ContainerHolds(held, itemId, depth - 1)) return true;
        }
        return false;
    }

    // ── DROP ─────────────────────────────────────────────────────────────

    private (ActionOutcome, string, ScriptResult) ExecuteDrop(MatchResult match) {
        // Bulk drop offers every drop-all candidate once, with no repeated passes and no SOURCE
        // filtering.
        if (match.Roles.ContainsKey("QUANTITY")) {
            var bulkCandidates = BulkItemActions.DropAllCandidates(_state);
            var script = DropEach(bulkCandidates);
            var dropped = bulkCandidates.Where(i => !_state.Player.HasItem(i.Id)).ToList();
            _state.Turn.LastBulkItems = dropped;
            if (dropped.Count == 0) return (ActionOutcome.Failed, "failedall", script);
            _state.LastMentionedItem = dropped[^1];
            return (ActionOutcome.Succeed, "succeedall", script);
        }
        // An empty match fails before the stack check, so DropStack always gets a representative
        // item.
        if (match.MatchedItems.Count == 0) return (ActionOutcome.NoTarget, "failed", null);
        { var stacked = DropStack(match, match.MatchedItems[0]); if (stacked is not null) return stacked.Value; }
        var target = match.MatchedItems[0];
        _state.LastMentionedItem = target;
        // Dropping something not carried reports NoTarget with "failed", the same as an empty
        // match.
        if (!_state.Player.HasItem(target.Id)) return (ActionOutcome.NoTarget, "failed", null);
        // Worn items must be removed first and get their own "worn" key.
        if (target.IsWorn) return (ActionOutcome.Cant, "worn", null);
        if (ItemEventDefaults.IsScripted(target, "OnDrop"))
            return FinishOwned(RunOwned(() => RunItemScript(target, "OnDrop"), target));
        ItemEventDefaults.Drop(_state, target);
        return (ActionOutcome.Succeed, "succeed", null);
    }

    // ── PUT ──────────────────────────────────────────────────────────────

    private (ActionOutcome, string, ScriptResult) ExecutePut(MatchResult match) {
        // The subject is the first matched item and the target container or surface is the second,
        // when there is one.
        var subject = match.MatchedItems.FirstOrDefault();
        var target  = match.MatchedItems.Count > 1 ? match.MatchedItems[1] : null;
        if (subject is null) return (ActionOutcome.NoTarget, "nonoun", null);

        // "put X on Y" runs Y's OnPutOn, or the matched NPC's OnPutOn when no item target matched.
        // This path does not use RunOwned, so no event item or noun is set for the script.
        if (match.Roles.ContainsKey("SURFACE")) {
            if (!_state.Player.HasItem(subject.Id)) return (ActionOutcome.NoTarget, "nonoun", null);
            _state.LastMentionedItem = subject;
            ScriptResult putonScript;
            if (target is not null) {
                _state.LastMentionedTarget = target;
                putonScript = RunItemScript(target, "OnPutOn");
            } else if (match.MatchedNPC is not null) {
                _state.LastMentionedNPC = match.MatchedNPC;
                putonScript = RunNPCScript(match.MatchedNPC, "OnPutOn");
            } else return (ActionOutcome.NoTarget, "notarget", null);
            // Script output counts as success. A script with no output gives "cantputon", and its
            // result is still passed along.
            if (putonScript?.OutputLines.Count > 0) return (ActionOutcome.Custom, "succeed", putonScript);
            return (ActionOutcome.Cant, "cantputon", putonScript);
        }

        // When no target item matched but the TARGET word names furniture in the room, the reply
        // is the "scenery" refusal instead of "notarget".
        if (target is null && match.Roles.TryGetValue("TARGET", out var sceneryWord) && !string.IsNullOrWhiteSpace(sceneryWord)
            && (_state.CurrentLocation?.Furniture ?? []).Any(f => f.MatchesInput(sceneryWord)))
            return (ActionOutcome.Cant, "scenery", null);

        // The checks run in order: missing target, then non-container, then subject not carried.
        // So "put key in table" reports "notcontainer" even when the key isn't held.
        if (target is null) return (ActionOutcome.NoTarget, "notarget", null);
        if (!target.IsContainer) return (ActionOutcome.Cant, "notcontainer", null);
        if (!_state.Player.HasItem(subject.Id)) return (ActionOutcome.NoTarget, "nonoun", null);

        // A scripted OnPutIn on the container owns the move; otherwise the default
        // capacity check and move apply.
        if (ItemEventDefaults.IsScripted(target, "OnPutIn"))
            return FinishOwned(RunOwned(() => RunItemScript(target, "OnPutIn"), subject, container: target));
        // The default move needs room in the container. A refusal reports "full" when IsFull says
        // capacity is the reason, and "failed" otherwise.
        if (!ItemEventDefaults.CanHold(_state, target, subject))
            return (ActionOutcome.Failed, ItemEventDefaults.IsFull(target, subject) ? "full" : "failed", null);
        ItemEventDefaults.PutIn(_state, subject, target);
        return (ActionOutcome.Succeed, "succeed", null);
    }

    // ── USE ──────────────────────────────────────────────────────────────

    private (ActionOutcome, string, ScriptResult) ExecuteUse(MatchResult match) {
        // Scripts are tried in priority order: OnUseOnSelf when the SELF role is present, then
        // OnUseOn with an NPC or target item, then plain OnUse. Whitespace-only scripts count as
        // absent.
        var subject = match.MatchedItems.FirstOrDefault();
        var target  = match.TargetItem;
        if (subject is null) return (ActionOutcome.NoTarget, "nonoun", null);
        _state.LastMentionedItem = subject;

        // These scripts run directly through the interpreter, without RunOwned, so no event item
        // is set, and their outcome is Succeed rather than Custom.
        if (match.Roles.ContainsKey("SELF") && subject.Events.TryGetValue("OnUseOnSelf", out var selfScript) && !string.IsNullOrWhiteSpace(selfScript))
            return (ActionOutcome.Succeed, "succeed", MakeInterpreter("Item", subject.Name, "OnUseOnSelf").Run(selfScript));

        // The NPC branch applies only when no target item matched. Without an OnUseOn script, it
        // falls through to the plain OnUse script.
        if (target is null && match.MatchedNPC is not null) {
            _state.LastMentionedNPC = match.MatchedNPC;
            if (subject.Events.TryGetValue("OnUseOn", out var npcScript) && !string.IsNullOrWhiteSpace(npcScript))
                return (ActionOutcome.Succeed, "succeed", MakeInterpreter("Item", subject.Name, "OnUseOn").Run(npcScript));
        }
        if (target is not null) {
            _state.LastMentionedTarget = target;
            if (subject.Events.TryGetValue("OnUseOn", out var itemScript) && !string.IsNullOrWhiteSpace(itemScript))
                return (ActionOutcome.Succeed, "succeed", MakeInterpreter("Item", subject.Name, "OnUseOn").Run(itemScript));
        }
        if (subject.Events.TryGetValue("OnUse", out var useScript) && !string.IsNullOrWhiteSpace(useScript))
            return (ActionOutcome.Succeed, "succeed", MakeInterpreter("Item", subject.Name, "OnUse").Run(useScript));

        // An item with none of the use scripts simply fails; "use" has no built-in effect.
        return (ActionOutcome.Failed, "failed", null);
    }

    private (ActionOutcome, string, ScriptResult) ExecuteUseOn(MatchResult match) {
        // "use X on Y" is handled entirely by X's OnUseOn script. The target is not checked here.
        if (match.MatchedItems.Count == 0) return (ActionOutcome.NoTarget, "nonoun", null);
        var item = match.MatchedItems[0];
        _state.LastMentionedItem = item;
        // "use X on Y": let the subject's OnUseOn script handle both objects.
        var script = RunItemScript(item, "OnUseOn");
        // Only visible output counts as success. A script that runs but prints nothing is reported
        // as a failure.
        if (script?.OutputLines.Count > 0) return (ActionOutcome.Custom, "succeed", script);
        return (ActionOutcome.Failed, "failed", null);
    }

    private (ActionOutcome, string, ScriptResult) ExecuteGive(MatchResult match) {
        // Missing item and missing NPC are reported under different keys, "noitem" and "nonpc",
        // before anything is recorded as mentioned.
        if (match.MatchedItems.Count == 0) return (ActionOutcome.NoTarget, "noitem", null);
        if (match.MatchedNPC is null) return (ActionOutcome.NoTarget, "nonpc", null);
        var item = match.MatchedItems[0];
        _state.LastMentionedItem = item;
        _state.LastMentionedNPC = match.MatchedNPC;
        if (!_state.Player.HasItem(item.Id)) return (ActionOutcome.NoTarget, "noitem", null);
        // The NPC needs a non-blank OnGive script; there is no built-in hand-over.
        if (!match.MatchedNPC.Events.TryGetValue("OnGive", out var script) || string.IsNullOrWhiteSpace(script))
            return (ActionOutcome.Failed, "failed", null);
        var npc = match.MatchedNPC;
        // The NPC is copied into a local for the lambda. The script sees the item as the event
        // item and noun, and the NPC as the event NPC.
        return FinishOwned(RunOwned(() => RunNPCScript(npc, "OnGive"), item, npc));
    }

    private (ActionOutcome, string, ScriptResult) ExecuteShow(MatchResult match) {
        if (match.MatchedItems.Count == 0) return (ActionOutcome.NoTarget, "noitem", null);
        if (match.MatchedNPC is null) return (ActionOutcome.NoTarget, "nonpc", null);
        var item = match.MatchedItems[0];
        var npc  = match.MatchedNPC;
        _state.LastMentionedItem = item;
        _state.LastMentionedNPC  = npc;
        if (!_state.Player.HasItem(item.Id)) return (ActionOutcome.NoTarget, "noitem", null);
        // Unlike Give, showing does not use RunOwned, and success requires the OnShow script to
        // print something.
        var script = RunNPCScript(npc, "OnShow");
        if (script?.OutputLines.Count > 0) return (ActionOutcome.Custom, "succeed", script);
        return (ActionOutcome.Failed, "failed", null);
    }

    private (ActionOutcome, string, ScriptResult) ExecuteRead(MatchResult match) {
        // With no matched item, READ falls back to furniture in the current location.
        if (match.MatchedItems.Count == 0) return ReadFurniture(match);
        var item = match.MatchedItems[0];
        _state.LastMentionedItem = item;
        var script = RunItemScript(item, "OnRead");
        if (script?.OutputLines.Count > 0) return (ActionOutcome.Custom, "succeed", script);
        // An item without OnRead output is read by examining it with the same match, so a plain
        // description still answers "read".
        return ExecuteExamine(match);
    }

    /// <summary>
    /// "read &lt;scenery&gt;": with no matched item, READ resolves the noun against the
    /// current location's furniture and shows its description.
    /// </summary>
    private (ActionOutcome, string, ScriptResult) ReadFurniture(MatchResult match) {
        // The noun comes only from the NOUN role. A blank noun skips the furniture lookup and
        // reports "nonoun".
        string noun = match.Roles.TryGetValue("NOUN", out var n) ? n : string.Empty;
        var furniture = string.IsNullOrWhiteSpace(noun) ? null
            : _state.CurrentLocation?.Furniture.FirstOrDefault(f => f.MatchesInput(noun));
        if (string.IsNullOrWhiteSpace(noun)) return (ActionOutcome.NoTarget, "nonoun", null);
        // Furniture with no description fails in the same way as an unknown noun.
        if (furniture is null || string.IsNullOrWhiteSpace(furniture.Description)) return (ActionOutcome.Failed, "failed", null);
        var result = new ScriptResult();
        result.OutputLines.Add(furniture.Description);
        return (ActionOutcome.Succeed, "succeed", result);
    }

    /// <summary>
    /// Eating has no default effect: the command succeeds only when the item's OnEat script prints
    /// something.
    /// </summary>
    private (ActionOutcome, string, ScriptResult) ExecuteEat(MatchResult match) {
        if (match.MatchedItems.Count == 0) return (ActionOutcome.NoTarget, "nonoun", null);
        var item = match.MatchedItems[0];
        _state.LastMentionedItem = item;
        var script = RunItemScript(item, "OnEat");
        if (script?.OutputLines.Count > 0) return (ActionOutcome.Custom, "succeed", script);
        return (ActionOutcome.Failed, "failed", null);
    }

    /// <summary>
    /// Drinking follows the same rule as eating, using the OnDrink script.
    /// </summary>
    private (ActionOutcome, string, ScriptResult) ExecuteDrink(MatchResult match) {
        if (match.MatchedItems.Count == 0) return (ActionOutcome.NoTarget, "nonoun", null);
        var item = match.MatchedItems[0];
        _state.LastMentionedItem = item;
        var script = RunItemScript(item, "OnDrink");
        if (script?.OutputLines.Count > 0) return (ActionOutcome.Custom, "succeed", script);
        return (ActionOutcome.Failed, "failed", null);
    }

    /// <summary>
    /// The checks run in order: carried ("notcarried"), wearable, then not already worn. A scripted
    /// OnWear replaces the default wear.
    /// </summary>
    private (ActionOutcome, string, ScriptResult) ExecuteWear(MatchResult match) {
        if (match.MatchedItems.Count == 0) return (ActionOutcome.NoTarget, "nonoun", null);
        var item = match.MatchedItems[0];
        _state.LastMentionedItem = item;
        if (!_state.Player.HasItem(item.Id)) return (ActionOutcome.NoTarget, "notcarried", null);
        if (!item.IsWearable) return (ActionOutcome.Cant, "failed", null);
        if (item.IsWorn) return (ActionOutcome.Already, "already", null);
        if (ItemEventDefaults.IsScripted(item, "OnWear"))
            return FinishOwned(RunOwned(() => RunItemScript(item, "OnWear"), item));
        ItemEventDefaults.Wear(_state, item);
        return (ActionOutcome.Succeed, "succeed", null);
    }

    private (ActionOutcome, string, ScriptResult) ExecuteRemove(MatchResult match) {
        if (match.MatchedItems.Count == 0) return (ActionOutcome.NoTarget, "nonoun", null);
        var item = match.MatchedItems[0];
        _state.LastMentionedItem = item;
        // Not worn and not carried give the same "failed" key, so a worn item the player somehow
        // doesn't carry can't be removed.
        if (!item.IsWorn || !_state.Player.HasItem(item.Id)) return (ActionOutcome.Failed, "failed", null);
        if (ItemEventDefaults.IsScripted(item, "OnRemove"))
            return FinishOwned(RunOwned(() => RunItemScript(item, "OnRemove"), item));
        ItemEventDefaults.Remove(_state, item);
        return (ActionOutcome.Succeed, "succeed", null);
    }

    private (ActionOutcome, string, ScriptResult) ExecuteClimb(MatchResult match) {
        if (match.MatchedItems.Count == 0) return (ActionOutcome.NoTarget, "nonoun", null);
        var item = match.MatchedItems[0];
        _state.LastMentionedItem = item;
        // The item's OnClimb script takes precedence. Only if it prints nothing is the current
        // location's OnClimb tried.
        var script = RunItemScript(item, "OnClimb");
        if (script?.OutputLines.Count > 0) return (ActionOutcome.Custom, "succeed", script);
        var locScript = RunLocationScript(_state.CurrentLocation, "OnClimb");
        if (locScript?.OutputLines.Count > 0) return (ActionOutcome.Custom, "succeed", locScript);
        return (ActionOutcome.Failed, "failed", null);
    }

    private (ActionOutcome, string, ScriptResult) ExecuteLook(MatchResult match) {
        var loc = _state.CurrentLocation;
        if (loc is null) return (ActionOutcome.Failed, "failed", null);
        // A location OnExamine script with output answers LOOK as Custom. Otherwise LOOK reports
        // plain success with no script output.
        var script = RunLocationScript(loc, "OnExamine");
        if (script?.OutputLines.Count > 0) return (ActionOutcome.Custom, "succeed", script);
        return (ActionOutcome.Succeed, "succeed", null);
    }

    private (ActionOutcome, string, ScriptResult) ExecuteExamine(MatchResult match) {
        var item = match.MatchedItems.FirstOrDefault();
        // The typed text is lowercased and wrapped in spaces so names match as whole phrases.
        // "examine Oak Desk" becomes " examine oak desk ".
        var padded = (" " + match.TypedText + " ").ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(match.TypedText)) {
            var furniture = _state.CurrentLocation?.Furniture.FirstOrDefault(f =>
                NamesFurniture(f, padded));
            // Furniture named in the typed text wins, unless one of the matched item's own names
            // also appears as a phrase. With "examine desk drawer", a desk furniture piece and a
            // matched "drawer" item, the item is examined.
            if (furniture is not null && (item is null || !item.AllNames().Any(name => HasNamePhrase(padded, name)))) {
                var fr = new ScriptResult();
                fr.OutputLines.Add(furniture.Description);
                return (ActionOutcome.Succeed, "succeed", fr);
            }
        }
        if (item is not null) {
            _state.LastMentionedItem = item;
            // A non-blank OnExamine script replaces the description entirely, including the
            // container listing below.
            if (item.Events.TryGetValue("OnExamine", out var examineScript) && !string.IsNullOrWhiteSpace(examineScript))
                return (ActionOutcome.Succeed, "succeed", MakeInterpreter("Item", item.Name, "OnExamine").Run(examineScript));
            var desc = item.GetDescription();
            var r = new ScriptResult();
            // A blank description is replaced by the "nothingspecial" text, and contents are
            // appended when the item is an open container.
            r.OutputLines.Add(string.IsNullOrWhiteSpace(desc) ? Text("examine", "nothingspecial", $"You see nothing special about the {item.Label}.", match, ("item", item.Label)) : desc);
            var merged = AppendContainerContents(item, r);
            return (ActionOutcome.Succeed, "succeed", merged);
        }
        var npc = match.MatchedNPC;
        if (npc is not null) {
            _state.LastMentionedNPC = npc;
            if (npc.Events.TryGetValue("OnExamine", out var npcScript) && !string.IsNullOrWhiteSpace(npcScript))
                return (ActionOutcome.Succeed, "succeed", MakeInterpreter("NPC", npc.Name, "OnExamine").Run(npcScript));
            // An NPC without a description falls back to its label, so examining an NPC always
            // prints a line.
            var npcDesc = npc.GetDescription();
            if (string.IsNullOrWhiteSpace(npcDesc)) npcDesc = npc.Label;
            var r = new ScriptResult();
            r.OutputLines.Add(npcDesc);
            return (ActionOutcome.Succeed, "succeed", r);
        }

        // With no item or NPC, the NOUN role is tried against furniture and then against the
        // location's own name. An unknown noun reports "scenery", and no noun at all reports
        // "nothing".
        match.Roles.TryGetValue("NOUN", out var noun);
        noun ??= string.Empty;
        if (!string.IsNullOrWhiteSpace(noun)) {
            var furniture = _state.CurrentLocation?.Furniture.FirstOrDefault(f => f.MatchesInput(noun));
            if (furniture is not null) {
                var fr = new ScriptResult();
                fr.OutputLines.Add(furniture.Description);
                return (ActionOutcome.Succeed, "succeed", fr);
            }
            var loc = _state.CurrentLocation;
            // A location matches when any noun word equals a word of its name. In a location named
            // "Old Mill", the noun "mill" matches.
            if (loc is not null && LocationNameContains(loc.Name, noun)) {
                if (loc.Events.TryGetValue("OnExamine", out var locScript) && !string.IsNullOrWhiteSpace(locScript))
                    return (ActionOutcome.Succeed, "succeed", MakeInterpreter("Location", loc.Name, "OnExamine").Run(locScript));
                var fr = new ScriptResult();
                // Without an OnExamine script, the location's long description is shown. If that
                // is blank, the result is empty but still successful.
                var long_desc = loc.GetLongDescription();
                if (!string.IsNullOrWhiteSpace(long_desc)) fr.OutputLines.Add(long_desc);
                return (ActionOutcome.Succeed, "succeed", fr);
            }
            return (ActionOutcome.Succeed, "scenery", null);
        }
        return (ActionOutcome.Succeed, "nothing", null);
    }

    private static bool LocationNameContains(string locationName, string noun) {
        // Both sides are lowercased and split on single spaces only, so "the mill" matches on
        // "mill".
        var locWords = locationName.ToLower().Split(' ');
        return noun.ToLower().Split(' ').Any(w => locWords.Contains(w));
    }

    private static bool HasNamePhrase(string paddedText, string name) =>
        !string.IsNullOrWhiteSpace(name) && paddedText.Contains(" " + name.Trim().ToLowerInvariant() + " ");

    /// <summary>Whether an EXAMINE input names a piece of furniture, by its name or one
    /// of its aliases, as a whole phrase.</summary>
    private static bool NamesFurniture(FurnitureItem item, string paddedText) =>
        HasNamePhrase(paddedText, item.Name) || item.Aliases.Any(alias => HasNamePhrase(paddedText, alias));

    private (ActionOutcome, string, ScriptResult) ExecuteListen(MatchResult match) {
        // Listening to an NPC runs its OnTalk script. If that prints nothing, the location's
        // OnListen is tried.
        if (match.MatchedNPC is not null) {
            var npcScript = RunNPCScript(match.MatchedNPC, "OnTalk");
            if (npcScript?.OutputLines.Count > 0) return (ActionOutcome.Custom, "succeed", npcScript);
        }
        var locScript = RunLocationScript(_state.CurrentLocation, "OnListen");
        if (locScript?.OutputLines.Count > 0) return (ActionOutcome.Custom, "succeed", locScript);
        return (ActionOutcome.Failed, "failed", null);
    }

    private (ActionOutcome, string, ScriptResult) ExecuteTalk(MatchResult match) {
        // A disabled NPC is treated like no NPC at all.
        if (match.MatchedNPC is null || !match.MatchedNPC.IsEnabled)
            return (ActionOutcome.NoTarget, "failed", null);
        _state.LastMentionedNPC = match.MatchedNPC;
        var script = RunNPCScript(match.MatchedNPC, "OnTalk");
        if (script?.OutputLines.Count > 0) return (ActionOutcome.Custom, "succeed", script);
        // A talk script with output wins even for a dead NPC. Only when it prints nothing does a
        // dead NPC give "dead".
        if (!match.MatchedNPC.IsAlive) return (ActionOutcome.Failed, "dead", null);
        return (ActionOutcome.Succeed, "succeed", null);
    }

    private (ActionOutcome, string, ScriptResult) ExecuteAsk(MatchResult match) {
        if (match.MatchedNPC is null || !match.MatchedNPC.IsEnabled) return (ActionOutcome.NoTarget, "failed", null);
        var npc = match.MatchedNPC;
        _state.LastMentionedNPC = npc;

        if (match.MatchedTopic is not null) {
            var topic = match.MatchedTopic;
            _state.LastMentionedTopic = topic;
            // Whether the topic was discussed is captured before it is marked below, so the
            // journal gets exactly one entry per topic: on the first ask.
            bool wasAlreadyDiscussed = topic.IsDiscussed;
            var r = new ScriptResult();
            if (!wasAlreadyDiscussed)
                _state.Player.Journal.Add(new JournalEntry { Turn = _state.TurnCount, Text = Text("journal", "told", $"{npc.Label} told you about {topic.Keyword}.", null, ("npc", npc.Label), ("topic", topic.Keyword)) });
            if (!string.IsNullOrWhiteSpace(topic.Response)) r.OutputLines.Add(topic.Response);
            if (!string.IsNullOrWhiteSpace(topic.Script)) {
                // The match is stored on the turn before the topic script runs, so the script can
                // read the pattern that selected it.
                _state.Turn.LastPatternMatch = match;
                r.AddResult(MakeInterpreter("Topic", topic.Keyword, "Script").Run(topic.Script));
            }
            topic.IsDiscussed = true;
            // Asking about a matched topic always succeeds, even if it has neither a response nor
            // a script.
            return (ActionOutcome.Succeed, "succeed", r);
        }

        var scriptResult = RunNPCScript(npc, "OnAsk");
        if (scriptResult?.OutputLines.Count > 0) return (ActionOutcome.Custom, "succeed", scriptResult);
        // Without a matched topic, the NPC's OnAsk output is used. Otherwise a fixed "unknown"
        // reply is returned as success.
        return (ActionOutcome.Succeed, "succeed", ScriptResult.FromText(Text("ask", "unknown", $"{npc.Label} doesn't seem to know anything about that.", match, ("npc", npc.Label))));
    }

    private (ActionOutcome, string, ScriptResult) ExecuteTopics(MatchResult match) {
        if (match.MatchedNPC is null || !match.MatchedNPC.IsEnabled) return (ActionOutcome.NoTarget, "failed", null);
        var npc = match.MatchedNPC;
        // Only visible topics are listed, split by whether they were already discussed.
        var topics = npc.Topics.Where(t => t.IsVisible).ToList();
        var unasked = topics.Where(t => !t.IsDiscussed).Select(t => t.Keyword).ToList();
        var asked   = topics.Where(t => t.IsDiscussed).Select(t => t.Keyword).ToList();
        var listOr = _state.Text.System("listor", "or", null);
        var lines = new System.Collections.Generic.List<string>();
        // Unasked keywords are joined with the system "listor" word, for example "key or map" with
        // the fallback, while asked ones are joined with commas.
        if (unasked.Count > 0) lines.Add(Text("topics", "unasked", $"You could ask {npc.Label} about {string.Join($" {listOr} ", unasked)}.", match, ("npc", npc.Label), ("list", string.Join($" {listOr} ", unasked))));
        if (asked.Count > 0)   lines.Add(Text("topics", "asked", $"You've already asked about {string.Join(", ", asked)}.", match, ("npc", npc.Label), ("list", string.Join(", ", asked))));
        // The "none" line appears only when the NPC has no visible topics at all.
        if (lines.Count == 0)  lines.Add(Text("topics", "none", $"{npc.Label} doesn't seem to have anything to discuss right now.", match, ("npc", npc.Label)));
        var result = new ScriptResult(); result.OutputLines.AddRange(lines);
        return (ActionOutcome.Succeed, "succeed", result);
    }

    /// <summary>
    /// Shared by Break, Push and Pull: the named trigger's script must print something, or the
    /// command fails with "failed".
    /// </summary>
    private (ActionOutcome, string, ScriptResult) ExecuteItemScript(MatchResult match, string trigger, string failedOutcome) {
        if (match.MatchedItems.Count == 0) return (ActionOutcome.NoTarget, "nonoun", null);
        var item = match.MatchedItems[0];
        _state.LastMentionedItem = item;
        var script = RunItemScript(item, trigger);
        if (script?.OutputLines.Count > 0) return (ActionOutcome.Custom, "succeed", script);
        return (ActionOutcome.Failed, "failed", null);
    }

    private (ActionOutcome, string, ScriptResult) ExecuteOpen(MatchResult match) {
        if (match.MatchedItems.Count == 0) return (ActionOutcome.NoTarget, "nonoun", null);
        var item = match.MatchedItems[0];
        _state.LastMentionedItem = item;
        var script = RunItemScript(item, "OnOpen");
        if (script?.OutputLines.Count > 0) return (ActionOutcome.Custom, "succeed", script);
        // Without script output, a container opens by default. The contents are listed whether it
        // was just opened or already open.
        if (item.IsContainer) {
            var r = new ScriptResult();
            if (item.IsOpen)          r.OutputLines.Add(Text("open", "already", $"The {item.Label} is already open.", match, ("item", item.Label)));
            else { item.IsOpen = true; r.OutputLines.Add(Text("open", "succeed", $"You open the {item.Label}.", match, ("item", item.Label))); }
            var merged = AppendContainerContents(item, r);
            return (ActionOutcome.Succeed, "succeed", merged);
        }
        // A non-container with no OnOpen output cannot be opened.
        return (ActionOutcome.Failed, "failed", null);
    }

    private (ActionOutcome, string, ScriptResult) ExecuteClose(MatchResult match) {
        if (match.MatchedItems.Count == 0) return (ActionOutcome.NoTarget, "nonoun", null);
        var item = match.MatchedItems[0];
        _state.LastMentionedItem = item;
        var script = RunItemScript(item, "OnClose");
        if (script?.OutputLines.Count > 0) return (ActionOutcome.Custom, "succeed", script);
        if (item.IsContainer) {
            // Closing a container that is already closed still reports success, with the "already"
            // text.
            if (!item.IsOpen) return (ActionOutcome.Succeed, "succeed", ScriptResult.FromText(Text("close", "already", $"The {item.Label} is already closed.", match, ("item", item.Label))));
            item.IsOpen = false;
            return (ActionOutcome.Succeed, "succeed", ScriptResult.FromText(Text("close", "succeed", $"You close the {item.Label}.", match, ("item", item.Label))));
        }
        return (ActionOutcome.Failed, "failed", null);
    }

    private ScriptResult AppendContainerContents(Item item, ScriptResult r) {
        // Contents are listed only for open containers. Unresolvable ids are skipped, and with no
        // contents the "containerempty" system text is added.
        if (item.IsContainer && item.IsOpen) {
            var toItems = item.ContainedItemIds.Select(id => _state.Adventure.GetItem(id)).Where(i => i is not null).ToList();
            if (toItems.Count == 0) r.OutputLines.Add(_state.Text.System("containerempty", "It's empty.", null));
            else {
                // Labels are comma-joined in containment order. For a key and a map, the fallback
                // reads "Inside you can see: key, map."
                var mergedList = string.Join(", ", toItems.Select(i => i.Label));
                r.OutputLines.Add(Text("system", "containerlist", $"Inside you can see: {mergedList}.", null, ("item", item.Label), ("list", mergedList)));
            }
        }
        return r;
    }

    private (ActionOutcome, string, ScriptResult) ExecuteGo(MatchResult match) {
        // The direction comes from the matched direction first, then the DIRECTION role; neither
        // gives "failed".
        var dir = match.MatchedDirection ?? match.Role("DIRECTION");
        if (string.IsNullOrEmpty(dir)) return (ActionOutcome.Failed, "failed", null);
        return ExecuteDirection(dir);
    }

    private (ActionOutcome, string, ScriptResult) ExecuteDirection(string direction) {
        var loc = _state.CurrentLocation;
        if (loc is null) return (ActionOutcome.Failed, "failed", null);
        // Only the first enabled link in the given direction is used, compared case-insensitively.
        var link = loc.Links.FirstOrDefault(l => l.Direction.Equals(direction, StringComparison.OrdinalIgnoreCase) && l.IsEnabled);
        if (link is null) return (ActionOutcome.Failed, "failed", null);
        var dest = ResolveDestination(link);
        // An enabled link with no destination that resolves reports "blocked" rather than
        // "failed".
        if (dest is null) return (ActionOutcome.Cant, "blocked", null);
        // Moving only sets the player's location id here.
        _state.Player.CurrentLocationId = dest.Value;
        return (ActionOutcome.Succeed, "succeed", null);
    }

    private (ActionOutcome, string, ScriptResult) ExecuteLeave(MatchResult match) {
        // Leaving takes the first enabled link in the location's link order, whatever its
        // direction.
        var firstLink = _state.CurrentLocation?.Links.FirstOrDefault(l => l.IsEnabled);
        if (firstLink is null) return (ActionOutcome.Failed, "failed", null);
        return ExecuteDirection(firstLink.Direction);
    }

    private int? ResolveDestination(Link link) {
        // Destinations are tried in order. The first whose condition passes and that yields a
        // location id wins; if a passing one yields nothing, the next is tried.
        foreach (var dest in link.Destinations) {
            if (string.IsNullOrWhiteSpace(dest.Condition) ||
                MakeInterpreter("Link", link.Direction, "destination condition").Run($"if {dest.Condition} then\nOutputText(\"__pass\")\nendif").OutputLines.Contains("__pass")) {
                // A positive fixed id is used directly, so a destination with id 12 and no
                // condition always resolves to 12.
                if (dest.LocationId > 0) return dest.LocationId;
                if (!string.IsNullOrWhiteSpace(dest.DestinationScript)) {
                    // Otherwise the destination script is evaluated as an OutputText argument, and
                    // its first output line must parse as an integer id.
                    var r = MakeInterpreter("Link", link.Direction, "destination script").Run("OutputText(" + dest.DestinationScript + ")");
                    if (r.OutputLines.Count > 0 && int.TryParse(r.OutputLines[0], out var id)) return id;
                }
            }
        }
        return null;
    }

    private (ActionOutcome, string, ScriptResult) ExecuteInventory() =>
        _state.Player.CarriedItemIds.Count == 0
            ? (ActionOutcome.Succeed, "empty", null)
            : (ActionOutcome.Succeed, "succeed", null);

    private (ActionOutcome, string, ScriptResult) ExecuteHint() {
        // Every hint request counts toward the player's hints used.
        _state.Player.HintsUsed++;
        var r = new ScriptResult();
        bool locationHandled = false;
        var loc = _state.CurrentLocation;
        var locationScript = RunLocationScript(loc, "OnHint");
        if (locationScript is not null) {
            r.AddResult(locationScript);
            // The location's hint counts as handled only if it printed something and did not ask
            // to continue. Its output is kept either way.
            locationHandled = !locationScript.ContinueRequested && locationScript.OutputLines.Count > 0;
        }
        // The adventure-wide OnHint runs when the location didn't handle the hint. If neither
        // produces output, the "none" hint text is added.
        if (!locationHandled && _state.Adventure.GlobalEvents.TryGetValue("OnHint", out var adv) && !string.IsNullOrWhiteSpace(adv)) {
            var adventureResult = MakeInterpreter("Adventure", _state.Adventure.AdventureName, "OnHint").Run(adv);
            r.AddResult(adventureResult);
            if (adventureResult.OutputLines.Count == 0) r.OutputLines.Add(Text("hint", "none", "You're not sure what to do next."));
        } else if (!locationHandled) {
            r.OutputLines.Add(Text("hint", "none", "You're not sure what to do next."));
        }
        return (ActionOutcome.Succeed, "succeed", r);
    }

    private (ActionOutcome, string, ScriptResult) ExecuteRecap() =>
        JournalResult(_state.Player.Journal);

    private (ActionOutcome, string, ScriptResult) ExecuteQuickRecap() =>
        JournalResult(_state.Player.Journal.TakeLast(4).ToList());

    private (ActionOutcome, string, ScriptResult) ExecuteLastEntry() {
        var last = _state.Player.Journal.LastOrDefault();
        // Only the newest journal entry's text is shown, or the "empty" recap text when the
        // journal is empty.
        return (ActionOutcome.Succeed, "succeed",
            ScriptResult.FromText(last?.Text ?? Text("recap", "empty", "Nothing to recap yet.")));
    }

    private (ActionOutcome, string, ScriptResult) JournalResult(
        System.Collections.Generic.IReadOnlyList<JournalEntry> entries) {
        var r = new ScriptResult();
        if (entries.Count == 0) r.OutputLines.Add(Text("recap", "empty", "Nothing to recap yet."));
        else r.OutputLines.AddRange(entries.Select(e => e.Text));
        return (ActionOutcome.Succeed, "succeed", r);
    }

    private string Text(string action, string outcome, string fallback, MatchResult match = null, params (string Name, string Value)[] args) {
        // Named arguments become a case-insensitive dictionary, or null when there are none. A
        // repeated name would make ToDictionary throw.
        var named = args.Length == 0 ? null : args.ToDictionary(a => a.Name, a => a.Value, StringComparer.OrdinalIgnoreCase);
        return _state.Text.Get(action, outcome, fallback, match, named);
    }

    private ScriptResult RunItemScript(Item item, string trigger) {
        // Returns null when the item has no such event. A present but blank script still runs,
        // unlike ExecuteUse's blank checks.
        if (!item.Events.TryGetValue(trigger, out var script)) return null;
        return MakeInterpreter("Item", item.Name, trigger).Run(script);
    }

    private ScriptResult RunNPCScript(NPC npc, string trigger) {
        if (!npc.Events.TryGetValue(trigger, out var script)) return null;
        return MakeInterpreter("NPC", npc.Name, trigger).Run(script);
    }

    private ScriptResult RunLocationScript(Location loc, string trigger) {
        // A null location yields null, so callers can pass CurrentLocation without checking it.
        if (loc is null || !loc.Events.TryGetValue(trigger, out var script)) return null;
        return MakeInterpreter("Location", loc.Name, trigger).Run(script);
    }

    /// <summary>
    /// Builds an interpreter that keeps going on errors, with its context naming the
    /// script's owner and trigger.
    /// </summary>
    private ScriptInterpreter MakeInterpreter(string ownerType, string ownerName, string trigger = "") {
        // The context reads like "Item 'lamp' — OnUse", or "Item 'lamp'" when the trigger is
        // empty, and ContinueOnError lets a failing line not stop the script.
        return new ScriptInterpreter(_state, "") {
            ContinueOnError = true,
            ScriptContext = string.IsNullOrEmpty(trigger)
                ? ownerType + " '" + ownerName + "'"
                : ownerType + " '" + ownerName + "' — " + trigger
        };
    }
}
