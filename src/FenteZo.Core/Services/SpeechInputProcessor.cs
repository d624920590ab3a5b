using System.Text.RegularExpressions;

namespace FenteZo.Core.Services
{
    /// <summary>
    /// Cleans up and classifies speech input before it becomes a player command.
    ///
    /// Everything here is local and stateless: control phrases are matched against vocabularies
    /// the caller supplies, and transcriptions are tidied by word lists and a correction map.
    /// </summary>
    public static class SpeechInputProcessor
    {
        /// <summary>
        /// Words that fill an utterance without changing what is meant.
        ///
        /// Post-processing removes them as whole words.
        /// </summary>
        private static readonly string[] FillerWords =
        {
            "um", "uh", "er", "ah", "like", "you know", "well", "hmm", "okay", "ok", "right", "so"
        };

        /// <summary>
        /// Common misspellings and homophones for core commands,
        /// so the parser can correct commands/adventures that were not designed with speech input in mind.
        /// </summary>
        private static readonly (string canonical, string[] spokenForms)[] CorrectionMap =
        {
            ("go north", new[] { "go fourth", "go 4th" }),
            ("go south", new[] { "go sow", "go sooth" }),
            ("go east", new[] { "go least", "go feast" }),
            ("go west", new[] { "go vest", "go best" }),
            ("go up", new[] { "go app", "go op" }),
            ("go down", new[] { "go dawn", "go drown" }),
            ("examine", new[] { "x ray", "exam in" }),
            ("inventory", new[] { "in memory", "in ventory" }),
            ("look", new[] { "luck", "luke" }),
            ("take", new[] { "tape", "tayke" }),
            ("drop", new[] { "job", "draw" }),
            ("open", new[] { "open up", "open it" }),
            ("close", new[] { "clothes", "cloes" }),
            ("unlock", new[] { "un lock" })
        };

        /// <summary>
        /// NormalisePhrases trims and folds to lower case, so "  Stop " matches confirmation
        /// phrases that are stored canonically as "stop".
        /// </summary>
        public static string[] NormalisePhrases(IEnumerable<string> phrases)
        {
            // Blank entries are dropped after trimming, so a vocabulary line of only spaces can
            // never match an empty utterance. Duplicates are kept.
            return phrases.Select(p => p.Trim().ToLowerInvariant()).Where(p => p.Length > 0).ToArray();
        }

        /// <summary>
        /// ClassifyControlPhrase decides whether a complete utterance is the reader's answer to a question
        /// rather than a command for the game. The caller owns the vocabularies.
        /// </summary>
        public static SpeechControlPhrase ClassifyControlPhrase(string spokenText, string[] stopPhrases, string[] acceptPhrases, string[] rejectPhrases)
        {
            // A final punctuation mark is a transcription artefact here (ASR adds it to what was really "yes."), and none of these phrases is otherwise punctuated.
            var phrase = spokenText.Trim().TrimEnd('.', '!', '?').ToLowerInvariant();
            // Vocabularies are checked stop, then accept, then reject, so a phrase listed in more
            // than one resolves to the earliest. The comparison is exact, so the vocabularies must
            // already be normalised as NormalisePhrases does.
            if (stopPhrases.Contains(phrase)) return SpeechControlPhrase.Stop;
            if (acceptPhrases.Contains(phrase)) return SpeechControlPhrase.Accept;
            if (rejectPhrases.Contains(phrase)) return SpeechControlPhrase.Reject;
            // None tells the caller to treat the utterance as an ordinary command.
            return SpeechControlPhrase.None;
        }

        /// <summary>
        /// ApplyPostProcessing tidies a raw transcription before it becomes a command: it removes the
        /// fillers, repairs speech-to-text homophones such as "go fourth" for "go north", and collapses
        /// the whitespace that removal leaves behind.
        /// </summary>
        public static string ApplyPostProcessing(string text)
        {
            // Lower-casing first means the filler and correction tables only need lower-case
            // entries.
            var cleaned = text.ToLowerInvariant().Trim();
            // Fillers go before corrections, so a spoken form that contains a filler word would
            // never match. Fillers enter the pattern unescaped, so entries must stay plain letters
            // and spaces.
            foreach (var filler in FillerWords)
            {
                // Match on word boundaries so "so" does not eat the "so" inside "someone".
                cleaned = Regex.Replace(cleaned, @"\b" + filler + @"\b", "", RegexOptions.IgnoreCase);
            }
            // Corrections run in table order, each on the output of the ones before it.
            foreach (var (canonical, spokenForms) in CorrectionMap)
            {
                foreach (var spoken in spokenForms)
                {
                    // Word boundaries keep longer words intact: "luck" is corrected in "luck" but
                    // not inside "lucky".
                    cleaned = Regex.Replace(cleaned, @"\b" + Regex.Escape(spoken) + @"\b", canonical, RegexOptions.IgnoreCase);
                }
            }
            // Removals leave runs of spaces behind. For example, "uh go fourth" is " go north"
            // here, and the trim gives "go north".
            return Regex.Replace(cleaned, @"\s{2,}", " ").Trim();
        }
    }
}
