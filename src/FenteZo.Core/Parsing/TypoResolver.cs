namespace FenteZo.Core.Parsing;

/// <summary>
/// A per-token spelling fix. <see cref="Candidate"/> is used for execution while <see cref="Typed"/> is kept so a "no"
/// can put the player's exact words back.
/// </summary>
public sealed record TypoFix(int Index, string Typed, string Candidate, int Distance, TypoClass Class)
{
    /// <summary>
    /// Math.Max(1, ...) avoids dividing by zero when both strings are empty. Example: "nroth" to
    /// "north" is distance 1 over length 5, giving 0.80.
    /// </summary>
    public double Similarity => 1.0 - (double)Distance / Math.Max(1, Math.Max(Typed.Length, Candidate.Length));
}

/// <summary>
/// The outcome of resolving a phrase. <see cref="Note"/> lists each correction with its similarity.
/// </summary>
public sealed class TypoResult
{
    public bool IsAuto { get; init; }
    public string Rewritten { get; init; } = string.Empty;
    public IReadOnlyList<TypoFix> Fixes { get; init; } = Array.Empty<TypoFix>();

    /// <summary>
    /// Invariant culture keeps the decimal point as "." whatever the player's locale.
    /// </summary>
    public string Note => "typo: " + string.Join(", ", Fixes.Select(f => $"{f.Typed} -> {f.Candidate} ({f.Similarity.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)})"));
}

/// <summary>Voice options for typo resolution. Only <see cref="ConfirmGuesses"/> is consulted here.</summary>
public sealed record TypoVoiceOptions(bool ConfirmGuesses);

/// <summary>
/// Classifies and resolves misspelled tokens.<list type="bullet">
/// <item><c>d*100 &lt;= maxLen*15 &amp;&amp; firstLetterMatches</c> → Auto (15% + first letter agrees)</item>
/// <item><c>d === 1 &amp;&amp; adjacentSwap(typed, cand) &amp;&amp; firstLetterMatches</c> → Auto (one adjacent transposition)</item>
/// <item><c>d*100 &lt;= maxLen*30</c> → Ask (30%)</item>
/// <item>maxLen &lt;= 3 → <see cref="TypoClass.None"/> (short combat words must never fuzz)</item></list>
/// The resolution loop tries each token's top candidate, tests the whole rebuilt string against <c>isCommand</c>,
/// then tries the runner-up candidates, and only returns if something validates. Comparison is char-by-char
/// (not culture-folded), so an accented subject stays distinct.
/// </summary>
public static class TypoResolver
{
    /// <summary>Optimal-string-alignment Levenshtein (adjacent transpositions cost 1).</summary>
    public static int Osa(string a, string b)
    {
        int la = a.Length, lb = b.Length;
        if (la == 0) return lb;
        if (lb == 0) return la;

        var d = new int[la + 1, lb + 1];
        for (int i = 0; i <= la; i++) d[i, 0] = i;
        for (int j = 0; j <= lb; j++) d[0, j] = j;

        for (int i = 1; i <= la; i++)
        {
            for (int j = 1; j <= lb; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                // A swap of two neighbouring characters costs 1 rather than 2, so "nroth" is
                // distance 1 from "north".
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                {
                    d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
                }
            }
        }
        return d[la, lb];
    }

    /// <summary>Same length, diverge exactly twice, and the two mismatches are each other's mirror.</summary>
    public static bool IsAdjacentSwap(string typed, string cand)
    {
        if (typed.Length != cand.Length) return false;
        int i = 0;
        while (i < typed.Length && typed[i] == cand[i]) i++;
        // Identical strings, or a first mismatch on the last character, cannot be a swap.
        if (i + 1 >= typed.Length) return false;
        if (typed[i] != cand[i + 1] || typed[i + 1] != cand[i]) return false;
        for (int k = i + 2; k < typed.Length; k++) if (typed[k] != cand[k]) return false;
        return true;
    }

    public static TypoClass Classify(string typed, string cand, int d)
    {
        int maxLen = Math.Max(typed.Length, cand.Length);
        // This returns before typed[0] is read. Resolve only passes tokens longer than three
        // characters.
        if (maxLen <= 3) return TypoClass.None;
        bool firstLetterMatches = typed[0] == cand[0];
        // Example: at maxLen 7, d=1 gives 100 <= 105, so Auto. d=2 gives 200 > 105 but 200 <= 210,
        // so Ask.
        if (d * 100 <= maxLen * 15 && firstLetterMatches) return TypoClass.Auto;
        // This covers five-letter words, where one edit (100 > 75) misses the 15% rule.
        if (d == 1 && IsAdjacentSwap(typed, cand) && firstLetterMatches) return TypoClass.Auto;
        if (d * 100 <= maxLen * 30) return TypoClass.Ask;
        return TypoClass.None;
    }

    public static TypoResult? Resolve(string input, TypoVocabulary vocab, Func<string, bool> isCommand, TypoVoiceOptions? voice = null)
    {
        string[] tokens = PatternMatcher.Normalise(input);
        if (tokens.Length == 0) return null;

        var picks = new List<Pick>();
        for (int i = 0; i < tokens.Length; i++)
        {
            string t = tokens[i];
            // Known words, numbers and tokens of three characters or fewer are never corrected.
            if (vocab.Known.Contains(t)) continue;
            if (int.TryParse(t, out _)) continue;
            if (t.Length <= 3) continue;

            // The first token may only become a verb or a direction. Later tokens draw on nouns,
            // verbs and structure words.
            IEnumerable<string> dict = i == 0 ? vocab.Verbs.Concat(vocab.Directions) : vocab.Nouns.Concat(vocab.Verbs).Concat(vocab.Structure);
            var cands = new List<(string W, int D, TypoClass C)>();
            foreach (string w in dict.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // OSA distance is at least the length gap, so these words can never pass the 30%
                // rule.
                if (Math.Abs(w.Length - t.Length) > 4) continue;
                int d = Osa(t, w);
                var cls = Classify(t, w, d);
                // Sound-alike matches apply only to voice input and never go above Ask.
                if (cls == TypoClass.None && voice != null && PhoneticMatcher.SoundAlike(t, w)) cls = TypoClass.Ask;
                if (cls != TypoClass.None) cands.Add((w, d, cls));
            }
            if (cands.Count == 0) continue;

            int bestD = cands.Min(c => c.D);
            // Ties are sorted ordinally so the top pick is deterministic.
            var top = cands.Where(c => c.D == bestD).OrderBy(c => c.W, StringComparer.Ordinal).ToList();
            picks.Add(new Pick(i, t, top));
        }

        if (picks.Count == 0) return null;

        var chosen = picks.Select(p => p.Top[0]).ToArray();
        string Build()
        {
            var t2 = (string[])tokens.Clone();
            for (int k = 0; k < picks.Count; k++) t2[picks[k].Index] = chosen[k].W;
            return string.Join(" ", t2);
        }

        // Only one pick changes at a time. The others keep their top candidate, and the first
        // combination that validates wins.
        if (!isCommand(Build()))
        {
            bool ok = false;
            for (int k = 0; k < picks.Count && !ok; k++)
            {
                if (picks[k].Top.Count < 2) continue;
                for (int o = 1; o < picks[k].Top.Count && !ok; o++)
                {
                    chosen[k] = picks[k].Top[o];
                    if (isCommand(Build())) ok = true;
                }
                // Restore the top candidate before moving on to the next pick.
                if (!ok) chosen[k] = picks[k].Top[0];
            }
            if (!ok) return null;
        }

        var fixes = new List<TypoFix>();
        bool anyAsk = false;
        for (int k = 0; k < picks.Count; k++)
        {
            // A tie between equally close words always asks, whatever its class.
            var cls = picks[k].Top.Count > 1 ? TypoClass.Ask : chosen[k].C;
            if (cls == TypoClass.Ask) anyAsk = true;
            fixes.Add(new TypoFix(picks[k].Index, picks[k].Typed, chosen[k].W, chosen[k].D, cls));
        }
        // More than two corrections in one phrase always asks.
        if (fixes.Count > 2) anyAsk = true;

        // For voice input, ConfirmGuesses alone decides, and anyAsk is ignored.
        bool isAuto = voice == null ? !anyAsk : !voice.ConfirmGuesses;
        return new TypoResult { Rewritten = Build(), IsAuto = isAuto, Fixes = fixes };
    }

    private sealed record Pick(int Index, string Typed, List<(string W, int D, TypoClass C)> Top);
}
