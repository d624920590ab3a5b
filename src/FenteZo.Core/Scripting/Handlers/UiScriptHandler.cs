/*
 * Resolves dotted script expressions such as Layout.NewLine, Text.Bold(...), Input.Noun,
 * Image.Show(...) and Voice.Set(...) against static member tables. Each member either returns a
 * formatted string, returns a value read from the current turn's input or pattern match, or
 * appends a side effect such as an image, voice command, output line or journal entry to the
 * interpreter result. UiScriptHandler.TryEvaluate first handles the two flat calls ShowImage and
 * HideImage. It then looks up the first chain segment in a case-insensitive dictionary and lets
 * that table read the member. Voice commands are appended to the result list in the order the
 * script calls them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenteZo.Core.Models;
using FenteZo.Core.Parsing;

namespace FenteZo.Core.Scripting.Handlers
{
    /// <summary>
    /// Handler for the 'UI' script families: Layout, Text, Input, Hint, Image, Match, Topic, Journal, Output.
    /// </summary>
    internal class UiScriptHandler
    {
        /// <summary>
        /// Context used by TryEvaluate for the flat forms and handed to table reads; the table
        /// lambdas themselves reach state through the MemberCall's own context.
        /// </summary>
        private readonly IScriptInterpreterContext _ctx;
        /// <summary>
        /// Fixed rule returned by Layout.HR and by Layout.Line written without parentheses.
        /// </summary>
        private const string Rule = "────────────────────────────────";

        internal UiScriptHandler(IScriptInterpreterContext ctx)
        {
            _ctx = ctx;
        }

        /// <summary>
        /// Evaluates the argument at the given index and converts it with Str(..., true); a missing
        /// argument yields the fallback, so Text.Colour("hi") gets colour "white" and Text.Bold()
        /// gives "&lt;B&gt;&lt;/B&gt;".
        /// </summary>
        private static string Arg(MemberCall c, int index = 0, string fallback = "")
        {
            return c.Args.Count > index ? c.Ctx.Str(c.Ctx.Evaluate(c.Args[index]), true) : fallback;
        }

        /// <summary>
        /// Callers guard the null case, so a null input makes property reads return null and
        /// command members do nothing.
        /// </summary>
        private static InputContext Inp(MemberCall c)
        {
            return c.Ctx.State.Turn.CurrentInput;
        }

        /// <summary>
        /// Returns true when the expression belongs to a UI family; side-effect forms leave result
        /// null. The flat forms match only a single-segment chain written as a call, so a bare
        /// ShowImage without parentheses falls through to the table lookup.
        /// </summary>
        internal bool TryEvaluate(MemberCallExpr mem, List<string> chain, List<ScriptNode> args, out object result)
        {

            /* The two flat forms kept for one-liners */
            if (chain.Count == 1 && _ctx.Eq(chain[0], "ShowImage") && mem.IsCall)
            {
                _ctx.Result.ImagesToShow.Add(BuildImageShow(_ctx, args));
                result = null;
                return true;
            }
            if (chain.Count == 1 && _ctx.Eq(chain[0], "HideImage") && mem.IsCall)
            {
                _ctx.Result.HideImage = true;
                result = null;
                return true;
            }

            result = null;
            // The lookup is by first segment only; the table decides whether the rest of the chain
            // names a known member.
            if (Tables.TryGetValue(chain[0], out MemberTable table))
            {
                if (table.TryRead(_ctx, this, mem, chain, args, out result))
                    return true;
                // With two or more segments, an unmatched Input member is still reported as
                // handled, so a script reading Input.Foo does not fail; a bare Input with one
                // segment returns false.
                if (_ctx.Eq(chain[0], "Input")) return chain.Count >= 2;  /* unknown Input.* reads as nothing */
                // Only an unknown Layout property with exactly two segments becomes an empty
                // string; an unknown call such as Layout.Foo() or a deeper chain returns false.
                if (_ctx.Eq(chain[0], "Layout") && chain.Count == 2 && !mem.IsCall) { result = string.Empty; return true; }  /* unknown members reads as nothing */
                return false;
            }
            return false;
        }

        /* ===================== Layout ===================== */
        static string NormaliseFontSize(string s) => s.ToLowerInvariant() switch
        {
            "smaller" => "Smaller",
            "small" => "Small",
            "large" or "big" => "Large",
            "larger" or "bigger" => "Larger",
            _ => "Normal"
        };

        /// <summary>
        /// Builds the image request shared by the flat ShowImage call and Image.Show; the first
        /// argument is read unconditionally as the alias.
        /// </summary>
        private static ImageShow BuildImageShow(IScriptInterpreterContext ctx, List<ScriptNode> args)
        {
            string alias = ctx.Str(ctx.Evaluate(args[0]), true);
            // With only an alias, no colour is requested.
            if (args.Count < 2)
                return new ImageShow(alias, null);
            string colour = ctx.Str(ctx.Evaluate(args[1]), true);
            /* a bare word such as red reads as the colour name itself */
            if (string.IsNullOrEmpty(colour) && args[1] is MemberCallExpr bare && bare.Chain.Count == 1 && !bare.IsCall)
                colour = bare.Chain[0];
            // An empty colour is stored as null, so "no colour" has a single representation
            // whichever path produced it.
            return new ImageShow(alias, string.IsNullOrEmpty(colour) ? null : colour);
        }

        /// <summary>
        /// Layout.Line(width) clamps the width to 1..120 and defaults to 32 when called with no
        /// argument, so Layout.Line(500) gives 120 characters and Layout.Line(0) gives 1.
        /// </summary>
        private static MemberTable Layout { get; } = new MemberTable("Layout", "Layout",
            ScriptMember.Prop("NewLine", "Layout.NewLine", "A new line", c => "\n", aliases: new[] { "NL" }),
            ScriptMember.Prop("Tab", "Layout.Tab", "A tab", c => "\t"),
            ScriptMember.Prop("Para", "Layout.Para", "A paragraph break", c => "\n\n"),
            ScriptMember.Any("Line", "Layout.Line / Layout.Line(width)", "A horizontal rule", c =>
                !c.Mem.IsCall ? Rule : new string('─', Math.Clamp(c.Args.Count > 0 ? c.Ctx.ToInt(c.Ctx.Evaluate(c.Args[0])) : 32, 1, 120))),
            ScriptMember.Prop("HR", "Layout.HR", "A horizontal rule", c => Rule),
            ScriptMember.Prop("Space", "Layout.Space", "A space", c => " "),
            ScriptMember.Prop("Quote", "Layout.Quote", "A double quote", c => "\"", aliases: new[] { "Q" }));

        /* ===================== Text ===================== */
        private static MemberTable Text { get; } = new MemberTable("Text", "Text",
            ScriptMember.Call("Bold", "Text.Bold(\"text\")", "Bold text", c => "<B>" + Arg(c) + "</B>"),
            ScriptMember.Call("Italic", "Text.Italic(\"text\")", "Italic text", c => "<I>" + Arg(c) + "</I>", aliases: new[] { "Italics" }),
            ScriptMember.Call("Upper", "Text.Upper(\"text\")", "UPPER CASE", c => Arg(c).ToUpperInvariant()),
            ScriptMember.Call("Lower", "Text.Lower(\"text\")", "lower case", c => Arg(c).ToLowerInvariant()),
            ScriptMember.Call("Colour", "Text.Colour(\"text\", \"colour\")", "Coloured text", c => $"<COL:{Arg(c, 1, "white")}>{Arg(c)}</COL>", aliases: new[] { "Color" }),
            ScriptMember.Call("Font", "Text.Font(\"text\", \"size\")", "Resized text", c => $"<FONT:{NormaliseFontSize(Arg(c, 1, "Normal"))}>{Arg(c)}</FONT>"),
            ScriptMember.Prop("Quote", "Text.Quote", "A double quote", c => "\"", aliases: new[] { "DoubleQuote" }));

        /* ===================== Input ===================== */
        private static MemberTable Input { get; } = new MemberTable("Input", "Input",
            ScriptMember.Prop("Action", "Input.Action", "The matched action", c => Inp(c)?.Action),
            ScriptMember.Prop("Verb", "Input.Verb", "The verb typed", c => Inp(c)?.Verb),
            ScriptMember.Prop("Noun", "Input.Noun", "The noun typed", c => Inp(c)?.Noun),
            ScriptMember.Prop("Target", "Input.Target", "The second noun typed", c => Inp(c)?.Target),
            ScriptMember.Prop("Adjective", "Input.Adjective", "The adjective typed", c => Inp(c)?.Adjective),
            ScriptMember.Prop("Raw", "Input.Raw", "The whole input", c => Inp(c)?.Raw),
            ScriptMember.Prop("IsAmbiguous", "Input.IsAmbiguous", "True if the noun matched several things", c => Inp(c)?.IsAmbiguous),
            ScriptMember.Any("Continue", "Input.Continue", "Falls through to the next layer", c => { var i = Inp(c); if (i != null) i.ContinueRequested = true; return null; }),
            ScriptMember.Call("Redirect", "Input.Redirect(\"action\")", "Hands over to another action", c => { var i = Inp(c); if (i != null) i.RedirectAction = Arg(c); return null; }, minArgs: 1),
            ScriptMember.Call("Override", "Input.Override(\"itemName\")", "Replaces the noun", c => { var i = Inp(c); if (i != null) i.OverrideNoun = Arg(c); return null; }, minArgs: 1),
            ScriptMember.Call("HasAdjective", "Input.HasAdjective(\"word\")", "True if that adjective was typed", c => Inp(c)?.HasAdjective(Arg(c)), minArgs: 1),
            ScriptMember.Any("NounItem.*", "Input.NounItem.Exists / .Name / .IsPickable / .IsVisible / .IsWearable / .IsWorn / .IsHere", "The item the noun matched", c =>
            {
                // Chain[2] is the property after NounItem. A null input gives null, but a missing
                // item gives false or an empty name, so scripts can test properties without first
                // checking Exists.
                var input = Inp(c);
                var item = input?.NounItem;
                if (input == null) return null;
                switch (c.Chain[2].ToLowerInvariant())
                {
                    case "exists": return item != null;
                    case "name": return item?.Name ?? string.Empty;
                    case "ispickable": return item?.IsPickable ?? false;
                    case "isvisible": return item?.IsVisible ?? false;
                    case "iswearable": return item?.IsWearable ?? false;
                    // IsWorn also requires that the player still holds the item by Id, not just
                    // the item's own worn flag.
                    case "isworn": return item != null && item.IsWorn && c.Ctx.State.Player.HasItem(item.Id);
                    // IsHere compares Ids against the items visible in the current state rather
                    // than checking the item's own location.
                    case "ishere": return item != null && MatchContext.GetVisibleItems(c.Ctx.State).Any(i => i.Id == item.Id);
                }
                return null;
            }),
            ScriptMember.Any("TargetItem.*", "Input.TargetItem.Exists / .Name / .IsPickable / .IsVisible", "The item the second noun matched", c =>
            {
                // Mirrors NounItem for the second noun but supports fewer properties; any other
                // name, including IsWorn or IsHere, returns null.
                var input = Inp(c);
                var item = input?.TargetItem;
                if (input == null) return null;
                switch (c.Chain[2].ToLowerInvariant())
                {
                    case "exists": return item != null;
                    case "name": return item?.Name ?? string.Empty;
                    case "ispickable": return item?.IsPickable ?? false;
                    case "isvisible": return item?.IsVisible ?? false;
                }
                return null;
            }),
            ScriptMember.Any("TargetNPC.*", "Input.TargetNPC.Exists / .Name / .IsEnabled / .IsAlive / .IsHere", "The NPC the input matched", c =>
            {
                // IsHere for an NPC compares its location Id with the player's current location
                // Id.
                var input = Inp(c);
                var npc = input?.TargetNPC;
                if (input == null) return null;
                switch (c.Chain[2].ToLowerInvariant())
                {
                    case "exists": return npc != null;
                    case "name": return npc?.Name ?? string.Empty;
                    case "isenabled": return npc?.IsEnabled ?? false;
                    case "isalive": return npc?.IsAlive ?? false;
                    case "ishere": return npc != null && npc.CurrentLocationId == c.Ctx.State.Player.CurrentLocationId;
                }
                return null;
            }));

        /* ===================== Misc ===================== */
        /* Hint */
        private static MemberTable Hint { get; } = new MemberTable("Hint", "Hint",
            ScriptMember.Any("Continue", "Hint.Continue", "Falls through from the location's OnHint to the global one", c => { c.Ctx.Result.ContinueRequested = true; return null; }));
        /* Image */
        private static MemberTable Image { get; } = new MemberTable("Image", "Image",
            ScriptMember.Call("Show", "Image.Show(\"alias\" [, \"colour\"])", "Shows an image", c => { c.Ctx.Result.ImagesToShow.Add(BuildImageShow(c.Ctx, c.Args)); return null; }),
            ScriptMember.Call("Hide", "Image.Hide()", "Hides the image", c => { c.Ctx.Result.HideImage = true; return null; }));
        /* Match */
        private static MemberTable Match { get; } = new MemberTable("Match", "Match",
            ScriptMember.Call("Group", "Match.Group(\"name\")", "A value captured by the matched pattern", c => c.Ctx.State.Turn.LastPatternMatch?.Roles is { } r && r.TryGetValue(Arg(c), out var v) ? v : string.Empty),
            ScriptMember.Call("HasGroup", "Match.HasGroup(\"name\")", "True if that value was captured", c => c.Ctx.State.Turn.LastPatternMatch?.Roles is { } r && r.TryGetValue(Arg(c), out var v) && !string.IsNullOrEmpty(v)));
        /* Topic */
        private static MemberTable Topic { get; } = new MemberTable("Topic", "Topic",
            ScriptMember.Any("Current.*", "Topic.Current.Keyword / .IsDiscussed", "The topic just matched by ask or tell", c =>
            {
                // With no pattern match or no matched topic, Keyword reads as empty and
                // IsDiscussed as false; an unknown property reads as null.
                var topic = c.Ctx.State.Turn.LastPatternMatch?.MatchedTopic;
                return c.Chain[2].ToLowerInvariant() switch
                {
                    "keyword" => topic?.Keyword ?? string.Empty,
                    "isdiscussed" => topic?.IsDiscussed ?? false,
                    _ => null
                };
            }));
        /* Journal */
        private static MemberTable Journal { get; } = new MemberTable("Journal", "Journal",
            ScriptMember.Call("Add", "Journal.Add(\"text\")", "Adds an entry at this turn", c => { c.Ctx.State.Player.Journal.Add(new JournalEntry { Turn = c.Ctx.State.TurnCount, Text = c.Ctx.Str(c.Ctx.Evaluate(c.Args[0]), true) }); return null; }),
            ScriptMember.Any("Count", "Journal.Count", "Entries so far", c => (float)c.Ctx.State.Player.Journal.Count));
        /* Output */
        private static MemberTable Output { get; } = new MemberTable("Output", "Output",
            ScriptMember.Call("Text", "Output.Text(\"text\")", "Prints the text; same as OutputText", c =>
            {
                // The text is evaluated once, then charged, added to the result's output lines and
                // sent to the state's output, in that order.
                var t = Arg(c);
                c.Ctx.ChargeOutput(t); c.Ctx.Result.OutputLines.Add(t); c.Ctx.State.Output(t);
                return null;
            }));

        /// <summary>
        /// The comparer is OrdinalIgnoreCase, so "layout.newline" and "LAYOUT.NewLine" resolve to
        /// the same table.
        /// </summary>
        internal static readonly IReadOnlyDictionary<string, MemberTable> Tables = new Dictionary<string, MemberTable>(StringComparer.OrdinalIgnoreCase)
        {
            ["Layout"] = Layout, ["Text"] = Text, ["Input"] = Input, ["Hint"] = Hint,
            ["Image"] = Image, ["Match"] = Match, ["Topic"] = Topic, ["Journal"] = Journal, ["Output"] = Output
        };
    }

    /// <summary>
    /// Handler for the 'Voice' script family: direct voice commands, queued in order with the output.
    /// </summary>
    internal class VoiceScriptHandler
    {
        /// <summary>
        /// Stored for TryEvaluate; the table lambdas use the MemberCall's context instead.
        /// </summary>
        private readonly IScriptInterpreterContext _ctx;

        internal VoiceScriptHandler(IScriptInterpreterContext ctx)
        {
            _ctx = ctx;
        }

        /// <summary>
        /// Builds one command and appends it to the result. The profile is set only when non-null,
        /// so Reset, Pause and Resume leave ProfileName unset, while Voice.Set() with no argument
        /// sets it to an empty string.
        /// </summary>
        private static object Send(MemberCall c, VoiceCommandType type, string profile = null)
        {
            var voiceCommand = new VoiceCommand { Type = type };
            if (profile != null)
                voiceCommand.ProfileName = profile;
            c.Ctx.Result.VoiceCommands.Add(voiceCommand);
            return null;
        }

        /// <summary>
        /// Delegates entirely to the table, with none of the fallbacks the UI handler applies to
        /// unknown members.
        /// </summary>
        internal bool TryEvaluate(MemberCallExpr mem, List<string> chain, List<ScriptNode> args, out object result)
        {
            return Table.TryRead(_ctx, this, mem, chain, args, out result);
        }

        /// <summary>
        /// The Set, Reset, Pause and Resume calls only queue commands and return null; IsEnabled
        /// reads the session's TTSEnabled flag directly.
        /// </summary>
        internal static readonly MemberTable Table = new MemberTable("Voice", "Voice",
            ScriptMember.Call("Set", "Voice.Set(\"profileName\")", "Switches the voice for the output that follows", c => Send(c, VoiceCommandType.SetVoice, c.Args.Count > 0 ? c.Ctx.Str(c.Ctx.Evaluate(c.Args[0]), true) : string.Empty)),
            ScriptMember.Call("Reset", "Voice.Reset()", "Goes back to the narrator's voice", c => Send(c, VoiceCommandType.ResetVoice)),
            ScriptMember.Call("Pause", "Voice.Pause()", "Pauses speech", c => Send(c, VoiceCommandType.Pause)),
            ScriptMember.Call("Resume", "Voice.Resume()", "Resumes speech", c => Send(c, VoiceCommandType.Resume)),
            ScriptMember.Prop("IsEnabled", "Voice.IsEnabled", "True if speech is on for this session", c => c.Ctx.State.TTSEnabled));
    }
}
