/*
 * Holds the fixed catalogue of default outcome branches for each built-in action. Each entry is a
 * name, a description, and whether the branch needs authored text. The dictionary is built once,
 * when the type initialises, from literal arrays. Two helpers cut repetition: NoNoun is one branch
 * instance shared by many actions, and ItemEvent produces the same three-branch shape for the
 * event-driven verbs. After the literal table, the ten compass words are pointed at the very array
 * used for "go". Because arrays are shared by reference, changing an element through one key
 * changes it for every key that shares it.
 */
using System.Collections.Generic;

namespace FenteZo.Core.Services
{
    /// <param name="NeedsText">Whether the default reads well in place of an empty text element — drives the Advanced badge in the table (reference §5.5). False for events, whose default is the event success.</param>
    public record BuiltInOutcome(string Name, string Description, bool NeedsText = true);

    /// <summary>The compiler's default branches (compiler-reference §5.9), per builtin action — the authoritative list behind the editor's parser-output table and diagnostic GN311.</summary>
    public static class BuiltInOutcomes
    {
        /// <summary>
        /// Sets needsText to true unless told otherwise, so only branches that pass false, such as
        /// the success of an event-driven verb, are marked as reading well without authored text.
        /// </summary>
        private static BuiltInOutcome O(string name, string desc, bool needsText = true) => new BuiltInOutcome(name, desc, needsText);

        /// <summary>
        /// This single instance is reused by reference in many action lists. "put" does not use it;
        /// it declares its own "nonoun" with a different description, and "give" has no nonoun
        /// branch at all.
        /// </summary>
        private static readonly BuiltInOutcome NoNoun = O("nonoun", "Verb typed with no object (\"take\")");

        /// <summary>
        /// Builds a new three-element array on each call: a success branch marked as not needing
        /// text, a failed branch, and the shared NoNoun. The evt argument is interpolated as given,
        /// so "OnClimb (item, then location)" produces "The item's OnClimb (item, then location)
        /// event printed something".
        /// </summary>
        private static BuiltInOutcome[] ItemEvent(string verb, string evt) => new[]
        {
            O("succeed", $"The item's {evt} event printed something", false),
            O("failed", $"No {evt} event, or it printed nothing — or the noun names nothing here"),
            NoNoun
        };

        /// <summary>
        /// Filled by Build during static initialisation and exposed read-only. The underlying
        /// dictionary compares keys case-insensitively, so "GET" and "get" find the same branches.
        /// The indexer throws for an unknown action, while TryGetValue returns false.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, BuiltInOutcome[]> ByAction = Build();

        /// <summary>
        /// Each action keeps its branches in declaration order, and nothing sorts them, so readers
        /// of this table see them in the order written here.
        /// </summary>
        private static Dictionary<string, BuiltInOutcome[]> Build()
        {
            // With OrdinalIgnoreCase, both the stored keys and later lookups ignore case. The
            // initializer uses indexer assignment, so a repeated key would silently replace the
            // earlier entry instead of throwing.
            var d = new Dictionary<string, BuiltInOutcome[]>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["get"] = new[]
                {
                    O("succeed", "Item picked up (by the standard pick-up, or by the item's OnPickUp script calling DefaultPickUp())"),
                    O("failed", "No such item here"),
                    O("already", "Already carrying it"),
                    O("cant", "IsPickable = false"),
                    O("ambiguous", "Several items match — the which-did-you-mean question"),
                    O("succeedall", "TAKE ALL picked something up ([MATCHES:list])"),
                    O("failedall", "TAKE ALL found nothing to pick up"),
                    NoNoun
                },
                ["drop"] = new[]
                {
                    O("succeed", "Item dropped (by the standard drop, or by the item's OnDrop script calling DefaultDrop())"),
                    O("failed", "Not carrying it"),
                    O("worn", "It's being worn — take it off first"),
                    O("succeedall", "DROP ALL dropped something ([MATCHES:list])"),
                    O("failedall", "DROP ALL: carrying nothing (worn items are skipped)"),
                    NoNoun
                },
                ["put"] = new[]
                {
                    O("succeed", "Item moved into the container (PUT IN; or via its OnPutIn script calling DefaultPutIn()), or the target's OnPutOn printed something (PUT ON)"),
                    O("nonoun", "No item named, or not carrying it"),
                    O("notarget", "No container / target named"),
                    O("notcontainer", "PUT IN: the target isn't a container"),
                    O("full", "PUT IN: the container already holds ContainerCapacity items (unlimited containers never fill)"),
                    O("failed", "PUT IN: the item cannot go there (into itself, or into something it contains)"),
                    O("cantputon", "PUT X ON Y: the target has no OnPutOn event, or it printed nothing")
                },
                ["use"] = new[]
                {
                    O("succeed", "OnUse / OnUseOn printed something", false),
                    O("failed", "The item has no OnUse / OnUseOn event"),
                    NoNoun
                },
                ["give"] = new[]
                {
                    O("succeed", "The NPC took the item (its OnGive script called DefaultGive())"),
                    O("failed", "The NPC has no OnGive event; the player keeps the item"),
                    O("noitem", "No item named, or not carrying it"),
                    O("nonpc", "No NPC named")
                },
                ["eat"] = ItemEvent("eat", "OnEat"),
                ["drink"] = ItemEvent("drink", "OnDrink"),
                ["break"] = ItemEvent("break", "OnBreak"),
                ["push"] = ItemEvent("push", "OnPush"),
                ["pull"] = ItemEvent("pull", "OnPull"),
                ["climb"] = ItemEvent("climb", "OnClimb (item, then location)"),
                ["wear"] = new[]
                {
                    O("succeed", "Now worn (by the standard wear, or by the item's OnWear script calling DefaultWear())"),
                    O("failed", "IsWearable = false"),
                    O("already", "Already wearing it"),
                    O("notcarried", "Not carrying it"),
                    NoNoun
                },
                ["remove"] = new[]
                {
                    O("succeed", "Taken off (by the standard take-off, or by the item's OnRemove script calling DefaultRemove())"),
                    O("failed", "Carried but not worn (not carried → treated as GET)"),
                    NoNoun
                },
                ["look"] = new[]
                {
                    O("succeed", "Room described (unless the location's OnExamine printed something)"),
                    O("failed", "No current location (shouldn't happen)")
                },
                ["examine"] = new[]
                {
                    O("succeed", "Item/NPC/location described (its OnExamine or description)", false),
                    O("nothing", "EXAMINE with no noun"),
                    O("scenery", "The noun isn't an item, NPC, location or furniture"),
                    O("nothingspecial", "Item has no description"),
                    O("failed", "The noun names nothing visible"),
                    NoNoun
                },
                ["read"] = new[]
                {
                    O("succeed", "OnRead printed something, or the item was examined", false),
                    O("failed", "The noun names nothing visible"),
                    NoNoun
                },
                ["open"] = new[]
                {
                    O("succeed", "Container opened (or OnOpen printed something)"),
                    O("already", "Container already open"),
                    O("failed", "Not a container and no OnOpen event"),
                    NoNoun
                },
                ["close"] = new[]
                {
                    O("succeed", "Container closed (or OnClose printed something)"),
                    O("already", "Container already closed"),
                    O("failed", "Not a container and no OnClose event"),
                    NoNoun
                },
                ["listen"] = new[]
                {
                    O("succeed", "OnTalk / location OnListen printed something", false),
                    O("failed", "Nothing to hear")
                },
                ["talk"] = new[]
                {
                    O("succeed", "NPC has no OnTalk output"),
                    O("failed", "No such NPC here, or it's disabled"),
                    O("dead", "The NPC is dead (IsAlive false) and has no OnTalk script")
                },
                ["show"] = new[]
                {
                    O("succeed", "NPC's OnShow printed something", false),
                    O("failed", "The NPC has no OnShow reaction"),
                    O("noitem", "The player isn't carrying that"),
                    O("nonpc", "No such NPC here"),
                    NoNoun
                },
                ["ask"] = new[]
                {
                    O("succeed", "Topic answered or OnAsk printed something", false),
                    O("unknown", "The NPC knows nothing about it"),
                    O("failed", "No such NPC here, or it's disabled")
                },
                ["topics"] = new[]
                {
                    O("unasked", "Topics not yet asked about"),
                    O("asked", "Topics already asked about"),
                    O("none", "The NPC has nothing to discuss"),
                    O("failed", "No such NPC here, or it's disabled")
                },
                ["go"] = new[]
                {
                    O("succeed", "Moved — the new room is described", false),
                    O("failed", "No enabled exit that way"),
                    O("blocked", "Exit exists but no destination condition passes")
                },
                ["enter"] = new[]
                {
                    O("succeed", "Moved — the new room is described", false),
                    O("failed", "Can't enter that"),
                    O("blocked", "Exit exists but no destination condition passes")
                },
                ["inventory"] = new[]
                {
                    O("succeed", "Carried items listed ([INVENTORY:list])"),
                    O("empty", "Carrying nothing")
                },
                ["hint"] = new[]
                {
                    O("none", "No OnHint event printed anything")
                },
                ["recap"] = new[]
                {
                    O("empty", "The journal is empty")
                },
                ["wait"] = new[]
                {
                    O("succeed", "A turn passes")
                },
                ["help"] = new[]
                {
                    O("succeed", "Help text (unless OnHelp is defined)")
                },
                ["score"] = new[]
                {
                    O("succeed", "Score shown")
                },
                ["save"] = new[]
                {
                    O("succeed", "Game saved"),
                    O("error", "Saving failed ([ARG:error])")
                },
                ["undo"] = new[]
                {
                    O("succeed", "Last turn reversed"),
                    O("failed", "Nothing to undo"),
                    O("error", "Undo failed")
                },
                ["quit"] = new[]
                {
                    O("confirm", "Asks whether to save first"),
                    O("saved", "Saved, goodbye"),
                    O("nosave", "Goodbye without saving")
                },
                ["again"] = new[]
                {
                    O("failed", "Nothing to repeat")
                }
            };

            // The compass words are added after the initializer because the initializer cannot
            // refer to d itself. "enter" keeps its own entry and is not aliased to go here, unlike
            // in DefaultScriptLibrary.
            foreach (var m in new[] { "north", "south", "east", "west", "northeast", "northwest", "southeast", "southwest", "up", "down" })
            {
                // Stores the same array object as "go", so a lookup of "North" returns go's
                // succeed, failed and blocked branches. It overwrites any existing key of that
                // name, and none of these ten words is present in the literal table.
                d[m] = d["go"];
            }

            // The concrete Dictionary is returned and stored in ByAction through the
            // IReadOnlyDictionary interface.
            return d;
        }
    }
}
