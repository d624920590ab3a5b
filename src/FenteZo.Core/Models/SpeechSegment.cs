namespace FenteZo.Core.Models;

/// <summary>A run of output text spoken in one voice, as OutputProcessor splits it.</summary>
public class SpeechSegment
{
    public string Text { get; set; } = string.Empty;

    /// <summary>The voice named by a voice tag. Null = the source's voice.</summary>
    public string? VoiceName { get; set; }

    /// <summary>Shown but not spoken.</summary>
    public bool IsScreenOnly { get; set; }

    /// <summary>"narrator" or "npc".</summary>
    public string Source { get; set; } = "narrator";
    public string? NpcName { get; set; }

    /// <summary>An audio wait to finish before this segment is spoken.</summary>
    public AudioWaitCommand? WaitBefore { get; set; }

    /// <summary>The trigger whose script produced the text, if any.</summary>
    public string? TriggerContext { get; set; }
}
