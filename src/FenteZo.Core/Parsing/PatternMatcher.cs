/*
 * Matches one line of player input against a compiled pattern, walking the pattern's tokens in
 * order while a shared cursor moves forward through the normalised input words. Pronouns are
 * replaced first with labels from the context's last mention. Fixed-word tokens are then located
 * by text search, while dynamic tokens pick items, NPCs, directions or topics by scoring the
 * context's candidates. Each step marks the input words it used, and the count of unused
 * meaningful words feeds a strictness check unless the match turned out ambiguous. The result
 * carries roles, matched objects, stack counts, the normalised typed text and any tied candidates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenteZo.Core.Models;

namespace FenteZo.Core.Parsing;

public static class PatternMatcher
{
    /// <summary>
    /// FindDirection consults these only for single-word directions, so typing "in" matches a
    /// direction listed as "inside" but not one listed as "go inside".
    /// </summary>
    private static readonly Dictionary<string, string> DirectionShortForms =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["in"] = "inside",
            ["out"] = "outside"
        };

    public static MatchResult Match(string input, CompiledPattern pattern, MatchContext ctx)
    {
        // Pronouns are replaced before normalising, so a substituted label is split into words and
        // matched exactly like typed text.
        input = ResolvePronounInput(input, ctx);
        var words = Normalise(input);
        if (words.Length == 0)
            return MatchResult.NoMatch;

        // Used only for wildcard roles, so the role keeps the typed casing; the bounds check in
        // the wildcard case falls back to the lower-case word.
        var originalWords = NormaliseOriginalCase(input);

        var roles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var matchedItems = new List<Item>();
        NPC? matchedNPC = null;
        Topic? matchedTopic = null;
        string? matchedDirection = null;
        var isAmbiguous = false;
        var isPlural = false;
        int? stackCount = null;
        var stackAll = false;
        // pos is the cursor shared by all tokens: each token searches from it and moves it
        // forward. consumed records which input words some token claimed, for the leftover count
        // after the loop.
        var pos = 0;
        var consumed = new bool[words.Length];

        // Marks indexes from up to to-1, clamping both ends so a negative start or an end past the
        // input does no harm.
        void Consume(int from, int to)
        {
            for (var c = Math.Max(0, from); c < to && c < consumed.Length; c++)
                consumed[c] = true;
        }

        // qualifiers keeps only those of the last single-item match, while the two ambiguous lists
        // gather every tied candidate across all tokens.
        var qualifiers = new List<string>();
        List<(Item Item, List<string> Qualifiers)> ambiguousCandidates = new();
        List<(NPC Npc, List<string> Qualifiers)> ambiguousNpcCandidates = new();

        for (var ti = 0; ti < pattern.Tokens.Count; ti++)
        {
            var token = pattern.Tokens[ti];

            switch (token.Kind)
            {
                case PatternTokenKind.Required:
                case PatternTokenKind.Literal:
                {
                    // Required and literal words may occur anywhere at or after pos; words skipped
                    // on the way stay unconsumed and count against strictness later.
                    var (found, variant, newPos) = FindVariant(token.Variants, words, pos);
                    if (!found)
                        return MatchResult.NoMatch;
                    // Marks only the variant's own words, counting back from its end. E.g. words
                    // "please open door" with variant "open" give newPos 2, so only index 1 is
                    // marked and "please" stays unconsumed.
                    Consume(newPos - (variant?.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length ?? 1), newPos);
                    pos = newPos;
                    if (token.RoleName is not null && variant is not null)
                        roles[token.RoleName] = variant;
                    break;
                }

                case PatternTokenKind.Optional:
                {
                    // Optional words must sit exactly at pos; when they are absent the cursor does
                    // not move.
                    var (found, variant, newPos) = FindVariantAt(token.Variants, words, pos);
                    if (found)
                    {
                        Consume(pos, newPos);
                        pos = newPos;
                        if (token.RoleName is not null && variant is not null)
                            roles[token.RoleName] = variant;
                    }
                    break;
                }

                case PatternTokenKind.Wildcard:
                {
                    // A wildcard yields its word when the next token is a single-item slot and
                    // that word is part of some candidate item's name, so the item slot can claim
                    // it instead.
                    if (pos < words.Length && ti + 1 < pattern.Tokens.Count &&
                        pattern.Tokens[ti + 1].Kind == PatternTokenKind.DynamicItem &&
                        !pattern.Tokens[ti + 1].Plural && WordBelongsToItemName(words[pos], ctx))
                        break;
                    // At the end of the input the wildcard matches nothing and sets no role, yet
                    // the match goes on.
                    if (pos >= words.Length) break;
                    Consume(pos, pos + 1);
                    if (token.RoleName is not null)
                        roles[token.RoleName] = pos < originalWords.Length ? originalWords[pos] : words[pos];
                    pos++;
                    break;
                }

                case PatternTokenKind.DynamicItem when token.Plural:
                {
                    // The plural slot collects every candidate named anywhere from pos onward;
                    // afterPos is the furthest end of any name found.
                    var (items, afterPos, hadPlural) = FindItems(words, pos, ctx, true);
                    if (items.Count == 0)
                    {
                        if (token.RoleName is not null && pos < words.Length)
                            roles[token.RoleName] = words[pos];
                        return MatchResult.NoMatch;
                    }
                    matchedItems.AddRange(items);
                    isPlural = hadPlural;
                    Consume(pos, afterPos);
                    pos = afterPos > pos ? afterPos : pos;
                    if (token.RoleName is not null)
                        roles[token.RoleName] = items[0].Name;
                    break;
                }

                case PatternTokenKind.DynamicItem:
                {
                    // The item search is limited to the words before the place where the next
                    // fixed word matches. E.g. "put coin in box" with pos 1: "in" is found at
                    // index 2, so the boundary is 2 and the window is just "coin".
                    var boundary = FindLiteralBoundary(pattern.Tokens, ti + 1, words, pos);
                    var (item, quality, matchedQualifiers, after, candidates) = BestItemMatch(words, pos, ctx, boundary);
                    if (item is not null)
                    {
                        // Stack words are read only for the first item matched, so a later item
                        // slot cannot overwrite the count.
                        if (matchedItems.Count == 0)
                            DetectStackWords(words, pos, item, roles, out stackCount, out stackAll);
                        matchedItems.Add(item);
                        qualifiers = matchedQualifiers;
                        // When no word of the name was located, after equals pos; one word is
                        // still consumed so the cursor always advances.
                        Consume(pos, after > pos ? after : pos + 1);
                        pos = after > pos ? after : pos + 1;
                        if (token.RoleName is not null)
                            roles[token.RoleName] = item.Label;
                        break;
                    }
                    // A tie is not a failure: the match continues flagged ambiguous, with the tied
                    // candidates kept in the result and the cursor moved past the tied name.
                    if (quality != NameMatchQuality.None)
                    {
                        isAmbiguous = true;
                        ambiguousCandidates.AddRange(candidates);
                        if (token.RoleName is not null && candidates.Count > 0)
                            roles[token.RoleName] = candidates[0].Item.Name;
                        Consume(pos, after > pos ? after : pos + 1);
                        pos = after > pos ? after : pos + 1;
                        break;
                    }
                    if (token.RoleName is not null && pos < words.Length)
                        roles[token.RoleName] = words[pos];
                    return MatchResult.NoMatch;
                }

                case PatternTokenKind.DynamicNPC:
                {
                    // Unlike items, NPC matching has no window, and a tied NPC consumes the rest
                    // of the input.
                    var (npc, quality, after, candidates) = BestNPCMatch(words, pos, ctx);
                    if (npc is not null)
                    {
                        matchedNPC = npc;
                        Consume(pos, after);
                        pos = after;
                        if (token.RoleName is not null)
                            roles[token.RoleName] = npc.Label;
                        break;
                    }
                    if (quality != NameMatchQuality.None)
                    {
                        isAmbiguous = true;
                        ambiguousNpcCandidates.AddRange(candidates);
                        if (token.RoleName is not null && candidates.Count > 0)
                            roles[token.RoleName] = candidates[0].Npc.Name;
                        Consume(pos, words.Length);
                        pos = words.Length;
                        break;
                    }
                    return MatchResult.NoMatch;
                }

                case PatternTokenKind.DynamicDir:
                {
                    // FindDirection returns the first context direction found anywhere from pos,
                    // together with the index just past it.
                    var (dir, after) = FindDirection(words, pos, ctx);
                    if (dir is null)
                        return MatchResult.NoMatch;
                    matchedDirection = dir;
                    // Counts back from after by the direction's word count. A short form such as
                    // "in" for "inside" is one word, and Max keeps at least one word marked.
                    Consume(after - Math.Max(1, Normalise(dir).Length), after);
                    pos = after;
                    if (token.RoleName is not null)
                        roles[token.RoleName] = dir;
                    break;
                }

                case PatternTokenKind.DynamicTopic:
                {
                    // Topics come from the NPC matched by an earlier token, so a topic slot
                    // without a preceding NPC match always fails.
                    if (matchedNPC is null)
                        return MatchResult.NoMatch;
                    var (topic, quality, after) = BestTopicMatch(matchedNPC, words, pos);
                    if (topic is not null)
                    {
                        matchedTopic = topic;
                        Consume(pos, after);
                        pos = after;
                        if (token.RoleName is not null)
                            roles[token.RoleName] = topic.Keyword;
                    }
                    else
                    {
                        // Without a unique topic the match still succeeds with MatchedTopic null:
                        // the first remaining word becomes the role, and all remaining words are
                        // consumed.
                        if (token.RoleName is not null && pos < words.Length)
                            roles[token.RoleName] = words[pos];
                        Consume(pos, words.Length);
                        pos = words.Length;
                    }
                    break;
                }
            }
        }

        // Ambiguous matches skip the strictness check so the tie can be reported even when stray
        // words remain.
        if (!isAmbiguous)
        {
            // Counts words no token claimed, ignoring stop words.
            var unconsumedMeaningful = 0;
            for (var i = 0; i < words.Length; i++)
                if (!consumed[i] && !StopWords.Default.Contains(words[i]))
                    unconsumedMeaningful++;

            // A verb template has only fixed-word tokens and exactly one required or literal among
            // them, e.g. "look" with optional "around"; under Standard strictness it tolerates no
            // leftover meaningful word.
            var thisIsVerbTemplate =
                pattern.Tokens.All(t => t.Kind is PatternTokenKind.Required or PatternTokenKind.Optional or PatternTokenKind.Literal) &&
                pattern.Tokens.Count(t => t.Kind is PatternTokenKind.Required or PatternTokenKind.Literal) == 1;

            if (!PassesStrictnessCheck(words, roles, ctx, unconsumedMeaningful, thisIsVerbTemplate))
                return MatchResult.NoMatch;
        }

        // MatchedItems is deduplicated because two item slots can resolve to the same item.
        // TypedText is the normalised input after pronoun replacement, not the raw line.
        return new MatchResult
        {
            IsMatch = true,
            Roles = roles,
            MatchedItems = matchedItems.Distinct().ToList(),
            MatchedNPC = matchedNPC,
            MatchedTopic = matchedTopic,
            MatchedDirection = matchedDirection,
            IsAmbiguous = isAmbiguous,
            IsPlural = isPlural,
            StackCount = stackCount,
            StackAll = stackAll,
            TypedText = string.Join(" ", words),
            Qualifiers = qualifiers,
            AmbiguousCandidates = ambiguousCandidates,
            AmbiguousNpcCandidates = ambiguousNpcCandidates
        };
    }

    /// <summary>
    /// Lenient accepts everything. Standard rejects input containing any hedge word, more leftover
    /// meaningful words than SkipWordThreshold, or any leftover at all in a verb template. Strict
    /// needs every non-stop word to equal, case-insensitively, a word of some role value, so words
    /// matched by tokens without a role fail it; it ignores the skipped count.
    /// </summary>
    private static bool PassesStrictnessCheck(string[] inputWords, Dictionary<string, string> roles,
        MatchContext ctx, int skipped, bool verbOnly) => ctx.Strictness switch
    {
        MatchStrictness.Lenient => true,
        MatchStrictness.Standard =>
            !inputWords.Any(w => StopWords.HedgeWords.Contains(w)) &&
            skipped <= ctx.SkipWordThreshold &&
            !(verbOnly && skipped > 0),
        MatchStrictness.Strict =>
            inputWords.Where(w => !StopWords.Default.Contains(w))
                .All(w => roles.Values.Any(v => v.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Any(vw => vw.Equals(w, StringComparison.OrdinalIgnoreCase)))),
        _ => true
    };

    /// <summary>
    /// True when the word equals a whole word of any normalised name of any candidate item, using
    /// the override list in place of visible items just as the item search does.
    /// </summary>
    private static bool WordBelongsToItemName(string word, MatchContext ctx)
    {
        foreach (var item in ctx.ItemCandidatesOverride ?? ctx.VisibleItems)
            foreach (var name in item.AllNames())
                if (Normalise(name).Contains(word))
                    return true;
        return false;
    }

    /// <summary>
    /// Replaces pronouns token by token on raw spaces; trailing punctuation is ignored for the test
    /// but lost when a label takes the token's place. "it", "them", "that" and "this" prefer the
    /// NPC only when it is flagged as last mentioned, then the item, then any NPC; "him" and "her"
    /// use the NPC only. Pronouns left unresolved stay as typed.
    /// </summary>
    private static string ResolvePronounInput(string input, MatchContext ctx)
    {
        var tokens = input.Split(' ');
        var resolved = new List<string>();

        foreach (var token in tokens)
        {
            switch (token.ToLowerInvariant().TrimEnd(',', '.', '!', '?'))
            {
                case "it" or "them":
                    if (ctx.LastMentionedIsNpc && ctx.LastMentionedNPC is not null)
                        resolved.Add(ctx.LastMentionedNPC.Label);
                    else if (ctx.LastMentionedItem is not null)
                        resolved.Add(ctx.LastMentionedItem.Label);
                    else if (ctx.LastMentionedNPC is not null)
                        resolved.Add(ctx.LastMentionedNPC.Label);
                    else
                        resolved.Add(token);
                    break;
                case "him" or "her":
                    resolved.Add(ctx.LastMentionedNPC is not null ? ctx.LastMentionedNPC.Label : token);
                    break;
                case "that" or "this":
                    if (ctx.LastMentionedIsNpc && ctx.LastMentionedNPC is not null)
                        resolved.Add(ctx.LastMentionedNPC.Label);
                    else if (ctx.LastMentionedItem is not null)
                        resolved.Add(ctx.LastMentionedItem.Label);
                    else if (ctx.LastMentionedNPC is not null)
                        resolved.Add(ctx.LastMentionedNPC.Label);
                    else
                        resolved.Add(token);
                    break;
                default:
                    resolved.Add(token);
                    break;
            }
        }

        return string.Join(" ", resolved);
    }

    /// <summary>
    /// Scores each candidate by its best name against the window, then narrows ties in order: most
    /// name words matched, carried preference, best quality, stack collapse, preference again, and
    /// a qualifier found in the label. Returns the item when one survives, otherwise null with the
    /// tied list.
    /// </summary>
    private static (Item? Item, NameMatchQuality Quality, List<string> Qualifiers, int MaxConsumedPos, List<(Item Item, List<string> Qualifiers)> AmbiguousCandidates) BestItemMatch(
        string[] words, int start, MatchContext ctx, int? end = null)
    {
        // The boundary is used only when it lies after start and within the input; otherwise the
        // window runs to the end.
        var searchEnd = end is int boundary && boundary > start && boundary <= words.Length ? boundary : words.Length;
        var available = words.Skip(start).Take(searchEnd - start).ToList();
        var scored = new List<(Item Item, NameMatchQuality Quality, List<string> Qualifiers, int Consumed, int MatchedCount)>();

        foreach (var item in ctx.ItemCandidatesOverride ?? ctx.VisibleItems)
        {
            var best = NameMatchQuality.None;
            var matchedName = item.Label;
            foreach (var name in item.AllNames())
            {
                var score = NameMatcher.Score(name, available);
                if (score > best)
                {
                    best = score;
                    matchedName = name;
                }
            }

            if (best == NameMatchQuality.None) continue;

            var matchedCount = NameMatcher.MatchedCount(matchedName, available);
            var qualifiers = NameMatcher.ExtractQualifiers(matchedName, available);
            var keywordWords = Normalise(matchedName);
            // consumed ends just past the furthest name word found, either exact or as a singular
            // of a typed plural. E.g. name "brass key" with window "the brass keys" from start 0
            // gives 3. It stays at start when no word is found.
            var consumed = start;
            foreach (var kw in keywordWords)
            {
                for (var i = start; i < searchEnd; i++)
                {
                    if (words[i] == kw || Singulars(words[i]).Contains(kw))
                    {
                        consumed = Math.Max(consumed, i + 1);
                        break;
                    }
                }
            }

            scored.Add((item, best, qualifiers, consumed, matchedCount));
        }

        if (scored.Count == 0)
            return (null, NameMatchQuality.None, new List<string>(), start, new List<(Item, List<string>)>());

        // Candidates whose name matched fewer input words are dropped before quality is compared.
        var maxMatchedAll = scored.Max(s => s.MatchedCount);
        var matchedAllOnly = scored.Where(s => s.MatchedCount == maxMatchedAll).ToList();

        // The preference filter is applied only when it splits the group; if all or none qualify,
        // the group is kept.
        if (ctx.ItemPref != ItemPreference.None)
        {
            var wantCarriedFirst = ctx.ItemPref == ItemPreference.Carried;
            var preferred = matchedAllOnly.Where(s => ctx.CarriedItemIds.Contains(s.Item.Id) == wantCarriedFirst).ToList();
            if (preferred.Count > 0 && preferred.Count < matchedAllOnly.Count)
                matchedAllOnly = preferred;
        }

        var bestQ = matchedAllOnly.Max(s => s.Quality);
        var bestCandidates = matchedAllOnly.Where(s => s.Quality == bestQ).ToList();

        // Tied items from one stack are interchangeable, so one represents them: preferred carried
        // state first, then IsWorn false before worn or unknown, then lowest Id.
        if (bestCandidates.Count > 1 && ItemStacks.AllSameStack(bestCandidates.Select(b => b.Item).ToList()))
        {
            var rep = bestCandidates
                .Select(b => b.Item)
                .OrderBy(i => ctx.ItemPref == ItemPreference.None ? 0
                    : ctx.CarriedItemIds.Contains(i.Id) == (ctx.ItemPref == ItemPreference.Carried) ? 0 : 1)
                .ThenBy(i => i.IsWorn != false ? 1 : 0)
                .ThenBy(i => i.Id)
                .First();
            bestCandidates = bestCandidates.Where(b => b.Item.Id == rep.Id).ToList();
        }

        // A second preference pass after stack collapse. When NotCarried is wanted and every tie
        // is carried, the first tie is taken instead of reporting ambiguity.
        if (bestCandidates.Count > 1 && ctx.ItemPref != ItemPreference.None)
        {
            var wantCarried = ctx.ItemPref == ItemPreference.Carried;
            var narrowed = bestCandidates.Where(b => ctx.CarriedItemIds.Contains(b.Item.Id) == wantCarried).ToList();
            if (narrowed.Count > 0 && narrowed.Count < bestCandidates.Count)
                bestCandidates = narrowed;
            else if (narrowed.Count == 0 && ctx.ItemPref == ItemPreference.NotCarried)
                bestCandidates = new List<(Item, NameMatchQuality, List<string>, int, int)> { bestCandidates[0] };
        }

        // Item1 and Item3 are the item and qualifier fields of the scored tuple.
        var allCandidates = bestCandidates.Select(b => (b.Item1, b.Item3)).ToList();

        if (bestCandidates.Count == 1)
            return (bestCandidates[0].Item1, bestQ, bestCandidates[0].Item3, bestCandidates[0].Item4, allCandidates);

        // With several ties left, the first whose label has a word equal to a typed qualifier wins
        // and is reported as Full quality.
        foreach (var (item, _, qualifiers, consumed, _) in bestCandidates)
        {
            var itemLower = Normalise(item.Label);
            if (qualifiers.Any(q => itemLower.Contains(q.ToLowerInvariant())))
                return (item, NameMatchQuality.Full, qualifiers, consumed, allCandidates);
        }

        // For a real tie the end position is the truncated mean of the candidates' ends; e.g. ends
        // 3 and 4 give 3.
        var avgConsumed = bestCandidates.Count > 0 ? (int)bestCandidates.Average(b => b.Item4) : start;
        return (null, bestQ, new List<string>(), avgConsumed, allCandidates);
    }

    /// <summary>
    /// Like item matching but without a window, preference or qualifier tie-breaks: the highest
    /// quality wins only when unique. Name words are found by exact match only, with no plural
    /// forms, and a tie returns start with empty qualifier lists.
    /// </summary>
    private static (NPC? NPC, NameMatchQuality Quality, int NewPos, List<(NPC Npc, List<string> Qualifiers)> AmbiguousCandidates) BestNPCMatch(
        string[] words, int start, MatchContext ctx)
    {
        var available = words.Skip(start).ToList();
        var scored = new List<(NPC, NameMatchQuality, int)>();

        foreach (var npc in ctx.NpcCandidatesOverride ?? ctx.VisibleNPCs)
        {
            var best = NameMatchQuality.None;
            var matchedName = npc.Label;
            foreach (var name in npc.AllNames())
            {
                var score = NameMatcher.Score(name, available);
                if (score > best)
                {
                    best = score;
                    matchedName = name;
                }
            }

            if (best == NameMatchQuality.None) continue;

            var keywordWords = Normalise(matchedName);
            var consumed = start;
            foreach (var kw in keywordWords)
                for (var i = start; i < words.Length; i++)
                    if (words[i] == kw) { consumed = Math.Max(consumed, i + 1); break; }

            scored.Add((npc, best, consumed));
        }

        if (scored.Count == 0)
            return (null, NameMatchQuality.None, start, new List<(NPC, List<string>)>());

        var bestQ = scored.Max(s => s.Item2);
        var bestCandidates = scored.Where(s => s.Item2 == bestQ).ToList();
        var allNpcCandidates = bestCandidates.Select(b => (b.Item1, new List<string>())).ToList();

        if (bestCandidates.Count == 1)
            return (bestCandidates[0].Item1, bestQ, bestCandidates[0].Item3, allNpcCandidates);

        return (null, bestQ, start, allNpcCandidates);
    }

    /// <summary>
    /// Scores each visible topic by its keyword and aliases but consumes only up to the keyword's
    /// words. A unique best topic wins; a tie returns null at start.
    /// </summary>
    private static (Topic? Topic, NameMatchQuality Quality, int NewPos) BestTopicMatch(NPC npc, string[] words, int start)
    {
        var available = words.Skip(start).ToList();
        var scored = new List<(Topic, NameMatchQuality, int)>();

        foreach (var topic in npc.Topics.Where(t => t.IsVisible))
        {
            var best = NameMatchQuality.None;
            var topicNames = new List<string> { topic.Keyword };
            topicNames.AddRange(topic.Aliases);

            foreach (var name in topicNames)
            {
                var score = NameMatcher.Score(name, available);
                if (score > best) best = score;
            }

            if (best == NameMatchQuality.None) continue;

            var keywordWords = Normalise(topic.Keyword);
            var consumed = start;
            foreach (var kw in keywordWords)
                for (var i = start; i < words.Length; i++)
                    if (words[i] == kw) { consumed = Math.Max(consumed, i + 1); break; }

            // When no keyword word appears, e.g. the match came through an alias, the topic takes
            // the rest of the input.
            if (consumed == start) consumed = words.Length;
            scored.Add((topic, best, consumed));
        }

        if (scored.Count == 0)
            return (null, NameMatchQuality.None, start);

        var bestQ = scored.Max(s => s.Item2);
        var bestCandidates = scored.Where(s => s.Item2 == bestQ).ToList();

        if (bestCandidates.Count == 1)
            return (bestCandidates[0].Item1, bestQ, bestCandidates[0].Item3);

        return (null, bestQ, start);
    }

    /// <summary>
    /// Collects every candidate whose name appears as a whole word sequence from start onward or,
    /// for one-word names when plurals are wanted or a quantifier leads, as a plural of that name.
    /// The third value is true for a quantifier or when a plural form rather than the name itself
    /// matched.
    /// </summary>
    private static (List<Item> Items, int NewPos, bool HadPlural) FindItems(string[] words, int start, MatchContext ctx, bool wantPlural)
    {
        var hadPlural = false;
        // The quantifier counts only as the very first word at start; searching begins after it,
        // but furthest moves only through later matches.
        var hasQuantifier = start < words.Length &&
            (words[start] == "all" || words[start] == "every" || words[start] == "each");
        var searchStart = hasQuantifier ? start + 1 : start;

        var found = new List<Item>();
        var furthest = start;

        foreach (var item in ctx.ItemCandidatesOverride ?? ctx.VisibleItems)
        {
            var matched = false;
            foreach (var name in item.AllNames())
            {
                var nameWords = Normalise(name);
                for (var i = searchStart; i < words.Length; i++)
                {
                    if (MatchesAt(words, i, nameWords))
                    {
                        found.Add(item);
                        furthest = Math.Max(furthest, i + nameWords.Length);
                        matched = true;
                        break;
                    }
                    if ((wantPlural || hasQuantifier) && nameWords.Length == 1 &&
                        Singulars(words[i]).Contains(nameWords[0]))
                    {
                        found.Add(item);
                        furthest = Math.Max(furthest, i + 1);
                        matched = true;
                        if (words[i] != nameWords[0]) hadPlural = true;
                        break;
                    }
                }
                // The first name that matches ends the search for that item, so the loop adds each
                // item at most once.
                if (matched) break;
            }
        }

        // With a quantifier but no name match, the first word that equals a label word, or a
        // singular of one, selects every candidate item sharing it.
        if (hasQuantifier && found.Count == 0)
        {
            for (var i = searchStart; i < words.Length; i++)
            {
                var singulars = Singulars(words[i]);
                var matching = (ctx.ItemCandidatesOverride ?? ctx.VisibleItems).Where(x => Normalise(x.Label).Any(w => w == words[i] || singulars.Contains(w))).ToList();
                if (matching.Count > 0)
                {
                    found.AddRange(matching);
                    furthest = i + 1;
                    break;
                }
            }
        }

        return (found.Distinct().ToList(), furthest, hasQuantifier || hadPlural);
    }

    /// <summary>
    /// Directions are tried in the context's list order, and each scans the whole remaining input,
    /// so the first listed direction present anywhere wins over one typed earlier.
    /// </summary>
    private static (string? Direction, int NewPos) FindDirection(string[] words, int start, MatchContext ctx)
    {
        foreach (var dir in ctx.Directions)
        {
            var dirWords = Normalise(dir);
            for (var i = start; i < words.Length; i++)
            {
                if (MatchesAt(words, i, dirWords))
                    return (dir, i + dirWords.Length);

                if (dirWords.Length == 1 && DirectionShortForms.TryGetValue(words[i], out var full) &&
                    full.Equals(dirWords[0], StringComparison.OrdinalIgnoreCase))
                    return (dir, i + 1);
            }
        }
        return (null, start);
    }

    /// <summary>
    /// Looks past an item slot for the next fixed-word token and returns the index where its
    /// variant starts. Absent optional or literal tokens are passed over; a missing required token,
    /// or any dynamic or wildcard token, ends the search with no boundary.
    /// </summary>
    private static int? FindLiteralBoundary(IReadOnlyList<PatternToken> tokens, int fromIndex, string[] words, int start)
    {
        for (var i = fromIndex; i < tokens.Count; i++)
        {
            var t = tokens[i];
            if (t.Kind is PatternTokenKind.Literal or PatternTokenKind.Required or PatternTokenKind.Optional)
            {
                var (found, variant, newPos) = FindVariant(t.Variants, words, start);
                if (found && variant is not null)
                {
                    var wc = variant.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
                    return newPos - wc;
                }
                if (t.Kind == PatternTokenKind.Required) return null;
            }
            else
                return null;
        }
        return null;
    }

    /// <summary>
    /// Scans positions forward from start and tries every variant at each, so the earliest position
    /// wins and, at one position, the first listed variant.
    /// </summary>
    private static (bool Found, string? Variant, int NewPos) FindVariant(IReadOnlyList<string> variants, string[] words, int start)
    {
        for (var i = start; i < words.Length; i++)
            foreach (var v in variants)
            {
                // Comparison is exact against the lower-cased input, so only variants written in
                // lower case can match.
                var vWords = v.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (MatchesAt(words, i, vWords))
                    return (true, v, i + vWords.Length);
            }
        return (false, null, start);
    }

    private static (bool Found, string? Variant, int NewPos) FindVariantAt(IReadOnlyList<string> variants, string[] words, int pos)
    {
        foreach (var v in variants)
        {
            var vWords = v.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (MatchesAt(words, pos, vWords))
                return (true, v, pos + vWords.Length);
        }
        return (false, null, pos);
    }

    /// <summary>
    /// Ordinal word-by-word equality; an empty target matches at any position up to the input
    /// length.
    /// </summary>
    private static bool MatchesAt(string[] words, int pos, string[] target)
    {
        if (pos + target.Length > words.Length) return false;
        for (var i = 0; i < target.Length; i++)
            if (words[pos + i] != target[i]) return false;
        return true;
    }

    /// <summary>
    /// Lower-cases, deletes a possessive 's that is not followed by a letter or digit, turns listed
    /// punctuation into spaces and splits into words. E.g. "The Guard's Sword-hilt!" gives the,
    /// guard, sword, hilt.
    /// </summary>
    public static string[] Normalise(string input) =>
        new string(_possessive.Replace(input.ToLowerInvariant(), "").Select(c => _strip.Contains(c) ? ' ' : c).ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Same steps as Normalise but keeps the typed casing.
    /// </summary>
    public static string[] NormaliseOriginalCase(string input) =>
        new string(_possessive.Replace(input, "").Select(c => _strip.Contains(c) ? ' ' : c).ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);

    private static readonly char[] _strip = ['.', ',', '!', '?', ';', ':', '\'', '’', '"', '(', ')', '-'];
    private static readonly System.Text.RegularExpressions.Regex _possessive =
        new(@"['’]s(?![\p{L}\p{N}])", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Spelled numbers one to twenty plus "both" for two; TryParseCount also accepts digits.
    /// </summary>
    private static readonly Dictionary<string, int> CountWords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4, ["five"] = 5,
        ["six"] = 6, ["seven"] = 7, ["eight"] = 8, ["nine"] = 9, ["ten"] = 10,
        ["eleven"] = 11, ["twelve"] = 12, ["thirteen"] = 13, ["fourteen"] = 14, ["fifteen"] = 15,
        ["sixteen"] = 16, ["seventeen"] = 17, ["eighteen"] = 18, ["nineteen"] = 19, ["twenty"] = 20,
        ["both"] = 2
    };

    internal static bool TryParseCount(string word, out int n)
    {
        if (CountWords.TryGetValue(word, out n)) return true;
        // Digit counts must lie in 1 to 999, so zero and negatives are not counts.
        return int.TryParse(word, out n) && n >= 1 && n <= 999;
    }

    /// <summary>
    /// Finds the first word from 'from' that belongs to the item's names or is a plural of one; a
    /// plural-only hit sets all. It then walks back over the, my, of and some, possibly below
    /// 'from', to the nearest other word. E.g. "drop three of the coins" gives count 3 and all
    /// true.
    /// </summary>
    private static void DetectStackWords(string[] words, int from, Item item, Dictionary<string, string> roles,
        out int? count, out bool all)
    {
        count = null;
        all = false;

        var singularNames = new HashSet<string>(
            item.AllNames().Where(n => n != item.PluralName).SelectMany(Normalise));
        var pluralNames = new HashSet<string>(Normalise(item.PluralName ?? string.Empty));

        var nameStart = -1;
        for (var i = from; i < words.Length; i++)
        {
            var isSingular = singularNames.Contains(words[i]);
            var isPlural = pluralNames.Contains(words[i]) ||
                (!isSingular && Singulars(words[i]).Any(sg => singularNames.Contains(sg)));
            if (isSingular || isPlural) { nameStart = i; all = isPlural && !isSingular; break; }
        }
        if (nameStart < 0) return;

        for (var i = nameStart - 1; i >= 0; i--)
        {
            var w = words[i];
            if (w is "the" or "my" or "of" or "some") continue;
            if (!singularNames.Contains(w) && TryParseCount(w, out var n))
            {
                count = n;
                roles["COUNT"] = w;
            }
            break;
        }
    }

    /// <summary>
    /// Suffix rules propose singulars, keeping each only if longer than one letter, different from
    /// the word and new. E.g. "knives" gives knife, knif and knive; "glass" gives none because of
    /// the "ss" rule.
    /// </summary>
    internal static List<string> Singulars(string w)
    {
        var list = new List<string>();
        void Add(string c) { if (c.Length > 1 && c != w && !list.Contains(c)) list.Add(c); }
        if (w.Length > 3 && w.EndsWith("ies")) Add(w[..^3] + "y");
        if (w.Length > 3 && w.EndsWith("ves")) { Add(w[..^3] + "fe"); Add(w[..^3] + "f"); }
        if (w.Length > 3 && w.EndsWith("es")) Add(w[..^2]);
        if (w.Length > 2 && w.EndsWith("s") && !w.EndsWith("ss")) Add(w[..^1]);
        return list;
    }
}
