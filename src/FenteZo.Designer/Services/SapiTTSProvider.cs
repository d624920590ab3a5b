using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;
using FenteZo.Core.Models;
using FenteZo.Core.Services;

namespace FenteZo.Designer.Services;

/// <summary>
/// <see cref="ITTSProvider"/> over Windows speech synthesis (SAPI). Voice ids are the names of the
/// installed voices; a profile pins one with the provider mapping key "SAPI".
/// </summary>
public sealed class SapiTTSProvider : ITTSProvider, IDisposable
{
    private readonly SpeechSynthesizer? _synth;

    public SapiTTSProvider()
    {
        try
        {
            _synth = new SpeechSynthesizer();
            _synth.SetOutputToDefaultAudioDevice();
            IsAvailable = _synth.GetInstalledVoices().Any(v => v.Enabled);
        }
        catch
        {
            // No speech engine or no audio device: the provider stays unavailable.
            IsAvailable = false;
        }
    }

    public string ProviderName => "SAPI";
    public bool IsAvailable { get; }
    public bool IsSpeaking => _synth?.State == SynthesizerState.Speaking;
    public bool IsPaused => _synth?.State == SynthesizerState.Paused;

    private IEnumerable<VoiceInfo> Voices() => IsAvailable
        ? _synth!.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo)
        : Enumerable.Empty<VoiceInfo>();

    public Task<List<AvailableVoice>> GetVoicesAsync()
    {
        return Task.FromResult(Voices().Select(v => new AvailableVoice
        {
            VoiceId = v.Name,
            DisplayName = v.Name,
            Gender = v.Gender == VoiceGender.Male ? "male" : v.Gender == VoiceGender.Female ? "female" : "neutral",
            Locale = v.Culture.Name,
            AgeHint = v.Age == VoiceAge.NotSet ? null : v.Age.ToString().ToLowerInvariant(),
        }).ToList());
    }

    /// <summary>
    /// The "SAPI" mapping wins; otherwise the installed voice that best matches the profile's
    /// locale (exact, then language), gender and age group. Null when no voice is installed.
    /// </summary>
    public Task<string?> ResolveVoiceIdAsync(VoiceProfile profile)
    {
        if (profile.ProviderMapping.TryGetValue(ProviderName, out string? mapped) && !string.IsNullOrWhiteSpace(mapped))
            return Task.FromResult<string?>(mapped);

        bool hasGender = Enum.TryParse(profile.Gender, true, out VoiceGender gender);
        bool hasAge = Enum.TryParse(profile.AgeGroup, true, out VoiceAge age);
        string language = profile.Locale.Split('-')[0];
        VoiceInfo? best = Voices()
            .OrderByDescending(v =>
                (string.Equals(v.Culture.Name, profile.Locale, StringComparison.OrdinalIgnoreCase) ? 4
                 : string.Equals(v.Culture.TwoLetterISOLanguageName, language, StringComparison.OrdinalIgnoreCase) ? 2 : 0)
                + (hasGender && v.Gender == gender ? 2 : 0)
                + (hasAge && v.Age == age ? 1 : 0))
            .FirstOrDefault();
        return Task.FromResult(best?.Name);
    }

    /// <summary>
    /// Completes when the text has been spoken, or when it is cancelled or stopped. An empty or
    /// unknown voice id keeps the current voice.
    /// </summary>
    public async Task SpeakAsync(string text, string voiceId, DeliverySettings delivery, CancellationToken ct = default)
    {
        if (!IsAvailable || ct.IsCancellationRequested)
            return;
        SpeechSynthesizer synth = _synth!;

        if (!string.IsNullOrEmpty(voiceId))
        {
            try { synth.SelectVoice(voiceId); }
            catch (ArgumentException) { }
        }
        // SAPI's rate runs from -10 (a third of normal speed) to 10 (three times), so a
        // multiplier of 1 is 0. Volume runs from 0 to 100.
        synth.Rate = delivery.Rate > 0 ? (int)Math.Clamp(Math.Round(10 * Math.Log(delivery.Rate) / Math.Log(3)), -10, 10) : 0;
        synth.Volume = (int)Math.Clamp(Math.Round(delivery.Volume * 100), 0, 100);

        var builder = new PromptBuilder();
        if (delivery.Pitch != 0)
            builder.AppendSsmlMarkup($"<prosody pitch=\"{Math.Round(delivery.Pitch * 100):+0;-0}%\">{SecurityElement.Escape(text)}</prosody>");
        else
            builder.AppendText(text);
        var prompt = new Prompt(builder);

        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnCompleted(object? sender, SpeakCompletedEventArgs e)
        {
            if (e.Prompt != prompt)
                return;
            synth.SpeakCompleted -= OnCompleted;
            done.TrySetResult();
        }
        synth.SpeakCompleted += OnCompleted;
        synth.SpeakAsync(prompt);
        using (ct.Register(() => synth.SpeakAsyncCancel(prompt)))
            await done.Task;
    }

    public Task PauseAsync()
    {
        if (IsSpeaking)
            _synth!.Pause();
        return Task.CompletedTask;
    }

    public Task ResumeAsync()
    {
        if (IsPaused)
            _synth!.Resume();
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        if (_synth == null)
            return Task.CompletedTask;
        _synth.SpeakAsyncCancelAll();
        // A synthesizer left paused would hold back the next text too.
        if (IsPaused)
            _synth.Resume();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _synth?.SpeakAsyncCancelAll();
        _synth?.Dispose();
    }
}
