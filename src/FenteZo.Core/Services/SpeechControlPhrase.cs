namespace FenteZo.Core.Services;

/// <summary>The set of reserved speech-control phrases.</summary>
public enum SpeechControlPhrase
{
    /// <summary>
    /// None is the zero member, so an unset value means no control phrase.
    /// </summary>
    None,
    Stop,
    Accept,
    Reject
}
