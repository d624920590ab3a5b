/*
 * Two static lookup tables describe the engine's player verbs, and both are keyed by the same
 * lowercase short names such as get or drop. All gives every verb an entry built from its key
 * again, a display label with alternatives split by slashes, a one-line summary, and zero or more
 * Input.* names. Look, inventory, hint, wait and several other verbs list no Input.* names.
 * Behaviour holds, for most of those verbs, a list of prose rules describing each case. Both
 * dictionaries use the default string comparer, so a lookup matches only the exact lowercase key.
 */
namespace FenteZo.Designer.Models;

using System.Collections.Generic;

/// <summary>
/// What each game-engine action actually does when its verb turns up in a script block.
/// </summary>
public static class ActionOutcomeDefinitions
{
    /// <summary>
    /// Shortname -> entry.
    /// </summary>
    public static readonly Dictionary<string, ActionDefinitionInfo> All = new()
    {
        ["get"] = new("get", "Get / Take", "Player picks up an item.",
            "Input.Noun", "Input.NounItem.Exists", "Input.NounItem.Name", "Input.NounItem.IsPickable",
            "Input.NounItem.IsVisible", "Input.Adjective"),
        ["drop"] = new("drop", "Drop", "Player drops a carried item.",
            "Input.Noun", "Input.NounItem.Exists", "Input.NounItem.Name", "Input.NounItem.IsWorn"),
        ["put"] = new("put", "Put / Place", "Player puts an item into a container, or onto something (PUT THE SADDLE ON THE HORSE).",
            "Input.Noun", "Input.NounItem.Exists", "Input.NounItem.Name", "Input.Target",
            "Input.TargetNPC.Exists", "Input.TargetNPC.Name"),
        ["use"] = new("use", "Use", "Player uses an item, optionally on another.",
            "Input.Noun", "Input.NounItem.Exists", "Input.NounItem.Name", "Input.Target",
            "Input.TargetItem.Exists", "Input.TargetItem.Name"),
        ["give"] = new("give", "Give", "Player gives an item to an NPC.",
            "Input.Noun", "Input.NounItem.Exists", "Input.NounItem.Name", "Input.Target",
            "Input.TargetNPC.Exists", "Input.TargetNPC.Name"),
        ["eat"] = new("eat", "Eat", "Player eats an item.", "Input.Noun", "Input.NounItem.Exists", "Input.NounItem.Name"),
        ["drink"] = new("drink", "Drink", "Player drinks an item.", "Input.Noun", "Input.NounItem.Exists", "Input.NounItem.Name"),
        ["wear"] = new("wear", "Wear / Put on", "Player puts on a wearable item (Item.IsWearable).", "Input.Noun", "Input.NounItem.Exists", "Input.NounItem.Name", "Input.NounItem.IsWearable", "Input.NounItem.IsWorn"),
        ["remove"] = new("remove", "Remove / Take off", "Player takes off a worn item.", "Input.Noun", "Input.NounItem.Exists", "Input.NounItem.Name", "Input.NounItem.IsWorn"),
        ["break"] = new("break", "Break", "Player breaks an item.", "Input.Noun", "Input.NounItem.Exists", "Input.NounItem.Name"),
        ["push"] = new("push", "Push", "Player pushes an item.", "Input.Noun", "Input.NounItem.Exists", "Input.NounItem.Name"),
        ["pull"] = new("pull", "Pull", "Player pulls an item.", "Input.Noun", "Input.NounItem.Exists", "Input.NounItem.Name"),
        ["climb"] = new("climb", "Climb", "Player climbs an item or feature (CLIMB UP/DOWN are directions).", "Input.Noun", "Input.NounItem.Exists", "Input.NounItem.Name"),
        ["look"] = new("look", "Look", "Player looks at the current location."),
        ["examine"] = new("examine", "Examine / Look at", "Player examines an item, NPC, or the location.",
            "Input.Noun", "Input.NounItem.Exists", "Input.NounItem.Name", "Input.TargetNPC.Exists", "Input.TargetNPC.Name"),
        ["read"] = new("read", "Read", "Player reads an item.", "Input.Noun", "Input.NounItem.Exists", "Input.NounItem.Name"),
        ["open"] = new("open", "Open", "Player opens an item (container or door).", "Input.Noun", "Input.NounItem.Exists", "Input.NounItem.Name"),
        ["close"] = new("close", "Close", "Player closes an item.", "Input.Noun", "Input.NounItem.Exists", "Input.NounItem.Name"),
        ["listen"] = new("listen", "Listen", "Player listens, optionally to an NPC.", "Input.Noun", "Input.TargetNPC.Exists", "Input.TargetNPC.Name", "Input.TargetNPC.IsEnabled"),
        ["talk"] = new("talk", "Talk To", "Player talks to an NPC.", "Input.Noun", "Input.TargetNPC.Exists", "Input.TargetNPC.Name", "Input.TargetNPC.IsEnabled", "Input.TargetNPC.IsAlive"),
        ["ask"] = new("ask", "Ask About", "Player asks an NPC about a topic.", "Input.Noun", "Input.TargetNPC.Exists", "Input.TargetNPC.Name", "Input.TargetNPC.IsEnabled"),
        ["show"] = new("show", "Show To", "Player shows an item they carry to an NPC (nothing changes hands).",
            "Input.NounItem.Exists", "Input.NounItem.Name", "Input.TargetNPC.Exists", "Input.TargetNPC.Name"),
        ["topics"] = new("topics", "Topics", "Player lists what an NPC can be asked about.", "Input.Noun", "Input.TargetNPC.Exists", "Input.TargetNPC.Name", "Input.TargetNPC.IsEnabled"),
        ["go"] = new("go", "Go / Move", "Player moves in a direction.", "Input.Noun", "Input.Verb"),
        ["enter"] = new("enter", "Enter", "Player enters something (a building, a vehicle).", "Input.Noun", "Input.Verb"),
        ["inventory"] = new("inventory", "Inventory", "Player checks what they are carrying."),
        ["hint"] = new("hint", "Hint", "Player asks for a hint (location OnHint, then global OnHint)."),
        ["recap"] = new("recap", "Recap", "Player reads back the journal."),
        ["score"] = new("score", "Score", "Player checks their score."),
        ["help"] = new("help", "Help", "Player requests help."),
        ["wait"] = new("wait", "Wait", "Player waits one turn."),
        ["again"] = new("again", "Again", "Player repeats the last command."),
        ["save"] = new("save", "Save", "Player saves the game."),
        ["undo"] = new("undo", "Undo", "Player undoes the last turn."),
        ["quit"] = new("quit", "Quit", "Player quits the game."),
    };

    /// <summary>
    /// Each string pairs a situation with the word after its arrow (succeed, failed, nonoun,
    /// already and so on), which names the result that case ends in. Only 28 of the 35 keys in All
    /// appear here: recap, score, help, again, save, undo and quit have no entry, so reading one of
    /// those through the indexer throws KeyNotFoundException, while TryGetValue returns false.
    /// </summary>
    public static readonly Dictionary<string, string[]> Behaviour = new()
    {
        ["get"] = new[]
        {
            "\"take all\" → picks up every visible, pickable item here, runs each item's OnPickUp → succeedall (or failedall if none).",
            "Several items match → ambiguous.",
            "No item matches → failed.",
            "Already carrying it → already.",
            "IsPickable = false → cant.",
            "Otherwise: removes it from the room (or any container), adds it to the inventory, runs the item's OnPickUp event → succeed.",
        },
        ["drop"] = new[]
        {
            "\"drop all\" → drops everything carried, runs each item's OnDrop → succeedall (or failedall if carrying nothing).",
            "No item matches, or not carrying it → failed.",
            "Being worn → worn (take it off first). DROP ALL skips worn items.",
            "Otherwise: moves it from the inventory to the current location, runs the item's OnDrop event → succeed.",
        },
        ["put"] = new[]
        {
            "No item, or not carrying it → nonoun.",
            "PUT X ON Y (put the saddle on the horse): runs the target's OnPutOn event (item or NPC; Input.NounItem is the thing being put). It prints something → that's the reply; otherwise → cantputon and nothing moves.",
            "PUT X IN Y: no container named → notarget; target isn't a container → notcontainer; otherwise moves the item into the container → succeed. No item events run.",
        },
        ["use"] = new[]
        {
            "No item → nonoun.",
            "USE x ON y and the item has an OnUseOn event → runs it.",
            "Otherwise, if the item has an OnUse event → runs it.",
            "No event → failed.",
        },
        ["give"] = new[]
        {
            "No item → noitem. No NPC → nonpc. Not carrying the item → noitem.",
            "NPC has no OnGive event → failed (the player keeps the item).",
            "OnGive prints something → that is the response; the script decides whether the NPC takes the item.",
            "OnGive runs silently → the item moves to the NPC → succeed.",
        },
        ["examine"] = new[]
        {
            "Matched item → its OnExamine event, else its description (plus the contents of an open container).",
            "Matched NPC → its OnExamine event, else its long description, else its short description, else its name.",
            "Noun matches the location's name → the location's OnExamine event, else its long description.",
            "Noun matches location Furniture → the furniture's description.",
            "Matched item with no description → nothingspecial.",
            "Any other noun → scenery. No noun → nothing (describes the room).",
        },
        ["look"] = new[]
        {
            "Runs the location's OnExamine event if it prints something.",
            "Otherwise → succeed (re-describes the room).",
        },
        ["read"] = new[]
        {
            "No item → nonoun.",
            "Runs the item's OnRead event if it prints something.",
            "Otherwise behaves exactly like EXAMINE (OnExamine, else the description).",
        },
        ["eat"] = new[]
        {
            "No item → nonoun.",
            "Runs the item's OnEat event; if it prints nothing → failed.",
            "The item is NOT removed automatically — OnEat must call Player.TakeItem.",
        },
        ["drink"] = new[] { "No item → nonoun.", "Runs the item's OnDrink event; if it prints nothing → failed." },
        ["break"] = new[] { "No item → nonoun.", "Runs the item's OnBreak event; if it prints nothing → failed. No built-in state change." },
        ["push"] = new[] { "No item → nonoun.", "Runs the item's OnPush event; if it prints nothing → failed." },
        ["pull"] = new[] { "No item → nonoun.", "Runs the item's OnPull event; if it prints nothing → failed." },
        ["open"] = new[]
        {
            "No item → nonoun.",
            "Runs the item's OnOpen event; if it prints something, that is the response.",
            "Container → sets IsOpen and lists the contents (or says it's already open).",
            "Anything else → failed.",
        },
        ["close"] = new[]
        {
            "No item → nonoun.",
            "Runs the item's OnClose event; if it prints something, that is the response.",
            "Container → clears IsOpen (or says it's already closed).",
            "Anything else → failed.",
        },
        ["go"] = new[]
        {
            "No enabled exit in that direction → failed.",
            "Uses the first Destination whose Condition passes (or the DestinationScript result); none → blocked.",
            "Moves the player; the engine then runs OnExit, the new room's description, OnEnter and NPC enter/exit triggers → succeed.",
            "NORTH, SOUTH, UP, ENTER etc. work the same way. LEAVE with no direction uses the first enabled exit.",
        },
        ["inventory"] = new[] { "Carrying nothing → empty.", "Otherwise → succeed (the template lists the carried items)." },
        ["wear"] = new[]
        {
            "No item → nonoun. Not carrying it → notcarried.",
            "IsWearable = false → failed. Already worn → already.",
            "Otherwise: sets IsWorn, runs the item's OnWear event → succeed (OnWear output follows).",
            "Worn items show \"(worn)\" in the inventory and can't be dropped until taken off.",
        },
        ["remove"] = new[]
        {
            "No item → nonoun.",
            "Not carrying it → the engine treats it as GET (\"take the book off the shelf\").",
            "Carried but not worn → failed.",
            "Otherwise: clears IsWorn, runs the item's OnRemove event → succeed (OnRemove output follows).",
        },
        ["climb"] = new[]
        {
            "No item → nonoun.",
            "Runs the item's OnClimb event, then the location's OnClimb event, if one prints something.",
            "Otherwise → failed. Climbing doesn't move the player — OnClimb can call Player.Move.",
            "CLIMB UP / CLIMB DOWN are the up/down directions, not this action.",
        },
        ["listen"] = new[]
        {
            "LISTEN TO an NPC → the NPC's OnTalk event, if it prints something.",
            "Otherwise the location's OnListen event, if it prints something.",
            "Otherwise → failed.",
        },
        ["ask"] = new[]
        {
            "No NPC, or the NPC is disabled → failed.",
            "Matched topic → its Response text then its Script; first time adds a journal entry (journal told) and marks it IsDiscussed.",
            "Otherwise the NPC's OnAsk event, if it prints something.",
            "Otherwise → unknown.",
        },
        ["show"] = new[]
        {
            "No item → noitem; not carried → noitem; no NPC → nonpc.",
            "Runs the NPC's OnShow event (Input.NounItem is the item shown) if it prints something → succeed.",
            "Otherwise → failed. Nothing is handed over — GIVE is the verb that transfers an item.",
        },
        ["topics"] = new[]
        {
            "No NPC, or the NPC is disabled → failed.",
            "Lists the NPC's visible topics → unasked and/or asked, or none.",
        },
        ["hint"] = new[]
        {
            "Adds 1 to Player.HintsUsed.",
            "Runs the location's OnHint event; if it prints nothing (or calls Input.Continue), the global OnHint event.",
            "Neither prints anything → none.",
        },
        ["enter"] = new[]
        {
            "Same as GO for the entered place's exit: none → failed, condition not met → blocked, else moves.",
        },
        ["talk"] = new[]
        {
            "No NPC, or the NPC is disabled → failed.",
            "Runs the NPC's OnTalk event if it prints something; otherwise → succeed.",
        },
        ["wait"] = new[] { "Does nothing except pass the turn (daemons and NPCs still act) → succeed." },
    };
}
