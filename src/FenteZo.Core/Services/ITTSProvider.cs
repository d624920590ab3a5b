using FenteZo.Core.Models;

namespace FenteZo.Core.Services;

public interface ITTSProvider
{
    string ProviderName { get; }
    bool IsAvailable { get; }
    bool IsSpeaking { get; }
    bool IsPaused { get; }

    Task<List<AvailableVoice>> GetVoicesAsync();

    /// <summary>
    /// Resolves a provider voice ID for a profile: explicit provider mapping
    /// first, otherwise the provider's best trait match. Null = provider default.
    /// </summary>
    Task<string?> ResolveVoiceIdAsync(VoiceProfile profile);
    /// <summary>
    /// voiceId is non-nullable, while ResolveVoiceIdAsync may return null for the provider default.
    /// That null has to be mapped before calling this.
    /// </summary>
    Task SpeakAsync(string text, string voiceId, DeliverySettings delivery, CancellationToken ct = default);
    /// <summary>
    /// Pause, resume and stop take no CancellationToken.
    /// </summary>
    Task PauseAsync();
    Task ResumeAsync();
    Task StopAsync();
}
