/*
 * Turns a command pattern string into a cached list of tokens for the matcher. Compile walks the
 * trimmed string from left to right. At each step it reads an optional uppercase role prefix, then
 * a [required] or {optional} group handled by ParseGroup, or a bare word. ParseGroup recognises
 * ITEM, NPC, DIRECTION/DIR and TOPIC slots, word/any wildcards, and |-separated alternatives.
 */
using System.Collections.Concurrent;

namespace FenteZo.Core.Parsing;

public static class PatternCompiler
{
    /// <summary>
    /// Keyed ordinally on the untrimmed pattern, so " take" and "take" are cached separately;
    /// repeat calls get the same CompiledPattern instance until ClearCache.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CompiledPattern> _cache = new(StringComparer.Ordinal);
    private static readonly HashSet<string> DynamicItemTokens = new(StringComparer.OrdinalIgnoreCase) { "ITEM" };
    private static readonly HashSet<string> DynamicNpcTokens = new(StringComparer.OrdinalIgnoreCase) { "NPC" };
    private static readonly HashSet<string> DynamicDirTokens = new(StringComparer.OrdinalIgnoreCase) { "DIRECTION", "DIR" };
    private static readonly HashSet<string> DynamicTopicTokens = new(StringComparer.OrdinalIgnoreCase) { "TOPIC" };
    public static CompiledPattern Compile(string pattern)
    {
        if (_cache.TryGetValue(pattern, out var cached))
            return cached;

        var tokens = new List<PatternToken>();
        int pos = 0;
        var src = pattern.Trim();

        while (pos < src.Length)
        {
            SkipWhitespace(src, ref pos);
            if (pos >= src.Length) break;

            // Check for role prefix: Name=
            string? roleName = null;
            // The prefix is case-sensitive: "OBJ=[ITEM]" gives an item slot with role OBJ, while
            // "obj=x" is read as the literal word "obj=x".
            var roleMatch = System.Text.RegularExpressions.Regex.Match(src[pos..], @"^([A-Z][A-Z0-9]*)=");
            if (roleMatch.Success)
            {
                roleName = roleMatch.Groups[1].Value;
                pos += roleMatch.Length;
            }

            // A role prefix at the very end adds no token.
            if (pos >= src.Length) break;
            char c = src[pos];

            if (c == '[')
            {
                var (token, newPos) = ParseGroup(src, pos, PatternTokenKind.Required, roleName);
                tokens.Add(token);
                pos = newPos;
            }
            else if (c == '{')
            {
                var (token, newPos) = ParseGroup(src, pos, PatternTokenKind.Optional, roleName);
                tokens.Add(token);
                pos = newPos;
            }
            else if (roleName is not null)
            {
                // bare word with role prefix: ITEM=taste
                var (word, newPos) = ReadWord(src, pos);
                // ITEM=taste requires the word "taste" and records it under role ITEM.
                tokens.Add(new PatternToken { Kind = PatternTokenKind.Required, RoleName = roleName, Variants = new[] { word.ToLowerInvariant() } });
                pos = newPos;
            }
            else
            {
                var (word, newPos) = ReadWord(src, pos);
                // A word ends at whitespace or an opening bracket, so "take[ITEM]" gives literal
                // "take" followed by the group.
                tokens.Add(new PatternToken { Kind = PatternTokenKind.Literal, Variants = new[] { word.ToLowerInvariant() } });
                pos = newPos;
            }
        }

        var compiled = new CompiledPattern { Raw = pattern, Tokens = tokens };
        _cache[pattern] = compiled;
        return compiled;
    }

    public static void ClearCache() => _cache.Clear();

    private static (PatternToken token, int newPos) ParseGroup(string src, int pos, PatternTokenKind defaultKind, string? roleName)
    {
        char open = src[pos];
        char close = open == '[' ? ']' : '}';
        var kind = defaultKind;
        pos++; // skip open

        // Read until matching close, tracking nesting as simple depth
        int depth = 1;
        int start = pos;
        // Only the group's own bracket kind is counted: "[get [it]]" nests and ends at the last
        // ']', giving content "get [it]"; pos is left on that close.
        while (pos < src.Length && depth > 0)
        {
            if (src[pos] == open) depth++;
            if (src[pos] == close) depth--;
            if (depth > 0) pos++;
        }

        if (depth != 0)
            throw new PatternSyntaxException($"Unclosed '{open}' in pattern");

        var content = src[start..pos];
        pos++; // skip close

        // Strip and detect :plural suffix
        bool isPlural = false;
        // Every group loses a trailing :plural, but only an ITEM slot keeps it as Plural;
        // "[NPC:plural]" becomes a plain NPC slot.
        if (content.EndsWith(":plural", StringComparison.OrdinalIgnoreCase))
        {
            isPlural = true;
            content = content[..^":plural".Length];
        }

        // Dynamic token detection
        var trimmed = content.Trim();
        // Slot names match case-insensitively after trimming; with no prefix the name itself
        // becomes the role, e.g. "[item]" has role "item".
        if (DynamicItemTokens.Contains(trimmed))
            return (new PatternToken { Kind = PatternTokenKind.DynamicItem, RoleName = roleName ?? trimmed, Plural = isPlural }, pos);
        if (DynamicNpcTokens.Contains(trimmed))
            return (new PatternToken { Kind = PatternTokenKind.DynamicNPC, RoleName = roleName ?? trimmed }, pos);
        if (DynamicDirTokens.Contains(trimmed))
            return (new PatternToken { Kind = PatternTokenKind.DynamicDir, RoleName = roleName ?? trimmed }, pos);
        if (DynamicTopicTokens.Contains(trimmed))
            return (new PatternToken { Kind = PatternTokenKind.DynamicTopic, RoleName = roleName ?? trimmed }, pos);

        // Wildcard detection: content without '|' whose space-separated words are all "word"/"any" (any case).
        if (!trimmed.Contains('|') && trimmed.Split(' ').All(w => w.Equals("word", StringComparison.OrdinalIgnoreCase) || w.Equals("any", StringComparison.OrdinalIgnoreCase)))
        {
            // The bracket kind is dropped here: "{any}" and "[word]" both give a Wildcard.
            return (new PatternToken { Kind = PatternTokenKind.Wildcard, RoleName = roleName, Variants = Array.Empty<string>() }, pos);
        }

        // "[Get | TAKE|]" gives variants get and take; the bracket decides Required or Optional.
        var variants = content.Split('|').Select(v => v.Trim().ToLowerInvariant()).Where(v => !string.IsNullOrEmpty(v)).ToArray();
        return (new PatternToken { Kind = kind, RoleName = roleName, Variants = variants }, pos);
    }

    private static (string word, int newPos) ReadWord(string src, int pos)
    {
        int start = pos;
        while (pos < src.Length && !char.IsWhiteSpace(src[pos]) && src[pos] != '[' && src[pos] != '{')
            pos++;
        return (src[start..pos], pos);
    }

    private static void SkipWhitespace(string src, ref int pos)
    {
        while (pos < src.Length && char.IsWhiteSpace(src[pos])) pos++;
    }
}

public class PatternSyntaxException : Exception
{
    public PatternSyntaxException(string message) : base(message) { }
}
