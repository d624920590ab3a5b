namespace FenteZo.Core.Services;

/// <summary>Result of classifying a speech-control utterance.</summary>
public enum SpeechControlCommand
{
    /// <summary>Normal game command — pass through to the parser.</summary>
    Accept,
    /// <summary>Control phrase — action applies, must not reach the parser.</summary>
    Reject
}
