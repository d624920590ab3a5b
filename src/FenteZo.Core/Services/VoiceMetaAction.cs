namespace FenteZo.Core.Services;

/// <summary>
/// Dispatch target for a voice meta-utterance. Matched case-insensitively against
/// meta.action in the bundled resources/parser/voice-meta.json.
/// </summary>
public enum VoiceMetaAction
{
    /// <summary>
    /// None is the zero member, so an unset action reads as None.
    /// </summary>
    None,
    Repeat,
    Pause,
    Resume
}
