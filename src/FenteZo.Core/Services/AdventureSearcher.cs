using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using FenteZo.Core.Models;

namespace FenteZo.Core.Services
{
    /// <summary>
    /// Options steering the Find and Replace search.
    /// </summary>
    public record SearchOptions(string Text, bool MatchCase = false, bool WholeWord = false);

    /// <summary>
    /// One match of a search, from any adventure (game data) field or any code field. Built by AdventureSearcher.
    /// </summary>
    public class FindResult
    {
        /// <summary>Kind of the field that matched (Name, Description, Pattern, Script or Setting).</summary>
        public string Category { get; init; } = string.Empty;
        /// <summary>Kind of the owning record.</summary>
        public FindOwnerKind OwnerKind { get; init; }
        /// <summary>Name of the owning record, for display.</summary>
        public string OwnerName { get; init; } = string.Empty;
        /// <summary>Id of the owning location, item or NPC (the NPC's id for a topic), and -1 for everything else.</summary>
        public int OwnerId { get; init; } = -1;
        /// <summary>The owning object; the trigger name for global code and null for the adventure commands.</summary>
        public object? OwnerObject { get; init; }
        /// <summary>The NPC that owns a topic. Null for every other match.</summary>
        public NPC? ParentNpc { get; init; }
        /// <summary>Display name of the field that matched.</summary>
        public string Field { get; init; } = string.Empty;
        /// <summary>Trigger name of the script (event name, command pattern, outcome key), where there is one.</summary>
        public string? Trigger { get; init; }
        /// <summary>True for code fields.</summary>
        public bool IsScript { get; init; }
        /// <summary>1-based line of the match.</summary>
        public int Line { get; init; } = 1;
        /// <summary>0-based column of the match on its line.</summary>
        public int Column { get; init; }
        /// <summary>Character length of the matched text.</summary>
        public int MatchLength { get; init; }
        /// <summary>The matching line, trimmed, for display.</summary>
        public string Snippet { get; init; } = string.Empty;
    }

    /// <summary>
    /// Pure search service for the Find and Replace activity: walks every searchable piece of an adventure, the game
    /// data and the code, and returns the catalog rows. Matching is a regex scan, optionally whole-word.
    /// No I/O beyond reading the given adventure.
    /// </summary>
    public static class AdventureSearcher
    {
        /// <summary>
        /// Scans the whole adventure for the needle and returns one row per matching line. The order is the adventure
        /// settings and global data first, then locations, items and NPCs with their topics.
        /// </summary>
        public static List<FindResult> Search(Adventure? adv, SearchOptions options)
        {
            var results = new List<FindResult>();
            // A null adventure or an empty needle gives an empty list, never null. A
            // whitespace-only needle is still searched.
            if (adv == null || string.IsNullOrEmpty(options.Text))
            {
                return results;
            }

            // Escaping makes the needle literal, so "." or "(" match only themselves and never act
            // as regex syntax.
            var escaped = Regex.Escape(options.Text);
            // The optional whole word boundary is letters, digits and underscore.
            var pattern = options.WholeWord
                ? @"(?<![\p{L}\p{N}_])" + escaped + @"(?![\p{L}\p{N}_])"
                : escaped;
            // CultureInvariant keeps case folding the same whatever the current culture is. With
            // MatchCase the comparison is ordinal, so culture plays no part. For whole word, "cat"
            // matches "the cat." and a field that is just "cat", but not "cats" or "my_cat".
            var rx = new Regex(pattern, options.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Every Scan call appends to the shared list, so the order of the calls below is the
            // order of the rows.
            var s = new Scanner(rx, results);

            // Adventure game data.
            s.Scan(adv.AdventureName, "Setting", FindOwnerKind.Adventure, adv.AdventureName, -1, adv, "Adventure name");
            s.Scan(adv.Author, "Setting", FindOwnerKind.Adventure, adv.AdventureName, -1, adv, "Author");
            s.Scan(adv.Version, "Setting", FindOwnerKind.Adventure, adv.AdventureName, -1, adv, "Version");
            s.Scan(adv.Language, "Setting", FindOwnerKind.Adventure, adv.AdventureName, -1, adv, "Language");
            s.Scan(adv.Description, "Setting", FindOwnerKind.Adventure, adv.AdventureName, -1, adv, "Description");
            s.Scan(adv.IntroText, "Setting", FindOwnerKind.Adventure, adv.AdventureName, -1, adv, "Intro text");
            s.Scan(adv.NarratorVoiceId, "Setting", FindOwnerKind.Adventure, adv.AdventureName, -1, adv, "Narrator voice id");
            s.Scan(adv.FrontScreenImage, "Setting", FindOwnerKind.Adventure, adv.AdventureName, -1, adv, "Front screen image");
            s.Scan(adv.FrontScreenText, "Setting", FindOwnerKind.Adventure, adv.AdventureName, -1, adv, "Front screen text");
            foreach (var kv in adv.GlobalEvents)
            {
                // For global code the owner object is the trigger name string itself, and the
                // field label adds the kind of code.
                s.Scan(kv.Value, "Script", FindOwnerKind.GlobalEvent, kv.Key, -1, kv.Key, kv.Key + " (global event)", kv.Key, isScript: true);
            }
            foreach (var kv in adv.GlobalProcedures)
            {
                s.Scan(kv.Value, "Script", FindOwnerKind.GlobalProcedure, kv.Key, -1, kv.Key, kv.Key + " (procedure)", kv.Key, isScript: true);
            }
            foreach (var kv in adv.GlobalFunctions)
            {
                s.Scan(kv.Value, "Script", FindOwnerKind.GlobalFunction, kv.Key, -1, kv.Key, kv.Key + " (function)", kv.Key, isScript: true);
            }
            foreach (var v in adv.GlobalVariables)
            {
                s.Scan(v.Name, "Setting", FindOwnerKind.GlobalVariable, v.Name, -1, v, "Global variable name");
                // A null value becomes a null string, which Scan skips, so it yields no row.
                s.Scan(v.Value?.ToString(), "Setting", FindOwnerKind.GlobalVariable, v.Name, -1, v, "Global variable value");
            }
            foreach (var t in adv.Timers)
            {
                s.Scan(t.Name, "Setting", FindOwnerKind.Timer, t.Name, -1, t, "Timer name");
            }
            foreach (var d in adv.Daemons)
            {
                s.Scan(d.Name, "Setting", FindOwnerKind.Daemon, d.Name, -1, d, "Daemon name");
                s.Scan(d.Script, "Script", FindOwnerKind.Daemon, d.Name, -1, d, "Daemon script", isScript: true);
            }
            // The adventure commands have no owning object, so OwnerObject stays null for these
            // rows.
            s.Scan(adv.AdventurePatterns, "Pattern", FindOwnerKind.AdventurePatterns, "Adventure commands", -1, null, "Adventure commands");
            foreach (var kv in adv.PatternOverrides)
            {
                var action = kv.Key;
                var ov = kv.Value;
                // The action key itself is searchable, besides the override's texts.
                s.Scan(action, "Pattern", FindOwnerKind.PatternOverride, action, -1, ov, "Built-in command action");
                s.Scan(ov.CustomFailureText, "Pattern", FindOwnerKind.PatternOverride, action, -1, ov, "Custom failure text");
                foreach (var o in ov.OutcomeScripts)
                {
                    s.Scan(o.ResponseText, "Pattern", FindOwnerKind.PatternOverride, action, -1, ov, o.Name + " response text");
                    // The trigger joins the action and the outcome name. Action "open" with
                    // outcome "Fail" gives "open:Fail".
                    s.Scan(o.Script, "Script", FindOwnerKind.PatternOverride, action, -1, ov, o.Name + " outcome script", action + ":" + o.Name, isScript: true);
                }
            }
            foreach (var m in adv.MediaFiles)
            {
                // Media rows are named by file name, not by display name, so a row for a renamed
                // file still shows its file name.
                s.Scan(m.DisplayName, "Setting", FindOwnerKind.Media, m.FileName, -1, m, "Media name");
                s.Scan(m.Alias, "Setting", FindOwnerKind.Media, m.FileName, -1, m, "Media alias");
                s.Scan(m.Description, "Setting", FindOwnerKind.Media, m.FileName, -1, m, "Media description");
            }
            foreach (var kv in adv.VoiceProfiles)
            {
                s.Scan(kv.Key, "Setting", FindOwnerKind.VoiceProfile, kv.Key, -1, kv.Value, "Voice profile key");
                s.Scan(kv.Value.Name, "Setting", FindOwnerKind.VoiceProfile, kv.Key, -1, kv.Value, "Voice profile name");
                s.Scan(kv.Value.Description, "Setting", FindOwnerKind.VoiceProfile, kv.Key, -1, kv.Value, "Voice profile description");
            }
            foreach (var loc in adv.Locations)
            {
                s.Scan(loc.Name, "Name", FindOwnerKind.Location, loc.Name, loc.Id, loc, "Name");
                s.Scan(loc.LongDescription, "Description", FindOwnerKind.Location, loc.Name, loc.Id, loc, "Long description");
                s.Scan(loc.ShortDescription, "Description", FindOwnerKind.Location, loc.Name, loc.Id, loc, "Short description");
                s.Scan(loc.ImageAlias, "Setting", FindOwnerKind.Location, loc.Name, loc.Id, loc, "Image alias");
                s.Scan(loc.AudioAlias, "Setting", FindOwnerKind.Location, loc.Name, loc.Id, loc, "Audio alias");
                foreach (var link in loc.Links)
                {
                    // The exit's direction is built into the field label, so a match on the
                    // direction shows that same text in the label.
                    s.Scan(link.Direction, "Description", FindOwnerKind.Location, loc.Name, loc.Id, loc, "Exit " + link.Direction + " — direction");
                    s.Scan(link.Description, "Description", FindOwnerKind.Location, loc.Name, loc.Id, loc, "Exit " + link.Direction + " — description");
                    s.Scan(link.ExitDescription, "Description", FindOwnerKind.Location, loc.Name, loc.Id, loc, "Exit " + link.Direction + " — exit description");
                    foreach (var dest in link.Destinations)
                    {
                        s.Scan(dest.Condition, "Script", FindOwnerKind.Location, loc.Name, loc.Id, loc, "Exit " + link.Direction + " — destination condition", isScript: true);
                        s.Scan(dest.DestinationScript, "Script", FindOwnerKind.Location, loc.Name, loc.Id, loc, "Exit " + link.Direction + " — destination script", isScript: true);
                    }
                }
                foreach (var v in loc.Variables)
                {
                    s.Scan(v.Name, "Setting", FindOwnerKind.Location, loc.Name, loc.Id, loc, "Variable name");
                    s.Scan(v.Value?.ToString(), "Setting", FindOwnerKind.Location, loc.Name, loc.Id, loc, "Variable " + v.Name + " value");
                }
                foreach (var fur in loc.Furniture)
                {
                    s.Scan(fur.Name, "Name", FindOwnerKind.Location, loc.Name, loc.Id, loc, "Furniture name");
                    // The aliases are searched as one joined line, so Column counts into the
                    // joined text. With aliases "lamp" and "torch" the line is "lamp, torch", and
                    // a match on "torch" has Column 6. A needle like "p, t" can match across two
                    // aliases.
                    s.Scan(string.Join(", ", fur.Aliases), "Name", FindOwnerKind.Location, loc.Name, loc.Id, loc, "Furniture " + fur.Name + " aliases");
                    s.Scan(fur.Description, "Description", FindOwnerKind.Location, loc.Name, loc.Id, loc, "Furniture " + fur.Name + " description");
                }
                foreach (var kv in loc.Events)
                {
                    s.Scan(kv.Value, "Script", FindOwnerKind.Location, loc.Name, loc.Id, loc, kv.Key + " script", kv.Key, isScript: true);
                }
                // Command patterns come after a location's events, so their rows follow the event
                // rows.
                ScanPatterns(s, loc.Patterns, FindOwnerKind.Location, loc.Name, loc.Id, loc);
            }
            foreach (var item in adv.Items)
            {
                s.Scan(item.Name, "Name", FindOwnerKind.Item, item.Name, item.Id, item, "Name");
                s.Scan(string.Join(", ", item.Aliases), "Name", FindOwnerKind.Item, item.Name, item.Id, item, "Aliases");
                s.Scan(item.Description, "Description", FindOwnerKind.Item, item.Name, item.Id, item, "Long description");
                s.Scan(item.ShortDescription, "Description", FindOwnerKind.Item, item.Name, item.Id, item, "Short description");
                foreach (var v in item.Variables)
                {
                    s.Scan(v.Name, "Setting", FindOwnerKind.Item, item.Name, item.Id, item, "Variable name");
                    s.Scan(v.Value?.ToString(), "Setting", FindOwnerKind.Item, item.Name, item.Id, item, "Variable " + v.Name + " value");
                }
                foreach (var kv in item.Events)
                {
                    s.Scan(kv.Value, "Script", FindOwnerKind.Item, item.Name, item.Id, item, kv.Key + " script", kv.Key, isScript: true);
                }
                ScanPatterns(s, item.Patterns, FindOwnerKind.Item, item.Name, item.Id, item);
            }
            foreach (var npc in adv.NPCs)
            {
                s.Scan(npc.Name, "Name", FindOwnerKind.NPC, npc.Name, npc.Id, npc, "Name");
                s.Scan(string.Join(", ", npc.Aliases), "Name", FindOwnerKind.NPC, npc.Name, npc.Id, npc, "Aliases");
                s.Scan(npc.Description, "Description", FindOwnerKind.NPC, npc.Name, npc.Id, npc, "Long description");
                s.Scan(npc.ShortDescription, "Description", FindOwnerKind.NPC, npc.Name, npc.Id, npc, "Short description");
                s.Scan(npc.EnterMessage, "Description", FindOwnerKind.NPC, npc.Name, npc.Id, npc, "Enter message");
                s.Scan(npc.LeaveMessage, "Description", FindOwnerKind.NPC, npc.Name, npc.Id, npc, "Leave message");
                s.Scan(npc.VoiceProfile, "Setting", FindOwnerKind.NPC, npc.Name, npc.Id, npc, "Voice profile");
                s.Scan(npc.MovementScript, "Script", FindOwnerKind.NPC, npc.Name, npc.Id, npc, "Movement script", isScript: true);
                foreach (var v in npc.Variables)
                {
                    s.Scan(v.Name, "Setting", FindOwnerKind.NPC, npc.Name, npc.Id, npc, "Variable name");
                    s.Scan(v.Value?.ToString(), "Setting", FindOwnerKind.NPC, npc.Name, npc.Id, npc, "Variable " + v.Name + " value");
                }
                foreach (var kv in npc.Events)
                {
                    s.Scan(kv.Value, "Script", FindOwnerKind.NPC, npc.Name, npc.Id, npc, kv.Key + " script", kv.Key, isScript: true);
                }
                ScanPatterns(s, npc.Patterns, FindOwnerKind.NPC, npc.Name, npc.Id, npc);
                // Topics come after all of the NPC's own fields, so their rows follow the NPC's
                // rows.
                foreach (var topic in npc.Topics)
                {
                    // Topic rows carry the NPC's id and ParentNpc, with the owner name built as
                    // "NPC name: keyword". A search result can therefore lead back to both the NPC
                    // and the topic.
                    var keyword = topic.Keyword;
                    var tOwner = npc.Name + ": " + keyword;
                    s.Scan(keyword, "Name", FindOwnerKind.Topic, tOwner, npc.Id, topic, "Topic keyword", parentNpc: npc);
                    s.Scan(string.Join(", ", topic.Aliases), "Name", FindOwnerKind.Topic, tOwner, npc.Id, topic, "Topic aliases", parentNpc: npc);
                    s.Scan(topic.Response, "Description", FindOwnerKind.Topic, tOwner, npc.Id, topic, "Topic response", parentNpc: npc);
                    s.Scan(topic.Script, "Script", FindOwnerKind.Topic, tOwner, npc.Id, topic, "Topic script", isScript: true, parentNpc: npc);
                }
            }
            return results;
        }

        /// <summary>
        /// Scans each command pattern: the label (a display name), the phrasing, and the command's inline code.
        /// </summary>
        private static void ScanPatterns(Scanner s, List<CommandPattern> patterns, FindOwnerKind kind, string ownerName, int ownerId, object owner)
        {
            foreach (var p in patterns)
            {
                // A blank or whitespace-only label falls back to the phrasing, and only for the
                // field's display name. The label itself is still scanned as it stands.
                var name = string.IsNullOrWhiteSpace(p.Label) ? p.Pattern : p.Label;
                s.Scan(p.Label, "Pattern", kind, ownerName, ownerId, owner, "Command label");
                s.Scan(p.Pattern, "Pattern", kind, ownerName, ownerId, owner, "Phrasing");
                // The phrasing is the trigger for the command's inline code.
                s.Scan(p.InlineScript, "Script", kind, ownerName, ownerId, owner, "Command \"" + name + "\" script", p.Pattern, isScript: true);
            }
        }

        /// <summary>
        /// The per line walk shared by the text fields and the code, matching one line at a time so a result carries a
        /// single line with its 1-based line number, column and match length.
        /// </summary>
        private sealed class Scanner
        {
            private readonly Regex _rx;
            private readonly List<FindResult> _results;

            public Scanner(Regex rx, List<FindResult> results)
            {
                _rx = rx;
                _results = results;
            }

            /// <summary>Finds all lines of the text that match, one result each.</summary>
            public void Scan(string? text, string category, FindOwnerKind kind, string ownerName, int ownerId, object? owner, string field, string? trigger = null, bool isScript = false, NPC? parentNpc = null)
            {
                // Null or empty text gives no rows, which is how optional fields are skipped.
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }
                // The new lines are normalised before the split so no CRLF line keeps a trailing \r.
                var lines = text!.Replace("\r\n", "\n").Split('\n');
                // Lines are numbered from 1. A lone "\r" is not a break here, so text using only
                // "\r" counts as one line. A needle containing a newline can never match, because
                // no split line holds one.
                for (var i = 0; i < lines.Length; i++)
                {
                    // Only the first match on each line is reported, so a line holding the needle
                    // three times still gives one row. Column is that match's index in the
                    // untrimmed line, while Snippet is trimmed. With a line "    look lamp" and
                    // needle "lamp", Column is 9 but "lamp" sits at 5 in the snippet.
                    var m = _rx.Match(lines[i]);
                    if (m.Success)
                    {
                        // Each row copies the owner details passed in, so the same owner object
                        // appears on every row from its fields.
                        _results.Add(new FindResult
                        {
                            Category = category,
                            OwnerKind = kind,
                            OwnerName = ownerName,
                            OwnerId = ownerId,
                            OwnerObject = owner,
                            ParentNpc = parentNpc,
                            Field = field,
                            Trigger = trigger,
                            IsScript = isScript,
                            Line = i + 1,
                            Column = m.Index,
                            MatchLength = m.Length,
                            Snippet = lines[i].Trim()
                        });
                    }
                }
            }
        }
    }
}
