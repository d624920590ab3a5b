using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FenteZo.Core.Scripting
{
    /// <summary>
    /// A syntax style profile: defines how the scripting language reads in a specific natural language.
    /// </summary>
    /// <remarks>
    /// The profile maps user keywords, format codes and method function aliases (right side)
    /// to canonical English keywords/method names (left side).
    /// At normalization we replace the right side with the English canonical form,
    /// then let the existing parsers and lowering/dispatch layers handle it unchanged.
    ///
    /// A neutral/empty profile is the recommended default for new adventures:
    /// it teaches the neutral form that works in every language.
    /// Hardcoded legacy German synonyms remain supported for backward compatibility.
    /// </remarks>
    public class StyleProfile
    {
        /// <summary>
        /// The profile name - e.g. "English", "German", "Neutral".
        /// </summary>
        public string Name { get; set; } = "English";

        /// <summary>
        /// Keywords (left = canonical, right = user/translated to normalize from).
        /// At export/migration time we remap everything back to canonical.
        /// Note: ALL allowed words for a construct map back to the one canonical spelling.
        /// </summary>
        public Dictionary<string, string> Keywords { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Format codes (e.g. "~n" = line break, "~T~" = tab).
        /// </summary>
        public Dictionary<string, string> FormatCodes { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Method call aliases; e.g. GetValue -> "Daten holen" for a foreign class API.
        /// Keys are canonical method names (including class prefix).
        /// </summary>
        public Dictionary<string, string> MethodAliases { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reverse index for <see cref="ToCanonical"/>:
        /// user token -> canonical name.
        /// </summary>
        public Dictionary<string, string> ReverseKeywords { get; private set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reverse format code index: user code -> canonical value.
        /// </summary>
        public Dictionary<string, string> ReverseFormatCodes { get; private set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reverse method alias index: user spelling -> canonical with prefix.
        /// </summary>
        public Dictionary<string, string> ReverseMethodAliases { get; private set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Sorted lists (longest first) to avoid partial matches during replacement.
        /// </summary>
        private List<KeyValuePair<string, string>> _sortedKeywords = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Forward lists, keyed by canonical words, drive FromCanonical. The reverse lists below,
        /// keyed by user words, drive ToCanonical.
        /// </summary>
        private List<KeyValuePair<string, string>> _sortedFormatCodes = new List<KeyValuePair<string, string>>();
        private List<KeyValuePair<string, string>> _sortedMethodAliases = new List<KeyValuePair<string, string>>();

        private List<KeyValuePair<string, string>> _sortedRevKeywords = new List<KeyValuePair<string, string>>();
        private List<KeyValuePair<string, string>> _sortedRevFormatCodes = new List<KeyValuePair<string, string>>();
        private List<KeyValuePair<string, string>> _sortedRevAliases = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Rebuild internal look-up indices; needed after loading and whenever the map changes.
        /// </summary>
        public void BuildReverseMaps()
        {
            // Grouping by the user word means that when several canonical words share one
            // translation, only the first one enumerated becomes its reverse target. Empty
            // translations are dropped so they never match.
            ReverseKeywords = Keywords
                .GroupBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase)
                .Where(g => !string.IsNullOrEmpty(g.Key))
                .ToDictionary(g => g.Key, g => g.First().Key, StringComparer.OrdinalIgnoreCase);
            ReverseFormatCodes = FormatCodes
                .GroupBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase)
                .Where(g => !string.IsNullOrEmpty(g.Key))
                .ToDictionary(g => g.Key, g => g.First().Key, StringComparer.OrdinalIgnoreCase);
            ReverseMethodAliases = MethodAliases
                .GroupBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase)
                .Where(g => !string.IsNullOrEmpty(g.Key))
                .ToDictionary(g => g.Key, g => g.First().Key, StringComparer.OrdinalIgnoreCase);

            // These lists are snapshots. Edits to the dictionaries take effect only after this
            // method runs again.
            _sortedKeywords = SortLongestFirst(Keywords);
            _sortedFormatCodes = SortLongestFirst(FormatCodes);
            _sortedMethodAliases = SortLongestFirst(MethodAliases);

            // These must be built after the reverse dictionaries above, or they would sort the
            // previous maps.
            _sortedRevKeywords = SortLongestFirst(ReverseKeywords);
            _sortedRevFormatCodes = SortLongestFirst(ReverseFormatCodes);
            _sortedRevAliases = SortLongestFirst(ReverseMethodAliases);
        }

        private static List<KeyValuePair<string, string>> SortLongestFirst(Dictionary<string, string> d)
        {
            // OrderByDescending is stable, so keys of equal length keep dictionary order.
            // Longest-first matters most for format codes, which have no word-boundary check;
            // "~T~" must be tried before "~T".
            return d.OrderByDescending(kv => kv.Key.Length).ToList();
        }

        /// <summary>
        /// Converts canonical English source into this style for display, export or migration.
        /// </summary>
        /// <param name="text">Canonical English text</param>
        public string FromCanonical(string text)
        {
            // Each pass rewrites the previous pass's output. A method alias that happens to equal
            // a canonical keyword is translated again by the keyword pass.
            string normalized = text;
            normalized = ApplyReplacements(normalized, _sortedFormatCodes, insideStringsOnly: true, wholeWord: false);
            normalized = ApplyReplacements(normalized, _sortedMethodAliases, insideStringsOnly: false, wholeWord: true);
            normalized = ApplyReplacements(normalized, _sortedKeywords, insideStringsOnly: false, wholeWord: true);
            return normalized;
        }

        /// <summary>
        /// Converts source written in this style back into canonical English for the existing typed parsers.
        /// </summary>
        /// <param name="text">Source text in this style (or already canonical)</param>
        public string ToCanonical(string text)
        {
            // The reverse passes run in the same order as FromCanonical: format codes, then
            // aliases, then keywords.
            string normalized = text;
            normalized = ApplyReplacements(normalized, _sortedRevFormatCodes, insideStringsOnly: true, wholeWord: false);
            normalized = ApplyReplacements(normalized, _sortedRevAliases, insideStringsOnly: false, wholeWord: true);
            normalized = ApplyReplacements(normalized, _sortedRevKeywords, insideStringsOnly: false, wholeWord: true);
            return normalized;
        }

        /// <summary>
        /// Apply replacements on our very simple lexing rules:
        /// respects string literals and whole words with ASCII boundaries
        /// (adequate for German/Italian/etc.; tokens can be prefixed at migration if needed).
        /// </summary>
        private static string ApplyReplacements(string text, List<KeyValuePair<string, string>> sortedMap, bool insideStringsOnly, bool wholeWord)
        {
            // An empty map returns the same string without scanning or allocating.
            if (sortedMap.Count == 0)
            {
                return text;
            }

            // The extra capacity allows for replacements longer than the text they replace.
            var sb = new StringBuilder(text.Length + 64);
            bool inString = false;
            bool inComment = false;
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                // Every quote outside a comment toggles string state, except a quote escaped with a
                // backslash inside a string (\" as the lexer reads it).
                if (!inComment && c == '"' && !(inString && i > 0 && text[i - 1] == '\\'))
                {
                    inString = !inString;
                }
                // A '#' outside a string starts a comment that runs to the end of the line.
                if (!inString && c == '#')
                {
                    inComment = true;
                }
                // A newline ends a comment but not a string, so an unclosed string carries over
                // into later lines.
                if (c == '\n')
                {
                    inComment = false;
                }

                // Format codes are replaced only inside strings. Keywords and aliases are replaced
                // only in code outside strings and comments.
                bool allowed = insideStringsOnly ? inString : (!inString && !inComment);
                bool matched = false;
                if (allowed)
                {
                    // The first key that matches wins. Because of longest-first order, this is the
                    // longest matching key at this position.
                    foreach (var kv in sortedMap)
                    {
                        string from = kv.Key;
                        string to = kv.Value;
                        if (from.Length == 0)
                        {
                            continue;
                        }
                        if (i + from.Length > text.Length)
                        {
                            continue;
                        }
                        // The comparison ignores case, but the replacement is written as stored.
                        // With {"if" -> "wenn"}, "IF" becomes "wenn".
                        if (!text.AsSpan(i, from.Length).Equals(from.AsSpan(), StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        if (wholeWord)
                        {
                            // '\0' stands in for the start and end of the text, and counts as a
                            // boundary.
                            char before = i > 0 ? text[i - 1] : '\0';
                            char after = i + from.Length < text.Length ? text[i + from.Length] : '\0';
                            // Both neighbours must be boundaries, so "if" inside "endiffy" or
                            // "if_x" is left alone.
                            if (!(IsWordBoundary(before) && IsWordBoundary(after)))
                            {
                                continue;
                            }
                        }
                        // Scanning resumes after the matched source text, so the replacement is
                        // never rescanned in this pass. Characters consumed by a match never
                        // update string or comment state.
                        sb.Append(to);
                        i += from.Length;
                        matched = true;
                        break;
                    }
                }
                if (!matched)
                {
                    sb.Append(c);
                    i++;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Letters, digits, '_', '#' and '$' are not boundaries. For example, "if#note" does not
        /// match "if".
        /// </summary>
        private static bool IsWordBoundary(char c)
        {
            return c == '\0' || char.IsWhiteSpace(c) || c == '(' || c == ')' || c == '[' || c == ']' || c == '{' || c == '}' || c == '=' || c == '!' || c == '<' || c == '>' || c == '+' || c == '-' || c == '*' || c == '/' || c == '%' || c == '&' || c == '|' || c == '^' || c == '~' || c == ',' || c == '.' || c == ':' || c == ';' || c == '"' || c == '\'';
        }

        /// <summary>
        /// Display words bracketing a block: all profile keywords except the boolean value tokens
        /// (these are expressions, not statement words). Empty profile => the canonical English keywords.
        /// </summary>
        public HashSet<string> GetDisplayKeywords()
        {
            // The fallback list also leaves out "true" and "false", in line with the filtered case
            // below.
            if (Keywords.Count == 0)
            {
                // fall back to canonical English (Keywords empty) - keep in sync with the canonical vocabulary
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "if", "then", "endif", "else", "elseif", "elsif", "elif",
                    "let", "and", "or", "not", "exit", "stop", "break",
                    "foreach", "endforeach", "repeat", "endrepeat", "next", "call", "times", "in",
                    "loop", "endloop", "breakloop", "stoploop", "exitloop",
                    "run", "gosub",
                    "set", "to",
                    "when", "check", "do", "function", "endfunction", "return",
                    "otherwise",
                    "define", "var", "as", "add", "subtract", "multiply", "divide", "take", "sort", "by", "ascending", "descending"
                };
            }

            // Booleans are filtered by their canonical key, but what is returned are the profile's
            // translated words. Blank translations are skipped.
            var booleans = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "true", "false" };
            return Keywords.Where(kv => !string.IsNullOrWhiteSpace(kv.Value) && !booleans.Contains(kv.Key))
                .Select(kv => kv.Value)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Boolean literal tokens for this profile.
        /// In the neutral style you get the literal words so the tooltip tells you exactly what words are allowed.
        /// </summary>
        public string[] GetDisplayBooleans()
        {
            // A missing or empty translation falls back to the canonical word. With only {"true"
            // -> "wahr"}, the result is ["wahr", "false"].
            string tTrue = Keywords.TryGetValue("true", out var t) && !string.IsNullOrEmpty(t) ? t : "true";
            string tFalse = Keywords.TryGetValue("false", out var f) && !string.IsNullOrEmpty(f) ? f : "false";
            return new[] { tTrue, tFalse };
        }
    }
}
