/*
 * Turns a list of path segments into text and reads that text back into the same segments, so the
 * paths in recorded changes can be stored as strings. Format writes plain property names dotted,
 * any other name as a quoted name in brackets, and a list element as a bracketed key and value
 * with an optional occurrence count. Parse walks the text one character at a time and throws
 * FormatException on malformed input. ReadQuoted undoes the escaping that Quote adds.
 */
namespace FenteZo.Core.Services.Saving;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// How a point in a document is written down as a path: a dotted name for an object's property, a quoted name in brackets where the name is not plain, and `[key=value]` for an element of a keyed list, followed by `#n` for the n-th element sharing that key value.
/// </summary>
public static class DiffPath
{
    #region Public Methods

    private static bool IsPlain(string name)
    {
        // Only such names are written bare. Any other name, including the empty one, is bracketed
        // and quoted, so Parse can always tell where it ends at the next '.' or '['.
        return name.Length > 0 && name.All(c => char.IsLetterOrDigit(c) || c == '_');
    }

    private static string Quote(string text)
    {
        var sb = new StringBuilder("\"");
        foreach (var c in text)
        {
            // Escaping quote and backslash lets ReadQuoted find the closing quote; a"b is written
            // as "a\"b".
            if (c == '"' || c == '\\')
            {
                sb.Append('\\');
            }
            sb.Append(c);
        }
        return sb.Append('"').ToString();
    }

    /// <summary>
    /// Writes a path down.
    /// </summary>
    public static string Format(IEnumerable<DiffSegment> segments)
    {
        var sb = new StringBuilder();
        foreach (var segment in segments)
        {
            if (segment.IsSelector)
            {
                // A string key value is quoted and any other is written as its JSON text, so "7"
                // gives [id="7"] and 7 gives [id=7], and Parse can restore KeyIsString.
                sb.Append('[').Append(segment.KeyProperty).Append('=')
                    .Append(segment.KeyIsString ? Quote(segment.KeyValue!) : segment.KeyValue);
                // Occurrence 1 is left out because Parse defaults to 1, so rooms[id="a"] and
                // rooms[id="a"#2] name the first and second element keyed "a".
                if (segment.Occurrence > 1)
                {
                    sb.Append('#').Append(segment.Occurrence);
                }
                sb.Append(']');
            }
            else if (IsPlain(segment.Property!))
            {
                // The dot is left out only at the very start, so a property after a bracket reads
                // as rooms[id="a"].name.
                if (sb.Length > 0)
                {
                    sb.Append('.');
                }
                sb.Append(segment.Property);
            }
            else
            {
                sb.Append('[').Append(Quote(segment.Property!)).Append(']');
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reads a path back into its segments.
    /// </summary>
    public static List<DiffSegment> Parse(string path)
    {
        var result = new List<DiffSegment>();
        int i = 0;
        while (i < path.Length)
        {
            var c = path[i];
            // Dots only separate segments, so they are skipped. An empty path gives an empty list,
            // which Apply skips as "empty path".
            if (c == '.')
            {
                i++;
            }
            else if (c == '[')
            {
                i++;
                // A quote straight after '[' marks a quoted property name, not a selector.
                if (i < path.Length && path[i] == '"')
                {
                    result.Add(DiffSegment.Prop(ReadQuoted(path, ref i)));
                }
                else
                {
                    var eq = path.IndexOf('=', i);
                    if (eq < 0)
                    {
                        throw new FormatException("Bad selector in '" + path + "'.");
                    }
                    var key = path.Substring(i, eq - i);
                    i = eq + 1;
                    bool isString = i < path.Length && path[i] == '"';
                    string value;
                    if (isString)
                    {
                        value = ReadQuoted(path, ref i);
                    }
                    else
                    {
                        int start = i;
                        // An unquoted value runs until ']' or '#'.
                        while (i < path.Length && path[i] != ']' && path[i] != '#')
                        {
                            i++;
                        }
                        value = path.Substring(start, i - start);
                    }
                    int occurrence = 1;
                    if (i < path.Length && path[i] == '#')
                    {
                        i++;
                        int start = i;
                        while (i < path.Length && char.IsDigit(path[i]))
                        {
                            i++;
                        }
                        // A '#' with no digits leaves an empty string here, so int.Parse throws
                        // FormatException.
                        occurrence = int.Parse(path.Substring(start, i - start));
                    }
                    result.Add(DiffSegment.Select(key, value, isString, occurrence));
                }
                // Both bracket forms must end with ']', which is then consumed.
                if (i >= path.Length || path[i] != ']')
                {
                    throw new FormatException("Missing ']' in '" + path + "'.");
                }
                i++;
            }
            else
            {
                int start = i;
                while (i < path.Length && path[i] != '.' && path[i] != '[')
                {
                    i++;
                }
                if (i == start)
                {
                    throw new FormatException("Bad path '" + path + "'.");
                }
                result.Add(DiffSegment.Prop(path.Substring(start, i - start)));
            }
        }
        return result;
    }

    private static string ReadQuoted(string path, ref int i)
    {
        // On entry i is at the opening quote; on return it is just past the closing one.
        i++;
        var sb = new StringBuilder();
        while (i < path.Length)
        {
            var c = path[i++];
            // A backslash makes the next character literal. A backslash at the very end is kept as
            // is, and the loop then ends with the unterminated quote error.
            if (c == '\\' && i < path.Length)
            {
                sb.Append(path[i++]);
                continue;
            }
            if (c == '"')
            {
                return sb.ToString();
            }
            sb.Append(c);
        }
        throw new FormatException("Unterminated quote in '" + path + "'.");
    }

    #endregion
}
