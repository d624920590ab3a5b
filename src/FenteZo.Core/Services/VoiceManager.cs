/*
 * Turns a list of speech segments into sequential text-to-speech calls, one voice per segment.
 * SpeakAsync cancels any earlier run, keeps the list for Repeat, then for each segment handles its
 * audio cue, picks a profile through ResolveSegmentVoiceAsync, resolves its voice id through a
 * per-name cache, strips tags and speaks. Segments with no matching profile fall back to the
 * narrator voice set by SetNarratorAsync, so that call is expected before speaking. SpeakAsync and
 * Stop share one cancellation source, so calling either interrupts a running loop.
 */
using FenteZo.Core.Models;

namespace FenteZo.Core.Services;

/// <summary>
/// Orchestrates multi-voice narration: segment text, route to correct voice, queue for playback.
/// </summary>
public class VoiceManager
{
    private readonly ITTSProvider _provider;
    private readonly Dictionary<string, VoiceProfile> _profiles;
    private readonly IAudioWaitBridge? _audioWaitBridge;
    private VoiceProfile? _narratorProfile;
    private string? _narratorVoiceId;
    private string? _activeBlockVoice;
    /// <summary>
    /// Keyed by profile name, ignoring case; once a name is stored, later lookups for it skip the
    /// provider.
    /// </summary>
    private Dictionary<string, string> _resolvedVoiceIds = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? _cts;
    private List<SpeechSegment> _lastOutput = new();
    private bool _enabled = true;

    public bool IsEnabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    public bool IsSpeaking => _provider.IsSpeaking;
    public bool IsPaused => _provider.IsPaused;

    public VoiceManager(ITTSProvider provider, Dictionary<string, VoiceProfile> profiles, IAudioWaitBridge? audioWaitBridge = null)
    {
        _provider = provider;
        _profiles = profiles;
        _audioWaitBridge = audioWaitBridge;
    }

    /// <summary>
    /// Resolve narrator voice for the current session.
    /// Priority: player preference → adventure suggestion.
    /// </summary>
    public async Task SetNarratorAsync(VoiceProfile? playerPreference, VoiceProfile? adventureSuggestion, bool isPremiumUser = false)
    {
        // Non-premium users always get the adventure suggestion; for premium users a non-null
        // preference wins, otherwise the suggestion is used.
        _narratorProfile = isPremiumUser
            ? playerPreference ?? adventureSuggestion
            : adventureSuggestion;

        // When both profiles are null, the previously resolved narrator voice id is kept.
        if (_narratorProfile != null)
        {
            _narratorVoiceId = await ResolveVoiceIdAsync(_narratorProfile);
        }
    }

    /// <summary>
    /// Speak a list of segments sequentially, handling audio waits between them.
    /// </summary>
    public async Task SpeakAsync(List<SpeechSegment> segments)
    {
        if (!_enabled || !_provider.IsAvailable)
            return;

        // Cancelling the previous token lets an older loop break at its next check, so a new call
        // takes over playback.
        _cts?.Cancel();
        // Kept so Repeat can replay this exact list.
        _lastOutput = segments;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        foreach (var seg in segments)
        {
            if (ct.IsCancellationRequested)
                break;

            // Handle audio wait cue before this segment
            if (seg.WaitBefore != null)
                await HandleAudioWaitAsync(seg.WaitBefore, ct);

            // Checked again because HandleAudioWaitAsync swallows cancellation, so a Stop during a
            // wait only shows up here.
            if (ct.IsCancellationRequested)
                break;

            // Screen-only or blank segments still had their wait cue handled above before being
            // skipped.
            if (seg.IsScreenOnly || string.IsNullOrWhiteSpace(seg.Text))
                continue;

            var (voiceId, deliverySettings) = await ResolveSegmentVoiceAsync(seg);

            // Strip remaining tags before speaking
            var spokenText = OutputProcessor.StripTagsForSpeech(seg.Text);
            // Removing tags can leave nothing speakable, in which case the provider is not called.
            if (SpeechTags.HasSpeakableContent(spokenText))
                await _provider.SpeakAsync(spokenText, voiceId, deliverySettings, ct);
        }
    }

    /// <summary>
    /// Handle an audio wait/play-wait cue. Stops narration while the Unity audio plays.
    /// </summary>
    private async Task HandleAudioWaitAsync(AudioWaitCommand wait, CancellationToken ct)
    {
        try
        {
            // A cue whose required bridge, alias, file or delay is missing does nothing and
            // narration carries on.
            switch (wait.Type)
            {
                case AudioWaitType.WaitForFile:
                    if (_audioWaitBridge != null && !string.IsNullOrEmpty(wait.Alias))
                        await _audioWaitBridge.WaitForAliasAsync(wait.Alias, ct);
                    break;
                case AudioWaitType.PlayWait:
                    if (_audioWaitBridge != null && !string.IsNullOrEmpty(wait.File))
                        await _audioWaitBridge.PlayFileAndWaitAsync(wait.File, wait.Alias, wait.Volume, ct);
                    break;
                case AudioWaitType.TimedWait:
                    if (wait.DelayMs.HasValue)
                        await Task.Delay(wait.DelayMs.Value, ct);
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when interrupted
        }
    }

    public Task Pause() => _provider.PauseAsync();
    public Task Resume() => _provider.ResumeAsync();

    /// <summary>
    /// Cancels the loop first so it cannot start the next segment after the provider is stopped.
    /// </summary>
    public Task Stop()
    {
        _cts?.Cancel();
        return _provider.StopAsync();
    }

    /// <summary>
    /// Goes through SpeakAsync, so it also cancels any run still in progress.
    /// </summary>
    public Task Repeat() => SpeakAsync(_lastOutput);
    /// <summary>
    /// Stops only the provider without cancelling the token, so the loop is not marked cancelled.
    /// </summary>
    public Task SkipCurrent() => _provider.StopAsync();

    public void SetBlockVoice(string profileName) => _activeBlockVoice = profileName;
    public void ResetBlockVoice() => _activeBlockVoice = null;

    /// <summary>
    /// Resolve which voice and delivery settings to use for a segment.
    /// </summary>
    private async Task<(string voiceId, DeliverySettings settings)> ResolveSegmentVoiceAsync(SpeechSegment seg)
    {
        // Priority: explicit voice tag, then the active block voice, then an NPC profile named
        // after the speaker; a name with no profile falls through to the next rule.
        VoiceProfile? profile = null;

        // Explicit voice tag
        if (seg.VoiceName != null && _profiles.TryGetValue(seg.VoiceName, out var named))
            profile = named;
        // Rendering block voice
        else if (_activeBlockVoice != null && _profiles.TryGetValue(_activeBlockVoice, out var blockVoice))
            profile = blockVoice;
        // NPC voice (derived from NPC name)
        else if (seg.Source == "npc" && seg.NpcName != null
                 && _profiles.TryGetValue(seg.NpcName, out var npcProfile))
            profile = npcProfile;

        // No matching profile means narrator voice, with default delivery settings when no
        // narrator profile is set.
        if (profile == null)
            return (_narratorVoiceId!, _narratorProfile != null ? DeliverySettings.FromProfile(_narratorProfile) : new DeliverySettings());

        var voiceId = await ResolveVoiceIdAsync(profile);
        return (voiceId, DeliverySettings.FromProfile(profile));
    }

    private async Task<string> ResolveVoiceIdAsync(VoiceProfile profile)
    {
        if (_resolvedVoiceIds.TryGetValue(profile.Name, out var cached))
            return cached;

        // A profile's mapping for the current provider's name takes precedence over asking the
        // provider to resolve the voice.
        string? voiceId = null;

        // Check for provider-specific mapping first
        if (profile.ProviderMapping.TryGetValue(_provider.ProviderName, out var mapped))
            voiceId = mapped;
        else
            voiceId = await _provider.ResolveVoiceIdAsync(profile);

        // Both mapped and provider-resolved ids are cached under the profile name.
        _resolvedVoiceIds[profile.Name] = voiceId;
        return voiceId;
    }
}
