/*
 * Runs a play-test of an adventure inside the designer. It deep-copies the edited Adventure into a
 * new GameState and GameEngine, sends typed or replayed lines through SendLine, and lets
 * ApplyResult turn each TurnResult into output lines, status text, sounds, speech, an image and
 * map events. Two pieces of state are shared: the _state/_engine pair, which RestartSession
 * replaces as a whole, and _activePlayers, which every audio method reads and edits to track
 * sounds by alias. Initialise must run once after construction and before any input, because it
 * starts the recorder, builds the voice manager and shows the engine's opening output. ReplayAsync
 * restarts with a recording's seed and feeds its lines through the same SendLine path as the
 * keyboard, so replayed lines are recorded and displayed like live play.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FenteZo.Core.Models;
using FenteZo.Core.Scripting;
using FenteZo.Core.Services;
using FenteZo.Designer.Models;
using System.Text.Json;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace FenteZo.Designer.ViewModels
{
    public class PlayPanelViewModel : ViewModelBase, IAudioWaitBridge
    {
        /// <summary>
        /// The engine and state are always replaced together, by the constructor or by
        /// RestartSession. The State property reads the field, so callers get the current session
        /// rather than a stale one.
        /// </summary>
        private GameEngine _engine;
        private GameState _state;
        private string _inputText = string.Empty;
        private bool _isGameOver;
        private bool _audioEnabled = true;
        private bool _showScore;
        private bool _showRoomsExplored;
        private string _currentImagePath;
        /// <summary>
        /// Black matches the fallback used by ResolveBorderBrush, so the default border and an
        /// unknown colour name look the same.
        /// </summary>
        private Brush _currentImageBorderBrush = System.Windows.Media.Brushes.Black;
        private readonly Adventure _adventure;
        private readonly Func<ScriptLibrary> _libraryProvider;
        private readonly AppSettings _settings;
        private readonly string _mediaFolder;
        /// <summary>
        /// Holds one entry per MediaPlayer started by PlaySound or PlayFileAndWaitAsync. Several
        /// entries can share an alias, because PlaySound never checks for an existing one. An entry
        /// leaves the list when a non-looping sound ends, on a stop, after a fade-out, or on
        /// StopAllSounds. The wait methods treat presence in this list as still playing.
        /// </summary>
        private readonly List<(string Alias, MediaPlayer Player)> _activePlayers = new();

        public string InputText { get => _inputText; set => Set(ref _inputText, value); }
        public bool IsGameOver { get => _isGameOver; set => Set(ref _isGameOver, value); }
        public bool AudioEnabled
        {
            get => _audioEnabled;
            set
            {
                // Settings are written only when Set reports that the value actually changed, so
                // rebinding the same value does not save again.
                if (Set(ref _audioEnabled, value))
                {
                    _settings.PlayAudioEnabled = value;
                    _settings.Save();
                }
            }
        }
        private string _scoreText = string.Empty;
        private string _exploredText = string.Empty;
        public string ScoreText { get => _scoreText; private set => Set(ref _scoreText, value); }
        public string ExploredText { get => _exploredText; private set => Set(ref _exploredText, value); }
        public bool ShowScore { get => _showScore; private set => Set(ref _showScore, value); }
        public bool ShowRoomsExplored { get => _showRoomsExplored; private set => Set(ref _showRoomsExplored, value); }

        /// <summary>
        /// Reads the cloned adventure held by _state, not _adventure, so the status reflects the
        /// running session rather than the editor copy.
        /// </summary>
        private void RefreshStatus()
        {
            var a = _state.Adventure;
            ShowScore = a.ShowScore;
            ShowRoomsExplored = a.ShowRoomsExplored;
            ScoreText = "Score: " + StatusDisplay.ScoreText(a, _state.Player.ScoreTotal);
            ExploredText = $"Explored: {StatusDisplay.ExploredPct(a, _state.IsGameOver)}%";
        }

        public ObservableCollection<string> OutputLines { get; } = new();
        public ICommand SendCommand { get; }
        public ICommand RestartCommand { get; }

        public InputRecorder Recorder { get; } = new();

        /// <summary>
        /// Raised after every applied result with the player's current location id and the ids of
        /// all visited locations.
        /// </summary>
        public event Action<int, IEnumerable<int>> LocationChanged;
        public event Action StateChanged;
        public GameState State => _state;

        public string CurrentImagePath
        {
            get => _currentImagePath;
            private set => Set(ref _currentImagePath, value);
        }

        public Brush CurrentImageBorderBrush
        {
            get => _currentImageBorderBrush;
            private set => Set(ref _currentImageBorderBrush, value);
        }

        public string AdventureLanguage => _adventure.Language;

        private bool _voiceEnabled;
        public bool VoiceEnabled
        {
            get => _voiceEnabled;
            set
            {
                // One change is pushed to the engine flag, the voice manager (once Initialise has
                // created it) and the saved settings. ApplyVoiceResult also sets this property
                // from the engine flag. Writing the same value back to _state.TTSEnabled leaves it
                // unchanged, so the two cannot loop.
                if (Set(ref _voiceEnabled, value))
                {
                    _state.TTSEnabled = value;
                    if (_voiceManager != null)
                        _voiceManager.IsEnabled = value;
                    _settings.PlayVoiceEnabled = value;
                    _settings.Save();
                }
            }
        }
        private FenteZo.Designer.Services.SapiTTSProvider _sapiProvider;
        private VoiceManager _voiceManager;

        /// <summary>
        /// The toggles are loaded into their backing fields directly, not through the setters, so
        /// construction does not save settings. The voice manager and recorder are not created
        /// here; Initialise must follow.
        /// </summary>
        public PlayPanelViewModel(Adventure adventure, AppSettings settings, string mediaFolder = null,
            Func<ScriptLibrary> libraryProvider = null)
        {
            _libraryProvider = libraryProvider;
            _adventure = adventure;
            _settings = settings;
            _mediaFolder = mediaFolder;
            _audioEnabled = settings.PlayAudioEnabled;
            _voiceEnabled = settings.PlayVoiceEnabled;

            // Deep-clone so test state doesn't modify the editor adventure.
            var json = JsonSerializer.Serialize(adventure);
            var clone = JsonSerializer.Deserialize<Adventure>(json);
            _state = new GameState { Adventure = clone };
            // Every session, including each restart, uses the same fixed save path in the
            // temporary folder.
            _state.SaveFilePath = Path.Combine(Path.GetTempPath(), "FenteZo_PlayTest.gns");

            // The library provider is invoked once per engine, so each session gets whatever
            // library it returns at that moment. Without a provider, null is passed.
            _engine = new GameEngine(_state, new MockLLMService(), _libraryProvider?.Invoke());
            // The random seed is stored in the state so that Initialise can hand it to
            // Recorder.Start, which lets a recording reproduce this session.
            _state.SetSeed(System.Random.Shared.Next());

            // The command parameter is ignored. Input is refused while the game is over or a
            // replay is running.
            SendCommand = new AsyncRelayCommand(_ => Send(null), _ => !IsGameOver && !IsReplaying);
            RestartCommand = new RelayCommand(_ => Restart(), _ => !IsReplaying);
        }

        public bool IsReplaying
        {
            get => _isReplaying;
            // WPF caches CanExecute results. Requerying makes SendCommand and RestartCommand
            // re-check IsReplaying at once.
            private set { if (Set(ref _isReplaying, value)) CommandManager.InvalidateRequerySuggested(); }
        }
        public bool IsReplayPaused { get => _isReplayPaused; set => Set(ref _isReplayPaused, value); }
        public bool BreakOnFailure { get; set; }
        /// <summary>
        /// Sets the pause in milliseconds between replayed lines. Zero or a negative value replays
        /// without pausing.
        /// </summary>
        public int ReplayDelayMs { get; set; } = 150;
        private bool _isReplaying;
        private bool _isReplayPaused;
        private bool _cancelReplay;
        private bool _stepRequested;

        /// <summary>
        /// Both methods only set flags. ReplayAsync reads them before each line and, while paused,
        /// polls them every 50 ms.
        /// </summary>
        public void StepReplay() => _stepRequested = true;
        public void StopReplay() => _cancelReplay = true;

        /// <summary>Fires after each replayed line is submitted (before the engine reacts) so the view can scroll the output.</summary>
        public event Action<int> ReplayLineSent;
        /// <summary>Fired when replay ends: stopped index (record line, -1 if none) and the reason shown to the player.</summary>
        public event Action<int, string> ReplayEnded;

        /// <summary>Replays a recording file against a fresh game, stopping on a failed command or game over.</summary>
        public async Task ReplayAsync(GniFile file)
        {
            // A second replay call made while one is running returns at once and does not restart
            // the session.
            if (IsReplaying)
                return;

            IsReplaying = true;
            IsReplayPaused = false;
            _cancelReplay = false;
            _stepRequested = false;
            try
            {
                // Restarting with the recording's seed reproduces the random sequence of the
                // recorded session.
                RestartSession(file.Seed);
                var replayer = new InputReplayer(file, BreakOnFailure);
                string reason = "Replay finished.";
                int stoppedAt = -1;
                while (true)
                {
                    string line = replayer.Next();
                    if (line == null)
                        break;
                    int lineIndex = replayer.Position - 1;
                    while (IsReplayPaused && !_stepRequested && !_cancelReplay)
                        await Task.Delay(50);
                    // Clearing the step request after the wait lets exactly one line through for
                    // each StepReplay call.
                    _stepRequested = false;
                    if (_cancelReplay)
                    {
                        reason = "Replay stopped.";
                        stoppedAt = lineIndex;
                        break;
                    }
                    ReplayLineSent?.Invoke(lineIndex);
                    var result = await SendLine(line);
                    // BreakOnFailure is re-read after each line, so toggling it during a replay
                    // affects the following lines.
                    replayer.BreakOnFailure = BreakOnFailure;
                    // When Report returns true the loop stops, and the reason is chosen from the
                    // result. A failed result with BreakOnFailure on gives the line message; any
                    // other stop, such as a game over with a successful result, gives "Game ended
                    // during replay."
                    if (replayer.Report(result.IsFailure, IsGameOver))
                    {
                        stoppedAt = lineIndex;
                        reason = result.IsFailure && BreakOnFailure
                            ? $"Stopped on failed result at line {lineIndex + 1}: {line}"
                            : "Game ended during replay.";
                        break;
                    }
                    if (ReplayDelayMs > 0)
                        await Task.Delay(ReplayDelayMs);
                }
                // The closing line and event are skipped if SendLine throws, but the finally block
                // still clears both replay flags.
                AddLine("--- " + reason + " ---");
                ReplayEnded?.Invoke(stoppedAt, reason);
            }
            finally
            {
                IsReplaying = false;
                IsReplayPaused = false;
            }
        }

        /// <summary>
        /// The voice manager is built before the engine's first turn because ApplyVoiceResult
        /// ignores speech while no manager exists.
        /// </summary>
        public void Initialise()
        {
            Recorder.Start(_adventure.AdventureName, _adventure.Version, _adventure.Language ?? string.Empty, _state.RngSeed);

            _sapiProvider = new FenteZo.Designer.Services.SapiTTSProvider();
            _voiceManager = new VoiceManager(_sapiProvider, _state.Adventure.VoiceProfiles, this)
            {
                IsEnabled = _voiceEnabled
            };
            _state.TTSEnabled = _voiceEnabled;

            // Default narrator profile
            InitNarratorAsync();

            // The opening result goes through the same ApplyResult path as every later turn.
            var result = _engine.Initialise();
            ApplyResult(result);
        }

        /// <summary>
        /// Callers do not await this task, so the first engine turn can start before the narrator
        /// voice is set.
        /// </summary>
        private async System.Threading.Tasks.Task InitNarratorAsync()
        {
            if (_voiceManager == null) return;
            // TryGetValue leaves narratorProfile null when there is no "narrator" key, and that
            // null is passed on as it is.
            _state.Adventure.VoiceProfiles.TryGetValue("narrator", out var narratorProfile);
            await _voiceManager.SetNarratorAsync(null, narratorProfile);
        }

        // ---- Input history (arrow-up/down recall) --------------------------
        private readonly List<string> _history = new();
        /// <summary>
        /// Ranges from 0 to _history.Count. The value Count means the position past the newest
        /// entry, where the unsent draft lives.
        /// </summary>
        private int _historyPos;
        private string _historyDraft = string.Empty;

        /// <summary>
        /// Example: with history ["look", "go north"] and position 2, pressing up saves the draft
        /// and shows "go north" at position 1. Pressing up again shows "look", and further presses
        /// stop at 0.
        /// </summary>
        public void HistoryUp()
        {
            if (_history.Count == 0 || _historyPos == 0)
                return;
            if (_historyPos == _history.Count)
                _historyDraft = InputText;
            _historyPos--;
            InputText = _history[_historyPos];
        }

        /// <summary>
        /// Example: moving down from position 1 with two entries reaches position 2, which equals
        /// Count, so the saved draft is restored instead of an entry.
        /// </summary>
        public void HistoryDown()
        {
            if (_historyPos >= _history.Count)
                return;
            _historyPos++;
            InputText = _historyPos == _history.Count ? _historyDraft : _history[_historyPos];
        }

        /// <summary>
        /// Empty or whitespace-only input is dropped before it is recorded or added to history.
        /// SendLine clears InputText again for the replay path, which bypasses this method.
        /// </summary>
        private async Task Send(object _)
        {
            string input = InputText.Trim();
            if (string.IsNullOrEmpty(input))
                return;
            InputText = string.Empty;
            await SendLine(input);
        }

        /// <summary>Processes one input line like a keypress: history spam collapsed, recorded when it
        /// reached the engine (comment lines are captured but never sent), output displayed.</summary>
        private async Task<TurnResult> SendLine(string input)
        {
            // Collapse consecutive identical entries (hold Enter) into one.
            if (_history.Count == 0 || !_history[^1].Equals(input, StringComparison.Ordinal))
                _history.Add(input);
            // Moving the position past the end makes the next HistoryUp show this entry, and the
            // draft is discarded.
            _historyPos = _history.Count;
            _historyDraft = string.Empty;

            InputText = string.Empty;
            AddLine("> " + input);

            // Every line is recorded before the engine sees it, including comment lines, so a
            // recording keeps the order of entries.
            Recorder.Append(input);

            // Comment lines are bookmarks that never reach the engine.
            if (GniFile.IsComment(input))
                return new TurnResult { ExecutedCommand = input };

            var result = await _engine.ProcessTurnAsync(input);
            // A repaired typo is captured as a comment line in the recording.
            if (!string.IsNullOrEmpty(result.TypoNote))
                Recorder.Append("# " + result.TypoNote);
            ApplyResult(result);
            return result;
        }

        /// <summary>
        /// The steps run in a fixed order: output, status, immediate audio, delayed audio, voice,
        /// image, then map and state events, and last the end-of-session checks. When both
        /// QuitRequested and IsGameOver are set, the quit branch wins and GameOverMessage is not
        /// shown.
        /// </summary>
        private void ApplyResult(TurnResult result)
        {
            foreach (var line in result.OutputLines)
                AddLine(OutputProcessor.StripTagsForDisplay(line));

            // The script budget detail is shown as its own bracketed line after the turn's output.
            if (result.ScriptBudgetDetail != null)
                AddLine("[Script budget: " + result.ScriptBudgetDetail + "]");

            RefreshStatus();
            ApplyAudioCommands(result.AudioCommands);
            ApplyPendingAudio(result.PendingAudio);
            ApplyVoiceResult(result);
            ApplyImageResult(result);

            // Notify map view
            LocationChanged?.Invoke(_state.Player.CurrentLocationId, _state.Player.VisitedLocationIds);
            StateChanged?.Invoke();

            if (result.QuitRequested)
            {
                IsGameOver = true;
                // Sounds and speech are cut so nothing keeps playing after the session has ended.
                StopAllSounds();
                _voiceManager?.Stop();
                AddLine("--- SESSION ENDED ---");
            }
            else if (result.IsGameOver)
            {
                if (!string.IsNullOrEmpty(result.GameOverMessage))
                    AddLine(result.GameOverMessage);
                AddLine("--- GAME OVER ---");
                IsGameOver = true;
                StopAllSounds();
                _voiceManager?.Stop();
            }
        }

        /// <summary>
        /// Results applied before Initialise has built a voice manager are ignored entirely.
        /// </summary>
        private void ApplyVoiceResult(TurnResult result)
        {
            if (_voiceManager == null) return;
            // The player's "voice on"/"voice off" commands switch the engine's flag; the panel follows it.
            if (_state.TTSEnabled != _voiceEnabled) VoiceEnabled = _state.TTSEnabled;

            // Process inline voice commands first (from voice blocks)
            foreach (var cmd in result.VoiceCommands)
            {
                // A SetVoice command without a profile name is ignored, as are command types not
                // listed here.
                switch (cmd.Type)
                {
                    case VoiceCommandType.SetVoice:
                        if (cmd.ProfileName != null) _voiceManager.SetBlockVoice(cmd.ProfileName);
                        break;
                    case VoiceCommandType.ResetVoice:
                        _voiceManager.ResetBlockVoice();
                        break;
                    case VoiceCommandType.Pause:
                        _voiceManager.Pause();
                        break;
                    case VoiceCommandType.Resume:
                        _voiceManager.Resume();
                        break;
                }
            }

            // A meta action such as repeat, pause or resume acts on the speech already running and
            // speaks nothing new. Any other value stops current speech first and then speaks the
            // new segments, but only while voice is enabled.
            switch (result.VoiceAction)
            {
                case VoiceMetaAction.Repeat:
                    _voiceManager.Repeat();
                    break;
                case VoiceMetaAction.Pause:
                    _voiceManager.Pause();
                    break;
                case VoiceMetaAction.Resume:
                    _voiceManager.Resume();
                    break;
                default:
                    // Don't let a spoken line run on under a new turn (fire-and-forget).
                    _voiceManager.Stop();
                    if (result.SpeechSegments.Count > 0 && _voiceEnabled)
                        _voiceManager.SpeakAsync(result.SpeechSegments);
                    break;
            }
        }

        /// <summary>
        /// A restart from the UI always draws a fresh random seed.
        /// </summary>
        private void Restart()
        {
            RestartSession();
        }

        /// <summary>Starts a fresh session; a fixed <paramref name="seed"/> makes it deterministic (used by replay).</summary>
        private void RestartSession(int? seed = null)
        {
            // Sounds and speech are stopped before the state is replaced, so players from the old
            // session do not keep running.
            StopAllSounds();
            _voiceManager?.Stop();
            OutputLines.Clear();
            IsGameOver = false;
            CurrentImagePath = null;

            // Deep-clone so test state doesn't modify the editor adventure
            var json = JsonSerializer.Serialize(_adventure);
            var clone = JsonSerializer.Deserialize<Adventure>(json);
            _state = new GameState { Adventure = clone };
            _state.SaveFilePath = Path.Combine(Path.GetTempPath(), "FenteZo_PlayTest.gns");
            _engine = new GameEngine(_state, new MockLLMService(), _libraryProvider?.Invoke());
            _state.SetSeed(seed ?? System.Random.Shared.Next());

            // Restarting the recorder means a recording covers only the current session.
            Recorder.Start(_adventure.AdventureName, _adventure.Version, _adventure.Language ?? string.Empty, _state.RngSeed);

            // The previous provider is disposed before a replacement is made; the constructor path
            // has none to dispose.
            _sapiProvider?.Dispose();
            _sapiProvider = new FenteZo.Designer.Services.SapiTTSProvider();
            _voiceManager = new VoiceManager(_sapiProvider, clone.VoiceProfiles, this)
            {
                IsEnabled = _voiceEnabled
            };
            _state.TTSEnabled = _voiceEnabled;

            // Default narrator profile
            InitNarratorAsync();
            // These notifications make bound toggles re-read their values after the session swap.
            OnPropertyChanged(nameof(VoiceEnabled));
            OnPropertyChanged(nameof(AudioEnabled));

            var result = _engine.Initialise();
            ApplyResult(result);
        }

        /// <summary>
        /// HideImage is applied first, so an image shown in the same result still appears. Only the
        /// last requested image is used. An unknown alias leaves the current image in place. A
        /// known alias whose file is missing clears the image but still updates the border.
        /// </summary>
        private void ApplyImageResult(TurnResult result)
        {
            if (result.HideImage)
                CurrentImagePath = null;

            if (result.ImagesToShow.Count > 0 && !string.IsNullOrEmpty(_mediaFolder))
            {
                var show = result.ImagesToShow.Last();
                var media = _state.Adventure.MediaFiles.FirstOrDefault(m => m.Alias.Equals(show.Alias, StringComparison.OrdinalIgnoreCase));
                if (media != null)
                {
                    var path = System.IO.Path.Combine(_mediaFolder, media.FileName);
                    CurrentImagePath = System.IO.File.Exists(path) ? path : null;
                    CurrentImageBorderBrush = ResolveBorderBrush(show.BorderColor);
                }
            }
        }

        /// <summary>
        /// Resolves a configured border color name (WPF named color or hex) into a brush.
        /// A missing or unknown value falls back to black.
        /// </summary>
        private static Brush ResolveBorderBrush(string colorName)
        {
            if (string.IsNullOrWhiteSpace(colorName))
                return System.Windows.Media.Brushes.Black;

            // Transparent is handled before the converter and returns the shared Transparent
            // brush.
            if (colorName.Equals("transparent", StringComparison.OrdinalIgnoreCase))
                return System.Windows.Media.Brushes.Transparent;

            try
            {
                // BrushConverter accepts WPF colour names and hex strings, for example "#FF0000"
                // for red, and throws on unrecognised text, which the catch turns into black.
                var converter = new System.Windows.Media.BrushConverter();
                return (Brush)converter.ConvertFromString(colorName) ?? System.Windows.Media.Brushes.Black;
            }
            catch
            {
                return System.Windows.Media.Brushes.Black;
            }
        }

        private void ApplyAudioCommands(IEnumerable<AudioCommand> commands)
        {
            // When audio is off or there is no media folder, the commands are dropped, not queued.
            if (string.IsNullOrEmpty(_mediaFolder) || !_audioEnabled)
                return;

            foreach (var cmd in commands)
                ApplyAudioCommand(cmd);
        }

        /// <summary>Schedules delayed audio commands to fire after their delay (not awaited by the engine).</summary>
        private void ApplyPendingAudio(IEnumerable<PendingAudio> pending)
        {
            if (string.IsNullOrEmpty(_mediaFolder) || !_audioEnabled)
                return;

            foreach (var p in pending)
            {
                // A delay of zero or less plays the command at once instead of through a timer.
                if (p.DelayMs <= 0)
                {
                    ApplyAudioCommand(p.Command);
                    continue;
                }

                var cmd = p.Command;
                // A DispatcherTimer ticks on the UI thread, where the MediaPlayers and
                // _activePlayers are used. Stopping the timer inside its own Tick makes it fire
                // only once.
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(p.DelayMs)
                };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    ApplyAudioCommand(cmd);
                };
                timer.Start();
            }
        }

        /// <summary>
        /// FadeIn starts at the target volume, and Ramp sets the volume in one step. Pause and
        /// Resume act on every player with the alias. Command types not listed here are ignored.
        /// </summary>
        private void ApplyAudioCommand(AudioCommand cmd)
        {
            switch (cmd.Type)
            {
                case AudioCommandType.Play:
                case AudioCommandType.FadeIn:
                    PlaySound(cmd.Alias, cmd.Loop, cmd.Volume);
                    break;
                case AudioCommandType.Stop:
                    StopSound(cmd.Alias);
                    break;
                case AudioCommandType.StopAll:
                    StopAllSounds();
                    break;
                case AudioCommandType.SetVolume:
                case AudioCommandType.Ramp:
                    SetVolume(cmd.Alias, cmd.Volume);
                    break;
                case AudioCommandType.BackgroundMusic:
                    PlaySound(cmd.Alias, loop: true, volume: cmd.Volume);
                    break;
                case AudioCommandType.ExitBackgroundMusic:
                    StopSound(cmd.Alias);
                    break;
                case AudioCommandType.Pause:
                    foreach (var (alias, player) in _activePlayers)
                    {
                        if (alias.Equals(cmd.Alias, StringComparison.OrdinalIgnoreCase))
                            player.Pause();
                    }
                    break;
                case AudioCommandType.Resume:
                    foreach (var (alias, player) in _activePlayers)
                    {
                        if (alias.Equals(cmd.Alias, StringComparison.OrdinalIgnoreCase))
                            player.Play();
                    }
                    break;
                case AudioCommandType.FadeOut:
                    // Stops and removes the track once the fade time has elapsed, at once when it is 0.
                    var fadePlayer = _activePlayers.FirstOrDefault(x => x.Alias.Equals(cmd.Alias, StringComparison.OrdinalIgnoreCase)).Player;
                    if (fadePlayer != null && cmd.FadeMs <= 0)
                        StopSound(cmd.Alias);
                    else if (fadePlayer != null)
                    {
                        // After the fade time, only the first matching player is stopped, closed
                        // and removed. Its volume is not changed during the wait.
                        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(cmd.FadeMs) };
                        timer.Tick += (_, _) =>
                        {
                            timer.Stop();
                            fadePlayer.Stop();
                            fadePlayer.Close();
                            _activePlayers.RemoveAll(x => x.Player == fadePlayer);
                        };
                        timer.Start();
                    }
                    break;
            }
        }

        /// <summary>
        /// An unknown alias or a missing file returns without effect and adds no entry.
        /// </summary>
        private void PlaySound(string alias, bool loop, double volume)
        {
            var m = _state.Adventure.MediaFiles.FirstOrDefault(m => m.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase));
            if (m == null) return;

            var path = System.IO.Path.Combine(_mediaFolder, m.FileName);
            if (!System.IO.File.Exists(path)) return;

            var player = new MediaPlayer();
            // Script volume runs from 0 to 100 and is mapped to MediaPlayer's 0.0 to 1.0. For
            // example, 75 becomes 0.75, 150 is clamped to 1.0 and -10 to 0.0.
            player.Volume = Math.Clamp(volume / 100.0, 0.0, 1.0);
            if (loop)
            {
                // A looping sound rewinds and restarts each time it ends, so it stays in
                // _activePlayers until it is stopped.
                player.MediaEnded += (_, _) =>
                {
                    player.Position = TimeSpan.Zero;
                    player.Play();
                };
            }
            else
            {
                // A non-looping sound closes itself and leaves the active list when it ends, which
                // is what the alias wait methods watch for.
                player.MediaEnded += (s, _) =>
                {
                    var p = (MediaPlayer)s;
                    p.Close();
                    _activePlayers.RemoveAll(x => x.Player == p);
                };
            }
            // MediaPlayer opens media asynchronously, so playback starts from the MediaOpened
            // handler.
            player.MediaOpened += (_, _) => player.Play();
            player.Open(new Uri(path, UriKind.Absolute));
            // The entry is added before opening completes, so a stop or wait issued right away
            // already finds it.
            _activePlayers.Add((alias, player));
        }

        /// <summary>
        /// Resolves once the sound with this alias is no longer active (finished or stopped),
        /// capped at a safety timeout so a missed end event cannot hang the game.
        /// </summary>
        public async Task WaitForAliasAsync(string alias, System.Threading.CancellationToken ct)
        {
            // This polls every 100 ms and gives up after 60 seconds. It returns at once when no
            // player has the alias. A cancellation during a delay raises TaskCanceledException
            // from Task.Delay; a cancellation seen in the loop check returns normally.
            var deadline = System.DateTime.UtcNow.AddSeconds(60);
            while (System.DateTime.UtcNow < deadline && !ct.IsCancellationRequested
                && _activePlayers.Any(x => x.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase)))
            {
                await Task.Delay(100, ct);
            }
        }

        /// <summary>
        /// Plays a sound file and resolves when it finishes. <paramref name="file"/> is a MediaFiles
        /// alias or a file name relative to the media folder; a missing file resolves
        /// instantly. <paramref name="alias"/> names the player lane for a later
        /// stop (defaults to the file name).
        /// </summary>
        public async Task PlayFileAndWaitAsync(string file, string alias, int? volume, System.Threading.CancellationToken ct)
        {
            // When audio is off or there is no folder, the method returns at once, so the caller
            // does not wait.
            if (string.IsNullOrEmpty(_mediaFolder) || !_audioEnabled)
                return;

            // The name is matched against aliases and file names. When nothing matches, it is used
            // as a file name inside the media folder.
            var fileName = _state.Adventure.MediaFiles
                .FirstOrDefault(m => m.Alias.Equals(file, StringComparison.OrdinalIgnoreCase)
                    || m.FileName.Equals(file, StringComparison.OrdinalIgnoreCase))?.FileName ?? file;
            var path = System.IO.Path.Combine(_mediaFolder, fileName);
            if (!System.IO.File.Exists(path))
                return;

            var tcs = new TaskCompletionSource();
            var player = new MediaPlayer();
            // A null volume means full volume: 100 maps to 1.0.
            player.Volume = Math.Clamp((volume ?? 100) / 100.0, 0.0, 1.0);
            var lane = alias ?? file;
            player.MediaEnded += (s, _) =>
            {
                var p = (MediaPlayer)s;
                p.Close();
                _activePlayers.RemoveAll(x => x.Player == p);
                tcs.TrySetResult();
            };
            player.MediaOpened += (_, _) => player.Play();
            player.Open(new Uri(path, UriKind.Absolute));
            _activePlayers.Add((lane, player));

            // Cancellation completes the task as cancelled, so the final await throws
            // TaskCanceledException.
            using var registration = ct.Register(() => tcs.TrySetCanceled(ct));
            // A stop closes the player without MediaEnded, so leaving the active list also ends the wait.
            while (!tcs.Task.IsCompleted && _activePlayers.Any(x => x.Player == player))
                await Task.WhenAny(tcs.Task, Task.Delay(100));
            // TrySetResult has no effect if the task already completed. Otherwise it marks the
            // wait as finished because the player was removed.
            tcs.TrySetResult();
            await tcs.Task;
        }

        private void StopSound(string alias)
        {
            // ToList takes a snapshot so the players are stopped before the list is edited, and
            // every player sharing the alias is stopped.
            foreach (var (_, player) in _activePlayers.Where(x => x.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                player.Stop();
                player.Close();
            }
            _activePlayers.RemoveAll(x => x.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Closes every tracked player, including looping ones, and empties the list. This ends any
        /// wait that is watching an alias or player.
        /// </summary>
        public void StopAllSounds()
        {
            foreach (var (_, player) in _activePlayers)
            {
                player.Stop();
                player.Close();
            }
            _activePlayers.Clear();
        }

        /// <summary>
        /// Cuts the voice: stops the current segment and discards queued speech
        /// (<see cref="VoiceManager.Stop"/>). Safe to call without an active voice manager.
        /// </summary>
        public Task StopVoice() => _voiceManager?.Stop() ?? Task.CompletedTask;

        /// <summary>
        /// Uses the same 0 to 100 mapping as PlaySound and applies it to every player with the
        /// alias.
        /// </summary>
        private void SetVolume(string alias, double volume)
        {
            foreach (var (a, player) in _activePlayers)
            {
                if (a.Equals(alias, StringComparison.OrdinalIgnoreCase))
                {
                    player.Volume = Math.Clamp(volume / 100.0, 0.0, 1.0);
                }
            }
        }

        private void AddLine(string text)
        {
            // Invoke runs the add on the UI dispatcher and blocks until it is done. Lines produced
            // off the UI thread reach the collection on its owning thread, in order.
            // Application.Current must exist.
            System.Windows.Application.Current.Dispatcher.Invoke(() => OutputLines.Add(text));
        }
    }
}
