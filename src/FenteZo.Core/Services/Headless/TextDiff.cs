/*
 * Builds a line-based unified diff of two texts. Both texts are split into lines with CRLF and
 * lone CR turned into LF, and the lines they share at the start and end are set aside. The middle
 * is aligned with a longest-common-subsequence table, unless that table would be too large, in
 * which case the whole middle is shown as removals followed by additions. The resulting edit
 * script of ' ', '-' and '+' entries is grouped into hunks with context and printed under @@
 * headers that count lines in each text.
 */
namespace FenteZo.Core.Services.Headless;

/// <summary>
/// Explains why two pieces of text differ, showing what a changed transcript actually changed
/// rather than only reporting that it did.
/// </summary>
public static class TextDiff
{
    /// <summary>
    /// A unified diff. Empty string when the texts are equal.
    /// </summary>
    public static string Unified(string expected, string actual, string expectedName = "expected",
        string actualName = "actual", int context = 3)
    {
        var a = Split(expected);
        var b = Split(actual);

        // The comparison is on split lines, so texts that differ only in line endings or in one
        // trailing newline count as equal.
        if (a.SequenceEqual(b))
        {
            return string.Empty;
        }

        // Matching prefix and suffix are skipped before the expensive algorithm, which keeps the
        // quadratic table to the part that actually differs.
        int prefix = 0;
        while (prefix < a.Length && prefix < b.Length && a[prefix] == b[prefix])
        {
            prefix++;
        }

        int suffix = 0;
        // The suffix is bounded by what the prefix left over, so the two never overlap: for a =
        // [x, y, x] and b = [x, x], the prefix is 1 and the suffix stops at 1, leaving aLength 1
        // and bLength 0.
        while (suffix < a.Length - prefix && suffix < b.Length - prefix &&
               a[a.Length - 1 - suffix] == b[b.Length - 1 - suffix])
        {
            suffix++;
        }

        int aLength = a.Length - prefix - suffix;
        int bLength = b.Length - prefix - suffix;

        var script = new List<(char Op, string Text)>();

        for (int i = 0; i < prefix; i++)
        {
            script.Add((' ', a[i]));
        }

        // The product is taken as a long so that large line counts cannot overflow int. Past 25
        // million cells, for example 5000 by 5001 lines, the middle is emitted without alignment.
        if ((long)aLength * bLength > MaxExactCells)
        {
            for (int i = 0; i < aLength; i++)
            {
                script.Add(('-', a[prefix + i]));
            }
            for (int i = 0; i < bLength; i++)
            {
                script.Add(('+', b[prefix + i]));
            }
        }
        else
        {
            // table[i, j] is the common-subsequence length of the middle of a from i and the
            // middle of b from j. The extra zero row and column are the base case at either end.
            var table = new int[aLength + 1, bLength + 1];
            for (int i = aLength - 1; i >= 0; i--)
            {
                for (int j = bLength - 1; j >= 0; j--)
                {
                    table[i, j] = a[prefix + i] == b[prefix + j]
                        ? table[i + 1, j + 1] + 1
                        : Math.Max(table[i + 1, j], table[i, j + 1]);
                }
            }

            int x = 0, y = 0;
            while (x < aLength && y < bLength)
            {
                // Equal lines are taken together. Otherwise the walk drops from a when that keeps
                // at least as long a common subsequence, so ties put '-' before '+'.
                if (a[prefix + x] == b[prefix + y])
                {
                    script.Add((' ', a[prefix + x]));
                    x++;
                    y++;
                }
                else if (table[x + 1, y] >= table[x, y + 1])
                {
                    script.Add(('-', a[prefix + x]));
                    x++;
                }
                else
                {
                    script.Add(('+', b[prefix + y]));
                    y++;
                }
            }
            // Once one side is used up, whatever remains on the other side is all removals or all
            // additions.
            while (x < aLength)
            {
                script.Add(('-', a[prefix + x]));
                x++;
            }
            while (y < bLength)
            {
                script.Add(('+', b[prefix + y]));
                y++;
            }
        }

        for (int i = 0; i < suffix; i++)
        {
            script.Add((' ', a[a.Length - suffix + i]));
        }

        // Hunks: changed lines plus `context` unchanged lines either side, merging ones that
        // overlap.
        var hunks = new List<(int Start, int End)>();
        for (int i = 0; i < script.Count; i++)
        {
            if (script[i].Op == ' ')
            {
                continue;
            }
            // Each change opens a window of context lines either side, clamped to the script, with
            // End exclusive.
            int start = Math.Max(0, i - context);
            int end = Math.Min(script.Count, i + context + 1);
            // A window that starts at or before the previous End extends that hunk. With context 3
            // and changes at 10 and 17, the windows [7,14) and [14,21) join into [7,21).
            if (hunks.Count > 0 && start <= hunks[hunks.Count - 1].End)
            {
                hunks[hunks.Count - 1] = (hunks[hunks.Count - 1].Start, end);
            }
            else
            {
                hunks.Add((start, end));
            }
        }

        var output = new System.Text.StringBuilder();
        output.Append("--- ").Append(expectedName).Append('\n');
        output.Append("+++ ").Append(actualName).Append('\n');

        foreach (var (start, end) in hunks)
        {
            // Starts are 1-based. An entry counts toward a unless it is '+', and toward b unless
            // it is '-'.
            int aStart = 1, bStart = 1, aCount = 0, bCount = 0;
            for (int i = 0; i < start; i++)
            {
                if (script[i].Op != '+')
                {
                    aStart++;
                }
                if (script[i].Op != '-')
                {
                    bStart++;
                }
            }
            for (int i = start; i < end; i++)
            {
                if (script[i].Op != '+')
                {
                    aCount++;
                }
                if (script[i].Op != '-')
                {
                    bCount++;
                }
            }

            output.Append("@@ -").Append(aStart).Append(',').Append(aCount)
                  .Append(" +").Append(bStart).Append(',').Append(bCount)
                  .Append(" @@\n");

            for (int i = start; i < end; i++)
            {
                output.Append(script[i].Op).Append(script[i].Text).Append('\n');
            }
        }

        return output.ToString();
    }

    private const long MaxExactCells = 25_000_000L;

    private static string[] Split(string text)
    {
        var lines = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // A final newline leaves an empty last piece, which is dropped, so "a\nb\n" gives two
        // lines and an empty text gives none.
        return lines.Length > 0 && lines[lines.Length - 1].Length == 0 ? lines[..^1] : lines;
    }
}
