/*
 * Splits a response string into segments: literal text, substitutions for bracketed tokens, and
 * conditionals for [CODE:...] tokens. Parse walks the string with a cursor, uses FindClose to find
 * the matching bracket across nesting, and then sorts the inner text by prefix. An unmatched '['
 * or a CODE body the conditional regex cannot read is kept as literal text.
 */
using System.Text.RegularExpressions;

namespace FenteZo.Core.Parsing;

public static class ResponseTemplateParser
{
    public static ResponseTemplate Parse(string raw)
    {
        List<TemplateSegment> segments = new();
        int cursor = 0;

        while (cursor < raw.Length)
        {
            int openPos = raw.IndexOf('[', cursor);

            if (openPos < 0)
            {
                // No more [ tokens → remainder is literal
                string tail = raw[cursor..];
                if (!string.IsNullOrEmpty(tail))
                {
                    segments.Add(Literal(tail));
                }
                break;
            }

            // Store literal prefix before [ if non-empty
            if (openPos > cursor)
            {
                segments.Add(Literal(raw[cursor..openPos]));
            }

            // Nesting matters for "[CODE:if [door].open 'x']": depth goes 1, 2, 1, 0, so the token
            // ends at the last ']' rather than after "door".
            int closePos = FindClose(raw, openPos);
            if (closePos < 0)
            {
                // Unmatched [ → rest is literal
                segments.Add(Literal(raw[openPos..]));
                break;
            }

            string inner = raw[(openPos + 1)..closePos];
            cursor = closePos + 1;

            // Check for special prefixes (case-insensitive)
            if (inner.StartsWith("CODE:", StringComparison.OrdinalIgnoreCase))
            {
                // The [5..] slice strips the five-character "CODE:" prefix before the conditional
                // is matched.
                segments.Add(ParseConditional(inner[5..]));
            }
            else if (inner.StartsWith("INVENTORY:", StringComparison.OrdinalIgnoreCase) ||
                     inner.StartsWith("HELP:", StringComparison.OrdinalIgnoreCase) ||
                     inner.StartsWith("AGAIN:", StringComparison.OrdinalIgnoreCase) ||
                     inner.StartsWith("MATCHES:", StringComparison.OrdinalIgnoreCase) ||
                     inner.StartsWith("CONTENTS:", StringComparison.OrdinalIgnoreCase) ||
                     inner.StartsWith("ARG:", StringComparison.OrdinalIgnoreCase))
            {
                // Special tokens keep their full inner text, prefix included, in Value and leave
                // RoleName unset, which sets them apart from role substitutions.
                segments.Add(ParseSpecialToken(inner));
            }
            else
            {
                // Regular substitution: [roleName] or [roleName.runtimeProperty]
                segments.Add(ParseSubstitution(inner));
            }
        }

        return new ResponseTemplate { Raw = raw, Segments = segments };
    }

    private static TemplateSegment Literal(string text) =>
        new()
        {
            Part = TemplatePart.Literal,
            Value = text,
        };

    /// <summary>
    /// The split is at the first dot, so "item.name" gives role "item" and property "name", and
    /// "a.b.c" gives property "b.c".
    /// </summary>
    private static TemplateSegment ParseSubstitution(string inner)
    {
        int dot = inner.IndexOf('.');
        if (dot >= 0)
        {
            return new()
            {
                Part = TemplatePart.Substitution,
                RoleName = inner[..dot].Trim(),
                Property = inner[(dot + 1)..].Trim(),
            };
        }

        return new()
        {
            Part = TemplatePart.Substitution,
            RoleName = inner.Trim(),
        };
    }

    private static TemplateSegment ParseSpecialToken(string inner) =>
        new()
        {
            Part = TemplatePart.Substitution,
            Value = inner.Trim(),
        };

    // "if [roleName].checkPath 'then' else 'else'"
    private static readonly Regex ConditionalRegex = new(
        @"if\s+\[(\w+)\]\.(\w+)\s+'([^']*)'\s*(?:else\s+'([^']*)')?",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// The regex is not anchored, so text before "if" is ignored. "if [door].locked 'It is locked.'
    /// else 'It opens.'" gives role "door", check "locked" and both texts, and quoted texts cannot
    /// contain apostrophes. Without an else clause ElseText is null, and on no match the source is
    /// rebuilt as a literal "[CODE:...]".
    /// </summary>
    private static TemplateSegment ParseConditional(string expr)
    {
        Match m = ConditionalRegex.Match(expr);
        if (m.Success)
        {
            return new()
            {
                Part = TemplatePart.Conditional,
                ConditionRole = m.Groups[1].Value,
                ConditionCheck = m.Groups[2].Value,
                ThenText = m.Groups[3].Value,
                ElseText = m.Groups[4].Success ? m.Groups[4].Value : null,
            };
        }

        // Fall back to literal containing the raw source
        return Literal("[CODE:" + expr + "]");
    }

    /// <summary>
    /// Counting starts at the opening '[' itself, so depth is 1 after the first character; the
    /// result is the index of the ']' that brings depth back to 0, or -1 when the string ends
    /// first.
    /// </summary>
    private static int FindClose(string s, int openPos)
    {
        int depth = 0;
        for (int i = openPos; i < s.Length; i++)
        {
            if (s[i] == '[') depth++;
            if (s[i] == ']')
            {
                depth--;
                if (depth == 0) return i;
            }
        }
        return -1;
    }
}
