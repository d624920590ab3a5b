using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FenteZo.Core.Parsing;

/// <summary>Cleans speech-recogniser output: turns sentence punctuation outside quotes into spaces, drops conversational lead-ins, converts between number words and digits, and produces ranked variants for the matcher to try.</summary>
public static class VoiceInputNormaliser
{
    /// <summary>Strict normalisation of a voice string. Quote characters, straight and curly, are kept and toggle a quoted section; punctuation outside quotes becomes a space. Leading conversational filler is removed on word boundaries only.</summary>
    /// <param name="text">The raw text as delivered.</param>
    /// <param name="vocab">The vocabulary supplying the filler sets.</param>
    /// <returns>The cleaned, lower-cased command text, space separated.</returns>
    public static string Clean(string text, VoiceVocabulary vocab)
    {
        // Null, empty or whitespace-only input gives an empty string, never null.
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Every input character produces exactly one output character, so the input length is
        // enough capacity.
        var sb = new StringBuilder(text.Length);

        // Straight and curly quotes all toggle the same flag, so a straight quote closes a curly
        // one. An unmatched quote keeps punctuation from there to the end.
        bool inside = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '"' || c == '“' || c == '”')
            {
                inside = !inside;
                // Quoted text is still lower-cased below. Only its punctuation is protected.
                sb.Append(c);
                continue;
            }

            if (!inside && IsCleaningPunctuation(c))
            {
                // A full stop between two digits is a decimal point and is kept.
                bool decimalPoint = (c == '.' && i > 0 && i + 1 < text.Length && char.IsDigit(text[i - 1]) && char.IsDigit(text[i + 1]));
                // Punctuation becomes a space rather than being dropped, so "north,east" still
                // splits into two tokens.
                sb.Append(decimalPoint ? c : ' ');
                continue;
            }

            sb.Append(char.ToLowerInvariant(c));
        }

        // A null separator splits on any whitespace, and RemoveEmptyEntries collapses the runs
        // this leaves: "Go, north." becomes "go  north " and then ["go","north"].
        var tokens = sb.ToString().Split((char[])null!, StringSplitOptions.RemoveEmptyEntries).ToList();

        // Stripping one lead-in can expose another ("okay so go"), so repeat until stable.
        bool removedAny;
        do
        {
            removedAny = false;
            foreach (var seq in vocab.Fillers)
            {
                // A filler as long as the whole command would leave nothing, so a bare "okay"
                // stays "okay". The loop ends because each removal shrinks the list.
                if (tokens.Count <= seq.Length)
                {
                    continue;   // Remove on word boundaries only, and never empty the string entirely.
                }

                bool matches = true;
                for (int j = 0; j < seq.Length && matches; j++)
                {
                    // Only straight apostrophes are stripped, and only from the token, so "let's"
                    // matches a filler word written "lets".
                    matches = string.Equals(tokens[j].Replace("'", ""), seq[j], StringComparison.OrdinalIgnoreCase);
                }

                if (matches)
                {
                    tokens.RemoveRange(0, seq.Length);
                    removedAny = true;
                    // The scan restarts after each removal, so earlier Fillers entries are tried
                    // first every round.
                    break;
                }
            }
        }
        while (removedAny);

        return string.Join(" ", tokens);
    }

    /// <summary>The ranked variants of an already-cleaned string: the string itself, then its number-word/digit forms, then each of those with one or two mate words swapped.</summary>
    /// <param name="cleaned">Output of <see cref="Clean"/>.</param>
    /// <param name="vocab">The vocabulary supplying the number words and mates.</param>
    /// <param name="max">The upper bound on the number of variants returned.</param>
    public static IReadOnlyList<string> Variants(string cleaned, VoiceVocabulary vocab, int max = 200)
    {
        var result = new List<string>();
        var seen = new HashSet<string>();
        // This splits on single spaces only, which matches the form Clean produces.
        var baseTokens = cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Blank input gives an empty list, not one empty variant.
        if (baseTokens.Length == 0)
        {
            return result;
        }

        // Duplicates are dropped and nothing is added once max is reached, so earlier,
        // higher-ranked variants win the space.
        void Add(string s)
        {
            if (result.Count < max && seen.Add(s))
            {
                result.Add(s);
            }
        }

        // Shapes, ranked: the string as heard, then words->digits, then digits->words.
        var shapes = new List<string[]> { baseTokens };
        var digits = WordsToDigits(baseTokens, vocab);
        // A shape is added only when the conversion changed something.
        if (!digits.SequenceEqual(baseTokens))
        {
            shapes.Add(digits);
        }

        var words = DigitsToWords(baseTokens, vocab);
        if (!words.SequenceEqual(baseTokens))
        {
            shapes.Add(words);
        }

        // All unswapped shapes go in before any mate swap, so they rank highest.
        foreach (var shape in shapes)
        {
            Add(string.Join(" ", shape));
        }

        // One mate swap per variant on every shape.
        foreach (var shape in shapes)
        {
            for (int i = 0; i < shape.Length; i++)
            {
                foreach (var mate in vocab.Mates(shape[i]))
                {
                    // The shape is cloned so one swap does not carry into later positions.
                    var mutated = (string[])shape.Clone();
                    mutated[i] = mate;
                    Add(string.Join(" ", mutated));
                }
            }
        }

        // Then two mate swaps per variant.
        foreach (var shape in shapes)
        {
            for (int a = 0; a < shape.Length; a++)
            {
                // Starting b at a + 1 visits each pair of positions once. The work grows with
                // pairs times both mate counts, even after max stops additions.
                for (int b = a + 1; b < shape.Length; b++)
                {
                    foreach (var mateA in vocab.Mates(shape[a]))
                    {
                        foreach (var mateB in vocab.Mates(shape[b]))
                        {
                            var mutated = (string[])shape.Clone();
                            mutated[a] = mateA;
                            mutated[b] = mateB;
                            Add(string.Join(" ", mutated));
                        }
                    }
                }
            }
        }

        return result;
    }

    /// <summary>Word->digit conversion. A tens word followed by a units word joins into one number ("twenty two" gives "22").</summary>
    /// <param name="tokens">The tokens to convert.</param>
    /// <param name="vocab">The vocabulary supplying the number words.</param>
    public static string[] WordsToDigits(string[] tokens, VoiceVocabulary vocab)
    {
        var result = new List<string>();
        for (int i = 0; i < tokens.Length; i++)
        {
            // Words that are not number words pass through unchanged.
            if (!vocab.NumberWords.TryGetValue(tokens[i], out int n))
            {
                result.Add(tokens[i]);
                continue;
            }

            // Only a round tens word of twenty or more joins a following units word from 1 to 9.
            // "twenty two" gives "22"; "twenty ten" gives "20 10".
            if (n >= 20 && n % 10 == 0 && i + 1 < tokens.Length
                && vocab.NumberWords.TryGetValue(tokens[i + 1], out int ones) && ones >= 1 && ones <= 9)
            {
                result.Add((n + ones).ToString());
                // This skips the units token that was just consumed.
                i++;
            }
            else
            {
                result.Add(n.ToString());
            }
        }

        return result.ToArray();
    }

    /// <summary>Digit->words: every digit token from 0 to 99 is replaced by its number word, or above twenty by a tens word and a units word when there is no single word. Other tokens pass through.</summary>
    /// <param name="tokens">The tokens to convert.</param>
    /// <param name="vocab">The vocabulary supplying the number words.</param>
    public static string[] DigitsToWords(string[] tokens, VoiceVocabulary vocab)
    {
        var result = new List<string>();
        foreach (var t in tokens)
        {
            // All(char.IsDigit) rejects signs and spaces that int.TryParse would accept. Values
            // outside 0-99 pass through.
            if (t.All(char.IsDigit) && int.TryParse(t, out int n) && n >= 0 && n <= 99)
            {
                if (vocab.TryNumberWord(n, out var whole))
                {
                    result.Add(whole);
                    continue;
                }

                // Values with no word and no tens/units split stay as digits.
                if (n > 20 && vocab.TryNumberWord(n / 10 * 10, out var tens) && vocab.TryNumberWord(n % 10, out var ones))
                {
                    result.Add(tens);
                    result.Add(ones);
                    continue;
                }
            }

            result.Add(t);
        }

        return result.ToArray();
    }

    /// <summary>The PatternMatcher's own normalisation, joined with spaces. The Is* tests compare against this form.</summary>
    private static string Normalised(string text)
    {
        // The Is* tests compare the whole phrase for set membership, so extra words around "yes"
        // prevent a match.
        return string.Join(" ", PatternMatcher.Normalise(text));
    }

    /// <summary>True for any rendering of "yes".</summary>
    /// <param name="text">The raw text as delivered.</param>
    /// <param name="vocab">The vocabulary supplying the Yes forms.</param>
    public static bool IsYes(string text, VoiceVocabulary vocab)
    {
        return vocab.Yes.Contains(Normalised(text));
    }

    /// <summary>True for any rendering of "no".</summary>
    /// <param name="text">The raw text as delivered.</param>
    /// <param name="vocab">The vocabulary supplying the No forms.</param>
    public static bool IsNo(string text, VoiceVocabulary vocab)
    {
        return vocab.No.Contains(Normalised(text));
    }

    /// <summary>True when the text asks for the exits.</summary>
    /// <param name="text">The raw text as delivered.</param>
    /// <param name="vocab">The vocabulary supplying the exit query forms.</param>
    public static bool IsExitsQuery(string text, VoiceVocabulary vocab)
    {
        return vocab.Exits.Contains(Normalised(text));
    }

    /// <summary>Sentence punctuation that Clean turns into spaces outside quotes.</summary>
    private static bool IsCleaningPunctuation(char c)
    {
        switch (c)
        {
            case ',': case '.': case ':': case ';': case '!': case '?':
                return true;
            default:
                return false;
        }
    }
}
