/*
 * A voice command pairs one of four kinds with an optional profile name.
 */
namespace FenteZo.Core.Models;

public enum VoiceCommandType
{
    SetVoice,
    ResetVoice,
    Pause,
    Resume
}

public class VoiceCommand
{
    public VoiceCommandType Type { get; set; }
    public string? ProfileName { get; set; }
}
