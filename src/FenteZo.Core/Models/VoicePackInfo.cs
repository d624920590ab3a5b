/*
 * Describes a voice pack by file, language, voice set, narrator and clip totals. Text fields start
 * empty rather than null, except the optional TtsProvider.
 */
namespace FenteZo.Core.Models;

public class VoicePackInfo
{
    public string FileName { get; set; } = string.Empty;
    public string Language { get; set; } = string.Empty;
    public string VoiceSet { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// New packs are named "Default" and marked as default until set otherwise.
    /// </summary>
    public string NarratorName { get; set; } = "Default";
    public string NarratorVoiceId { get; set; } = string.Empty;
    public bool IsDefault { get; set; } = true;
    public int TotalClips { get; set; }
    public int TotalDurationSeconds { get; set; }
    public string? TtsProvider { get; set; }
}
