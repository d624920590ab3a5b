using FenteZo.Core.Models;
using FenteZo.Core.Parsing;
using FenteZo.Core.Scripting;

namespace FenteZo.Core.Services;

/// <summary>
/// Result of processing a player input.
/// </summary>
public class TurnResult : GameOutput
{
    /// <summary>Script errors raised while processing the input.</summary>
    public List<string> ScriptErrors { get; } = new();

    public List<SpeechSegment> SpeechSegments { get; } = new();

    public string ExecutedCommand { get; set; } = string.Empty;

    /// <summary>Request to repeat the last player visible output.</summary>
    public bool ReportRequested { get; set; }

    /// <summary>Voice meta-command to execute in voice mode.</summary>
    public VoiceMetaAction VoiceAction { get; set; }

    /// <summary>True if the game is over.</summary>
    public bool IsGameOver { get; set; }

    /// <summary>Message to show when the player is dead (game over).</summary>
    public string? GameOverMessage { get; set; }

    /// <summary>True if this result came from LLM interpretation (for TTS selection).</summary>
    public bool WasLLMInterpreted { get; set; }

    /// <summary>True if this result came from pattern matching (not a typo).</summary>
    public bool WasPatternMatched { get; set; }

    /// <summary>The corrected command sent to pattern matching (if typo was corrected).</summary>
    public string? CorrectedCommand { get; set; }

    /// <summary>Note explaining what typo was corrected.</summary>
    public string? TypoNote { get; set; }

    /// <summary>True if the player requested to quit (/quit command).</summary>
    public bool QuitRequested { get; set; }

    /// <summary>The resolved action, whichever branch handled it.</summary>
    public ActionOutcome Outcome { get; set; }

    /// <summary>True when the action failed.</summary>
    public bool IsFailure { get; set; }

    /// <summary>
    /// Detail of a 'budget exceeded' script error, kept structured rather than parsed from the message.
    /// </summary>
    public string? ScriptBudgetDetail { get; set; }

    /// <summary>Cumulative script steps used by the turn.</summary>
    public long StepsUsed { get; set; }

    /// <summary>
    /// Wall-clock milliseconds spent in script execution, reported next to the step counter.
    /// </summary>
    public long ScriptMs { get; set; }

    /// <summary>Add an output line with speech markup parsed into SpeechSegments.</summary>
    public void AddLine(string text, string? triggerContext = null)
    {
        // Blank text is neither shown nor spoken.
        if (!string.IsNullOrWhiteSpace(text))
        {
            OutputLines.Add(text);
            var segments = OutputProcessor.Parse(text, "narrator", null);
            // When given, the context is stamped on every segment parsed from this line. Null
            // leaves what Parse set.
            if (triggerContext != null)
            {
                foreach (var seg in segments)
                    seg.TriggerContext = triggerContext;
            }
            SpeechSegments.AddRange(segments);
        }
    }

    /// <inheritdoc />
    public override void AddOutput(GameOutput other)
    {
        // The base copies the shared output. Speech segments and script errors exist only on
        // TurnResult, so they are appended here and nothing comes from a plain GameOutput.
        base.AddOutput(other);
        if (other is TurnResult tr)
        {
            SpeechSegments.AddRange(tr.SpeechSegments);
            ScriptErrors.AddRange(tr.ScriptErrors);
        }
    }

    /// <summary>Add output from a script result with speech markup parsed.</summary>
    public void AddResult(ScriptResult r, string? triggerContext = null)
    {
        // A null result adds nothing.
        if (r == null) return;
        AddOutput(r);
        ScriptErrors.AddRange(r.Errors);
        // Recorded before this result's segments, so its waits land ahead of its own speech and
        // after any earlier speech.
        var initialInsertIndex = SpeechSegments.Count;
        foreach (var line in r.OutputLines)
        {
            var segments = OutputProcessor.Parse(line, "narrator", null);
            if (triggerContext != null)
            {
                foreach (var seg in segments)
                    seg.TriggerContext = triggerContext;
            }
            SpeechSegments.AddRange(segments);
        }
        if (r.AudioWaitCommands.Count > 0)
        {
            // Each wait becomes a segment carrying only WaitBefore.
            var waitSegments = r.AudioWaitCommands
                .Select(w => new SpeechSegment
                {
                    WaitBefore = w
                })
                .ToList();
            // Example: with 5 earlier segments, 3 from these lines and 2 waits, the waits take
            // positions 5 and 6 and the lines move to 7 through 9.
            SpeechSegments.InsertRange(initialInsertIndex, waitSegments);
        }
        // Propagate game over
        if (r.GameOver)
        {
            // IsGameOver is only ever set, never cleared, so a merged turn stays over. The message
            // is taken from the latest result that ends the game, even when it is null.
            IsGameOver = true;
            GameOverMessage = r.GameOverMsg;
        }
    }
}
