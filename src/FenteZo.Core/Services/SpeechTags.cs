using System.Text.RegularExpressions;

namespace FenteZo.Core.Services;

/// <summary>
/// Inline speech controls.
///
/// An <c>&lt;EMOTE:...&gt;</c> command says how a passage should sound. Depending on the voice
/// model it is rewritten into the model's own expression syntax or removed from the text.
/// </summary>
public static class SpeechTags
{
    /// <summary>
    /// The control for how a passage SOUNDS: <c>&lt;EMOTE:whispering&gt;</c>.
    /// </summary>
    public static readonly Regex EmoteRegex = new Regex(
        @"<EMOTE:\s*([A-Za-z][A-Za-z' \-]{0,29}?)\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Remove the commands outright. Used when the active voice model has no concept of them:
    /// the player still hears the text, without the note.
    ///
    /// The spaces and tabs after a command go too, so no extra gap is left in the text.
    ///
    /// Newlines are NOT consumed - a note can end a paragraph, and that boundary is kept.
    /// </summary>
    public static string StripEmotes(string text)
    {
        // Null or empty input comes back unchanged. The replace below rebuilds the pattern from
        // EmoteRegex's text, which carries no options, so IgnoreCase and CultureInvariant are
        // given again.
        if (string.IsNullOrEmpty(text)) return text;
        // One pattern, both uses: nothing can drift out of step with the definition above.
        return Regex.Replace(text, EmoteRegex.ToString() + "[ \\t]*", string.Empty, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Rewrite the commands in ElevenLabs' own syntax: <c>&lt;EMOTE:Whispering&gt;</c> becomes <c>[whispering]</c>.
    /// </summary>
    public static string ToElevenLabs(string text)
    {
        // Null or empty input comes back unchanged.
        if (string.IsNullOrEmpty(text)) return text;
        // The name is 1 to 30 characters: a letter, then letters, apostrophes, spaces or hyphens.
        // A tag outside that is left in the text as written. Example: "<EMOTE: Softly Angry >"
        // becomes "[softly angry]".
        return EmoteRegex.Replace(text, m => "[" + m.Groups[1].Value.Trim().ToLowerInvariant() + "]");
    }

    /// <summary>Whether this model understands expression controls at all.</summary>
    public static bool SupportsExpressions(string modelId)
    {
        // Version prefixes rather than a list of exact model IDs.
        return !string.IsNullOrEmpty(modelId)
            && (modelId.StartsWith("eleven_v3", System.StringComparison.OrdinalIgnoreCase)
             || modelId.StartsWith("eleven_v4", System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Is there anything the player will HEAR in this segment?
    ///
    /// True when a letter or digit remains once sound-effect captions and all tags are removed.
    /// </summary>
    public static bool HasSpeakableContent(string text)
    {
        // Null or blank text has nothing to hear.
        if (string.IsNullOrWhiteSpace(text)) return false;
        // A sound-effect caption is to be PLAYED rather than spoken, so it counts as nothing to say.
        var stripped = Regex.Replace(
            Regex.Replace(text, @"<[Ss]>[\s\S]*?</[Ss]>", " "),
            @"<[^>]*>", " ");
        // Punctuation alone, such as "...", is not speakable.
        for (int i = 0; i < stripped.Length; i++) { if (char.IsLetterOrDigit(stripped[i])) return true; }
        return false;
    }

    /// <summary>
    /// Prepare a segment for the model that is about to read it: keep control tags when the
    /// model understands them, remove them otherwise.
    /// </summary>
    public static string PrepareForModel(string text, string modelId)
    {
        // A null or empty model ID takes the stripping path.
        return SupportsExpressions(modelId) ? ToElevenLabs(text) : StripEmotes(text);
    }
}
