using System.Text.RegularExpressions;

namespace FenteZo.Core.Services;

/// <summary>
/// Splits text into sentences so that each can be spoken as its own utterance.
///
/// Whitespace after sentence punctuation ends a sentence, unless the period ends a known
/// abbreviation such as a title in front of a name.
/// </summary>
public static class SpeechSentenceSplitter
{
    // One boundary: the whitespace after sentence punctuation, allowing closing quotes or brackets and inline
    // formatting tags (<B> ... </B>) to stay attached to the sentence they close.
    private static readonly Regex Boundary = new(@"(?<=[.!?…]+[)""'”’\]]*(?:</?[BbIiQq]>)*)\s+", RegexOptions.Compiled);

    // Words which legitimately end in a period - a title followed by a name - and so do not end a sentence.
    private static readonly HashSet<string> Abbreviations = new(StringComparer.OrdinalIgnoreCase)
    {
        "mr", "mrs", "ms", "dr", "st", "sr", "jr", "capt", "col", "prof", "mt", "vs"
    };

    /// <summary>
    /// Returns an empty list, never null, for null, empty or blank text.
    /// </summary>
    public static List<string> Split(string text)
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return result;

        // Sound effect captions are played rather than spoken, so they are removed first.
        text = Regex.Replace(text, @"<[Ss]>[\s\S]*?</[Ss]>", " ", RegexOptions.None);
        // Line, paragraph, rule, tab and space layout tags are markup rather than speech.
        text = Regex.Replace(text, @"<[Nn][Ll]>|<[Pp][Aa][Rr][Aa]>|<[Hh][Rr]>|<[Tt][Aa][Bb]>|<[Ss][Pp]>", " ", RegexOptions.None);

        // start is the first character of the sentence being built. A skipped boundary leaves it
        // in place, so the abbreviation joins the next sentence.
        var start = 0;
        foreach (Match match in Boundary.Matches(text))
        {
            // The whole piece since start is tested. In "Mr. Smith left. He ran." the space after
            // "Mr." is skipped, and the next boundary yields "Mr. Smith left.".
            if (EndsWithAbbreviation(text[start..match.Index])) continue;
            // The match is only the whitespace, so the punctuation, closing quotes and tags stay
            // with the sentence they end.
            Add(result, text[start..match.Index]);
            start = match.Index + match.Length;
        }
        // Trailing text with no final punctuation still becomes a sentence.
        Add(result, text[start..]);
        return result;
    }

    /// <summary>
    /// Pieces left blank, such as the spaces from removed tags, are dropped.
    /// </summary>
    private static void Add(List<string> result, string sentence)
    {
        sentence = sentence.Trim();
        if (sentence.Length > 0) result.Add(sentence);
    }

    private static bool EndsWithAbbreviation(string piece)
    {
        // Inline format markup may sit between the word and the period, so it is stripped before looking for the period.
        var word = Regex.Replace(piece, @"</?[BbIiQq]>", string.Empty).TrimEnd();
        if (!word.EndsWith('.')) return false;
        // The earliest run of letters before the final period is taken. So "first." yields
        // "first", not "st", and "U.S." yields "S".
        var match = Regex.Match(word, @"([A-Za-z]+)\.$");
        return match.Success && Abbreviations.Contains(match.Groups[1].Value);
    }
}
