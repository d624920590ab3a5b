/*
 * Builds a plain-text transcript in memory. It opens with a header line holding the adventure name
 * and seed, and each turn adds an echoed input, a turn marker, the output lines and bracketed tags
 * for audio, images, voice, game over and quit. Numbers use the invariant culture and every line
 * ends in "\n", so the text does not change with locale or platform. Callers create one instance,
 * call AddTurn once per turn in order, and then read ToString.
 */
using System.Globalization;
using System.Text;
using FenteZo.Core.Models;
using FenteZo.Core.Scripting;

namespace FenteZo.Core.Services.Headless;

// Builds the canonical plain-text transcript shared by run and regress, so the
// golden runner and the regress command can never diverge in what they capture.
public sealed class TranscriptWriter
{
    private readonly StringBuilder _sb = new StringBuilder();

    public TranscriptWriter(string adventureName, int seed)
    {
        _sb.Append("=== ").Append(adventureName).Append(" | seed ")
           .Append(seed.ToString(CultureInfo.InvariantCulture)).Append(" ===\n");
    }

    // Emitted in a fixed section order (text, audio, timed audio, images, voice)
    // so a regenerated golden stays byte-for-byte identical.
    public void AddTurn(int turn, string input, TurnResult result)
    {
        // A null input writes no echo line. An empty string still writes "> ".
        if (input != null)
        {
            _sb.Append('\n').Append("> ").Append(input).Append('\n');
        }

        _sb.Append("[turn ").Append(turn.ToString(CultureInfo.InvariantCulture)).Append("]\n");

        // Each output line goes through Normalise, so line breaks embedded in a line also become
        // "\n".
        foreach (string line in result.OutputLines)
        {
            _sb.Append(Normalise(line)).Append('\n');
        }

        foreach (AudioCommand c in result.AudioCommands)
        {
            _sb.Append('[').Append(AudioText("audio", c)).Append("]\n");
        }

        foreach (PendingAudio p in result.PendingAudio)
        {
            // Delayed audio omits the "audio" prefix. For example, a Play of "rain" at volume 0.5
            // with DelayMs 500 gives "[audio+500ms play rain vol=0.5]".
            _sb.Append("[audio+")
               .Append(p.DelayMs.ToString(CultureInfo.InvariantCulture)).Append("ms ")
               .Append(AudioText(null, p.Command)).Append("]\n");
        }

        foreach (ImageShow show in result.ImagesToShow)
        {
            // A border is written only when BorderColor is non-empty.
            _sb.Append("[image show ").Append(show.Alias)
               .Append(string.IsNullOrEmpty(show.BorderColor) ? "" : " border=" + show.BorderColor)
               .Append("]\n");
        }

        if (result.HideImage)
        {
            _sb.Append("[image hide]\n");
        }

        foreach (VoiceCommand v in result.VoiceCommands)
        {
            // The voice type is written as its enum name in lower case.
            _sb.Append("[voice ").Append(v.Type.ToString().ToLowerInvariant())
               .Append(string.IsNullOrEmpty(v.ProfileName) ? "" : " " + v.ProfileName).Append("]\n");
        }

        if (result.IsGameOver)
        {
            _sb.Append("[game over")
               .Append(string.IsNullOrEmpty(result.GameOverMessage) ? "" : ": " + Normalise(result.GameOverMessage))
               .Append("]\n");
        }

        if (result.QuitRequested)
        {
            _sb.Append("[quit]\n");
        }
    }

    public override string ToString() => _sb.ToString();

    /// <summary>
    /// "\r\n" is replaced first so it becomes one "\n" and not two.
    /// </summary>
    private static string Normalise(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');

    /// <summary>
    /// Builds the fields of an audio tag. For example, Play with alias "door", volume 0.75 and
    /// FadeMs 200 gives "audio play door vol=0.75 fade=200ms".
    /// </summary>
    private static string AudioText(string prefix, AudioCommand c)
    {
        var sb = new StringBuilder();
        if (prefix != null)
        {
            sb.Append(prefix).Append(' ');
        }

        sb.Append(c.Type.ToString().ToLowerInvariant());
        // An empty alias adds nothing, not even a space.
        if (c.Alias.Length > 0)
        {
            sb.Append(' ').Append(c.Alias);
        }

        if (c.Type == AudioCommandType.Play || c.Type == AudioCommandType.FadeIn)
        {
            // The "0.##" format trims trailing zeros: 1.0 becomes "1" and 0.333 becomes "0.33".
            sb.Append(" vol=").Append(c.Volume.ToString("0.##", CultureInfo.InvariantCulture));
        }

        if (c.Loop)
        {
            sb.Append(" loop=true");
        }

        if (c.FadeMs > 0)
        {
            sb.Append(" fade=").Append(c.FadeMs.ToString(CultureInfo.InvariantCulture)).Append("ms");
        }

        if (c.DurationMs > 0)
        {
            sb.Append(" cap=").Append(c.DurationMs.ToString(CultureInfo.InvariantCulture)).Append("ms");
        }

        return sb.ToString();
    }
}
