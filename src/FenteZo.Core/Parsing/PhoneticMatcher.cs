using System;
using System.Linq;
using System.Text;

namespace FenteZo.Core.Parsing;

/// <summary>
/// Sound-alike keys for a fuzzy match that edit distance misses. Both words are
/// encoded to their sound and the codes compared.
/// </summary>
public static class PhoneticMatcher
{
    /// <summary>
    /// A Metaphone reduction: silent letters collapsed, digraphs read as their
    /// sound, letters of one sound written once.
    /// </summary>
    public static string Key(string word)
    {
        // Everything but letters is dropped first, so a null word, or one made only of digits or
        // punctuation, keys to empty.
        string w = new((word ?? string.Empty).ToLowerInvariant().Where(char.IsLetter).ToArray());
        char At(int i) => i < 0 || i >= w.Length ? '\0' : w[i];

        // Worked example: "knife" loses its silent k to "nife", then n gives N, f gives F and the
        // vowels give nothing, so the key is "NF".
        if (w.Length == 0) return string.Empty;

        // Silent initial pairs: "pneumatic", "knife", "write".
        if (w.StartsWith("kn") || w.StartsWith("gn") || w.StartsWith("pn") || w.StartsWith("wr") || w.StartsWith("ps"))
            w = w[1..];
        else if (w.StartsWith("wh"))
            w = "w" + w[2..];
        else if (w[0] == 'x')
            w = "s" + w[1..];

        // An initial "h" before a vowel is dropped.
        if (w.Length > 1 && w[0] == 'h' && IsVowel(w[1])) w = w[1..];

        var sb = new StringBuilder();
        for (int i = 0; i < w.Length; i++)
        {
            char c = w[i];
            char next = At(i + 1);

            // Doubles read as one sound: "hammer" keys with a single M. A doubled
            // "cc" keeps its usual "ks" reading.
            if (i > 0 && c == w[i - 1] && c != 'c') continue;

            switch (c)
            {
                case 'a': case 'e': case 'i': case 'o': case 'u':
                    // Any vowel keys as 'A', and only at the start. "apple" and "open" both begin
                    // with A, and inner vowels vanish.
                    if (i == 0) sb.Append('A');
                    break;
                case 'b':
                    if (!(i == w.Length - 1 && At(i - 1) == 'm')) sb.Append('P'); // lamb
                    break;
                case 'c':
                    // The i++ consumes the h, so "ch" yields a single X.
                    if (next == 'h') { sb.Append('X'); i++; }
                    else if (next is 'e' or 'i' or 'y') sb.Append('S');
                    else sb.Append('K');
                    break;
                case 'd':
                    // "dge" and "dgi" read as J, and i += 2 skips the g and the vowel after it.
                    if (next == 'g' && At(i + 2) is 'e' or 'i' or 'y') { sb.Append('J'); i += 2; }
                    else sb.Append('T');
                    break;
                case 'g':
                    if (next == 'h')
                    {
                        // "gh" before a vowel keys as K. Elsewhere both letters are silent.
                        if (i + 2 < w.Length && IsVowel(At(i + 2))) { sb.Append('K'); i++; }
                        else i++; // right, night
                    }
                    else if (next == 'n' && i + 2 >= w.Length) { }
                    else if (next is 'e' or 'i' or 'y') sb.Append('J');
                    else sb.Append('K');
                    break;
                case 'h':
                    // An h after c, g, p, s or t, or one not followed by a vowel, adds nothing.
                    if (At(i - 1) is 'c' or 'g' or 'p' or 's' or 't' || !IsVowel(next)) { }
                    else sb.Append('H');
                    break;
                case 'k':
                    if (At(i - 1) != 'c') sb.Append('K');
                    break;
                case 'p':
                    if (next == 'h') { sb.Append('F'); i++; }
                    else sb.Append('P');
                    break;
                case 'q':
                    sb.Append('K');
                    break;
                case 's':
                    if (next == 'h') { sb.Append('X'); i++; }
                    else sb.Append('S');
                    break;
                case 't':
                    // "th" keys as the digit '0', a code of its own distinct from T.
                    if (next == 'h') { sb.Append('0'); i++; }
                    else if (next == 'i' && At(i + 2) is 'a' or 'o') sb.Append('X');
                    else sb.Append('T');
                    break;
                case 'v':
                    sb.Append('F');
                    break;
                case 'w' or 'y':
                    // A w or y is keyed only before a vowel, so a trailing "y" disappears.
                    if (IsVowel(next)) sb.Append(char.ToUpperInvariant(c));
                    break;
                case 'x':
                    // One x becomes two code letters, so the key can be longer than the word.
                    sb.Append("KS");
                    break;
                case 'z':
                    sb.Append('S');
                    break;
                default:
                    sb.Append(char.ToUpperInvariant(c));
                    break;
            }
        }

        return sb.ToString();
    }

    private static bool IsVowel(char c) => c is 'a' or 'e' or 'i' or 'o' or 'u';

    /// <summary>
    /// True when two different words share a phonetic key of at least two letters.
    /// </summary>
    public static bool SoundAlike(string a, string b) =>
        !string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
        && Key(a).Length >= 2
        && Key(a) == Key(b);
}
