/*
 * Speech input states: idle, listening, or error.
 */
namespace FenteZo.Core.Services;

public enum SpeechInputState
{
    Idle,
    Listening,
    Error
}
