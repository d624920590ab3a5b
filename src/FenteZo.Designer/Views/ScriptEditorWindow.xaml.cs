/*
 * Supplies the Script Editor window and the data it shows. A static helper builds three things:
 * the Ctrl+Space completion pool, the searchable reference list, and the Respond(...)
 * action/outcome pairs. The window edits either one script or a dictionary of named scripts held
 * as a working copy. Text enters the editor through the style profile's FromCanonical and leaves
 * through ToCanonical, so the validator, GetScript and GetScripts get canonical text while the
 * author sees the profile's form. Each edit recolours an overlay copy of the text at once and
 * restarts a 600 ms timer; when the timer fires, every script is validated and the findings are
 * listed. The selected script's text lives only in the editor until CommitCurrent writes it back,
 * and switching scripts, validating and GetScripts all do that first.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using FenteZo.Core.Services;
using FenteZo.Core.Scripting;

namespace FenteZo.Designer.Views
{
    // ── autocomplete data models ───────────────────────────────────────────────

    /// <summary>Compose the data lists the Script Editor binds to.</summary>
    internal static class ScriptReferenceData
    {
        /// <summary>Every Respond(...) action/outcome pair, from the outcome registry.</summary>
        internal static List<(string Action, string Outcome, string Description)> RespondOptions()
        {
            // Flattens the registry into one tuple per outcome, with actions sorted by name
            // ignoring case and outcomes left in the order each action's list gives them. For
            // example, a registry holding "get" with succeed and cant and "drop" with succeed
            // yields (drop, succeed), (get, succeed), (get, cant). BuildPool turns each tuple into
            // a completion entry, and Respond_Click filters the same list for its menu, so both
            // show the same order.
            return BuiltInOutcomes.ByAction
                .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .SelectMany(kv => kv.Value.Select(o => (kv.Key, o.Name, o.Description)))
                .ToList();
        }

        // The action name whose default replies a trigger uses.
        internal static string ActionForTrigger(string trigger)
        {
            // The match is exact and case-sensitive, so "onpickup" or a name not listed falls to
            // the default and returns null. A null action makes Respond_Click offer every
            // action/outcome pair instead of the one-argument form.
            switch (trigger)
            {
                case "OnPickUp": return "get";
                case "OnDrop": return "drop";
                case "OnWear": return "wear";
                case "OnRemove": return "remove";
                case "OnExamine": return "examine";
                // Stacked case labels: both the plain use trigger and the use-on-something trigger
                // share the "use" replies.
                case "OnUse":
                case "OnUseOn": return "use";
                case "OnRead": return "read";
                case "OnOpen": return "open";
                case "OnClose": return "close";
                case "OnDrink": return "drink";
                case "OnBreak": return "break";
                case "OnClimb": return "climb";
                case "OnListen": return "listen";
                case "OnTalk": return "talk";
                case "OnGive": return "give";
                // Two triggers again share one action, here "put", so putting on and putting in
                // offer the same outcome list.
                case "OnPutOn": case "OnPutIn": return "put";
                // Null also comes back for a null trigger, because a switch on a null string takes
                // the default branch. Callers only pass a script name, and treat null as "no known
                // action".
                default: return null;
            }
        }

        /// <summary>
        /// Builds the completion pool as tuples of Label (what the typed prefix is matched
        /// against), Detail (the hint text), Insert (canonical text placed in the editor), Glyph
        /// and Colour. The three brushes colour keywords, objects/properties and functions.
        /// ShowCompletion calls this once per window and caches the result, so brushes picked here
        /// stay fixed for that window's lifetime.
        /// </summary>
        internal static List<(string Label, string Detail, string Insert, string Glyph, Brush Colour)> BuildPool(
            Brush colKeyword, Brush colObject, Brush colFunction)
        {
            // Hand-written entries come first and keep their order, because ShowCompletion filters
            // the pool without re-sorting. Inserts hold canonical text; empty quotes, parentheses
            // and blank lines inside them (for example "if  then\n\nendif") are the places the
            // author fills in after inserting.
            var list = new List<(string, string, string, string, Brush)>
            {
                ("if",          "keyword",       "if  then\n\nendif",     "⌨", colKeyword),
                ("endif",       "keyword",       "endif",                  "⌨", colKeyword),
                ("else",        "keyword",       "else",                   "⌨", colKeyword),
                ("and",         "keyword",       "and",                    "⌨", colKeyword),
                ("or",          "keyword",       "or",                     "⌨", colKeyword),
                ("not",         "keyword",       "not",                    "⌨", colKeyword),
                ("Player",      "object",        "Player",                 "●", colObject),
                ("Location",    "object",        "Location",               "●", colObject),
                ("Item",        "object",        "Item(\"\")",             "●", colObject),
                ("NPC",         "object",        "NPC(\"\")",              "●", colObject),
                ("Global",      "object",        "Global",                 "●", colObject),
                ("Audio",       "object",        "Audio(\"\")",            "●", colObject),
                ("OutputText",  "fn(text)",      "OutputText(\"\")",       "ƒ", colFunction),
                ("Respond",     "fn(outcome)",   "Respond(\"\")",          "ƒ", colFunction),
                ("DefaultPickUp",  "fn() — standard pick-up", "DefaultPickUp()",  "ƒ", colFunction),
                ("DefaultDrop",    "fn() — standard drop",    "DefaultDrop()",    "ƒ", colFunction),
                ("DefaultWear",    "fn() — standard wear",    "DefaultWear()",    "ƒ", colFunction),
                ("DefaultRemove",  "fn() — standard take-off","DefaultRemove()",  "ƒ", colFunction),
                ("DefaultGive",    "fn() — standard give",    "DefaultGive()",    "ƒ", colFunction),
                ("DefaultPutIn",   "fn() — standard put-in",  "DefaultPutIn()",   "ƒ", colFunction),
                ("InputText",   "fn(text) → bool","InputText(\"\")",        "ƒ", colFunction),
                ("random",      "fn(id,...) → id","random()",               "ƒ", colFunction),
                ("Randomise",   "fn(n) → int",   "Randomise()",            "ƒ", colFunction),
                ("GameOver",    "fn(message)",   "GameOver(\"\")",         "ƒ", colFunction),
                ("Daemon.Start","fn(name)",       "Daemon.Start(\"\")",     "ƒ", colFunction),
                ("Daemon.Stop", "fn(name)",       "Daemon.Stop(\"\")",      "ƒ", colFunction),
                ("Daemon.IsRunning","fn(name) → bool","Daemon.IsRunning(\"\")","ƒ", colFunction),
                ("Daemon.TurnCount","fn(name) → int","Daemon.TurnCount(\"\")","ƒ", colFunction),
                ("Daemon.StopAfter","fn(name, n)","Daemon.StopAfter(\"\", 10)","ƒ", colFunction),
                ("Timer.Value",      "fn(name) → int", "Timer.Value(\"\")",      "ƒ", colFunction),
                ("Timer.IsRunning",  "fn(name) → bool","Timer.IsRunning(\"\")",  "ƒ", colFunction),
                ("Timer.Start",      "fn(name)",        "Timer.Start(\"\")",      "ƒ", colFunction),
                ("Timer.Stop",       "fn(name)",        "Timer.Stop(\"\")",       "ƒ", colFunction),
                ("Timer.Reset",      "fn(name)",        "Timer.Reset(\"\")",      "ƒ", colFunction),
                ("Hint.Continue",    "fall through to the Global OnHint script", "Hint.Continue", "►", colObject),
                ("Item.IsOpen",      "property → bool R/W",            "Item(\"\").IsOpen",             "►", colObject),
                ("Topic.Current.Keyword",    "property → string",             "Topic.Current.Keyword",         "►", colObject),
                ("Topic.Current.IsDiscussed","property → bool",               "Topic.Current.IsDiscussed",     "►", colObject),
                ("NPC.Topic.IsVisible",      "property → bool R/W",           "NPC(\"\").Topic(\"\").IsVisible",   "►", colObject),
                ("NPC.Topic.IsDiscussed",    "property → bool R/W",           "NPC(\"\").Topic(\"\").IsDiscussed", "►", colObject),
                ("NPC.HasUndiscoveredTopics","fn(id) → bool",                 "NPC(\"\").HasUndiscoveredTopics","ƒ", colFunction),
                ("Journal.Add",      "fn(text)",                      "Journal.Add(\"\")",             "ƒ", colFunction),
                ("Journal.Count",    "property → int",                "Journal.Count",                 "►", colObject),
                ("Location.Variable","fn(name)",       "Location.Variable(\"\")",   "ƒ", colFunction),
                ("Location.Id",      "property → int", "Location.Id",            "►", colObject),
                ("Location.Name",    "property",        "Location.Name",          "►", colObject),
                ("Location.Description",      "settable", "Location.Description",      "►", colObject),
                ("Location.ShortDescription", "settable", "Location.ShortDescription", "►", colObject),
                ("Item.Exists",      "property → bool","Item(\"\").Exists",       "►", colObject),
                ("Item.Variable",    "fn(name)",        "Item(\"\").Variable(\"\")", "ƒ", colFunction),
                ("Item.Describe",    "fn() → long desc first time, short desc after", "Item(\"\").Describe()",  "ƒ", colFunction),
                ("Item.Interacted",  "property → bool R/W",        "Item(\"\").Interacted",     "►", colObject),
                ("Item.DisplayName", "property → string R/W — the name the player sees/types", "Item(\"\").DisplayName", "►", colObject),
                ("Item.LastSeenLocation",   "string — where the player last saw the item",     "Item(\"\").LastSeenLocation",   "►", colObject),
                ("Item.LastSeenLocationId", "int, -1 if never seen (get/set)",                 "Item(\"\").LastSeenLocationId", "►", colObject),
                ("Item.LastSeenTurn",       "int — turn the item was last seen (get/set)",     "Item(\"\").LastSeenTurn",       "►", colObject),
                ("Item.HasBeenSeen",        "bool — player has seen or carried the item",      "Item(\"\").HasBeenSeen",        "►", colObject),
                ("Item.Duplicate",   "fn(id)",          "Item.Duplicate(\"\")",      "ƒ", colFunction),
                ("NPC.LocationId",   "property → int", "NPC(\"\").LocationId",   "►", colObject),
                ("NPC.Variable",     "fn(name)",        "NPC(\"\").Variable(\"\")",  "ƒ", colFunction),
                ("NPC.Move",         "fn(id,...)",      "NPC(\"\").Move()",          "ƒ", colFunction),
                ("NPC.ItemDrop",     "fn(item)",        "NPC(\"\").ItemDrop(\"\")",  "ƒ", colFunction),
                ("NPC.ShortDesc",    "settable",       "NPC(\"\").ShortDesc",      "►", colObject),
                ("NPC.Desc",         "settable",       "NPC(\"\").Desc",           "►", colObject),
                ("NPC.Enabled",      "settable",        "NPC(\"\").Enabled",        "►", colObject),
                ("NPC.Name",         "settable",       "NPC(\"\").Name",           "►", colObject),
                ("NPC.IsHere",       "property → bool","NPC(\"\").IsHere",         "►", colObject),
                ("NPC.HasItem",      "fn(item) → bool","NPC(\"\").HasItem(\"\")",   "ƒ", colFunction),
                ("NPC.GiveItem",     "fn(item)",        "NPC(\"\").GiveItem(\"\")",  "ƒ", colFunction),
                ("NPC.TakeItem",     "fn(item)",        "NPC(\"\").TakeItem(\"\")",  "ƒ", colFunction),
                ("NPC.Say",          "fn(text)",        "NPC(\"\").Say(\"\")",       "ƒ", colFunction),
                ("NPC.Describe",     "fn() → long desc first time, short desc after", "NPC(\"\").Describe()",   "ƒ", colFunction),
                ("NPC.Interacted",   "property → bool R/W",        "NPC(\"\").Interacted",      "►", colObject),
                ("NPC.DisplayName",  "property → string R/W — the name the player sees/types", "NPC(\"\").DisplayName",  "►", colObject),
                ("NPC.IsAlive",      "property",        "NPC(\"\").IsAlive",          "►", colObject),
                ("NPC.FollowPlayer", "fn(bool)",        "NPC(\"\").FollowPlayer(true)",    "ƒ", colFunction),
                ("NPC.Locations",           "property → string",                 "NPC(\"\").Locations",            "►", colObject),
                ("NPC.Locations = ...",     "set territory",                     "NPC(\"\").Locations = \"\"",     "►", colObject),
                ("NPC.AddLocation",         "fn(id)",                            "NPC(\"\").AddLocation()",        "ƒ", colFunction),
                ("NPC.RemoveLocation",      "fn(id)",                            "NPC(\"\").RemoveLocation()",     "ƒ", colFunction),
                ("NPC.ClearLocations",      "clear + reset",                     "NPC(\"\").ClearLocations",       "►", colObject),
                ("NPC.Whereabouts",         "get/set — where the player believes the NPC went", "NPC(\"\").Whereabouts", "►", colObject),
                ("NPC.LastSeenLocation",    "string — where the player last saw the NPC",       "NPC(\"\").LastSeenLocation",   "►", colObject),
                ("NPC.LastSeenLocationId",  "int, -1 if never seen (get/set)",                  "NPC(\"\").LastSeenLocationId", "►", colObject),
                ("NPC.LastSeenTurn",        "int — turn the NPC was last seen (get/set)",       "NPC(\"\").LastSeenTurn",       "►", colObject),
                ("NPC.HasBeenMet",          "bool — player has seen this NPC",                  "NPC(\"\").HasBeenMet",         "►", colObject),
                ("Audio(\"alias\").Play",          "play once at registered vol",         "Audio(\"\").Play",           "ƒ", colFunction),
                ("Audio(\"alias\").Play(vol%)",    "play once at override volume",        "Audio(\"\").Play()",         "ƒ", colFunction),
                ("Audio(\"alias\").PlayLoop",      "loop at registered volume",           "Audio(\"\").PlayLoop",       "ƒ", colFunction),
                ("Audio(\"alias\").PlayLoop(vol%)","loop at override volume",             "Audio(\"\").PlayLoop()",     "ƒ", colFunction),
                ("Audio(\"alias\").FadeIn(ms)",    "start at 0, ramp to registered vol",  "Audio(\"\").FadeIn()",       "ƒ", colFunction),
                ("Audio(\"alias\").FadeIn(vol%,ms)","start at 0, ramp to vol% over ms",  "Audio(\"\").FadeIn(, )",     "ƒ", colFunction),
                ("Audio(\"alias\").Stop",          "stop immediately",                    "Audio(\"\").Stop",           "ƒ", colFunction),
                ("Audio(\"alias\").FadeOut(ms)",   "fade to silence then stop",           "Audio(\"\").FadeOut()",      "ƒ", colFunction),
                ("Audio(\"alias\").Pause",         "pause, preserve position",            "Audio(\"\").Pause",          "ƒ", colFunction),
                ("Audio(\"alias\").Resume",        "resume from pause",                   "Audio(\"\").Resume",         "ƒ", colFunction),
                ("Audio(\"alias\").Volume(vol%)",  "set volume immediately",              "Audio(\"\").Volume()",       "ƒ", colFunction),
                ("Audio(\"alias\").VolumeTo(vol%,ms)", "ramp to vol% over ms",           "Audio(\"\").VolumeTo(, )",   "ƒ", colFunction),
                ("Audio(\"alias\").Reset",         "restore registered vol immediately",  "Audio(\"\").Reset",          "ƒ", colFunction),
                ("Audio(\"alias\").Reset(ms)",     "ramp back to registered vol over ms", "Audio(\"\").Reset()",        "ƒ", colFunction),
                ("Audio(\"alias\").IsPlaying",     "true if currently playing",           "Audio(\"\").IsPlaying",      "ƒ", colFunction),
                ("Audio.StopAll",                  "stop all audio immediately",          "Audio.StopAll",              "ƒ", colFunction),
                ("Audio(\"alias\").PlayWait",      "play at registered vol, block speech until done", "Audio(\"\").PlayWait",    "ƒ", colFunction),
                ("Audio(\"alias\").PlayWait(vol%)","play at override vol, block speech until done",  "Audio(\"\").PlayWait(100)","ƒ", colFunction),
                ("Audio(\"alias\").Wait",          "block speech until alias finishes",              "Audio(\"\").Wait",             "ƒ", colFunction),
                ("Audio.Wait(milliseconds)",        "block speech for N ms",                         "Audio.Wait(500)",              "ƒ", colFunction),
                ("Layout.NewLine",    "new line character",          "Layout.NewLine",    "►", colObject),
                ("Layout.Tab",        "tab character",               "Layout.Tab",        "►", colObject),
                ("Layout.Para",       "paragraph break",             "Layout.Para",       "►", colObject),
                ("Layout.Line",       "horizontal rule ────────",    "Layout.Line",       "►", colObject),
                ("Layout.Line(n)",    "fn(width) → horizontal rule", "Layout.Line(40)",   "ƒ", colFunction),
                ("Layout.Quote",      "literal double-quote",        "Layout.Quote",      "►", colObject),
                ("Layout.Space",      "non-breaking space",          "Layout.Space",      "►", colObject),
                ("<NL>",              "new line inside string",      "<NL>",              "►", colObject),
                ("<PARA>",            "paragraph break in string",   "<PARA>",            "►", colObject),
                ("<HR>",              "horizontal rule in string",   "<HR>",              "►", colObject),
                ("<Q>",               "double quote in string",      "<Q>",               "►", colObject),
                ("<s>...</s>",        "silent — displayed but not read aloud by TTS", "<s></s>", "►", colObject),
                ("<EMOTE:name>",      "voice expression for ElevenLabs v3/v4 (hidden on screen); applies where written, repeat it for later lines", "<EMOTE:Excitedly>", "►", colObject),
                ("{Player.Name}",     "inline interpolation — any expression with . or (", "{Player.Name}",   "►", colObject),
                ("Text.Bold",         "fn(text) → bold markup",      "Text.Bold(\"\")",               "ƒ", colFunction),
                ("Text.Italic",       "fn(text) → italic markup",    "Text.Italic(\"\")",             "ƒ", colFunction),
                ("Text.Upper",        "fn(text) → UPPERCASE",        "Text.Upper(\"\")",              "ƒ", colFunction),
                ("Text.Lower",        "fn(text) → lowercase",        "Text.Lower(\"\")",              "ƒ", colFunction),
                ("Text.Colour",       "fn(text,colour)",             "Text.Colour(\"\", \"red\")",    "ƒ", colFunction),
                ("Text.Font",         "fn(text,\"size\")",           "Text.Font(\"\", \"Normal\")",   "ƒ", colFunction),
                ("Text.Quote",        "literal double-quote",        "Text.Quote",                    "►", colObject),
                ("Global.Variable",   "fn(name)",        "Global.Variable(\"\")",     "ƒ", colFunction),
                ("Image.Show",          "fn(alias[,color])","Image.Show(\"\")",          "ƒ", colFunction),
                ("Image.Hide",          "fn()",            "Image.Hide()",            "ƒ", colFunction),
                ("ShowImage",           "fn(alias[,color])","ShowImage(\"\")",            "ƒ", colFunction),
                ("HideImage",           "fn()",            "HideImage()",             "ƒ", colFunction),
                ("Location.HasItem",    "fn(id) → bool",  "Location.HasItem(\"\")",   "ƒ", colFunction),
                ("Location.AddItem",    "fn(id)",          "Location.AddItem(\"\")",    "ƒ", colFunction),
                ("Location.RemoveItem", "fn(id)",          "Location.RemoveItem(\"\")", "ƒ", colFunction),
                ("Location.HasNPC",     "fn(id) → bool",  "Location.HasNPC(\"\")",    "ƒ", colFunction),
                ("Location.ItemCount",  "property → int", "Location.ItemCount",       "►", colObject),
                ("Location.VisibleItemCount","property → int","Location.VisibleItemCount","►", colObject),
                ("Location.Visited",    "property → bool","Location.Visited",         "►", colObject),
                ("Location.HasExit",    "fn(dir) → bool", "Location.HasExit(\"\")",   "ƒ", colFunction),
                ("Location.ExitEnabled","fn(dir, bool)",  "Location.ExitEnabled(\"\", true)","ƒ", colFunction),
                ("Location.Describe",   "fn() → describes location","Location.Describe()",        "ƒ", colFunction),
                ("Location.DescribeExits",    "fn([prefix[, continued[, word]]]) → lists exit directions",  "Location.DescribeExits()",         "ƒ", colFunction),
                ("Location.DescribeNPCs",     "fn([prefix[, continued[, word]]]) → lists NPCs here",        "Location.DescribeNPCs(\"\")",      "ƒ", colFunction),
                ("Location.DescribeItems",    "fn([prefix[, continued[, word]]]) → lists items here",       "Location.DescribeItems(\"\")",     "ƒ", colFunction),
                ("Location.VisibleItemsText", "property → text, e.g. a key, a lamp and a rope", "Location.VisibleItemsText", "►", colObject),
                ("Location.VisibleNPCsText",  "property → visible NPCs as a spoken list",       "Location.VisibleNPCsText",  "►", colObject),
                ("Location.ExitsText",        "property → exits as a spoken list",              "Location.ExitsText",        "►", colObject),
                ("Location.LookItems",        "fn() → prints the items part of LOOK",  "Location.LookItems()", "ƒ", colFunction),
                ("Location.LookNPCs",         "fn() → prints the NPCs part of LOOK",   "Location.LookNPCs()",  "ƒ", colFunction),
                ("Location.LookExits",        "fn() → prints the exits part of LOOK",  "Location.LookExits()", "ƒ", colFunction),
                ("Item.ContentsText",         "property → visible contents of a container", "Item(\"\").ContentsText", "►", colObject),
                ("Syndetic",                   "fn(text, word) → String",                     "Syndetic(\"\", \"and\")", "ƒ", colFunction),
                ("Location.VisitCount",        "property → int",                              "Location.VisitCount",    "►", colObject),
                ("Location.PreviousID",        "property → int",                              "Location.PreviousID",    "►", colObject),
                ("Location.ExitsCount",        "property → int",                              "Location.ExitsCount",    "►", colObject),
                ("Location.NPCCount",          "property → int",                              "Location.NPCCount",      "►", colObject),
                ("Location.LongDescription",   "property → string",                           "Location.LongDescription", "►", colObject),
                ("Location.ShortDescription",  "property → string",                           "Location.ShortDescription","►", colObject),
                ("Location.FurnitureCount",    "property → int",                              "Location.FurnitureCount","►", colObject),
                ("Location.Furniture",         "fn(name) → FurnitureItem",                    "Location.Furniture(\"\").Exists","ƒ", colFunction),
                ("Location.AddFurniture",      "fn(name, desc[, aliases])",                    "Location.AddFurniture(\"\", \"\")","ƒ", colFunction),
                ("Location.RemoveFurniture",   "fn(name)",                                     "Location.RemoveFurniture(\"\")","ƒ", colFunction),
                ("foreach link",        "loop over exits",  "foreach link in Links\n\nnext","⌨", colKeyword),
                ("link.Direction",      "loop var property","link.Direction",     "►", colObject),
                ("link.ExitDescription","loop var property","link.ExitDescription","►", colObject),
                ("link.Description",    "loop var property","link.Description",   "►", colObject),
                ("item.IsVisible",      "loop var property","item.IsVisible",     "►", colObject),
                ("item.ShortDesc",      "loop var property","item.ShortDesc",     "►", colObject),
                ("item.Id",             "loop var property","item.Id",            "►", colObject),
                ("item.Description",    "loop var property","item.Description",   "►", colObject),
                ("item.IsCarried",      "loop var property","item.IsCarried",     "►", colObject),
                ("item.IsInLocation",   "loop var property","item.IsInLocation",  "►", colObject),
                ("npc.ShortDescription","loop var property","npc.ShortDescription","►", colObject),
                ("npc.Id",              "loop var property","npc.Id",             "►", colObject),
                ("npc.IsEnabled",       "loop var property","npc.IsEnabled",      "►", colObject),
                ("npc.IsHere",          "loop var property","npc.IsHere",         "►", colObject),
                ("npc.LocationId",      "loop var property","npc.LocationId",     "►", colObject),
                ("npc.Description",     "loop var property","npc.Description",   "►", colObject),
                ("location.Id",         "loop var — foreach location","location.Id",    "►", colObject),
                ("location.Name",       "loop var — foreach location","location.Name",  "►", colObject),
                ("location.Visited",    "loop var — foreach location","location.Visited","►", colObject),
                ("Output.Text",         "alias for OutputText","Output.Text(\"\")",  "ƒ", colFunction),
                ("next",                "closes loop",       "next",                  "⌨", colKeyword),
                ("Item.Name",           "property",          "Item(\"\").Name",       "►", colObject),
                ("Item.Weight",         "property → float",  "Item(\"\").Weight",     "►", colObject),
                ("Item.Size",           "property → float",  "Item(\"\").Size",       "►", colObject),
                ("Item.IsPickable",     "property",          "Item(\"\").IsPickable", "►", colObject),
                ("Item.IsWearable",     "property",          "Item(\"\").IsWearable", "►", colObject),
                ("Item.IsWorn",         "property → bool",   "Item(\"\").IsWorn",     "►", colObject),
                ("Item.IsInLocation",   "property → bool",   "Item(\"\").IsInLocation","►",colObject),
                ("Item.IsCarried",      "property → bool",   "Item(\"\").IsCarried",  "►", colObject),
                ("Item.Give",           "fn(Player|NPC)",    "Item(\"\").Give(Player)","ƒ", colFunction),
                ("Item.Drop",           "fn()",              "Item(\"\").Drop()",     "ƒ", colFunction),
                ("Item.MoveTo",         "fn(locId)",         "Item(\"\").MoveTo()",   "ƒ", colFunction),
                ("Item.Destroy",        "fn()",              "Item(\"\").Destroy()",  "ƒ", colFunction),
                ("Item.Contents.HasItem","fn(item) → bool", "Item(\"\").Contents.HasItem(\"\")","ƒ",colFunction),
                ("Item.Contents.AddItem","fn(item)",         "Item(\"\").Contents.AddItem(\"\")","ƒ",colFunction),
                ("Item.Contents.RemoveItem","fn(item)",      "Item(\"\").Contents.RemoveItem(\"\")","ƒ",colFunction),
                ("Item.IsOpen",         "property → bool",   "Item(\"\").IsOpen",     "►", colObject),
                ("Item.IsVisible",      "property → bool",   "Item(\"\").IsVisible",  "►", colObject),
                ("Item.ShortDescription", "property → string","Item(\"\").ShortDescription","►",colObject),
                ("Item.Description",    "property → string", "Item(\"\").Description","►",colObject),
                ("Item.Contents.Count", "property → int",    "Item(\"\").Contents.Count",  "►",colObject),
                ("Game.Ask",            "fn(question) → string","Game.Ask(\"\")",     "ƒ", colFunction),
                ("Game.NoTurn",         "fn()",                "Game.NoTurn()",        "ƒ", colFunction),
                ("Game.RunCommand",     "fn(command) → runs a read-only command, e.g. look", "Game.RunCommand(\"look\")", "ƒ", colFunction),
                ("Game.Variable",       "alias for Global.Variable","Game.Variable(\"\")","●", colObject),
                ("+=",    "add assign",        " += ",     "⌨", colKeyword),
                ("-=",    "subtract assign",   " -= ",     "⌨", colKeyword),
                ("*=",    "multiply assign",   " *= ",     "⌨", colKeyword),
                ("/=",    "divide assign",     " /= ",     "⌨", colKeyword),
                ("Add",   "add assign (word form)",        " Add ",   "⌨", colKeyword),
                ("Subtract","subtract assign",             " Subtract ","⌨",colKeyword),
                ("Multiply","multiply assign",             " Multiply ","⌨",colKeyword),
                ("Divide",  "divide assign",               " Divide ",  "⌨",colKeyword),
                ("round",  "fn(val, dp?) → number", "round(, 2)",  "ƒ", colFunction),
                ("gosub",  "keyword — call script by name", "gosub \"\"",   "⌨", colKeyword),
                ("call",   "keyword — call script by name", "call \"\"",    "⌨", colKeyword),
                ("run",    "keyword — call script by name", "run \"\"",     "⌨", colKeyword),
                ("RunScript","fn — call script by name",    "RunScript(\"\")","ƒ", colFunction),
                ("repeat",     "keyword — loop N times",             "repeat \n\nendrepeat","⌨", colKeyword),
                ("endrepeat",  "closes a repeat block",              "endrepeat",            "⌨", colKeyword),
                ("elseif",     "keyword — else-if chain",            "elseif  then",          "⌨", colKeyword),
                ("sort by",    "sort a foreach loop's collection",   "sort by ",
                 "⌨", colKeyword),
                ("ascending",  "sort direction (default)",           "ascending",  "⌨", colKeyword),
                ("descending", "sort direction",                     "descending", "⌨", colKeyword),
                ("BreakLoop",  "exit the current loop only (aliases: StopLoop, ExitLoop)", "BreakLoop", "⌨", colKeyword),
                ("<var>.SortKey", "current loop item's sort value",   ".SortKey",   "►", colObject),
                ("chance",     "fn(n) → bool — n% probability",      "chance()",   "ƒ", colFunction),
                ("DiceRoll",   "fn(\"NdM\") → n — e.g. DiceRoll(\"2D6+3\")", "DiceRoll(\"\")", "ƒ", colFunction),
                ("min",       "fn(a,b) → n",                         "min(, )",    "ƒ", colFunction),
                ("max",       "fn(a,b) → n",                         "max(, )",    "ƒ", colFunction),
                ("abs",       "fn(x) → n",                           "abs()",      "ƒ", colFunction),
                ("floor",     "fn(x) → int",                         "floor()",    "ƒ", colFunction),
                ("ceil",      "fn(x) → int",                         "ceil()",     "ƒ", colFunction),
                ("clamp",     "fn(x,lo,hi) → n",                     "clamp(, , )","ƒ", colFunction),
                ("sqrt",      "fn(x) → n",                           "sqrt()",     "ƒ", colFunction),
                ("upper",     "fn(s) → UPPERCASE",                   "upper(\"\")", "ƒ", colFunction),
                ("lower",     "fn(s) → lowercase",                   "lower(\"\")", "ƒ", colFunction),
                ("proper",    "fn(s) → Sentence case",               "proper(\"\")","ƒ", colFunction),
                ("length",    "fn(s) → int",                         "length(\"\")","ƒ", colFunction),
                ("trim",      "fn(s) → trimmed string",              "trim(\"\")", "ƒ", colFunction),
                ("contains",  "fn(s,sub) → bool",                    "contains(\"\", \"\")","ƒ",colFunction),
                ("startswith","fn(s,prefix) → bool",                 "startswith(\"\", \"\")","ƒ",colFunction),
                ("endswith",  "fn(s,suffix) → bool",                 "endswith(\"\", \"\")","ƒ",colFunction),
                ("replace",   "fn(s,old,new) → string",              "replace(\"\", \"\", \"\")","ƒ",colFunction),
                ("substring",  "fn(s,start,len) → string",           "substring(\"\", 0, 5)","ƒ", colFunction),
                ("str",       "fn(x) → string",                      "str()",      "ƒ", colFunction),
                ("num",       "fn(s) → number",                      "num(\"\")",  "ƒ", colFunction),
                ("int",       "fn(x) → integer",                     "int()",      "ƒ", colFunction),
                ("Item.ContentsVisible","property → bool",           "Item(\"\").ContentsVisible","►",colObject),
                ("Input.Action",       "matched action name",         "Input.Action",              "►", colObject),
                ("Input.Verb",         "verb the player typed",       "Input.Verb",                "►", colObject),
                ("Input.Noun",         "noun the player typed",       "Input.Noun",                "►", colObject),
                ("Input.Target",       "target the player typed",     "Input.Target",              "►", colObject),
                ("Input.Adjective",    "qualifier words",             "Input.Adjective",           "►", colObject),
                ("Input.Raw",          "complete unmodified input",   "Input.Raw",                 "►", colObject),
                ("Input.IsAmbiguous",  "bool — match was ambiguous",  "Input.IsAmbiguous",         "►", colObject),
                ("Input.Continue",     "fall through to next handler","Input.Continue",            "►", colObject),
                ("Input.Redirect",     "fn(action) — re-process turn","Input.Redirect(\"\")",      "ƒ", colFunction),
                ("Input.Override",     "fn(item) — swap matched noun","Input.Override(\"\")",      "ƒ", colFunction),
                ("Input.HasAdjective", "fn(word) → bool",             "Input.HasAdjective(\"\")",  "ƒ", colFunction),
                ("Input.NounItem.Exists","bool — item matched as noun","Input.NounItem.Exists",     "►", colObject),
                ("Input.NounItem.Name", "matched noun item name",     "Input.NounItem.Name",       "►", colObject),
                ("Input.NounItem.IsHere", "bool — false when the command named an absent item", "Input.NounItem.IsHere", "►", colObject),
                ("Input.TargetItem.Exists","bool — item matched as target","Input.TargetItem.Exists","►",colObject),
                ("Input.TargetItem.Name","matched target item name",   "Input.TargetItem.Name",     "►", colObject),
                ("Input.TargetNPC.Exists","bool — NPC matched as target","Input.TargetNPC.Exists",  "►", colObject),
                ("Input.TargetNPC.Name","matched target NPC name",    "Input.TargetNPC.Name",      "►", colObject),
                ("Input.TargetNPC.IsAlive","bool — matched target NPC is alive","Input.TargetNPC.IsAlive","►",colObject),
                ("Input.TargetNPC.IsEnabled","bool — matched target NPC is enabled","Input.TargetNPC.IsEnabled","►",colObject),
                ("Input.TargetNPC.IsHere","bool — false when the command named an absent NPC", "Input.TargetNPC.IsHere", "►", colObject),
                ("Input.NounItem.IsVisible","bool — matched noun item is visible","Input.NounItem.IsVisible","►",colObject),
                ("Input.NounItem.IsPickable","bool — matched noun item can be picked up","Input.NounItem.IsPickable","►",colObject),
                ("Input.NounItem.IsWearable","bool — matched noun item is wearable","Input.NounItem.IsWearable","►",colObject),
                ("Input.NounItem.IsWorn","bool — player is wearing the matched noun item","Input.NounItem.IsWorn","►",colObject),
                ("Input.TargetItem.IsPickable","bool — matched target item can be picked up","Input.TargetItem.IsPickable","►",colObject),
                ("Input.TargetItem.IsVisible","bool — matched target item is visible","Input.TargetItem.IsVisible","►",colObject),
                ("Item.Create",                "fn(name, shortDesc, longDesc, pickable) → name",  "Item.Create(\"\", \"\", \"\", true)",       "ƒ", colFunction),
                ("NPC.Create",                 "fn(name, shortDesc, longDesc, locationId) → name","NPC.Create(\"\", \"\", \"\", 1)",            "ƒ", colFunction),
                ("Location.VisibleNPCCount",   "property → int, NPCs the player can see here",    "Location.VisibleNPCCount",  "►", colObject),
                ("Location.VisitAbsolute",     "property → int, permanent entry count (never reset)","Location.VisitAbsolute","►", colObject),
                ("NPC.LeaveMessage",           "property → string, departure announcement",       "NPC(\"\").LeaveMessage",    "►", colObject),
                ("NPC.EnterMessage",           "property → string, arrival announcement",          "NPC(\"\").EnterMessage",    "►", colObject),
                ("NPC.MovementMode",           "property — ordinal or name (Stationary, Wander…)", "NPC(\"\").MovementMode",    "►", colObject),
                ("NPC.CurrentLocationId",      "property → int, alias of LocationId",             "NPC(\"\").CurrentLocationId","►", colObject),
                ("Voice.Set",                  "fn(profile) — switch voice profile",              "Voice.Set(\"\")",           "ƒ", colFunction),
                ("Voice.Reset",                "fn() — back to the narrator voice",               "Voice.Reset()",             "ƒ", colFunction),
                ("Voice.Pause",                "fn() — pause TTS speech",                         "Voice.Pause()",             "ƒ", colFunction),
                ("Voice.Resume",               "fn() — resume paused speech",                     "Voice.Resume()",            "ƒ", colFunction),
                ("Voice.IsEnabled",            "property → bool, TTS is on",                      "Voice.IsEnabled",           "►", colObject),
                ("Text.Italics",               "fn(text) — alias of Text.Italic",                 "Text.Italics(\"\")",        "ƒ", colFunction),
                ("Text.DoubleQuote",           "property — a literal \" character",               "Text.DoubleQuote",          "►", colObject),
                ("Match.Group",                "fn(name) → captured group value",                 "Match.Group(\"\")",         "ƒ", colFunction),
                ("Match.HasGroup",             "fn(name) → bool",                                 "Match.HasGroup(\"\")",      "ƒ", colFunction),
            };
            // One insert entry per Respond(...) pair from the outcome registry.
            foreach (var (a, o, desc) in RespondOptions())
                list.Add(($"Respond(\"{a}\", \"{o}\")", desc, $"Respond(\"{a}\", \"{o}\")", "ƒ", colFunction));
            // Catalog members not already in the list
            foreach (var m in ScriptMemberCatalog.All)
            {
                // A catalog member is labelled "Object.Name". For example, Object "NPC" with Name
                // "IsHere" gives "NPC.IsHere", which is compared against the labels already in the
                // list.
                var label = $"{m.Object}.{m.Name}";
                // The check is an exact, case-sensitive scan of everything added so far: the
                // hand-written entries, the Respond pairs and earlier catalog members. A label
                // that differs only in form is therefore still added; "Audio.Play" would not match
                // "Audio(\"alias\").Play". RequiresCall picks the function glyph and brush;
                // otherwise the property glyph and object brush are used.
                if (!list.Any(p => p.Item1 == label))
                    list.Add((label, m.Summary, m.Insert, m.RequiresCall ? "ƒ" : "►",
                              m.RequiresCall ? colFunction : colObject));
            }
            // The order is hand-written entries, then one entry per Respond pair, then catalog
            // members whose label was new.
            return list;
        }

        /// <summary>
        /// Builds the reference panel's items: Signature is shown and searched, Summary is shown
        /// and searched, and InsertText is what InsertAtCaret places in the editor. The window
        /// calls this once, in a field initializer, and filtering only builds narrowed copies, so
        /// this list itself is never changed afterwards.
        /// </summary>
        internal static List<ReferenceItem> BuildReferenceList()
        {
            // Entries are added one by one in display order. ReferenceFilter_TextChanged keeps
            // that order when it narrows the list.
            var items = new List<ReferenceItem>();
            // InsertText differs from Signature: the signature names its arguments for reading,
            // while the insert leaves them empty ("OutputText(\"\")") so the caret can land where
            // the author types.
            items.Add(new ReferenceItem { Signature = "OutputText(\"text\")", Summary = "Output a line of text to the player", InsertText = "OutputText(\"\")" });
            items.Add(new ReferenceItem { Signature = "InputText(\"text\")", Summary = "True if player input contains text", InsertText = "InputText(\"\")" });
            items.Add(new ReferenceItem { Signature = "Audio(\"alias\").Play", Summary = "Play once at registered volume (aliases: Music, Sound)", InsertText = "Audio(\"\").Play" });
            items.Add(new ReferenceItem { Signature = "Audio(\"alias\").PlayLoop", Summary = "Loop at registered volume", InsertText = "Audio(\"\").PlayLoop" });
            items.Add(new ReferenceItem { Signature = "Audio(\"alias\").Stop", Summary = "Stop immediately", InsertText = "Audio(\"\").Stop" });
            items.Add(new ReferenceItem { Signature = "Audio(\"alias\").FadeIn(ms)", Summary = "Start at 0, ramp to registered vol over ms", InsertText = "Audio(\"\").FadeIn()" });
            items.Add(new ReferenceItem { Signature = "Audio(\"alias\").FadeOut(ms)", Summary = "Fade to silence then stop", InsertText = "Audio(\"\").FadeOut()" });
            items.Add(new ReferenceItem { Signature = "Audio(\"alias\").Volume(vol%)", Summary = "Set volume immediately", InsertText = "Audio(\"\").Volume()" });
            items.Add(new ReferenceItem { Signature = "Audio(\"alias\").VolumeTo(vol%,ms)", Summary = "Ramp to vol% over ms", InsertText = "Audio(\"\").VolumeTo(, )" });
            items.Add(new ReferenceItem { Signature = "Audio(\"alias\").Reset", Summary = "Restore registered volume", InsertText = "Audio(\"\").Reset" });
            items.Add(new ReferenceItem { Signature = "Audio(\"alias\").IsPlaying", Summary = "True if currently playing", InsertText = "Audio(\"\").IsPlaying" });
            items.Add(new ReferenceItem { Signature = "Audio.StopAll", Summary = "Stop all audio immediately", InsertText = "Audio.StopAll" });
            items.Add(new ReferenceItem { Signature = "Audio(\"alias\").PlayWait", Summary = "Play at registered volume and block speech until finished", InsertText = "Audio(\"\").PlayWait" });
            items.Add(new ReferenceItem { Signature = "Audio(\"alias\").PlayWait(vol%)", Summary = "Play at override volume and block speech until finished", InsertText = "Audio(\"\").PlayWait(100)" });
            items.Add(new ReferenceItem { Signature = "Audio(\"alias\").Wait", Summary = "Block speech until alias finishes playing", InsertText = "Audio(\"\").Wait" });
            items.Add(new ReferenceItem { Signature = "Audio.Wait(milliseconds)", Summary = "Block speech for N milliseconds", InsertText = "Audio.Wait(500)" });
            items.Add(new ReferenceItem { Signature = "ShowImage(\"file\")", Summary = "Display an image on screen", InsertText = "ShowImage(\"\")" });
            items.Add(new ReferenceItem { Signature = "HideImage()", Summary = "Dismiss the current image", InsertText = "HideImage()" });
            // The signature lists placeholder arguments, but the insert is just "random()", so the
            // author supplies every value by hand.
            items.Add(new ReferenceItem { Signature = "random(id1, id2, ...)", Summary = "Return one of the supplied values at random", InsertText = "random()" });
            items.Add(new ReferenceItem { Signature = "Randomise(n)", Summary = "Return a random integer from 1 to n inclusive", InsertText = "Randomise()" });
            items.Add(new ReferenceItem { Signature = "GameOver(\"msg\")", Summary = "End the game with a message", InsertText = "GameOver(\"\")" });
            items.Add(new ReferenceItem { Signature = "Daemon.Start(\"name\")", Summary = "Enable a daemon (runs every turn)", InsertText = "Daemon.Start(\"\")" });
            items.Add(new ReferenceItem { Signature = "Daemon.Stop(\"name\")", Summary = "Disable a daemon", InsertText = "Daemon.Stop(\"\")" });
            items.Add(new ReferenceItem { Signature = "Daemon.IsRunning(\"name\")", Summary = "True if daemon is active", InsertText = "Daemon.IsRunning(\"\")" });
            items.Add(new ReferenceItem { Signature = "Daemon.TurnCount(\"name\")", Summary = "Turns elapsed since daemon started", InsertText = "Daemon.TurnCount(\"\")" });
            items.Add(new ReferenceItem { Signature = "Daemon.StopAfter(\"name\", n)", Summary = "Auto-stop daemon after N turns", InsertText = "Daemon.StopAfter(\"\", 10)" });
            items.Add(new ReferenceItem { Signature = "Timer.Value(\"name\")",     Summary = "Current int position in the timer's cycle",   InsertText = "Timer.Value(\"\")" });
            items.Add(new ReferenceItem { Signature = "Timer.IsRunning(\"name\")", Summary = "True if the timer is currently advancing",   InsertText = "Timer.IsRunning(\"\")" });
            items.Add(new ReferenceItem { Signature = "Timer.Start(\"name\")",     Summary = "Resume advancing (from wherever it left off)",InsertText = "Timer.Start(\"\")" });
            items.Add(new ReferenceItem { Signature = "Timer.Stop(\"name\")",      Summary = "Pause — Value stays frozen",                  InsertText = "Timer.Stop(\"\")" });
            items.Add(new ReferenceItem { Signature = "Timer.Reset(\"name\")",     Summary = "Back to StartValue, resumes from there",      InsertText = "Timer.Reset(\"\")" });
            items.Add(new ReferenceItem { Signature = "Hint.Continue",             Summary = "Fall through from the Location's OnHint script to the Global one", InsertText = "Hint.Continue" });
            items.Add(new ReferenceItem { Signature = "Player.HintsUsed",          Summary = "How many times the player has used HINT this session (R/W)", InsertText = "Player.HintsUsed" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").IsOpen",        Summary = "Is container currently open (R/W)",                InsertText = "Item(\"\").IsOpen" });
            items.Add(new ReferenceItem { Signature = "Topic.Current.Keyword",     Summary = "Keyword of the topic currently being asked about", InsertText = "Topic.Current.Keyword" });
            items.Add(new ReferenceItem { Signature = "Topic.Current.IsDiscussed", Summary = "True if this topic has been asked about before (R/W set false via NPC(x).Topic(y))", InsertText = "Topic.Current.IsDiscussed" });
            items.Add(new ReferenceItem { Signature = "NPC(\"x\").Topic(\"y\").IsVisible", Summary = "Is this topic currently askable (R/W)",     InsertText = "NPC(\"\").Topic(\"\").IsVisible" });
            items.Add(new ReferenceItem { Signature = "NPC(\"x\").Topic(\"y\").IsDiscussed", Summary = "Has this topic been asked about before (R/W)", InsertText = "NPC(\"\").Topic(\"\").IsDiscussed" });
            items.Add(new ReferenceItem { Signature = "NPC(\"x\").HasUndiscoveredTopics", Summary = "True if this NPC has a visible, unasked topic", InsertText = "NPC(\"\").HasUndiscoveredTopics" });
            items.Add(new ReferenceItem { Signature = "Journal.Add(\"text\")",    Summary = "Manually append an entry to the player's journal", InsertText = "Journal.Add(\"\")" });
            items.Add(new ReferenceItem { Signature = "Journal.Count",            Summary = "Number of entries in the player's journal", InsertText = "Journal.Count" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").ContentsVisible",Summary = "True if container open (read-only)",              InsertText = "Item(\"\").ContentsVisible" });
            items.Add(new ReferenceItem { Signature = "Player.HasItem(id|\"name\")",Summary = "True if player carries this item",               InsertText = "Player.HasItem(\"\")" });
            items.Add(new ReferenceItem { Signature = "Player.LocationId",          Summary = "Get or set the player's current location",      InsertText = "Player.LocationId" });
            items.Add(new ReferenceItem { Signature = "Player.ItemCount",           Summary = "Number of items the player is carrying",        InsertText = "Player.ItemCount" });
            items.Add(new ReferenceItem { Signature = "Player.Variable(\"name\")",  Summary = "Get or set a player variable",                  InsertText = "Player.Variable(\"\")" });
            items.Add(new ReferenceItem { Signature = "Location.Variable(\"name\")",        Summary = "Get or set a variable on the current location", InsertText = "Location.Variable(\"\")" });
            items.Add(new ReferenceItem { Signature = "Location.Description",              Summary = "Set the current location's long description",   InsertText = "Location.Description" });
            items.Add(new ReferenceItem { Signature = "Location.ShortDescription",         Summary = "Set the current location's short description",  InsertText = "Location.ShortDescription" });
            items.Add(new ReferenceItem { Signature = "Location.Describe()",                Summary = "Output long desc (first visit) or short desc (repeat visit)", InsertText = "Location.Describe()" });
            items.Add(new ReferenceItem { Signature = "NPC(\"name\").Describe()",           Summary = "Output the NPC's long description the first time, short description every time after (sets Interacted)",  InsertText = "NPC(\"\").Describe()" });
            items.Add(new ReferenceItem { Signature = "Item(\"name\").Describe()",          Summary = "Output the item's long description the first time, short description every time after (sets Interacted)", InsertText = "Item(\"\").Describe()" });
            items.Add(new ReferenceItem { Signature = "Location.DescribeExits()",           Summary = "Output enabled exit directions, one per line", InsertText = "Location.DescribeExits()" });
            // The insert already carries the example connective "and" and true as the second
            // argument; only the prefix string is left empty.
            items.Add(new ReferenceItem { Signature = "Location.DescribeExits(\"prefix\", true, \"and\")", Summary = "Output prefix + exit directions joined, last comma replaced by the word", InsertText = "Location.DescribeExits(\"\", true, \"and\")" });
            items.Add(new ReferenceItem { Signature = "Location.DescribeNPCs(\"prefix\")",   Summary = "Output prefix, then each visible NPC's name (dead included) one per line", InsertText = "Location.DescribeNPCs(\"\")" });
            items.Add(new ReferenceItem { Signature = "Location.DescribeItems(\"prefix\")",  Summary = "Output prefix, then each visible item's short description one per line", InsertText = "Location.DescribeItems(\"\")" });
            items.Add(new ReferenceItem { Signature = "Syndetic(\"text\", \"word\")",        Summary = "Replace the last comma in a list with the given word, e.g. \"Tom, Dick and Harry\"", InsertText = "Syndetic(\"\", \"and\")" });
            items.Add(new ReferenceItem { Signature = "Location.LongDescription",           Summary = "Full description of the current location (read)",        InsertText = "Location.LongDescription" });
            items.Add(new ReferenceItem { Signature = "Location.ShortDescription",          Summary = "Brief description of the current location (read)",      InsertText = "Location.ShortDescription" });
            items.Add(new ReferenceItem { Signature = "Location.VisitCount",                Summary = "Number of times the player has entered this location", InsertText = "Location.VisitCount" });
            // The summary states 0 as the value when there is no previous location. The editor
            // only displays this text and does not check it.
            items.Add(new ReferenceItem { Signature = "Location.PreviousID",                Summary = "Id of the location the player just came from (0 = none). Use with Player.Move to retreat", InsertText = "Location.PreviousID" });
            items.Add(new ReferenceItem { Signature = "Location.ExitsCount",                Summary = "Number of enabled exits from the current location", InsertText = "Location.ExitsCount" });
            items.Add(new ReferenceItem { Signature = "Location.NPCCount",                  Summary = "Number of enabled NPCs in the current location",   InsertText = "Location.NPCCount" });
            items.Add(new ReferenceItem { Signature = "foreach link in Links",    Summary = "Loop over enabled exits from the current location",                                              InsertText = "foreach link in Links\n\nnext" });
            items.Add(new ReferenceItem { Signature = "link.Direction",           Summary = "The exit direction (e.g. North) — use inside foreach link in Links",                           InsertText = "link.Direction" });
            items.Add(new ReferenceItem { Signature = "link.ExitDescription",      Summary = "The exit's room description (e.g. a shimmering lake)",                                         InsertText = "link.ExitDescription" });
            items.Add(new ReferenceItem { Signature = "link.IsEnabled",            Summary = "Whether this exit is currently accessible",                                                     InsertText = "link.IsEnabled" });
            items.Add(new ReferenceItem { Signature = "item.IsVisible",            Summary = "Whether this item is listed in the Playing Script",                                             InsertText = "item.IsVisible" });
            items.Add(new ReferenceItem { Signature = "item.ShortDesc",            Summary = "Item's short description — use inside foreach item in Items",                                  InsertText = "item.ShortDesc" });
            items.Add(new ReferenceItem { Signature = "npc.ShortDescription  (loop var)", Summary = "NPC's short description — use inside foreach npc in NPCs",                                       InsertText = "npc.ShortDescription" });
            items.Add(new ReferenceItem { Signature = "OutputText(\"\")  (blank line)", Summary = "Empty OutputText() outputs a blank line — useful for spacing",                                     InsertText = "OutputText(\"\")" });
            // The C# literal "\\\"" is the two characters backslash and quote, so inserting this
            // entry writes an escaped quote into the script. The summary's doubled backslashes
            // likewise show as single ones in the list.
            items.Add(new ReferenceItem { Signature = "Escape sequences in strings", Summary = "\\\" = quote  \\n = newline  \\t = tab  \\\\ = backslash",  InsertText = "\\\"" });
            items.Add(new ReferenceItem { Signature = "Output.Text(\"text\")",    Summary = "Alias for OutputText() — outputs a line to the player",                                          InsertText = "Output.Text(\"\")" });
            items.Add(new ReferenceItem { Signature = "next",                     Summary = "Closes a foreach or repeat loop (alias for endforeach/endrepeat)",                             InsertText = "next" });
            // A multi-line insert: a function header, a blank line, an indented return and the
            // closing endfunction, all sent through InsertAtCaret's profile conversion like any
            // other insert.
            items.Add(new ReferenceItem { Signature = "function.Name(param1, param2)", Summary = "Define a reusable function with parameters and a return value",                                       InsertText = "function.Name()\n\n    return \nendfunction" });
            items.Add(new ReferenceItem { Signature = "endfunction",              Summary = "Closes a function definition block",                                                          InsertText = "endfunction" });
            items.Add(new ReferenceItem { Signature = "return value",             Summary = "Exit a function and return a value to the caller",                                             InsertText = "return " });
            items.Add(new ReferenceItem { Signature = "let x = function.Name(args)", Summary = "Call a function and capture its return value",                                                   InsertText = "let x = function.Name()" });
            items.Add(new ReferenceItem { Signature = "Item(\"name\").Exists",    Summary = "True if player is carrying this item",                                                          InsertText = "Item(\"\").Exists" });
            items.Add(new ReferenceItem { Signature = "Item(\"name\").Variable(\"n\")", Summary = "Get or set a variable on an item",                                                            InsertText = "Item(\"\").Variable(\"\")" });
            items.Add(new ReferenceItem { Signature = "Item.Duplicate(\"name\")", Summary = "Deep-copy an item with a new ID",                                                                       InsertText = "Item.Duplicate(\"\")" });
            items.Add(new ReferenceItem { Signature = "NPC(\"name\").Move(id,...)", Summary = "Move NPC to a location (random if multiple given)",                                                   InsertText = "NPC(\"\").Move()" });
            items.Add(new ReferenceItem { Signature = "NPC(\"name\").LocationId",  Summary = "Get or set an NPC's current location",                                                          InsertText = "NPC(\"\").LocationId" });
            items.Add(new ReferenceItem { Signature = "NPC(\"name\").Variable(\"n\")",Summary = "Get or set an NPC variable",                                                                   InsertText = "NPC(\"\").Variable(\"\")" });
            items.Add(new ReferenceItem { Signature = "NPC(\"name\").ItemDrop(\"item\")",Summary = "Drop item from NPC inventory to current location",                                           InsertText = "NPC(\"\").ItemDrop(\"\")" });
            items.Add(new ReferenceItem { Signature = "NPC(\"name\").ShortDesc = \"t\"", Summary = "Set NPC's runtime short description",                                                          InsertText = "NPC(\"\").ShortDesc = \"\"" });
            items.Add(new ReferenceItem { Signature = "NPC(\"name\").Desc = \"text\"", Summary = "Set NPC's runtime long description",                                                            InsertText = "NPC(\"\").Desc = \"\"" });
            items.Add(new ReferenceItem { Signature = "NPC(\"name\").Enabled = true",  Summary = "Show or hide the NPC",                                                                            InsertText = "NPC(\"\").Enabled = false" });
            items.Add(new ReferenceItem { Signature = "NPC(\"name\").Name = \"text\"", Summary = "Change the NPC's name at runtime",                                                                    InsertText = "NPC(\"\").Name = \"\"" });
            items.Add(new ReferenceItem { Signature = "Global.Variable(\"name\")", Summary = "Get or set a global variable",                                                                          InsertText = "Global.Variable(\"\")" });
            // The signature itself contains newlines, so this row shows over several lines in the
            // reference list. The filter still matches it on words such as "COND" or "endif".
            items.Add(new ReferenceItem { Signature = "if COND then\n  ...\nendif", Summary = "Conditional block", InsertText = "if  then\n\nendif" });
            items.Add(new ReferenceItem { Signature = "if COND then\n  ...\nelse\n  ...\nendif", Summary = "Conditional with else branch", InsertText = "if  then\n\nelse\n\nendif" });
            items.Add(new ReferenceItem { Signature = "Image.Show(\"alias\"[, \"color\"])",  Summary = "Display an image; optional border colour (X11/W3C name or \"transparent\")", InsertText = "Image.Show(\"\")" });
            items.Add(new ReferenceItem { Signature = "Image.Hide()",                  Summary = "Clear the image panel",                                          InsertText = "Image.Hide()" });
            items.Add(new ReferenceItem { Signature = "Player.GiveItem(id|\"name\")", Summary = "Add item to player inventory",                                                                InsertText = "Player.GiveItem(\"\")" });
            items.Add(new ReferenceItem { Signature = "Player.TakeItem(id|\"name\")", Summary = "Remove item from player inventory",                                                             InsertText = "Player.TakeItem(\"\")" });
            items.Add(new ReferenceItem { Signature = "Player.DropItem(id|\"name\")", Summary = "Move item from player to current location",                                                   InsertText = "Player.DropItem(\"\")" });
            // The Default... entries only describe the runtime behaviour in their summaries.
            // Nothing in this editor checks that they are used in the trigger their summary names.
            items.Add(new ReferenceItem { Signature = "DefaultPickUp()", Summary = "OnPickUp only: do the standard pick-up (item to inventory) and print the standard line. Without it the item is NOT picked up", InsertText = "DefaultPickUp()" });
            items.Add(new ReferenceItem { Signature = "DefaultDrop()", Summary = "OnDrop only: do the standard drop and print the standard line. Without it the item is NOT dropped", InsertText = "DefaultDrop()" });
            items.Add(new ReferenceItem { Signature = "DefaultWear()", Summary = "OnWear only: do the standard wear and print the standard line. Without it the item is NOT worn", InsertText = "DefaultWear()" });
            items.Add(new ReferenceItem { Signature = "DefaultRemove()", Summary = "OnRemove only: do the standard take-off and print the standard line. Without it the item stays worn", InsertText = "DefaultRemove()" });
            items.Add(new ReferenceItem { Signature = "DefaultGive()", Summary = "NPC OnGive only: hand the item to the NPC and print the standard line. Without it the NPC does NOT receive the item", InsertText = "DefaultGive()" });
            items.Add(new ReferenceItem { Signature = "DefaultPutIn()", Summary = "Container OnPutIn only: put the item in and print the standard line. Without it the item is NOT put in", InsertText = "DefaultPutIn()" });
            items.Add(new ReferenceItem { Signature = "Player.TakeAll()",                  Summary = "Pick up every takeable item here (no OnPickUp scripts run); returns the count",     InsertText = "Player.TakeAll()" });
            items.Add(new ReferenceItem { Signature = "Player.DropAll()",                  Summary = "Drop everything carried here (no OnDrop hooks); returns the count",               InsertText = "Player.DropAll()" });
            items.Add(new ReferenceItem { Signature = "Player.Move(locationId)",            Summary = "Move player with full exit/enter scripts and description",                            InsertText = "Player.Move()" });
            items.Add(new ReferenceItem { Signature = "Player.GoTo(locationId)",            Summary = "Teleport player silently (no scripts or description)",                                InsertText = "Player.GoTo()" });
            items.Add(new ReferenceItem { Signature = "Player.HasVisited(locationId)",      Summary = "True if player has been to location",                                                 InsertText = "Player.HasVisited()" });
            items.Add(new ReferenceItem { Signature = "Player.CarryWeight",                 Summary = "Total weight of carried items",                                                       InsertText = "Player.CarryWeight" });
            items.Add(new ReferenceItem { Signature = "Player.CarrySize",                   Summary = "Total size of carried items",                                                         InsertText = "Player.CarrySize" });
            items.Add(new ReferenceItem { Signature = "Player.Name",                        Summary = "Player's name (read/write)",                                                          InsertText = "Player.Name" });
            // The insert ends with "= " so the caret lands ready for the value after the inserted
            // text.
            items.Add(new ReferenceItem { Signature = "Player.Score(\"key\") = value",      Summary = "Set a named score entry — repeating never double-counts",                              InsertText = "Player.Score(\"\") = " });
            items.Add(new ReferenceItem { Signature = "Player.Score(\"key\")",              Summary = "Read a named score entry (0 if not yet set)",                                         InsertText = "Player.Score(\"\")" });
            items.Add(new ReferenceItem { Signature = "Player.Score.Total",                 Summary = "Sum of all named score entries",                                                       InsertText = "Player.Score.Total" });
            items.Add(new ReferenceItem { Signature = "Player.Score.Reset",                 Summary = "Clear all named score entries",                                                         InsertText = "Player.Score.Reset" });
            items.Add(new ReferenceItem { Signature = "Player.TurnCount",                   Summary = "Number of turns elapsed",                                                             InsertText = "Player.TurnCount" });
            items.Add(new ReferenceItem { Signature = "Location(id).Variable(\"x\")",       Summary = "Read/write a specific location's variable",                                          InsertText = "Location().Variable(\"\")" });
            items.Add(new ReferenceItem { Signature = "Location(id).Name",                  Summary = "Name of a specific location",                                                        InsertText = "Location().Name" });
            items.Add(new ReferenceItem { Signature = "Location.HasItem(\"name\")",         Summary = "Is item present in current location",                                                InsertText = "Location.HasItem(\"\")" });
            items.Add(new ReferenceItem { Signature = "Location.AddItem(\"name\")",         Summary = "Place item into current location",                                                   InsertText = "Location.AddItem(\"\")" });
            items.Add(new ReferenceItem { Signature = "Location.RemoveItem(\"name\")",      Summary = "Remove item from current location",                                                  InsertText = "Location.RemoveItem(\"\")" });
            items.Add(new ReferenceItem { Signature = "Location.HasNPC(\"name\")",          Summary = "Is NPC in current location",                                                         InsertText = "Location.HasNPC(\"\")" });
            items.Add(new ReferenceItem { Signature = "Location.ItemCount",                 Summary = "Number of items in current location",                                                InsertText = "Location.ItemCount" });
            items.Add(new ReferenceItem { Signature = "Location.VisibleItemCount",          Summary = "Number of visible items in current location",                                        InsertText = "Location.VisibleItemCount" });
            items.Add(new ReferenceItem { Signature = "Location.VisibleNPCCount",           Summary = "Number of NPCs the player can see here",                                             InsertText = "Location.VisibleNPCCount" });
            items.Add(new ReferenceItem { Signature = "Location.VisibleItemsText",          Summary = "Visible items as a spoken list: a key, a lamp and a rope",                           InsertText = "Location.VisibleItemsText" });
            items.Add(new ReferenceItem { Signature = "Location.VisibleNPCsText",           Summary = "Visible NPCs as a spoken list",                                                      InsertText = "Location.VisibleNPCsText" });
            items.Add(new ReferenceItem { Signature = "Location.ExitsText",                 Summary = "Exits as a spoken list",                                                             InsertText = "Location.ExitsText" });
            items.Add(new ReferenceItem { Signature = "Location.LookItems()",               Summary = "Print the items part of LOOK (heading + indented lines)",                            InsertText = "Location.LookItems()" });
            items.Add(new ReferenceItem { Signature = "Location.LookNPCs()",                Summary = "Print the NPCs part of LOOK (one line each)",                                        InsertText = "Location.LookNPCs()" });
            items.Add(new ReferenceItem { Signature = "Location.LookExits()",               Summary = "Print the exits part of LOOK (heading + indented lines)",                            InsertText = "Location.LookExits()" });
            items.Add(new ReferenceItem { Signature = "Player.CarriedItemsText",            Summary = "Carried items as a spoken list",                                                     InsertText = "Player.CarriedItemsText" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").ContentsText",            Summary = "Visible contents of a container as a spoken list",                                    InsertText = "Item(\"\").ContentsText" });
            items.Add(new ReferenceItem { Signature = "<var>.Index",              Summary = "Position in the foreach loop, starting at 1",                                                  InsertText = ".Index" });
            items.Add(new ReferenceItem { Signature = "<var>.IsFirst / .IsLast",  Summary = "True for the first / last item in the foreach loop",                                          InsertText = ".IsLast" });
            items.Add(new ReferenceItem { Signature = "VisibleItems",             Summary = "foreach: visible items here (open containers included)",                                       InsertText = "VisibleItems" });
            items.Add(new ReferenceItem { Signature = "VisibleNPCs",              Summary = "foreach: visible, enabled NPCs here",                                                         InsertText = "VisibleNPCs" });
            items.Add(new ReferenceItem { Signature = "AllItems",                 Summary = "foreach: every item in the adventure",                                                        InsertText = "AllItems" });
            items.Add(new ReferenceItem { Signature = "AllNPCs",                  Summary = "foreach: every NPC in the adventure",                                                         InsertText = "AllNPCs" });
            // The insert starts with a dot because it is meant to follow a loop variable the
            // author has already typed.
            items.Add(new ReferenceItem { Signature = "<var>.LocationId",         Summary = "Loop item/NPC's owning location id (-1 if carried)",                                           InsertText = ".LocationId" });
            items.Add(new ReferenceItem { Signature = "Location.Visited",           Summary = "Has player been here before",                                                        InsertText = "Location.Visited" });
            items.Add(new ReferenceItem { Signature = "Location.HasExit(\"dir\")",  Summary = "Is a direction currently accessible",                                                InsertText = "Location.HasExit(\"\")" });
            items.Add(new ReferenceItem { Signature = "Location.ExitEnabled(\"dir\", bool)",Summary = "Open or close an exit dynamically",                                            InsertText = "Location.ExitEnabled(\"\", true)" });
            items.Add(new ReferenceItem { Signature = "Location.LongDescription",           Summary = "Override the long description at runtime (aliases: .Description, .Desc)",InsertText = "Location.LongDescription" });
            items.Add(new ReferenceItem { Signature = "Location.ShortDescription",          Summary = "Override the short description at runtime (aliases: .Short, .ShortDesc)",InsertText = "Location.ShortDescription" });
            items.Add(new ReferenceItem { Signature = "Location.FurnitureCount",            Summary = "Number of furniture items in current location",                     InsertText = "Location.FurnitureCount" });
            items.Add(new ReferenceItem { Signature = "Location.Furniture(\"name\").Exists",Summary = "Does a furniture item with this name/alias exist",                 InsertText = "Location.Furniture(\"\").Exists" });
            items.Add(new ReferenceItem { Signature = "Location.Furniture(\"name\").Description",Summary = "Get or set a furniture item's examine text",             InsertText = "Location.Furniture(\"\").Description" });
            items.Add(new ReferenceItem { Signature = "Location.Furniture(\"name\").Alias", Summary = "Get or set a furniture item's aliases (comma-separated)",          InsertText = "Location.Furniture(\"\").Alias" });
            items.Add(new ReferenceItem { Signature = "Location.AddFurniture(\"name\", \"desc\")", Summary = "Create (or update) a furniture item — optional 3rd arg for aliases", InsertText = "Location.AddFurniture(\"\", \"\")" });
            items.Add(new ReferenceItem { Signature = "Location.RemoveFurniture(\"name\")", Summary = "Remove a furniture item from the current location",            InsertText = "Location.RemoveFurniture(\"\")" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").Name",          Summary = "Get item's name",                        InsertText = "Item(\"\").Name" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").Weight",        Summary = "Get item's weight",                      InsertText = "Item(\"\").Weight" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").Size",          Summary = "Get item's size",                        InsertText = "Item(\"\").Size" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").IsPickable",    Summary = "Get/set whether item can be picked up",  InsertText = "Item(\"\").IsPickable" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").IsWearable",    Summary = "Get/set whether the player can WEAR the item", InsertText = "Item(\"\").IsWearable" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").IsWorn",        Summary = "Get/set whether the player is wearing it (only while carried)", InsertText = "Item(\"\").IsWorn" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").IsInLocation",  Summary = "Is item in current location (not carried)",InsertText = "Item(\"\").IsInLocation" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").IsCarried",     Summary = "Is item carried by player",              InsertText = "Item(\"\").IsCarried" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").Give(Player|NPC)", Summary = "Transfer item to player or NPC",         InsertText = "Item(\"\").Give(Player)" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").Drop()",        Summary = "Move item to current location floor",    InsertText = "Item(\"\").Drop()" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").MoveTo(locId)", Summary = "Teleport item to a specific location",   InsertText = "Item(\"\").MoveTo()" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").Destroy()",     Summary = "Remove item from game entirely",         InsertText = "Item(\"\").Destroy()" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").Contents.HasItem(\"y\")",    Summary = "Does container hold this item",          InsertText = "Item(\"\").Contents.HasItem(\"\")" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").Contents.AddItem(\"y\")",    Summary = "Put item inside container",              InsertText = "Item(\"\").Contents.AddItem(\"\")" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").Contents.RemoveItem(\"y\")", Summary = "Take item out of container",           InsertText = "Item(\"\").Contents.RemoveItem(\"\")" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").IsOpen",        Summary = "For containers — whether the container is currently open", InsertText = "Item(\"\").IsOpen" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").IsVisible",     Summary = "Whether the item is visible to the player",                  InsertText = "Item(\"\").IsVisible" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").ShortDescription", Summary = "Item's short description / first line (alias: .ShortDesc)", InsertText = "Item(\"\").ShortDescription" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").Description",   Summary = "Item's full description (alias: .Desc, .LongDesc)",          InsertText = "Item(\"\").Description" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").Contents.Count",Summary = "How many items are inside this container",            InsertText = "Item(\"\").Contents.Count" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").LastSeenLocation", Summary = "Name of the location the player last saw this item",        InsertText = "Item(\"\").LastSeenLocation" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").LastSeenLocationId", Summary = "Id of that location, -1 if never seen (get/set)",          InsertText = "Item(\"\").LastSeenLocationId" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").LastSeenTurn",   Summary = "Turn the player last saw this item (get/set)",                InsertText = "Item(\"\").LastSeenTurn" });
            items.Add(new ReferenceItem { Signature = "Item(\"x\").HasBeenSeen",    Summary = "True once the player has seen or carried this item",           InsertText = "Item(\"\").HasBeenSeen" });
            items.Add(new ReferenceItem { Signature = "NPC(\"x\").IsHere",          Summary = "Is NPC in the current location",        InsertText = "NPC(\"\").IsHere" });
            items.Add(new ReferenceItem { Signature = "NPC(\"x\").HasItem(\"name\")",Summary = "Does NPC carry this item",                InsertText = "NPC(\"\").HasItem(\"\")" });
            items.Add(new ReferenceItem { Signature = "NPC(\"x\").GiveItem(\"name\")",Summary = "Give item to NPC",                       InsertText = "NPC(\"\").GiveItem(\"\")" });
            items.Add(new ReferenceItem { Signature = "NPC(\"x\").TakeItem(\"name\")",Summary = "Take item from NPC",                     InsertText = "NPC(\"\").TakeItem(\"\")" });
            items.Add(new ReferenceItem { Signature = "NPC(\"x\").Say(\"text\")",    Summary = "Output text as NPC speech",              InsertText = "NPC(\"\").Say(\"\")" });
            items.Add(new ReferenceItem { Signature = "NPC(\"x\").IsVisible",       Summary = "Whether the NPC can be seen/targeted (read/write)",InsertText = "NPC(\"\").IsVisible" });
            items.Add(new ReferenceItem { Signature = "NPC(\"x\").IsAlive",         Summary = "Alive/dead state (read/write)",           InsertText = "NPC(\"\").IsAlive" });
            items.Add(new ReferenceItem { Signature = "NPC(\"x\").FollowPlayer(bool)",Summary = "Make NPC shadow the player",             InsertText = "NPC(\"\").FollowPlayer(true)" });
            items.Add(new ReferenceItem { Signature = "NPC(\"x\").IsEnabled",       Summary = "Whether NPC is active and visible — set false to hide (alias: .Enabled)", InsertText = "NPC(\"\").IsEnabled" });
            items.Add(new ReferenceItem { Signature = "NPC(\"x\").Description",     Summary = "Long (examine) description (aliases: .Desc, .LongDesc)", InsertText = "NPC(\"\").Description" });
            items.Add(new ReferenceItem { Signature = "NPC(\"x\").Whereabouts",     Summary = "Where the player believes this NPC went (get/set)", InsertText = "NPC(\"\").Whereabouts" });
            items.Add(new ReferenceItem { Signature = "NPC(\"x\").LastSeenLocation", Summary = "Name of the location the player last saw this NPC",      InsertText = "NPC(\"\").LastSeenLocation" });
            items.Add(new ReferenceItem { Signature = "NPC(\"x\").LastSeenLocationId", Summary = "Id of that location, -1 if never seen (get/set)",        InsertText = "NPC(\"\").LastSeenLocationId" });
            items.Add(new ReferenceItem { Signature = "NPC(\"x\").LastSeenTurn",    Summary = "Turn the player last saw this NPC (get/set)",               InsertText = "NPC(\"\").LastSeenTurn" });
            items.Add(new ReferenceItem { Signature = "NPC(\"x\").HasBeenMet",      Summary = "True once the player has seen this NPC",                    InsertText = "NPC(\"\").HasBeenMet" });
            // From here the Audio entries insert "Audio()" with no quotes inside, unlike the
            // earlier Audio("alias") entries. The author types the alias, quoted or not, between
            // the parentheses.
            items.Add(new ReferenceItem { Signature = "Audio(alias).Play",         Summary = "Play the sound once at base volume",                          InsertText = "Audio().Play" });
            items.Add(new ReferenceItem { Signature = "Audio(alias).PlayLoop",     Summary = "Loop the sound continuously",                                 InsertText = "Audio().PlayLoop" });
            items.Add(new ReferenceItem { Signature = "Audio(alias).PlayLoop(ms)", Summary = "Loop with a gap of ms milliseconds between loops",           InsertText = "Audio().PlayLoop()" });
            items.Add(new ReferenceItem { Signature = "Audio(alias).Stop",         Summary = "Stop this sound",                                             InsertText = "Audio().Stop" });
            items.Add(new ReferenceItem { Signature = "Audio(alias).Pause",        Summary = "Pause (holds position for Resume)",                           InsertText = "Audio().Pause" });
            items.Add(new ReferenceItem { Signature = "Audio(alias).Resume",       Summary = "Resume from paused position",                                 InsertText = "Audio().Resume" });
            items.Add(new ReferenceItem { Signature = "Audio(alias).Increase(pct%)", Summary = "Louder immediately — % above base volume",               InsertText = "Audio().Increase()" });
            items.Add(new ReferenceItem { Signature = "Audio(alias).Increase(pct%,ms)", Summary = "Ramp louder over ms milliseconds",                     InsertText = "Audio().Increase(, )" });
            items.Add(new ReferenceItem { Signature = "Audio(alias).Decrease(pct%)", Summary = "Quieter immediately — % below base volume",              InsertText = "Audio().Decrease()" });
            items.Add(new ReferenceItem { Signature = "Audio(alias).Decrease(pct%,ms)", Summary = "Ramp quieter over ms milliseconds",                   InsertText = "Audio().Decrease(, )" });
            items.Add(new ReferenceItem { Signature = "Audio(alias).Fade(ms)",     Summary = "Ramp to silence over ms milliseconds",                       InsertText = "Audio().Fade()" });
            items.Add(new ReferenceItem { Signature = "Audio(alias).Ramp(ms)",     Summary = "Ramp from silence to base over ms milliseconds",             InsertText = "Audio().Ramp()" });
            items.Add(new ReferenceItem { Signature = "Audio(alias).VolumeReset",  Summary = "Snap volume back to base level",                             InsertText = "Audio().VolumeReset" });
            items.Add(new ReferenceItem { Signature = "Audio(alias).VolumeReset(ms)", Summary = "Ramp volume back to base over ms milliseconds",           InsertText = "Audio().VolumeReset()" });
            items.Add(new ReferenceItem { Signature = "Audio(alias).IsPlaying",    Summary = "True if this sound is currently playing",                    InsertText = "Audio().IsPlaying" });
            items.Add(new ReferenceItem { Signature = "Audio(alias).Volume",       Summary = "Current volume as % of base (readable)",                     InsertText = "Audio().Volume" });
            items.Add(new ReferenceItem { Signature = "Audio.StopAll",             Summary = "Stop all sounds immediately",                                InsertText = "Audio.StopAll" });
            items.Add(new ReferenceItem { Signature = "Audio(alias).PlayWait",      Summary = "Play at registered volume and block speech until finished",             InsertText = "Audio(\"\").PlayWait" });
            items.Add(new ReferenceItem { Signature = "Audio(alias).PlayWait(vol%)",Summary = "Play at override volume and block speech until finished",             InsertText = "Audio(\"\").PlayWait(100)" });
            items.Add(new ReferenceItem { Signature = "Audio(alias).Wait",          Summary = "Block speech until alias finishes playing",                            InsertText = "Audio(\"\").Wait" });
            items.Add(new ReferenceItem { Signature = "Audio.Wait(milliseconds)",   Summary = "Block speech for N milliseconds",                                      InsertText = "Audio.Wait(500)" });
            items.Add(new ReferenceItem { Signature = "Layout.NewLine",            Summary = "New line character",                 InsertText = "Layout.NewLine" });
            items.Add(new ReferenceItem { Signature = "Layout.Tab",               Summary = "Tab character",                      InsertText = "Layout.Tab" });
            items.Add(new ReferenceItem { Signature = "Layout.Para",              Summary = "Paragraph break (double new line)",  InsertText = "Layout.Para" });
            items.Add(new ReferenceItem { Signature = "Layout.Line",              Summary = "Horizontal rule ────────────────",   InsertText = "Layout.Line" });
            items.Add(new ReferenceItem { Signature = "Layout.Line(width)",       Summary = "Horizontal rule of specified width", InsertText = "Layout.Line(40)" });
            items.Add(new ReferenceItem { Signature = "Layout.Quote",             Summary = "A literal double-quote character",   InsertText = "Layout.Quote" });
            items.Add(new ReferenceItem { Signature = "Layout.Space",             Summary = "Non-breaking space character",       InsertText = "Layout.Space" });
            items.Add(new ReferenceItem { Signature = "<NL>",                     Summary = "New line inside a string literal",   InsertText = "<NL>" });
            // One row covers two spellings; the insert uses only the first, "<TAB>".
            items.Add(new ReferenceItem { Signature = "<TAB>  or  <T>",           Summary = "Tab inside a string literal",        InsertText = "<TAB>" });
            items.Add(new ReferenceItem { Signature = "<PARA>",                   Summary = "Paragraph break inside a string literal", InsertText = "<PARA>" });
            items.Add(new ReferenceItem { Signature = "<HR>",                     Summary = "Horizontal rule inside a string literal", InsertText = "<HR>" });
            items.Add(new ReferenceItem { Signature = "<Q>",                      Summary = "Double quote inside a string literal", InsertText = "<Q>" });
            items.Add(new ReferenceItem { Signature = "{Player.Name}",           Summary = "Inline interpolation — any expression with . or ()", InsertText = "{Player.Name}" });
            items.Add(new ReferenceItem { Signature = "Text.Bold(\"text\")",     Summary = "Wrap text in bold markup <B>...</B>", InsertText = "Text.Bold(\"\")" });
            items.Add(new ReferenceItem { Signature = "Text.Italic(\"text\")",   Summary = "Wrap text in italic markup <I>...</I>", InsertText = "Text.Italic(\"\")" });
            items.Add(new ReferenceItem { Signature = "Text.Upper(\"text\")",    Summary = "Convert text to UPPERCASE", InsertText = "Text.Upper(\"\")" });
            items.Add(new ReferenceItem { Signature = "Text.Lower(\"text\")",    Summary = "Convert text to lowercase", InsertText = "Text.Lower(\"\")" });
            items.Add(new ReferenceItem { Signature = "Text.Colour(\"text\", \"colour\")", Summary = "Wrap text in colour markup — red, green, blue etc.", InsertText = "Text.Colour(\"\", \"red\")" });
            items.Add(new ReferenceItem { Signature = "Text.Font(\"text\", \"size\")",     Summary = "Relative font size: Smaller / Small / Normal / Large / Larger", InsertText = "Text.Font(\"\", \"Normal\")" });
            items.Add(new ReferenceItem { Signature = "Text.Quote",               Summary = "A literal double-quote character (property form)", InsertText = "Text.Quote" });
            items.Add(new ReferenceItem { Signature = "Input.Action",             Summary = "Canonical action name: get, pray, examine",          InsertText = "Input.Action" });
            items.Add(new ReferenceItem { Signature = "Input.Verb",               Summary = "Exact verb the player typed",                        InsertText = "Input.Verb" });
            items.Add(new ReferenceItem { Signature = "Input.Noun",               Summary = "Noun word(s) the player typed",                      InsertText = "Input.Noun" });
            items.Add(new ReferenceItem { Signature = "Input.Target",             Summary = "Target word(s) the player typed",                    InsertText = "Input.Target" });
            items.Add(new ReferenceItem { Signature = "Input.Adjective",          Summary = "All qualifier words from player input",               InsertText = "Input.Adjective" });
            items.Add(new ReferenceItem { Signature = "Input.Raw",                Summary = "Complete unmodified player input",                    InsertText = "Input.Raw" });
            items.Add(new ReferenceItem { Signature = "Input.IsAmbiguous",        Summary = "True if the match was ambiguous",                     InsertText = "Input.IsAmbiguous" });
            items.Add(new ReferenceItem { Signature = "Input.NounItem.Exists",    Summary = "True if an item was matched as the noun",             InsertText = "Input.NounItem.Exists" });
            items.Add(new ReferenceItem { Signature = "Input.NounItem.Name",      Summary = "Name of the matched noun item",                       InsertText = "Input.NounItem.Name" });
            items.Add(new ReferenceItem { Signature = "Input.NounItem.IsHere",    Summary = "False when the command named an absent item", InsertText = "Input.NounItem.IsHere" });
            items.Add(new ReferenceItem { Signature = "Input.NounItem.IsPickable",Summary = "True if matched noun item is pickable",               InsertText = "Input.NounItem.IsPickable" });
            items.Add(new ReferenceItem { Signature = "Input.NounItem.IsWearable",Summary = "True if matched noun item can be worn",               InsertText = "Input.NounItem.IsWearable" });
            items.Add(new ReferenceItem { Signature = "Input.NounItem.IsWorn",    Summary = "True if the player is wearing the matched noun item", InsertText = "Input.NounItem.IsWorn" });
            items.Add(new ReferenceItem { Signature = "Input.TargetItem.Exists",  Summary = "True if an item was matched as the target",           InsertText = "Input.TargetItem.Exists" });
            items.Add(new ReferenceItem { Signature = "Input.TargetItem.Name",    Summary = "Name of the matched target item",                     InsertText = "Input.TargetItem.Name" });
            items.Add(new ReferenceItem { Signature = "Input.TargetNPC.Exists",   Summary = "True if an NPC was matched as the target",            InsertText = "Input.TargetNPC.Exists" });
            items.Add(new ReferenceItem { Signature = "Input.TargetNPC.Name",     Summary = "Name of the matched target NPC",                      InsertText = "Input.TargetNPC.Name" });
            items.Add(new ReferenceItem { Signature = "Input.TargetNPC.IsAlive",  Summary = "True if the matched target NPC is alive",             InsertText = "Input.TargetNPC.IsAlive" });
            items.Add(new ReferenceItem { Signature = "Input.TargetNPC.IsEnabled",Summary = "True if the matched target NPC is enabled",           InsertText = "Input.TargetNPC.IsEnabled" });
            items.Add(new ReferenceItem { Signature = "Input.TargetNPC.IsHere",   Summary = "False when the command named an absent NPC", InsertText = "Input.TargetNPC.IsHere" });
            items.Add(new ReferenceItem { Signature = "Input.NounItem.IsVisible", Summary = "True if the matched noun item is visible",            InsertText = "Input.NounItem.IsVisible" });
            items.Add(new ReferenceItem { Signature = "Input.HasAdjective(\"word\")",Summary = "True if qualifier word was in player input",      InsertText = "Input.HasAdjective(\"\")" });
            items.Add(new ReferenceItem { Signature = "Input.Continue",           Summary = "Fall through to next handler in chain (Layer 3)",    InsertText = "Input.Continue" });
            items.Add(new ReferenceItem { Signature = "Input.Redirect(\"action\")",Summary = "Re-process this turn as a different action",       InsertText = "Input.Redirect(\"\")" });
            items.Add(new ReferenceItem { Signature = "Input.Override(\"item\")", Summary = "Replace the matched noun with a named item",           InsertText = "Input.Override(\"\")" });
            items.Add(new ReferenceItem { Signature = "Game.Variable(\"name\")", Summary = "Read/write a global variable (alias for Global.Variable)", InsertText = "Game.Variable(\"\")" });
            items.Add(new ReferenceItem { Signature = "x += n",                  Summary = "Add n to variable x",        InsertText = " += " });
            items.Add(new ReferenceItem { Signature = "x -= n",                  Summary = "Subtract n from variable x", InsertText = " -= " });
            items.Add(new ReferenceItem { Signature = "x *= n",                  Summary = "Multiply variable x by n",   InsertText = " *= " });
            items.Add(new ReferenceItem { Signature = "x /= n",                  Summary = "Divide variable x by n",     InsertText = " /= " });
            items.Add(new ReferenceItem { Signature = "x Add n",                 Summary = "Natural language alias for +=",   InsertText = " Add " });
            items.Add(new ReferenceItem { Signature = "x Subtract n",            Summary = "Natural language alias for -=",   InsertText = " Subtract " });
            items.Add(new ReferenceItem { Signature = "x Multiply n",            Summary = "Natural language alias for *=",   InsertText = " Multiply " });
            items.Add(new ReferenceItem { Signature = "x Divide n",              Summary = "Natural language alias for /=",   InsertText = " Divide " });
            items.Add(new ReferenceItem { Signature = "round(val, dp)",           Summary = "Round to dp decimal places (default 0)", InsertText = "round(, 2)" });
            // The colours named in these summaries are descriptive text only. Actual highlighting
            // comes from the settings palette through HueOf, where a quoted value marks a string
            // variable, a digit a number and a boolean word a boolean.
            items.Add(new ReferenceItem { Signature = "LET name = \"text\"",    Summary = "String variable (shown in green)",         InsertText = "let  = \"\"" });
            items.Add(new ReferenceItem { Signature = "LET name = 0",          Summary = "Number variable (shown in peach)",               InsertText = "let  = 0" });
            items.Add(new ReferenceItem { Signature = "LET name = true",       Summary = "Boolean variable (shown in red)",          InsertText = "let  = true" });
            items.Add(new ReferenceItem { Signature = "Game.Ask(\"question\")",   Summary = "Prompt player for input; returns their answer as a string",  InsertText = "Game.Ask(\"\")" });
            items.Add(new ReferenceItem { Signature = "Game.NoTurn()",           Summary = "Make this command free: no turn passes (daemons, timers and NPCs don't tick, the turn counter doesn't advance)", InsertText = "Game.NoTurn()" });
            items.Add(new ReferenceItem { Signature = "Game.RunCommand(\"look\")", Summary = "Run a read-only command (look, examine, inventory…) as if the player typed it and show its output. Free: no turn passes. Inside a 'look' override it runs the built-in look.", InsertText = "Game.RunCommand(\"look\")" });
            items.Add(new ReferenceItem { Signature = "OnGameStart  (trigger)",   Summary = "Script runs once when the game begins — use for intro and Player.Name = Game.Ask()", InsertText = "OnGameStart" });
            items.Add(new ReferenceItem { Signature = "OnGameEnd  (trigger)",     Summary = "Script runs when game ends (win/lose/quit) — use for final score display", InsertText = "OnGameEnd" });
            items.Add(new ReferenceItem { Signature = "gosub \"ScriptName\"",    Summary = "Call another script by name (local first, then global)",      InsertText = "gosub \"\"" });
            items.Add(new ReferenceItem { Signature = "call \"ScriptName\"",     Summary = "Run a named script — recommended form (aliases: run, gosub)", InsertText = "call \"\"" });
            items.Add(new ReferenceItem { Signature = "run \"ScriptName\"",      Summary = "Alias for call — run a named script",                         InsertText = "run \"\"" });
            items.Add(new ReferenceItem { Signature = "RunScript(\"ScriptName\")",Summary = "Function-call form — useful in inline pattern scripts",InsertText = "RunScript(\"\")" });
            items.Add(new ReferenceItem { Signature = "repeat n times",             Summary = "Run block exactly n times (n can be a variable)",  InsertText = "repeat \n\nendrepeat" });
            items.Add(new ReferenceItem { Signature = "endrepeat",                  Summary = "Closes a repeat block (alias: next)",            InsertText = "endrepeat" });
            items.Add(new ReferenceItem { Signature = "elseif COND then",           Summary = "Chain a second condition after an if without nesting", InsertText = "elseif  then" });
            // The signature is split over two source lines only for width. The insert is just the
            // "sort by " clause, so it is meant to be added to an existing foreach line.
            items.Add(new ReferenceItem { Signature = "foreach x in Collection sort by expr [ascending|descending]",
                                                                                   Summary = "Iterate a collection in sorted order; x.SortKey exposes the current sort value", InsertText = "sort by " });
            items.Add(new ReferenceItem { Signature = "ascending / descending",     Summary = "Sort direction for a sort by clause (default ascending)", InsertText = "descending" });
            items.Add(new ReferenceItem { Signature = "<var>.SortKey",             Summary = "Current loop item's sort value (only set when sort by was used)", InsertText = ".SortKey" });
            items.Add(new ReferenceItem { Signature = "BreakLoop",                 Summary = "Exit the current loop only — the script continues after it (aliases: StopLoop, ExitLoop). Contrast with exit/stop, which end the whole script", InsertText = "BreakLoop" });
            items.Add(new ReferenceItem { Signature = "chance(n)",                  Summary = "True with n% probability (e.g. chance(30) = 30% chance)", InsertText = "chance()" });
            items.Add(new ReferenceItem { Signature = "DiceRoll(\"NdM\")",         Summary = "Roll dice using standard notation, e.g. DiceRoll(\"2D6+3\") or DiceRoll(\"2D6+1D4+3\")", InsertText = "DiceRoll(\"\")" });
            items.Add(new ReferenceItem { Signature = "min(a, b)",                  Summary = "Return the smaller of two values",         InsertText = "min(, )" });
            items.Add(new ReferenceItem { Signature = "max(a, b)",                  Summary = "Return the larger of two values",          InsertText = "max(, )" });
            items.Add(new ReferenceItem { Signature = "abs(x)",                     Summary = "Absolute value (removes sign)",            InsertText = "abs()" });
            items.Add(new ReferenceItem { Signature = "floor(x)",                   Summary = "Round down to nearest integer",            InsertText = "floor()" });
            items.Add(new ReferenceItem { Signature = "ceil(x)",                    Summary = "Round up to nearest integer",              InsertText = "ceil()" });
            items.Add(new ReferenceItem { Signature = "clamp(x, lo, hi)",           Summary = "Keep x within the range lo..hi",           InsertText = "clamp(, , )" });
            items.Add(new ReferenceItem { Signature = "sqrt(x)",                    Summary = "Square root",                              InsertText = "sqrt()" });
            items.Add(new ReferenceItem { Signature = "upper(s)",                   Summary = "Convert string to UPPERCASE",              InsertText = "upper(\"\")" });
            items.Add(new ReferenceItem { Signature = "lower(s)",                   Summary = "Convert string to lowercase",              InsertText = "lower(\"\")" });
            items.Add(new ReferenceItem { Signature = "proper(s)",                  Summary = "Sentence case: capitalises first letter and after each .", InsertText = "proper(\"\")" });
            items.Add(new ReferenceItem { Signature = "length(s)",                  Summary = "Number of characters in a string",         InsertText = "length(\"\")" });
            items.Add(new ReferenceItem { Signature = "trim(s)",                    Summary = "Remove leading and trailing whitespace",   InsertText = "trim(\"\")" });
            items.Add(new ReferenceItem { Signature = "contains(s, sub)",           Summary = "True if s contains sub (case-sensitive)",  InsertText = "contains(\"\", \"\")" });
            items.Add(new ReferenceItem { Signature = "startswith(s, prefix)",      Summary = "True if s begins with prefix",             InsertText = "startswith(\"\", \"\")" });
            items.Add(new ReferenceItem { Signature = "endswith(s, suffix)",        Summary = "True if s ends with suffix",               InsertText = "endswith(\"\", \"\")" });
            items.Add(new ReferenceItem { Signature = "replace(s, old, new)",       Summary = "Replace all occurrences of old with new",  InsertText = "replace(\"\", \"\", \"\")" });
            items.Add(new ReferenceItem { Signature = "substring(s, start, len)",  Summary = "Extract part of a string (0-based start)", InsertText = "substring(\"\", 0, 5)" });
            items.Add(new ReferenceItem { Signature = "str(x)",                     Summary = "Convert any value to a string",            InsertText = "str()" });
            items.Add(new ReferenceItem { Signature = "num(s)",                     Summary = "Convert a string to a number",             InsertText = "num(\"\")" });
            items.Add(new ReferenceItem { Signature = "int(x)",                     Summary = "Convert a value to an integer (truncates)",InsertText = "int()" });
            items.Add(new ReferenceItem { Signature = "Player.HasAll(\"a\", \"b\",...)",Summary = "True if player carries ALL listed items",  InsertText = "Player.HasAll(\"\", \"\")" });
            items.Add(new ReferenceItem { Signature = "Player.HasAny(\"a\", \"b\",...)",Summary = "True if player carries ANY of the listed items",InsertText = "Player.HasAny(\"\", \"\")" });
            items.Add(new ReferenceItem { Signature = "Match.Group(\"name\")",      Summary = "Get captured group value from current pattern match",          InsertText = "Match.Group(\"\")" });
            items.Add(new ReferenceItem { Signature = "Match.HasGroup(\"name\")",   Summary = "True if the named group was captured in this match",           InsertText = "Match.HasGroup(\"\")" });
            items.Add(new ReferenceItem { Signature = "item.Id",                  Summary = "Item ID — use inside foreach item in Items/CarriedItems",     InsertText = "item.Id" });
            items.Add(new ReferenceItem { Signature = "item.Description",         Summary = "Full description — foreach item in Items",                    InsertText = "item.Description" });
            items.Add(new ReferenceItem { Signature = "item.IsCarried",           Summary = "Player is carrying this item — foreach item in Items",        InsertText = "item.IsCarried" });
            items.Add(new ReferenceItem { Signature = "item.IsInLocation",        Summary = "On the floor here — foreach item in Items",                   InsertText = "item.IsInLocation" });
            items.Add(new ReferenceItem { Signature = "link.Description",         Summary = "Navigation alias (e.g. lake) — foreach link in Links",        InsertText = "link.Description" });
            items.Add(new ReferenceItem { Signature = "npc.Id",                    Summary = "NPC ID — foreach npc in NPCs",                                InsertText = "npc.Id" });
            items.Add(new ReferenceItem { Signature = "npc.IsEnabled",            Summary = "Visible to player — foreach npc in NPCs",                     InsertText = "npc.IsEnabled" });
            items.Add(new ReferenceItem { Signature = "npc.IsHere",               Summary = "In current location — foreach npc in NPCs",                  InsertText = "npc.IsHere" });
            items.Add(new ReferenceItem { Signature = "npc.LocationId",           Summary = "Current location ID — foreach npc in NPCs",                   InsertText = "npc.LocationId" });
            items.Add(new ReferenceItem { Signature = "npc.Description",          Summary = "Full description — foreach npc in NPCs",                      InsertText = "npc.Description" });
            items.Add(new ReferenceItem { Signature = "location.Id",               Summary = "Location ID — foreach location in Locations", InsertText = "location.Id" });
            items.Add(new ReferenceItem { Signature = "location.Name",             Summary = "Location name — foreach location in Locations", InsertText = "location.Name" });
            items.Add(new ReferenceItem { Signature = "location.Visited",          Summary = "Has player been here — foreach location in Locations", InsertText = "location.Visited" });
            // The insert uses "Global.Ask", while the pool lists the same prompt as Game.Ask. Both
            // rows are searchable and insert their own text.
            items.Add(new ReferenceItem { Signature = "Global.Ask(\"question\")",  Summary = "Prompt the player for input; the script pauses until they answer (use in OnGameStart)", InsertText = "Global.Ask(\"\")" });
            items.Add(new ReferenceItem { Signature = "Input.NounItem.IsPickable", Summary = "IsPickable of the matched noun item", InsertText = "Input.NounItem.IsPickable" });
            items.Add(new ReferenceItem { Signature = "Input.NounItem.IsWearable", Summary = "IsWearable of the matched noun item", InsertText = "Input.NounItem.IsWearable" });
            items.Add(new ReferenceItem { Signature = "Input.NounItem.IsWorn",    Summary = "True if the player is wearing the matched noun item", InsertText = "Input.NounItem.IsWorn" });
            items.Add(new ReferenceItem { Signature = "Input.TargetItem.IsPickable",Summary = "IsPickable of the matched target item",   InsertText = "Input.TargetItem.IsPickable" });
            items.Add(new ReferenceItem { Signature = "Input.TargetItem.IsVisible",Summary = "IsVisible of the matched target item",     InsertText = "Input.TargetItem.IsVisible" });
            items.Add(new ReferenceItem { Signature = "Item.Create(name, short, long, pickable)", Summary = "Create a new item; returns its (de-duplicated) name. Place it with Location.AddItem / Player.GiveItem", InsertText = "Item.Create(\"\", \"\", \"\", true)" });
            items.Add(new ReferenceItem { Signature = "NPC.Create(name, short, long, locationId)", Summary = "Create a new NPC at a location; returns its (de-duplicated) name", InsertText = "NPC.Create(\"\", \"\", \"\", 1)" });
            items.Add(new ReferenceItem { Signature = "Location.VisibleNPCCount", Summary = "Number of NPCs the player can see here (enabled + visible)", InsertText = "Location.VisibleNPCCount" });
            items.Add(new ReferenceItem { Signature = "Location.VisitAbsolute",   Summary = "Permanent number of entries — never reset by a description change (read-only)", InsertText = "Location.VisitAbsolute" });
            items.Add(new ReferenceItem { Signature = "Player.PreviousLocationId",Summary = "Id of the location the player came from; alias of Location.PreviousID", InsertText = "Player.PreviousLocationId" });
            items.Add(new ReferenceItem { Signature = "NPC(\"x\").LeaveMessage",   Summary = "Departure announcement template ({NpcName} {LocationName} {DirectionName}); empty = silent", InsertText = "NPC(\"\").LeaveMessage" });
            items.Add(new ReferenceItem { Signature = "NPC(\"x\").EnterMessage",   Summary = "Arrival announcement template; empty = silent", InsertText = "NPC(\"\").EnterMessage" });
            items.Add(new ReferenceItem { Signature = "NPC(\"x\").MovementMode",   Summary = "Get/set the movement mode: ordinal 0-5 or a name (Stationary, RandomFromList, Wander, Scripted, WeightedRandom, PatrolRoute)", InsertText = "NPC(\"\").MovementMode" });
            items.Add(new ReferenceItem { Signature = "NPC(\"x\").CurrentLocationId", Summary = "Alias of NPC(\"x\").LocationId",   InsertText = "NPC(\"\").CurrentLocationId" });
            items.Add(new ReferenceItem { Signature = "Voice.Set(\"profile\")",    Summary = "Switch to the named voice profile for subsequent output this turn", InsertText = "Voice.Set(\"\")" });
            items.Add(new ReferenceItem { Signature = "Voice.Reset()",             Summary = "Revert to the narrator / default voice",              InsertText = "Voice.Reset()" });
            items.Add(new ReferenceItem { Signature = "Voice.Pause()",             Summary = "Pause any in-progress TTS speech",                    InsertText = "Voice.Pause()" });
            items.Add(new ReferenceItem { Signature = "Voice.Resume()",            Summary = "Resume paused speech",                                InsertText = "Voice.Resume()" });
            items.Add(new ReferenceItem { Signature = "Voice.IsEnabled",           Summary = "True if TTS is currently enabled (read-only)",        InsertText = "Voice.IsEnabled" });
            items.Add(new ReferenceItem { Signature = "Text.Italics(\"text\")",     Summary = "Alias of Text.Italic", InsertText = "Text.Italics(\"\")" });
            items.Add(new ReferenceItem { Signature = "Text.DoubleQuote",           Summary = "A literal double-quote character", InsertText = "Text.DoubleQuote" });
            // Two string literals are joined with + to form one summary. The default insert picks
            // "succeed" as the outcome to start from.
            items.Add(new ReferenceItem { Signature = "Respond(\"outcome\")",       Summary = "Print the current action's default reply for an outcome " +
                                                                          "(succeed, failed, already, cant…) from the language file", InsertText = "Respond(\"succeed\")" });
            // The summary points to the Respond palette button, which is Respond_Click below. That
            // button fills in the same pair form from RespondOptions.
            items.Add(new ReferenceItem { Signature = "Respond(\"action\", \"outcome\")", Summary = "Print the default reply for any action/outcome, e.g. " +
                                                                                    "Respond(\"get\", \"cant\") — pick from the Respond palette button", InsertText = "Respond(\"get\", \"succeed\")" });
            // The list goes back unchanged; the window keeps it in _references and binds it
            // directly as the unfiltered source.
            return items;
        }
    }

    // ── the window ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Edits either one script (<see cref="GetScript"/>) or a set of named scripts such as an
    /// owner's events (<see cref="GetScripts"/>). The text is checked with the Core's
    /// ScriptValidator while typing, and findings are listed by line. The reference list and the
    /// Ctrl+Space completion list come from <see cref="ScriptReferenceData"/>. OK returns true;
    /// the caller reads the edited text afterwards. Cancel leaves the caller's data untouched,
    /// because the window works on its own copy.
    /// </summary>
    public partial class ScriptEditorWindow : Window
    {
        /// <summary>Owner types whose scripts are events, so events can be added and removed.</summary>
        private static readonly HashSet<string> EventOwnerTypes = new(StringComparer.Ordinal)
        {
            "Location", "Item", "NPC", "Global"
        };

        /// <summary>
        /// The owner type passed in. It chooses the trigger dialog's choices and whether a new
        /// script starts from a Global template.
        /// </summary>
        private readonly string _ownerType;
        /// <summary>
        /// Optional adventure given to every ScriptValidator, and used to find a language profile
        /// when none is passed.
        /// </summary>
        private readonly FenteZo.Core.Models.Adventure? _adventure;
        /// <summary>
        /// Resolved in the private constructor as the passed profile or else the adventure's. It
        /// may stay null when neither exists, and is handed to the validator as is.
        /// </summary>
        private readonly LanguageProfile? _profile;
        /// <summary>True when the window edits one script rather than a named set.</summary>
        private readonly bool _single;
        /// <summary>Working copy of the named scripts; the text of the selected one lives in the editor until committed.</summary>
        private readonly Dictionary<string, string> _scripts = new();
        /// <summary>
        /// Built once per window in a field initializer. ReferenceFilter_TextChanged swaps
        /// ItemsSource between this list and filtered copies, so the full list is always available
        /// to return to.
        /// </summary>
        private readonly List<ReferenceItem> _references = ScriptReferenceData.BuildReferenceList();
        /// <summary>
        /// One-shot debounce: each keystroke stops and restarts it, and its Tick handler stops it
        /// again before validating. Validation therefore runs once, 600 ms after the last change.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _validateTimer =
            new() { Interval = TimeSpan.FromMilliseconds(600) };
        /// <summary>
        /// Null until the first Ctrl+Space. ShowCompletion then builds it from BuildPool plus the
        /// profile's extra keywords, and reuses it for the rest of the window's life.
        /// </summary>
        private List<CompletionEntry>? _pool;
        /// <summary>Preferences → Script style and Format codes: the editor shows scripts in this
        /// profile and hands them back canonical.</summary>
        private readonly StyleProfile _style;
        /// <summary>
        /// Loaded by a field initializer, which runs before any constructor body. The private
        /// constructor can therefore read the style names and editor colours from it straight away.
        /// </summary>
        private readonly Models.AppSettings _settings = Models.AppSettings.Load();
        /// <summary>The highlighting palette of the settings, indexed by <see cref="Hue"/>.</summary>
        private readonly Brush[] _palette;
        /// <summary>
        /// Filled in the private constructor and read by HueOf. _keywords and _booleans compare
        /// ignoring case, so "IF" and "True" colour like "if" and "true".
        /// </summary>
        private readonly HashSet<string> _keywords, _booleans, _functionWords;
        /// <summary>
        /// Name of the script shown in the editor, or null when none is selected. In single mode
        /// the script list is never filled, so this stays null, CommitCurrent does nothing and
        /// Respond_Click offers every pair.
        /// </summary>
        private string? _current;
        /// <summary>
        /// Set around programmatic assignments to Editor.Text. Editor_TextChanged still highlights,
        /// but does not start the validation timer for text the author did not type.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Error count from the last ValidateAll; warnings are not included. OkButton_Click reads
        /// it right after validating again, so it is never stale there.
        /// </summary>
        private int _errorCount;

        /// <summary>Line (1-based) to select when the window opens, e.g. a Find result. 0 = none.</summary>
        public int InitialFindLine { get; set; }

        /// <summary>Line (1-based) of a reported error to select when the window opens. 0 = none.</summary>
        public int InitialErrorLine { get; set; }

        /// <summary>Edits a set of named scripts; <paramref name="scriptToSelect"/> is shown first when present.</summary>
        public ScriptEditorWindow(string ownerName, string ownerType, Dictionary<string, string> scripts,
            FenteZo.Core.Models.Adventure? adventure = null, LanguageProfile? profile = null, string? scriptToSelect = null)
            : this(ownerName, ownerType, adventure, profile, single: false)
        {
            // Runs after the private constructor, so _style already exists for the conversion
            // below.
            foreach (var kv in scripts)
            {
                // A null script text becomes an empty string before conversion, so the working
                // copy never holds null and ToCanonical in GetScripts always gets a string.
                _scripts[kv.Key] = _style.FromCanonical(kv.Value ?? string.Empty);
                // The list shows names in the order the caller's dictionary gives them. Dictionary
                // keys are unique, so no name appears twice.
                ScriptList.Items.Add(kv.Key);
            }
            // Add and remove buttons appear only for the four owner types in EventOwnerTypes,
            // matched case-sensitively; other owners can edit but not change the set of scripts.
            // OnLoaded may hide them again for a read-only editor.
            EventButtons.Visibility = EventOwnerTypes.Contains(ownerType) ? Visibility.Visible : Visibility.Collapsed;
            // The requested script wins; otherwise the first one is shown.
            if (scriptToSelect != null && _scripts.ContainsKey(scriptToSelect))
                ScriptList.SelectedItem = scriptToSelect;
            else if (ScriptList.Items.Count > 0)
                ScriptList.SelectedIndex = 0;
            else
                Editor.IsEnabled = false;
        }

        /// <summary>Edits a single script.</summary>
        public ScriptEditorWindow(string ownerName, string ownerType, string script,
            FenteZo.Core.Models.Adventure? adventure = null)
            : this(ownerName, ownerType, adventure, null, single: true)
        {
            // A zero-width column plus a collapsed panel hide the script list entirely, since a
            // single script has nothing to choose from.
            ScriptListColumn.Width = new GridLength(0);
            ScriptListPanel.Visibility = Visibility.Collapsed;
            // With no list selection to set the header, it shows the owner's name instead.
            HeaderLabel.Text = ownerName;
            // _loading stays true only for this assignment, so the TextChanged it raises
            // highlights the text but does not start a validation timer. OnLoaded validates
            // instead.
            _loading = true;
            Editor.Text = _style.FromCanonical(script ?? string.Empty);
            _loading = false;
        }

        /// <summary>
        /// Shared setup for both public constructors. It must run first, because they use _style,
        /// _palette and the named controls that InitializeComponent creates.
        /// </summary>
        private ScriptEditorWindow(string ownerName, string ownerType, FenteZo.Core.Models.Adventure? adventure,
            LanguageProfile? profile, bool single)
        {
            // The profile comes from two settings: the script style and the format-code style. All
            // conversions in this window go through this one instance.
            _style = StyleProfileFactory.GetProfile(_settings.ScriptStyleProfile, _settings.FormatCodeStyle);
            // The array order must match the Hue enum, because colours are looked up with
            // _palette[(int)hue]. Both list the same twelve kinds in the same order, and each
            // colour string goes through ColourBrush, so a bad setting becomes the default text
            // brush instead of failing.
            _palette = new[]
            {
                _settings.EditorColKeyword, _settings.EditorColString, _settings.EditorColNumber, _settings.EditorColComment,
                _settings.EditorColFunction, _settings.EditorColFuncName, _settings.EditorColObject, _settings.EditorColBoolean,
                _settings.EditorColVarString, _settings.EditorColVarNumber, _settings.EditorColVarBool, _settings.EditorColVarUnknown
            }.Select(ColourBrush).ToArray();
            // Canonical words read in every profile, so they are keywords next to the profile's own.
            _keywords = StyleProfileFactory.GetProfile("English").GetDisplayKeywords().Concat(_style.GetDisplayKeywords())
                .SelectMany(k => k.Split(' ')).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The profile's boolean words plus English true and false, compared ignoring case.
            // Highlight also uses this set to decide that "flag = TRUE" declares a boolean
            // variable.
            _booleans = _style.GetDisplayBooleans().Concat(new[] { "true", "false" }).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Words after which the next word is coloured as a function name. The profile's own
            // word for "call" is added when its Keywords table has one; otherwise "call" is added
            // again, which a HashSet ignores.
            _functionWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { "function", "call", "run", "gosub", _style.Keywords.GetValueOrDefault("call") ?? "call" };
            // The highlighting sets and palette are ready before this call. Any control handler
            // raised while the markup loads therefore finds them; Editor_SelectionChanged guards
            // only for CaretLabel not yet existing.
            InitializeComponent();
            // These fields are readonly, so they can only be set here in the constructor; setting
            // them after InitializeComponent does not change that.
            _ownerType = ownerType;
            _adventure = adventure;
            // The adventure's own profile is used when none is passed in.
            _profile = profile ?? adventure?.LanguageProfile;
            // _single decides in ValidateAll whether only the editor text is checked or every
            // named script.
            _single = single;
            // A caller may still replace this title in its object initializer.
            Title = $"Script Editor — {ownerName} ({ownerType})";
            // Starts with the full reference list; the filter box later replaces this with
            // narrowed copies.
            ReferenceList.ItemsSource = _references;
            // Stopping first makes the timer fire once per pause in typing rather than every 600
            // ms while the window stays open.
            _validateTimer.Tick += (_, _) => { _validateTimer.Stop(); ValidateAll(); };
            // Validation and initial line selection wait for Loaded, so that properties the caller
            // sets after construction, such as IsReadOnly or InitialErrorLine, are already in
            // place.
            Loaded += OnLoaded;
            // Stops a pending debounce so no validation runs against a closed window.
            Closed += (_, _) => _validateTimer.Stop();
        }

        /// <summary>The edited text of the single script (or of the script currently shown).</summary>
        public string GetScript() => _style.ToCanonical(Editor.Text);

        /// <summary>All named scripts as edited, including added ones and without removed ones.</summary>
        public Dictionary<string, string> GetScripts()
        {
            // Writes back the editor's current text first; without this, edits to the shown script
            // since the last switch or validation would be missing from the result.
            CommitCurrent();
            // Returns a new dictionary; only the values are converted to canonical form, and the
            // keys stay as the script names were given or added. Later changes to the returned
            // dictionary do not reach the window.
            return _scripts.ToDictionary(kv => kv.Key, kv => _style.ToCanonical(kv.Value));
        }

        /// <summary>
        /// Runs once when the window is shown: it disables editing aids for a read-only editor,
        /// validates everything, then either jumps to a requested line or just focuses the editor.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Callers make the editor read-only after construction, so the editing aids are
            // switched off here.
            if (Editor.IsReadOnly)
            {
                // Hiding the add/remove buttons overrides what the constructor chose from
                // EventOwnerTypes. Completion is also blocked for read-only text, by the
                // IsReadOnly check in Editor_PreviewKeyDown.
                EventButtons.Visibility = Visibility.Collapsed;
                RespondBtn.IsEnabled = false;
            }
            // The first validation runs here because _loading suppressed the timer while the
            // initial text was set.
            ValidateAll();
            int line = InitialErrorLine > 0 ? InitialErrorLine : InitialFindLine;
            if (line > 0) GoToLine(Editor, line);
            else Editor.Focus();
        }

        // ── named scripts ──────────────────────────────────────────────────────

        private void CommitCurrent()
        {
            // Nothing is written when no script is selected, which covers single mode and the
            // moment after RemoveScript_Click clears _current.
            if (_current != null) _scripts[_current] = Editor.Text;
        }

        /// <summary>
        /// Runs whenever the list selection changes, including selections set by constructors,
        /// AddScript_Click, RemoveScript_Click and IssueList_MouseDoubleClick.
        /// </summary>
        private void ScriptList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Saves the outgoing script's text under its old name before _current moves to the new
            // one; reversing these steps would file the old text under the new name.
            CommitCurrent();
            _current = ScriptList.SelectedItem as string;
            // Loading text is not an edit, so _loading keeps the debounce timer from starting;
            // Highlight still recolours the newly shown script.
            _loading = true;
            Editor.Text = _current != null ? _scripts[_current] : string.Empty;
            _loading = false;
            // With nothing selected, for example after the last script is removed, the editor is
            // emptied and disabled so typing cannot go into a script that does not exist.
            Editor.IsEnabled = _current != null;
            HeaderLabel.Text = _current ?? string.Empty;
        }

        /// <summary>
        /// Asks for a trigger name, adds it when new, and selects it either way, so the author ends
        /// up in that script.
        /// </summary>
        private void AddScript_Click(object sender, RoutedEventArgs e)
        {
            // The dialog gets the owner type, so it can offer that owner's trigger names; Owner
            // ties it to this window for modality and placement.
            var dlg = new TriggerNameDialog(_ownerType) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // Only reached when the dialog returned true; a cancelled or closed dialog leaves the
            // set unchanged.
            string name = dlg.TriggerName;
            // An existing name is just selected, so its script is never overwritten.
            if (!_scripts.ContainsKey(name))
            {
                // Adventure-level triggers start from their suggested starter script.
                _scripts[name] = _ownerType == "Global" ? _style.FromCanonical(Services.GlobalScriptTemplates.Load(name)) : string.Empty;
                // New names go to the end of the list, after the caller's scripts in their
                // original order.
                ScriptList.Items.Add(name);
            }
            // Selecting the name raises SelectionChanged, which commits the previous script and
            // loads this one into the editor.
            ScriptList.SelectedItem = name;
            // Validation runs now rather than on the timer, because a Global template may have
            // added text that the findings list does not cover yet.
            ValidateAll();
        }

        /// <summary>
        /// Removes the shown script after a Yes/No confirmation; anything other than Yes leaves the
        /// set unchanged.
        /// </summary>
        private void RemoveScript_Click(object sender, RoutedEventArgs e)
        {
            if (_current == null) return;
            if (MessageBox.Show(this, $"Remove the script '{_current}'?", "Remove script",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // The name is kept locally because _current is cleared before the list changes.
            string name = _current;
            // Cleared first so the selection change does not write the removed script back.
            _current = null;
            _scripts.Remove(name);
            // The index is read before removal, so the next selection keeps the same position
            // where it can.
            int index = ScriptList.SelectedIndex;
            // Removing the selected item changes the selection; with _current already null, that
            // change has nothing to commit back.
            ScriptList.Items.Remove(name);
            // Keeps the same position, capped at the new last index. For example, removing index 2
            // of three items leaves two, and Math.Min(2, 1) selects index 1. When the list
            // empties, nothing is selected and the editor stays disabled.
            if (ScriptList.Items.Count > 0)
                ScriptList.SelectedIndex = Math.Min(index, ScriptList.Items.Count - 1);
            // Findings for the removed script disappear at once, because ValidateAll only checks
            // the scripts still in the set.
            ValidateAll();
        }

        // ── validation ─────────────────────────────────────────────────────────

        private void Editor_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Highlighting runs on every change, including programmatic loads, so the overlay
            // never shows text different from the editor.
            Highlight();
            if (_loading) return;
            // Restarting the timer checks the text once typing pauses.
            _validateTimer.Stop();
            _validateTimer.Start();
        }

        /// <summary>
        /// The Validate button checks immediately, without waiting for the debounce timer.
        /// </summary>
        private void Validate_Click(object sender, RoutedEventArgs e) => ValidateAll();

        /// <summary>Checks every script and lists the findings by script and line.</summary>
        private void ValidateAll()
        {
            // Commits first so the shown script is checked with its latest text rather than the
            // copy from the last switch.
            CommitCurrent();
            // A fresh validator for each pass, built from the same adventure and language profile,
            // so findings reflect the current adventure data.
            var validator = new ScriptValidator(_adventure, _profile);
            var rows = new List<IssueRow>();
            int errors = 0, warnings = 0;
            // In single mode there is one unnamed entry holding the editor text. Otherwise every
            // named script is checked, and the findings name the script each one belongs to.
            var toCheck = _single
                ? new[] { new KeyValuePair<string?, string>(null, Editor.Text) }
                : _scripts.Select(kv => new KeyValuePair<string?, string>(kv.Key, kv.Value)).ToArray();
            // Deconstruction of KeyValuePair gives the script name (null in single mode) and its
            // text.
            foreach (var (name, text) in toCheck)
            {
                // The validator receives canonical text, as the runtime would, and each script's
                // findings are sorted by line before they are added.
                foreach (var issue in validator.Validate(_style.ToCanonical(text)).Issues.OrderBy(i => i.Line))
                {
                    // Anything not marked Error is counted as a warning. Only errors go into
                    // _errorCount, so only errors trigger the confirmation on OK.
                    bool isError = issue.Severity == ValidationSeverity.Error;
                    if (isError) errors++; else warnings++;
                    string where = (name != null ? $"[{name}] " : string.Empty) + (issue.Line > 0 ? $"line {issue.Line}" : "script");
                    // The row keeps the script name and line for double-click navigation; the
                    // visible text starts with a cross for errors or a warning sign for warnings.
                    rows.Add(new IssueRow(name, issue.Line, $"{(isError ? "✕" : "⚠")} {where}: {issue.Message}"));
                }
            }
            // The findings list is replaced as a whole on each pass, never appended to.
            IssueList.ItemsSource = rows;
            _errorCount = errors;
            // Counts are totals over every checked script, not only the one shown.
            StatusLabel.Text = errors + warnings == 0
                ? "✔ No problems found"
                : $"{errors} error(s), {warnings} warning(s) — double-click a finding to go to its line";
        }

        /// <summary>
        /// Jumps to a finding: it first switches to the finding's script if another one is shown,
        /// then selects the line.
        /// </summary>
        private void IssueList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (IssueList.SelectedItem is not IssueRow row) return;
            if (row.Script != null && row.Script != _current) ScriptList.SelectedItem = row.Script;
            GoToLine(Editor, row.Line);
        }

        /// <summary>Selects a 1-based line of the box's text and scrolls it into view.</summary>
        internal static void GoToLine(TextBox box, int line)
        {
            // Finds the start of the requested line by skipping line-1 newline characters. Only
            // '\n' counts, so CRLF and LF text give the same line numbers.
            string text = box.Text;
            int start = 0;
            for (int i = 1; i < line; i++)
            {
                int nl = text.IndexOf('\n', start);
                // A line past the end of the text is ignored.
                if (nl < 0) return;
                // The next line starts just after the newline character.
                start = nl + 1;
            }
            // The line ends at the next newline, or at the end of text for the last line.
            int end = text.IndexOf('\n', start);
            if (end < 0) end = text.Length;
            if (end > start && text[end - 1] == '\r') end--;
            // Focus is set first so the selection is visible in the box.
            box.Focus();
            box.Select(start, end - start);
            // The line count is only known after layout, so scrolling waits for it.
            box.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The check keeps ScrollToLine from being asked for a line the laid-out box does
                // not have. Lines are 0-based here, hence line - 1.
                if (line - 1 < box.LineCount) box.ScrollToLine(line - 1);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Updates the "Ln, Col" label from the caret position on every caret or selection move.
        /// </summary>
        private void Editor_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // This handler can fire while the markup is still loading, before the label exists.
            if (CaretLabel == null) return;
            string text = Editor.Text;
            // The caret is clamped to the text length before the string is indexed.
            int caret = Math.Min(Editor.CaretIndex, text.Length);
            // Caret 0 is handled apart because LastIndexOf with start index -1 is not valid.
            // Otherwise the line starts one past the last newline before the caret, or at 0 when
            // there is none.
            int lineStart = caret == 0 ? 0 : text.LastIndexOf('\n', caret - 1) + 1;
            // The line number is one plus the number of newlines before the caret.
            int line = 1 + text.Take(caret).Count(c => c == '\n');
            // For example, in "ab\ncd" with caret 4 the line starts at 3 and there is one newline
            // before it, giving "Ln 2, Col 2". A tab counts as one column.
            CaretLabel.Text = $"Ln {line}, Col {caret - lineStart + 1}";
        }

        // ── highlighting ───────────────────────────────────────────────────────

        /// <summary>Kinds of script text, in the order of the palette.</summary>
        private enum Hue { Keyword, String, Number, Comment, Function, FuncName, Object, Boolean, VarString, VarNumber, VarBool, VarUnknown }

        /// <summary>Comments, strings (which may run over lines, as the lexer reads them), numbers and words.</summary>
        private static readonly Regex Tokens = new(
            @"(?<c>(?:#|//)[^\r\n]*)|(?<s>""(?:\\.|[^""\\])*""?|'(?:\\.|[^'\\])*'?)|(?<n>\b\d+(?:\.\d+)?)|(?<w>[\p{L}_][\p{L}\p{Nd}_]*)");

        /// <summary>"name = value" or "name to value"; the start of the value tells the variable's kind.</summary>
        private static readonly Regex Assignments = new(
            @"(?<n>[\p{L}_][\p{L}\p{Nd}_]*)[ \t]*(?:=|\bto\b)[ \t]*(?<v>[""']|-?\d|[\p{L}_]+)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Object names from the member catalog, compared ignoring case. HueOf colours a bare word
        /// as an object when it appears here, even with no dot after it.
        /// </summary>
        private static readonly HashSet<string> Objects =
            ScriptMemberCatalog.All.Select(m => m.Object).ToHashSet(StringComparer.OrdinalIgnoreCase);

        /// <summary>Rebuilds the coloured copy of the editor's text shown under it.</summary>
        private void Highlight()
        {
            // Two passes: Assignments first records each variable's kind, then Tokens splits the
            // text into coloured runs. The whole overlay is rebuilt on every change, so the cost
            // grows with the script's length.
            string text = Editor.Text;
            // A variable takes the kind of the first value assigned to it.
            var kinds = new Dictionary<string, Hue>(StringComparer.OrdinalIgnoreCase);
            // The kinds are collected from the whole text up front, so a variable is coloured by
            // its first assignment even where it is used before that assignment.
            foreach (Match a in Assignments.Matches(text))
            {
                // The v group captures only the start of the value: a quote, an optional minus
                // with one digit, or a run of letters.
                string v = a.Groups["v"].Value;
                // TryAdd keeps the first kind found. For example, "score = 10" then "score =
                // \"ten\"" leaves score as a number variable. A letter value counts as boolean
                // only when it is in _booleans, so "x = y" gives VarUnknown.
                kinds.TryAdd(a.Groups["n"].Value, v[0] is '"' or '\'' ? Hue.VarString
                    : v[0] == '-' || char.IsDigit(v[0]) ? Hue.VarNumber : _booleans.Contains(v) ? Hue.VarBool : Hue.VarUnknown);
            }
            // HighlightText is the coloured copy shown under the editor; its inlines are rebuilt
            // from scratch.
            var inlines = HighlightText.Inlines;
            inlines.Clear();
            // at marks the end of the last run added, so gaps between tokens (spaces, punctuation,
            // operators) are copied uncoloured.
            int at = 0;
            Match? previous = null;
            // Matches come in text order without overlap, so gaps and tokens together rebuild
            // exactly the editor's text.
            foreach (Match m in Tokens.Matches(text))
            {
                // Text between tokens gets no Foreground, so it takes HighlightText's own colour.
                if (m.Index > at) inlines.Add(new System.Windows.Documents.Run(text[at..m.Index]));
                // HueOf picks the colour from the token's group and its neighbours, using the
                // palette order shared with the Hue enum.
                inlines.Add(new System.Windows.Documents.Run(m.Value) { Foreground = _palette[(int)HueOf(text, m, previous, kinds)] });
                at = m.Index + m.Length;
                // The previous token is kept for the function-name rule, which looks at the word
                // just before.
                previous = m;
            }
            // Copies any text after the last token, so the overlay matches the editor character
            // for character.
            if (at < text.Length) inlines.Add(new System.Windows.Documents.Run(text[at..]));
        }

        /// <summary>
        /// The checks run in a fixed order and the first hit wins: comment, string, number,
        /// function name, member after a dot, boolean, keyword, object, call, then assigned
        /// variable kind. A word after a dot is therefore never coloured as a keyword.
        /// </summary>
        private Hue HueOf(string text, Match m, Match? previous, Dictionary<string, Hue> kinds)
        {
            // Group tests follow the Tokens alternation. At any position a comment, string or
            // number match has taken precedence over a word.
            if (m.Groups["c"].Success) return Hue.Comment;
            if (m.Groups["s"].Success) return Hue.String;
            if (m.Groups["n"].Success) return Hue.Number;
            // b and e start at the word's edges and are pushed outward past spaces and tabs, so
            // "Player . Name" still sees the dot.
            int b = m.Index, e = m.Index + m.Length;
            while (b > 0 && text[b - 1] is ' ' or '\t') b--;
            while (e < text.Length && text[e] is ' ' or '\t') e++;
            // '\0' stands for "no character" at either end of the text, so start- or end-of-text
            // never matches '.' or '('.
            char before = b > 0 ? text[b - 1] : '\0', after = e < text.Length ? text[e] : '\0';
            // The name after "function", "function." or "call" on the same line.
            if (previous != null && previous.Groups["w"].Success && _functionWords.Contains(previous.Value)
                && text[(previous.Index + previous.Length)..m.Index].Trim(' ', '\t', '.').Length == 0)
                return Hue.FuncName;
            // After '.' a word is a member: a method when called, else a property.
            if (before == '.') return after == '(' ? Hue.Function : Hue.Object;
            // Booleans are tested before keywords, so a word in both sets shows the boolean
            // colour.
            if (_booleans.Contains(m.Value)) return Hue.Boolean;
            // Keywords include each single word of multi-word keywords from both the English and
            // the chosen profile, as split in the constructor.
            if (_keywords.Contains(m.Value)) return Hue.Keyword;
            // A word followed by a dot, such as "Location" in "Location.Visited", is an object
            // even when the catalog does not name it.
            if (after == '.' || Objects.Contains(m.Value)) return Hue.Object;
            // A bare word followed by '(' that is not an object or keyword, such as "chance" in
            // "chance(30)", is a function call.
            if (after == '(') return Hue.Function;
            // Remaining words take the kind of their first assignment; words never assigned get
            // the unknown-variable colour.
            return kinds.TryGetValue(m.Value, out Hue kind) ? kind : Hue.VarUnknown;
        }

        /// <summary>Keeps the coloured copy under the text box's text as it scrolls, cut to its view.</summary>
        private void Editor_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Scroll events bubble here from the text box's own ScrollViewer; any event without a
            // ScrollViewer source is ignored.
            if (e.OriginalSource is not ScrollViewer view) return;
            // The on-screen position of the first character shows how far the text has scrolled;
            // it goes negative as the content moves up.
            Rect first = Editor.GetRectFromCharacterIndex(0);
            // An empty rectangle means the text box has not been laid out yet, so the overlay is
            // left as it is.
            if (first.IsEmpty) return;
            // The viewer's top-left corner in the editor's coordinates, used to cut the overlay to
            // the visible area.
            Point corner = view.TranslatePoint(new Point(), Editor);
            // Moving the overlay by the first character's position keeps its glyphs over the
            // editor's.
            HighlightText.RenderTransform = new TranslateTransform(first.Left, first.Top);
            // The clip is in the overlay's own shifted coordinates. For example, with the first
            // character at (4, -96) and the viewer corner at (2, 2), the clip starts at (-2, 98)
            // with the viewport's size, which is the part of the text now in view.
            HighlightText.Clip = new RectangleGeometry(
                new Rect(corner.X - first.Left, corner.Y - first.Top, view.ViewportWidth, view.ViewportHeight));
        }

        // ── reference list, Respond palette and completion ────────────────────

        /// <summary>Inserts text at the caret, replacing any selection.</summary>
        private void InsertAtCaret(string text)
        {
            // Read-only or disabled editors (no script selected) ignore every insert: references,
            // the Respond menu and completions alike.
            if (Editor.IsReadOnly || !Editor.IsEnabled) return;
            // Inserts are written canonically and converted here to the profile the author sees.
            text = _style.FromCanonical(text);
            // The caret position is read before replacing, because SelectedText moves the
            // selection.
            int at = Editor.SelectionStart;
            Editor.SelectedText = text;
            // Collapses the selection to just after the inserted text. For example, a 14-character
            // insert at position 10 leaves the caret at 24.
            Editor.Select(at + text.Length, 0);
            // Gives focus back to the editor after a click in the reference list, menu or
            // completion popup.
            Editor.Focus();
        }

        private void ReferenceFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Leading and trailing spaces are ignored, so a filter of only spaces shows the full
            // list.
            string f = ReferenceFilter.Text.Trim();
            // A case-insensitive substring match on signature or summary, with null fields treated
            // as empty. Each keystroke builds a new filtered list and leaves the original order
            // intact.
            ReferenceList.ItemsSource = f.Length == 0 ? _references : _references.Where(r =>
                (r.Signature ?? string.Empty).Contains(f, StringComparison.OrdinalIgnoreCase) ||
                (r.Summary ?? string.Empty).Contains(f, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Inserts the selected reference; does nothing when no row is selected.
        /// </summary>
        private void InsertReference_Click(object sender, RoutedEventArgs e)
        {
            if (ReferenceList.SelectedItem is ReferenceItem item) InsertAtCaret(item.InsertText);
        }

        /// <summary>
        /// Double-click does the same as the Insert button.
        /// </summary>
        private void ReferenceList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ReferenceList.SelectedItem is ReferenceItem item) InsertAtCaret(item.InsertText);
        }

        /// <summary>
        /// Offers the default replies. Inside an event whose action is known only that action's
        /// outcomes are listed, in the one-argument form; otherwise every action/outcome pair.
        /// </summary>
        private void Respond_Click(object sender, RoutedEventArgs e)
        {
            // The full list of action/outcome pairs, narrowed below when the shown script's name
            // maps to a known action.
            var options = ScriptReferenceData.RespondOptions();
            // In single mode, or with no selection, there is no script name, so every pair is
            // offered.
            string? action = _current != null ? ScriptReferenceData.ActionForTrigger(_current) : null;
            // An action with no outcomes in the registry is dropped, so the menu falls back to all
            // pairs rather than staying empty.
            if (action != null && !options.Any(o => string.Equals(o.Action, action, StringComparison.OrdinalIgnoreCase)))
                action = null;
            // The menu opens above the Respond button.
            var menu = new ContextMenu { PlacementTarget = RespondBtn, Placement = PlacementMode.Top };
            foreach (var (a, o, desc) in options)
            {
                // With a known action, outcomes of other actions are skipped.
                if (action != null && !string.Equals(a, action, StringComparison.OrdinalIgnoreCase)) continue;
                // For example, in an OnDrop script whose "drop" action has succeed and cant, the
                // menu shows Respond("succeed") and Respond("cant"). Without an action it shows
                // the two-argument form for every pair.
                string text = action != null ? $"Respond(\"{o}\")" : $"Respond(\"{a}\", \"{o}\")";
                var mi = new MenuItem { Header = text, ToolTip = desc };
                // text is declared inside the loop, so each item's click handler captures its own
                // string.
                mi.Click += (_, _) => InsertAtCaret(text);
                menu.Items.Add(mi);
            }
            // Opens only when there is something to show.
            if (menu.Items.Count > 0) menu.IsOpen = true;
        }

        /// <summary>
        /// Ctrl+Space opens completion; checking Modifiers for equality means Ctrl+Shift+Space and
        /// other combinations are not caught.
        /// </summary>
        private void Editor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.Control && !Editor.IsReadOnly)
            {
                // Marking the key handled keeps the space from being typed into the script.
                e.Handled = true;
                ShowCompletion();
            }
        }

        /// <summary>The identifier (with dots) that ends at the caret.</summary>
        private string WordBeforeCaret()
        {
            // Scans back from the caret over letters, digits, underscores and dots.
            string text = Editor.Text;
            int i = Editor.CaretIndex;
            while (i > 0 && (char.IsLetterOrDigit(text[i - 1]) || text[i - 1] == '_' || text[i - 1] == '.')) i--;
            // For example, "if Player.Na" with the caret at the end gives "Player.Na". In
            // Item("lamp").Is the ')' stops the scan and gives ".Is". After a space the result is
            // empty.
            return text.Substring(i, Editor.CaretIndex - i);
        }

        private void ShowCompletion()
        {
            // The pool is built on first use only, with the colours the settings had at that
            // moment.
            if (_pool == null)
            {
                // Labels are converted for display so they match what the author types. Inserts
                // stay canonical, because InsertAtCaret converts them when inserting.
                _pool = ScriptReferenceData.BuildPool(
                        ColourBrush(_settings.EditorColKeyword), ColourBrush(_settings.EditorColObject), ColourBrush(_settings.EditorColFunction))
                    .Select(p => new CompletionEntry(_style.FromCanonical(p.Label), p.Detail, p.Insert, p.Glyph, p.Colour)).ToList();
                // The profile's keywords the pool does not offer yet; inserts are turned into the profile at the caret.
                _pool.AddRange(_style.GetDisplayKeywords().Where(k => !_pool.Any(p => p.Label.Equals(k, StringComparison.OrdinalIgnoreCase)))
                    .Select(k => new CompletionEntry(k, "keyword", _style.ToCanonical(k), "⌨", _palette[(int)Hue.Keyword])));
            }
            // The prefix is the dotted word before the caret; an empty prefix matches every entry.
            string prefix = WordBeforeCaret();
            // Matching is a case-insensitive StartsWith. For example, "location.de" matches labels
            // beginning "Location.De", such as Location.Describe and Location.DescribeExits, in
            // pool order.
            var matches = _pool.Where(p => p.Label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
            // With no match no popup appears, and the key press is still swallowed.
            if (matches.Count == 0) return;
            CompletionList.ItemsSource = matches;
            // The first match is preselected, so Enter or Tab accepts it at once.
            CompletionList.SelectedIndex = 0;
            // The popup is placed at the caret's bottom-left, just under the current line.
            Rect caret = Editor.GetRectFromCharacterIndex(Editor.CaretIndex);
            CompletionPopup.HorizontalOffset = caret.Left;
            CompletionPopup.VerticalOffset = caret.Bottom;
            CompletionPopup.IsOpen = true;
            // Focus moves into the list so its key handler receives Enter, Tab, Escape and the
            // arrow keys. The editor's caret index stays where it was for AcceptCompletion.
            CompletionList.Focus();
        }

        /// <summary>
        /// Turns a settings colour string, such as a hex value or a colour name, into a brush.
        /// </summary>
        private static Brush ColourBrush(string colour)
        {
            // A colour the settings file cannot express falls back to the normal text colour.
            try { return (Brush)new BrushConverter().ConvertFromString(colour)!; }
            catch { return SystemColors.ControlTextBrush; }
        }

        /// <summary>
        /// Replaces the word before the caret with the chosen entry's insert.
        /// </summary>
        private void AcceptCompletion()
        {
            // The popup closes first, even when nothing is selected.
            CompletionPopup.IsOpen = false;
            if (CompletionList.SelectedItem is not CompletionEntry entry) return;
            // The caret has not moved since ShowCompletion, so this is the same prefix that was
            // matched.
            int length = WordBeforeCaret().Length;
            // Selecting the typed prefix makes InsertAtCaret replace it. For example,
            // "Location.De" (11 characters) becomes "Location.Describe()" with the caret after it.
            Editor.Select(Editor.CaretIndex - length, length);
            InsertAtCaret(entry.Insert);
        }

        private void CompletionList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handles the list's own navigation while it has focus. Other keys fall through
            // unhandled, so typing more letters does not narrow the list.
            switch (e.Key)
            {
                case Key.Enter:
                case Key.Tab:
                    // Tab is handled here too, so it accepts instead of moving focus to the next
                    // control.
                    AcceptCompletion();
                    break;
                case Key.Escape:
                    CompletionPopup.IsOpen = false;
                    // Escape closes the popup and sends focus back to the editor so typing can go
                    // on.
                    Editor.Focus();
                    break;
                case Key.Down:
                    // The selection stops at the last item instead of wrapping round.
                    CompletionList.SelectedIndex = Math.Min(CompletionList.SelectedIndex + 1, CompletionList.Items.Count - 1);
                    CompletionList.ScrollIntoView(CompletionList.SelectedItem);
                    break;
                case Key.Up:
                    // The selection stops at the first item.
                    CompletionList.SelectedIndex = Math.Max(CompletionList.SelectedIndex - 1, 0);
                    CompletionList.ScrollIntoView(CompletionList.SelectedItem);
                    break;
                default:
                    // Returning here skips e.Handled, so other keys reach the list normally.
                    return;
            }
            // Only the keys handled above are marked handled.
            e.Handled = true;
        }

        /// <summary>
        /// Double-clicking an entry accepts it like Enter.
        /// </summary>
        private void CompletionList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => AcceptCompletion();

        // ── closing ───────────────────────────────────────────────────────────

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Validates again now, because the debounce timer may not have run since the last
            // keystroke.
            ValidateAll();
            // Errors do not block saving, as with the adventure itself; they are only confirmed.
            if (!Editor.IsReadOnly && _errorCount > 0 &&
                MessageBox.Show(this, $"The script has {_errorCount} error(s).\n\nKeep it anyway?", "Script errors",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            // Setting DialogResult closes the modal window and returns true from ShowDialog. The
            // caller then reads GetScript or GetScripts.
            DialogResult = true;
        }

        /// <summary>A validation finding; the list shows its text.</summary>
        internal sealed record IssueRow(string? Script, int Line, string Text)
        {
            /// <summary>
            /// The findings list shows rows through ToString, so only the formatted text appears
            /// while Script and Line stay available for navigation.
            /// </summary>
            public override string ToString() => Text;
        }

        /// <summary>One completion entry; properties, so the list template can bind to them.</summary>
        internal sealed record CompletionEntry(string Label, string Detail, string Insert, string Glyph, Brush Colour);
    }
}
