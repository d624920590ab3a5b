/*
 * Turns named sections of word lists into one language's voice vocabulary. Filler, yes, no and
 * exit entries are normalised with PatternMatcher. Number lines feed a word-to-value map and its
 * reverse, and homophone lines feed a mate lookup. A missing section yields an empty collection,
 * and Load falls back to en-GB when the language is blank.
 */
using FenteZo.Core.Services;

namespace FenteZo.Core.Parsing;

/// <summary>
/// Voice vocabulary for one language: fillers, yes/no words, exits, number words and homophones, each read from its
/// own section.
/// </summary>
public sealed class VoiceVocabulary
{
    public IReadOnlyList<string[]> Fillers { get; }
    public IReadOnlySet<string> Yes { get; }
    public IReadOnlySet<string> No { get; }
    public IReadOnlySet<string> Exits { get; }
    public IReadOnlyDictionary<string, int> NumberWords { get; }

    private readonly Dictionary<int, string> _numberToWord;
    private readonly Dictionary<string, string[]> _mates;

    public VoiceVocabulary(IReadOnlyDictionary<string, List<string>> sections)
    {
        string Norm(string s) => string.Join(" ", PatternMatcher.Normalise(s));
        List<string> S(string n) => sections.TryGetValue(n, out var l) ? l : new List<string>();

        // Each filler is kept as a token array, with empty results dropped and the longest phrases
        // ordered first.
        Fillers = S("fillers").Select(s => PatternMatcher.Normalise(s)).Where(a => a.Length > 0).OrderByDescending(a => a.Length).ToList();
        Yes = S("yes").Select(Norm).ToHashSet();
        No = S("no").Select(Norm).ToHashSet();
        Exits = S("exits").Select(Norm).ToHashSet();

        var numbers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in S("numbers"))
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only two-part lines with an integer second part count: "seven 7" maps seven to 7,
            // and other lines are skipped silently. A repeated word keeps its last value.
            if (parts.Length == 2 && int.TryParse(parts[1], out int n)) numbers[parts[0]] = n;
        }
        NumberWords = numbers;
        // For a value shared by several words, such as "two 2" and "couple 2", the reverse map
        // keeps the first word enumerated.
        _numberToWord = numbers.GroupBy(kv => kv.Value).ToDictionary(g => g.Key, g => g.First().Key);

        _mates = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in S("homophones"))
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Each word maps to the other words on its line. A word listed on several lines keeps
            // only the mates from its last line.
            foreach (string w in words) _mates[w] = words.Where(x => x != w).ToArray();
        }
    }

    public static VoiceVocabulary Load(string language)
        => new(LanguageLoader.LoadVoiceVocabulary(string.IsNullOrWhiteSpace(language) ? "en-GB" : language));

    /// <summary>Empty when the word has no homophone in the vocabulary.</summary>
    public IReadOnlyList<string> Mates(string word)
        => _mates.TryGetValue(word, out var m) ? m : Array.Empty<string>();

    public bool TryNumberWord(int value, out string word) => _numberToWord.TryGetValue(value, out word!);
}
