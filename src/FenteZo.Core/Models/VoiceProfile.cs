using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenteZo.Core.Models;

/// <summary>
/// A provider-agnostic voice identity. Gender/AgeGroup/Texture/Description are hints
/// the TTS provider uses to pick an actual voice. Prosody values are pass-through strings
/// interpreted by each provider (AVSpeech: "slow|default|fast|x-slow|x-fast", ElevenLabs: numeric).
/// </summary>
public class VoiceProfile
{
    public string Name { get; set; } = string.Empty;
    public string Gender { get; set; } = "neutral";
    public string AgeGroup { get; set; } = "adult";
    /// <summary>
    /// These defaults apply when the JSON omits a field. "default" is passed through to the
    /// provider as-is.
    /// </summary>
    public string Locale { get; set; } = "en-GB";
    public string Description { get; set; } = string.Empty;
    public string Texture { get; set; } = "clear";
    public string Pitch { get; set; } = "default";
    public string Rate { get; set; } = "default";
    public string Volume { get; set; } = "default";

    /// <summary>Provider-specific hard pin, e.g. "AVSpeech" → "Alex". Bypasses trait matching.</summary>
    public Dictionary<string, string> ProviderMapping { get; set; } = new();

    /// <summary>
    /// Unknown JSON properties are captured here on read and written back on write, so fields not
    /// declared on this class survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
