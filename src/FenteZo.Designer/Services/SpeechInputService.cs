using System;
using System.Collections.Generic;
using System.Linq;
using System.Speech.Recognition;
using FenteZo.Core.Parsing;
using FenteZo.Core.Services;

namespace FenteZo.Designer.Services;

/// <summary>
/// Windows speech recognition for the play panel. Control phrases (stop, accept, reject) are
/// answered here; anything else is tidied by <see cref="SpeechInputProcessor"/> and handed on as
/// a command. Events are raised on the recogniser's thread.
/// </summary>
public sealed class SpeechInputService : IDisposable
{
    private readonly double _autoSubmitThreshold;
    private readonly bool _persistent;
    private readonly string[] _stopPhrases;
    private readonly string[] _acceptPhrases;
    private readonly string[] _rejectPhrases;
    private SpeechRecognitionEngine? _engine;
    private bool _listening;

    /// <summary>Recognised command text, and whether its confidence reaches the auto-submit threshold.</summary>
    public event Action<string, bool>? ResultReceived;
    public event Action<SpeechControlCommand>? ControlCommandReceived;
    public event Action<SpeechInputState>? StateChanged;

    /// <summary>False until <see cref="Initialise"/> finds a recogniser and a microphone.</summary>
    public bool IsSupported { get; private set; }

    /// <param name="persistentListening">Keep listening after each command until stopped; otherwise stop after one.</param>
    public SpeechInputService(double autoSubmitThreshold, bool persistentListening,
        IEnumerable<string> stopPhrases, IEnumerable<string> acceptPhrases, IEnumerable<string> rejectPhrases)
    {
        _autoSubmitThreshold = autoSubmitThreshold;
        _persistent = persistentListening;
        _stopPhrases = SpeechInputProcessor.NormalisePhrases(stopPhrases);
        _acceptPhrases = SpeechInputProcessor.NormalisePhrases(acceptPhrases);
        _rejectPhrases = SpeechInputProcessor.NormalisePhrases(rejectPhrases);
    }

    /// <summary>
    /// Sets up a recogniser for the language (exact culture first, then the same language) with
    /// dictation plus the control phrases and the language's yes, no and exits words.
    /// </summary>
    public void Initialise(string language)
    {
        try
        {
            string twoLetter = language.Split('-')[0];
            RecognizerInfo? info = SpeechRecognitionEngine.InstalledRecognizers()
                .Where(r => r.Culture.Name.Equals(language, StringComparison.OrdinalIgnoreCase)
                            || r.Culture.TwoLetterISOLanguageName.Equals(twoLetter, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(r => r.Culture.Name.Equals(language, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();
            if (info == null)
                return;

            VoiceVocabulary vocab = VoiceVocabulary.Load(language);
            _engine = new SpeechRecognitionEngine(info);
            _engine.SetInputToDefaultAudioDevice();
            _engine.LoadGrammar(new DictationGrammar());
            string[] phrases = _stopPhrases.Concat(_acceptPhrases).Concat(_rejectPhrases)
                .Concat(vocab.Yes).Concat(vocab.No).Concat(vocab.Exits)
                .Where(p => p.Length > 0).Distinct().ToArray();
            if (phrases.Length > 0)
                _engine.LoadGrammar(new Grammar(new GrammarBuilder(new Choices(phrases)) { Culture = info.Culture }));
            _engine.SpeechRecognized += OnSpeechRecognized;
            _engine.RecognizeCompleted += OnRecognizeCompleted;
            IsSupported = true;
        }
        catch
        {
            // No recogniser, no dictation for the language or no microphone: speech input is
            // not supported.
            _engine?.Dispose();
            _engine = null;
            IsSupported = false;
        }
    }

    public void StartListening()
    {
        if (_engine == null || _listening)
            return;
        try
        {
            _engine.RecognizeAsync(_persistent ? RecognizeMode.Multiple : RecognizeMode.Single);
            _listening = true;
            StateChanged?.Invoke(SpeechInputState.Listening);
        }
        catch
        {
            StateChanged?.Invoke(SpeechInputState.Error);
        }
    }

    /// <summary>Idle is reported once the recogniser has stopped.</summary>
    public void StopListening()
    {
        if (_engine != null && _listening)
            _engine.RecognizeAsyncCancel();
    }

    private void OnSpeechRecognized(object? sender, SpeechRecognizedEventArgs e)
    {
        string text = e.Result.Text;
        switch (SpeechInputProcessor.ClassifyControlPhrase(text, _stopPhrases, _acceptPhrases, _rejectPhrases))
        {
            case SpeechControlPhrase.Stop:
                StopListening();
                return;
            case SpeechControlPhrase.Accept:
                ControlCommandReceived?.Invoke(SpeechControlCommand.Accept);
                return;
            case SpeechControlPhrase.Reject:
                ControlCommandReceived?.Invoke(SpeechControlCommand.Reject);
                return;
        }
        string command = SpeechInputProcessor.ApplyPostProcessing(text);
        if (command.Length > 0)
            ResultReceived?.Invoke(command, e.Result.Confidence >= _autoSubmitThreshold);
    }

    private void OnRecognizeCompleted(object? sender, RecognizeCompletedEventArgs e)
    {
        _listening = false;
        StateChanged?.Invoke(e.Error != null ? SpeechInputState.Error : SpeechInputState.Idle);
    }

    public void Dispose()
    {
        if (_engine == null)
            return;
        _engine.SpeechRecognized -= OnSpeechRecognized;
        _engine.RecognizeCompleted -= OnRecognizeCompleted;
        if (_listening)
            _engine.RecognizeAsyncCancel();
        _engine.Dispose();
        _engine = null;
        _listening = false;
    }
}
