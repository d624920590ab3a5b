/*
 * Splits text marked up with inline tags into SpeechSegment values, and strips the same tags for
 * on-screen display or for speech. Parse walks the text one character at a time. At each '<' it
 * tries the tag matchers in a fixed order, and each matcher returns the index just past its tag or
 * null. A matched tag ends the buffered text as a segment carrying the voice, screen-only flag and
 * pending wait in effect at that moment. A '<' that starts no known tag is kept as ordinary text.
 */
using System.Text;
using System.Text.RegularExpressions;
using FenteZo.Core.Models;

namespace FenteZo.Core.Services;

public static class OutputProcessor
{
    /// <summary>
    /// Every segment gets defaultSource and npcName unchanged; null or empty text yields an empty
    /// list.
    /// </summary>
    public static List<SpeechSegment> Parse(string text, string defaultSource = "narrator", string? npcName = null)
    {
        var segments = new List<SpeechSegment>();
        if (string.IsNullOrEmpty(text))
        {
            return segments;
        }

        // buffer holds text since the last emit, voice is the voice in effect, screenDepth counts
        // open <s> tags and pendingWait is attached to the next segment that has text.
        var buffer = new StringBuilder();
        string? voice = null;
        var screenDepth = 0;
        AudioWaitCommand? pendingWait = null;

        // An empty buffer emits nothing, so a pending wait survives until text arrives:
        // "<AUDIO_WAIT:500><s>Hi" yields one screen-only segment "Hi" carrying the 500 ms wait.
        void Emit()
        {
            if (buffer.Length == 0)
            {
                return;
            }
            segments.Add(new SpeechSegment
            {
                Text = buffer.ToString(),
                VoiceName = voice,
                IsScreenOnly = screenDepth > 0,
                Source = defaultSource,
                NpcName = npcName,
                WaitBefore = pendingWait
            });
            // Clearing here makes a wait apply to exactly one segment; a second wait tag before
            // any text replaces the first.
            pendingWait = null;
            buffer.Clear();
        }

        var i = 0;
        while (i < text.Length)
        {
            if (text[i] == '<')
            {
                if (MatchTag(text, i, "s") is { } openS)
                {
                    // Only the outermost <s> splits, so nested tags keep one screen-only segment:
                    // "a<s>b<s>c</s>d</s>e" gives "a", then "bcd" as screen-only, then "e".
                    if (screenDepth == 0)
                    {
                        Emit();
                    }
                    screenDepth++;
                    i = openS;
                    continue;
                }
                if (MatchCloseTag(text, i, "s") is { } closeS)
                {
                    // A stray </s> leaves the depth at zero but still ends the current segment.
                    // The outermost close emits before leaving, so its text stays screen-only.
                    if (screenDepth <= 1)
                    {
                        Emit();
                    }
                    if (screenDepth > 0)
                    {
                        screenDepth--;
                    }
                    i = closeS;
                    continue;
                }
                // Inside a screen-only span a voice change does not split, so that span's segment
                // carries whichever voice is set when it is finally emitted.
                if (MatchVoiceOpenTag(text, i) is (var after, var name) && name != null)
                {
                    if (screenDepth == 0)
                    {
                        Emit();
                    }
                    voice = name;
                    i = after;
                    continue;
                }
                if (MatchCloseTag(text, i, "voice") is { } closeVoice)
                {
                    if (screenDepth == 0)
                    {
                        Emit();
                    }
                    voice = null;
                    i = closeVoice;
                    continue;
                }
                // Audio tags emit at any screen depth, so they do split a screen-only span.
                if (MatchAudioPlayWait(text, i) is (var awAfter, var awCmd) && awCmd != null)
                {
                    Emit();
                    pendingWait = awCmd;
                    i = awAfter;
                    continue;
                }
                if (MatchAudioWait(text, i) is (var waitAfter, var waitCmd) && waitCmd != null)
                {
                    Emit();
                    pendingWait = waitCmd;
                    i = waitAfter;
                    continue;
                }
            }

            // Ordinary characters and any '<' that no matcher accepted are copied literally.
            buffer.Append(text[i]);
            i++;
        }

        // Left-over text is flushed here; if an <s> was never closed, this trailing text is marked
        // screen-only.
        if (buffer.Length > 0)
        {
            segments.Add(new SpeechSegment
            {
                Text = buffer.ToString(),
                VoiceName = voice,
                IsScreenOnly = screenDepth > 0,
                Source = defaultSource,
                NpcName = npcName,
                WaitBefore = pendingWait
            });
        }

        return segments;
    }

    /// <summary>
    /// Accepts only the exact form "&lt;name&gt;", case-insensitive, with no spaces or attributes;
    /// for "&lt;s&gt;" at position 0 it returns 3.
    /// </summary>
    private static int? MatchTag(string text, int pos, string tagName)
    {
        var need = tagName.Length + 2;
        if (pos + need > text.Length || text[pos] != '<')
        {
            return null;
        }
        var end = pos + 1 + tagName.Length;
        if (end >= text.Length || text[end] != '>')
        {
            return null;
        }
        if (string.Compare(text, pos + 1, tagName, 0, tagName.Length, StringComparison.OrdinalIgnoreCase) != 0)
        {
            return null;
        }
        return end + 1;
    }

    /// <summary>
    /// Same as MatchTag for "&lt;/name&gt;"; "&lt;/voice&gt;" at position 0 gives end = 7 and
    /// returns 8.
    /// </summary>
    private static int? MatchCloseTag(string text, int pos, string tagName)
    {
        var need = tagName.Length + 3;
        if (pos + need > text.Length || text[pos] != '<' || text[pos + 1] != '/')
        {
            return null;
        }
        var end = pos + 2 + tagName.Length;
        if (end >= text.Length || text[end] != '>')
        {
            return null;
        }
        if (string.Compare(text, pos + 2, tagName, 0, tagName.Length, StringComparison.OrdinalIgnoreCase) != 0)
        {
            return null;
        }
        return end + 1;
    }

    /// <summary>
    /// The length check runs first, so the comparison never reads past the end of the text.
    /// </summary>
    private static bool StartsWithCI(string text, int pos, string prefix)
    {
        return pos + prefix.Length <= text.Length &&
               string.Compare(text, pos, prefix, 0, prefix.Length, StringComparison.OrdinalIgnoreCase) == 0;
    }

    /// <summary>
    /// The content runs up to the first '&gt;' and is split on commas: the first part becomes both
    /// File and Alias, an integer second part the volume, otherwise 100; "&lt;AUDIO_PLAYWAIT: door
    /// , 80&gt;" gives alias "door", volume 80.
    /// </summary>
    private static (int, AudioWaitCommand)? MatchAudioPlayWait(string text, int pos)
    {
        const string prefix = "<AUDIO_PLAYWAIT:";
        if (!StartsWithCI(text, pos, prefix))
        {
            return null;
        }
        var close = text.IndexOf('>', pos + prefix.Length);
        // Without a closing '>' the tag is not matched, and Parse keeps it as literal text.
        if (close < 0)
        {
            return null;
        }
        var content = text[(pos + prefix.Length)..close];
        var parts = content.Split(',');
        var alias = parts[0].Trim();
        var volume = parts.Length > 1 && int.TryParse(parts[1].Trim(), out var v) ? v : 100;
        var cmd = new AudioWaitCommand { Type = AudioWaitType.PlayWait, File = alias, Alias = alias, Volume = volume };
        return (close + 1, cmd);
    }

    private static (int, AudioWaitCommand)? MatchAudioWait(string text, int pos)
    {
        const string prefix = "<AUDIO_WAIT:";
        if (!StartsWithCI(text, pos, prefix))
        {
            return null;
        }
        var close = text.IndexOf('>', pos + prefix.Length);
        if (close < 0)
        {
            return null;
        }
        var content = text[(pos + prefix.Length)..close].Trim();
        // Integer content means a timed delay ("<AUDIO_WAIT:1500>" waits 1500 ms); anything else
        // is taken as the alias of a file to wait for.
        if (int.TryParse(content, out var ms))
        {
            return (close + 1, new AudioWaitCommand { Type = AudioWaitType.TimedWait, DelayMs = ms });
        }
        return (close + 1, new AudioWaitCommand { Type = AudioWaitType.WaitForFile, Alias = content });
    }

    private static (int, string)? MatchVoiceOpenTag(string text, int pos)
    {
        const string prefix = "<VOICE:";
        // The '>=' check requires at least one character after the prefix.
        if (pos + prefix.Length >= text.Length)
        {
            return null;
        }
        if (string.Compare(text, pos, prefix, 0, prefix.Length, StringComparison.OrdinalIgnoreCase) != 0)
        {
            return null;
        }
        var nameStart = pos + prefix.Length;
        var close = text.IndexOf('>', nameStart);
        if (close < 0)
        {
            return null;
        }
        // The name is not trimmed and may be empty, so "<VOICE:>" sets the voice to an empty
        // string.
        var name = text[nameStart..close];
        return (close + 1, name);
    }

    /// <summary>
    /// Keeps the words inside &lt;s&gt; spans and removes only their markers, together with voice
    /// and audio tags and emotes.
    /// </summary>
    public static string StripTagsForDisplay(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        text = Regex.Replace(text, "</?[Ss]>", string.Empty);
        text = Regex.Replace(text, @"<[Vv][Oo][Ii][Cc][Ee]:[^>]*>", string.Empty);
        text = Regex.Replace(text, @"</[Vv][Oo][Ii][Cc][Ee]>", string.Empty);
        text = Regex.Replace(text, @"<AUDIO_PLAYWAIT:[^>]*>", string.Empty, RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"<AUDIO_WAIT:[^>]*>", string.Empty, RegexOptions.IgnoreCase);
        return SpeechTags.StripEmotes(text);
    }

    /// <summary>
    /// Emotes go first unless keepEmotes is set; &lt;s&gt; spans are removed with their content.
    /// </summary>
    public static string StripTagsForSpeech(string text, bool keepEmotes = false)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        if (!keepEmotes)
        {
            text = SpeechTags.StripEmotes(text);
        }
        // Singleline lets a screen-only span cross newlines, and the lazy match ends it at the
        // nearest </s>.
        text = Regex.Replace(text, @"<[Ss]>.*?</[Ss]>", string.Empty, RegexOptions.Singleline);
        text = Regex.Replace(text, @"<[Vv][Oo][Ii][Cc][Ee]:[^>]*>", string.Empty);
        text = Regex.Replace(text, @"</[Vv][Oo][Ii][Cc][Ee]>", string.Empty);
        text = Regex.Replace(text, @"<AUDIO_PLAYWAIT:[^>]*>", string.Empty, RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"<AUDIO_WAIT:[^>]*>", string.Empty, RegexOptions.IgnoreCase);
        // Paragraph and rule tags become a long pause, line breaks a sentence stop, and formatting
        // tags vanish; the result is trimmed.
        text = Regex.Replace(text, @"<[Pp][Aa][Rr][Aa]>", "... ");
        text = Regex.Replace(text, @"<[Hh][Rr]>", "... ");
        text = Regex.Replace(text, @"<[Nn][Ll]>", ". ");
        text = Regex.Replace(text, @"<[Bb][Rr]>", ". ");
        text = Regex.Replace(text, @"</?[BbIi]>", string.Empty);
        text = Regex.Replace(text, @"<[Tt][Aa][Bb]>", string.Empty);
        text = Regex.Replace(text, @"<[Tt]>", string.Empty);
        text = Regex.Replace(text, @"<[Ss][Pp]>", string.Empty);
        return text.Trim();
    }
}
