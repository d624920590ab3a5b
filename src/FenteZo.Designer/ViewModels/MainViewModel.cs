/*
 * Drives the designer's main window. It holds the open adventure, its media folder and its script
 * library text. New, open, close and exit all pass through ConfirmSaveOrDiscardAsync, so unsaved
 * edits are not dropped without asking. Saving checks script syntax, stamps format and version
 * fields, backs up the old file and writes a JSON .gna or a .gnp package. A dispatcher timer
 * writes recovery copies while the adventure is dirty; these are deleted on save or discard and
 * offered back at the next launch. Play mode builds a PlayPanelViewModel that records input as a
 * .gni recording, and requests for other windows are raised as events.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using FenteZo.Core.Models;
using FenteZo.Core.Scripting;
using FenteZo.Core.Services;
using FenteZo.Designer.Models;
using FenteZo.Designer.Services;

namespace FenteZo.Designer.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Reads and writes the plain JSON .gna form, which carries no media folder and no script
        /// library.
        /// </summary>
        private readonly JsonService _json = new();
        /// <summary>
        /// Reads and writes .gnp packages, which bundle the adventure with its media folder and
        /// library text.
        /// </summary>
        private readonly AdventurePackageService _pkg = new();
        private string _statusText = "Ready";
        /// <summary>
        /// Folder that cover, map and sound references are resolved against. It is null for a new
        /// adventure or one opened from a .gna, and it is filled in by the first package save.
        /// </summary>
        private string? _mediaFolder;
        private Adventure? _adventure;
        /// <summary>
        /// Kept apart from the Adventure object. The adventure stores only the library's file name,
        /// and this text is handed to the package writer and to recovery copies.
        /// </summary>
        private string? _scriptLibraryText;

        public AppSettings Settings { get; }
        public MapViewModel Map { get; }

        public Adventure? Adventure
        {
            get => _adventure;
            // Also raises HasAdventure and WindowTitle, because both are computed from the field.
            // Loading any adventure shows the play panel; clearing it leaves PlayPanelVisible to
            // the caller, which CloseCurrentAdventure sets to false.
            private set { Set(ref _adventure, value); OnPropertyChanged(nameof(HasAdventure)); OnPropertyChanged(nameof(WindowTitle)); if (value != null) PlayPanelVisible = true; }
        }
        public bool HasAdventure => _adventure != null;
        public ObservableCollection<string> RecentFiles { get; } = new();

        public string? MediaFolder => _mediaFolder;

        /// <summary>Raw text of the adventure's script library, or null when there's none.</summary>
        public string? ScriptLibraryText => _scriptLibraryText;

        /// <summary>The adventure's script library, parsed. Null when there is none.</summary>
        public ScriptLibrary? CurrentScriptLibrary
        {
            // Parses the text again on every read and throws away the parser's error message. It
            // needs both the text and an open adventure, and it returns null when either is
            // missing or TryLoad fails.
            get => _scriptLibraryText != null && _adventure != null ? FenteZo.Core.Services.ScriptLibraryService.TryLoad(_scriptLibraryText, _adventure.ScriptLibrary, out _) : null;
        }

        /// <summary>Attach a script library to the adventure. Pass nulls to remove it.</summary>
        public void SetScriptLibrary(string? fileName, string? text)
        {
            if (_adventure == null) return;
            // A null text detaches the library by storing an empty name. Otherwise only the
            // file-name part is kept, so "C:\Libs\Cave.gnl" becomes "Cave.gnl", and a null name
            // with text falls back to "Library.gnl".
            _adventure.ScriptLibrary = text == null ? string.Empty : Path.GetFileName(fileName ?? "Library.gnl");
            _scriptLibraryText = text;
            IsDirty = true;
        }

        public string? CoverImagePath
        {
            get
            {
                // Returns null when there is no adventure, no cover image name or no media folder.
                // It also returns null when the combined path does not exist on disk, so the view
                // never binds to a missing file.
                if (_adventure == null || string.IsNullOrWhiteSpace(_adventure.FrontScreenImage) || string.IsNullOrEmpty(_mediaFolder)) return null;
                string p = Path.Combine(_mediaFolder, _adventure.FrontScreenImage);
                return File.Exists(p) ? p : null;
            }
        }

        /// <summary>
        /// CoverImagePath has no backing field, so call this after changing FrontScreenImage or the
        /// media folder to make bindings read it again.
        /// </summary>
        public void RefreshCoverImage() => OnPropertyChanged(nameof(CoverImagePath));

        public string? CurrentFilePath
        {
            get => _currentFilePath;
            // Raises WindowTitle too, since the title shows "[Unsaved]" or the file name taken
            // from this path.
            private set { Set(ref _currentFilePath, value); OnPropertyChanged(nameof(WindowTitle)); }
        }

        public bool IsDirty
        {
            get => _isDirty;
            // CommandManager.InvalidateRequerySuggested makes WPF re-check CanExecute. Without it,
            // SaveCommand, which needs HasAdventure && IsDirty, could stay greyed out after the
            // first edit.
            set { Set(ref _isDirty, value); OnPropertyChanged(nameof(WindowTitle)); CommandManager.InvalidateRequerySuggested(); }
        }

        /// <summary>
        /// For example, "FenteZo Designer — Cave [cave.gnp] *". "[Unsaved]" means no file path yet,
        /// and the trailing star means unsaved edits.
        /// </summary>
        public string WindowTitle =>
            _adventure is null ? "FenteZo Designer" :
            "FenteZo Designer — " + _adventure.AdventureName + (string.IsNullOrEmpty(_currentFilePath) ? " [Unsaved]" : " [" + Path.GetFileName(_currentFilePath) + "]") + (_isDirty ? " *" : "");

        /// <summary>
        /// Separate from IsPlaying. The panel is shown as soon as an adventure loads, but IsPlaying
        /// turns true only in StartPlay.
        /// </summary>
        public bool PlayPanelVisible { get => _playPanelVisible; set => Set(ref _playPanelVisible, value); }
        public bool IsPlaying { get => _isPlaying; private set => Set(ref _isPlaying, value); }
        public PlayPanelViewModel? PlayPanel { get => _playPanel; private set => Set(ref _playPanel, value); }
        public string StatusText { get => _statusText; set => Set(ref _statusText, value); }

        private string? _currentFilePath;
        private bool _isDirty;
        private bool _playPanelVisible;
        private bool _isPlaying;
        private PlayPanelViewModel? _playPanel;

        private readonly RecoveryService _recovery = new();
        /// <summary>
        /// Runs on the UI thread, so ticks touch the view model's state without marshalling.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _autoSaveTimer = new();
        private string? _recoveryId;
        /// <summary>
        /// Reentrancy guard. The timer keeps ticking while an awaited SaveAsync is still running,
        /// and without this flag two writes could overlap on the same recovery copy.
        /// </summary>
        private bool _autoSaving;

        public MainViewModel()
        {
            // Settings must be loaded before the map view model is built, because Map is
            // constructed from them.
            Settings = AppSettings.Load();
            Map = new MapViewModel(Settings);

            foreach (var r in Settings.RecentFiles) RecentFiles.Add(r);

            InitCommands();

            // The handler is async void in effect. AutoSaveTickAsync therefore catches its own
            // exceptions, so a failed write does not escape onto the dispatcher.
            _autoSaveTimer.Tick += async (_, _) => await AutoSaveTickAsync();
            ApplyAutoSaveSettings();
        }

        public void ApplyAutoSaveSettings()
        {
            // Stopping first lets a new interval take effect, and keeps the timer stopped when
            // auto-save has been switched off. Call this again after the settings change.
            _autoSaveTimer.Stop();
            // Values below one are clamped, so an AutoSaveMinutes of 0 or -5 still ticks every
            // minute.
            _autoSaveTimer.Interval = TimeSpan.FromMinutes(System.Math.Max(1, Settings.AutoSaveMinutes));
            if (Settings.AutoSaveEnabled) _autoSaveTimer.Start();
        }

        private async System.Threading.Tasks.Task AutoSaveTickAsync()
        {
            // A tick that arrives while the previous write is still running is skipped rather than
            // queued.
            if (_autoSaving || _adventure == null || !IsDirty) return;    // nothing new to protect
            _autoSaving = true;
            // One id is created per session of an adventure and reused by every later tick, so
            // each tick overwrites one recovery copy instead of piling up new ones.
            string id = _recoveryId ??= RecoveryService.NewId(CurrentFilePath);
            try
            {
                await _recovery.SaveAsync(_adventure, new RecoveryInfo
                {
                    Id = id,
                    AdventureName = _adventure.AdventureName,
                    OriginalPath = CurrentFilePath,
                    MediaFolder = _mediaFolder,
                    LibraryText = _scriptLibraryText,
                    SavedAtUtc = System.DateTime.UtcNow,
                    ProcessId = System.Environment.ProcessId
                });
                // If the project was closed while this write was in flight, the recovery copy is no
                // longer wanted - it was already deleted by DeleteRecoveryCopy.
                if (_recoveryId != id) { _recovery.Delete(id); return; }
                StatusText = $"Auto-saved recovery copy at {System.DateTime.Now:HH:mm}";
            }
            catch (System.Exception ex)
            {
                FenteZo.Core.Services.Diagnostics.ErrorLog.Write("AutoSave", ex);
                StatusText = "Auto-save failed, see the error log";
            }
            finally { _autoSaving = false; }
        }

        private void DeleteRecoveryCopy()
        {
            // The field is cleared before the delete. A tick that is mid-write then sees a changed
            // id and removes its own copy, even if this delete runs first.
            string? id = _recoveryId;
            _recoveryId = null;
            if (id == null) return;
            try { _recovery.Delete(id); }
            catch (System.Exception ex) { FenteZo.Core.Services.Diagnostics.ErrorLog.Write("AutoSave", ex); }
        }

        /// <summary>
        /// If an earlier session crashed with a project open, offer to restore it. A recovery copy
        /// is never promoted silently - the user can lose work without noticing otherwise.
        /// </summary>
        public async System.Threading.Tasks.Task OfferRecoveryAsync()
        {
            // Each abandoned copy is handled in turn until one is restored. A copy that fails to
            // restore is kept, and the loop moves on to the next.
            foreach (var abandoned in _recovery.FindAbandoned())
            {
                // SavedAtUtc is marked as UTC before conversion. Without this, a value read back
                // with an unspecified kind could be treated as local time and shown shifted.
                var savedLocal = System.DateTime.SpecifyKind(abandoned.SavedAtUtc, System.DateTimeKind.Utc).ToLocalTime();

                // Warn when the copy is older than the project file - restoring it would undo the
                // designer's later edits rather than recover them.
                string older = !string.IsNullOrEmpty(abandoned.OriginalPath) && File.Exists(abandoned.OriginalPath)
                    && File.GetLastWriteTimeUtc(abandoned.OriginalPath) > abandoned.SavedAtUtc
                        ? "\n\nThe adventure's file has been saved since this copy was made, so the copy is older."
                        : "";

                var answer = MessageBox.Show(
                    $"FenteZo Designer closed without saving '{abandoned.AdventureName}'. " +
                    $"A recovery copy from {savedLocal:g} is available.{older}\n\n" +
                    "Yes = restore it\nNo = delete it\nCancel = ask again next time",
                    "Recover Adventure", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);

                // Cancel leaves the copy on disk, so FindAbandoned offers it again at the next
                // launch.
                if (answer == MessageBoxResult.Cancel) continue;
                if (answer == MessageBoxResult.No)
                {
                    try { _recovery.Delete(abandoned.Id); } catch (System.Exception ex) { FenteZo.Core.Services.Diagnostics.ErrorLog.Write("AutoSave", ex); }
                    continue;
                }
                // Only one project can be open, so the first successful restore ends the loop and
                // later copies wait for the next launch.
                if (await RestoreRecoveryAsync(abandoned)) return;
            }
        }

        private async System.Threading.Tasks.Task<bool> RestoreRecoveryAsync(RecoveryInfo info)
        {
            try
            {
                var adv = await _recovery.LoadAsync(info);

                // Keep the same media folder as a .gnp, so map/cover/sound references still resolve.
                string? mediaFolder = info.MediaFolder;
                // A recorded folder that no longer exists falls back to the media folder of the
                // original .gnp, found by loading that package again. A .gna original leaves the
                // folder null.
                if (mediaFolder == null || !Directory.Exists(mediaFolder))
                {
                    if (info.OriginalPath?.EndsWith(".gnp", System.StringComparison.OrdinalIgnoreCase) == true && File.Exists(info.OriginalPath))
                        mediaFolder = (await _pkg.LoadPackageAsync(info.OriginalPath)).MediaFolder;
                }

                // ShowAdventure closes whatever was open, which clears the file path, dirty flag
                // and recovery id. That is why these three are set only after it.
                ShowAdventure(adv, mediaFolder, info.LibraryText);
                CurrentFilePath = info.OriginalPath;
                IsDirty = true;                        // it hasn't been saved where the user expects it
                _recoveryId = info.Id;                 // keep auto-saving to the same copy
                StatusText = "Restored '" + adv.AdventureName + "' from a recovery copy — not saved yet";
                return true;
            }
            catch (System.Exception ex)
            {
                FenteZo.Core.Services.Diagnostics.ErrorLog.Write("AutoSave", ex);
                MessageBox.Show("The recovery copy could not be restored and has been kept:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        // Commands
        public ICommand NewCommand { get; private set; } = null!;
        public ICommand OpenCommand { get; private set; } = null!;
        public ICommand SaveCommand { get; private set; } = null!;
        public ICommand SaveAsCommand { get; private set; } = null!;
        public ICommand CloseCommand { get; private set; } = null!;
        public ICommand ExitCommand { get; private set; } = null!;
        public ICommand PlayCommand { get; private set; } = null!;
        public ICommand StopCommand { get; private set; } = null!;
        public ICommand GameStateCommand { get; private set; } = null!;
        public ICommand ZoomInCommand { get; private set; } = null!;
        public ICommand ZoomOutCommand { get; private set; } = null!;
        public ICommand Zoom100Command { get; private set; } = null!;
        public ICommand Zoom50Command { get; private set; } = null!;
        public ICommand Zoom200Command { get; private set; } = null!;
        public ICommand DeleteCommand { get; private set; } = null!;
        public ICommand AdventureSettingsCommand { get; private set; } = null!;
        public ICommand VerifyCommand { get; private set; } = null!;
        public ICommand ScriptBrowserCommand { get; private set; } = null!;
        public ICommand FindCommand { get; private set; } = null!;
        public ICommand PatternEditorCommand { get; private set; } = null!;
        public ICommand SelectToolCommand { get; private set; } = null!;
        public ICommand LinkToolCommand { get; private set; } = null!;
        public ICommand AddItemToolCommand { get; private set; } = null!;
        public ICommand AddNPCToolCommand { get; private set; } = null!;

        private void InitCommands()
        {
            // File commands are async and check HasAdventure in CanExecute. Save is also disabled
            // until there are unsaved edits.
            NewCommand = new AsyncRelayCommand(ExecuteNew);
            OpenCommand = new AsyncRelayCommand(() => ExecuteOpen());
            SaveCommand = new AsyncRelayCommand(ExecuteSave, () => HasAdventure && IsDirty);
            SaveAsCommand = new AsyncRelayCommand(ExecuteSaveAs, () => HasAdventure);
            CloseCommand = new AsyncRelayCommand(ExecuteClose, () => HasAdventure);
            ExitCommand = new AsyncRelayCommand(ExecuteExit);
            // Play and Stop are mutually exclusive through IsPlaying, and game state can only be
            // shown while a game runs.
            PlayCommand = new RelayCommand(_ => StartPlay(), _ => HasAdventure && !IsPlaying);
            StopCommand = new RelayCommand(_ => StopPlay(), _ => IsPlaying);
            GameStateCommand = new RelayCommand(_ => GameStateRequested?.Invoke(this, System.EventArgs.Empty), _ => IsPlaying);
            // Steps zoom in quarters, so zooming in once from 1.0 gives 1.25. Any limits are left
            // to MapViewModel.Zoom.
            ZoomInCommand = new RelayCommand(_ => Map.Zoom += 0.25);
            ZoomOutCommand = new RelayCommand(_ => Map.Zoom -= 0.25);
            Zoom100Command = new RelayCommand(_ => Map.SetZoomPreset(1.0));
            Zoom50Command = new RelayCommand(_ => Map.SetZoomPreset(0.5));
            Zoom200Command = new RelayCommand(_ => Map.SetZoomPreset(2.0));
            // The null-forgiving Adventure relies on CanExecute requiring HasAdventure. Every
            // delete marks the adventure dirty.
            DeleteCommand = new RelayCommand(_ => { Map.DeleteSelected(Adventure!); MarkDirty(); }, _ => HasAdventure);
            SelectToolCommand = new RelayCommand(_ => Map.ActiveTool = ToolMode.Select);
            LinkToolCommand = new RelayCommand(_ => Map.ActiveTool = ToolMode.Link);
            AddItemToolCommand = new RelayCommand(_ => Map.ActiveTool = ToolMode.AddItem);
            AddNPCToolCommand = new RelayCommand(_ => Map.ActiveTool = ToolMode.AddNPC);
            AdventureSettingsCommand = new RelayCommand(_ => AdventureSettingsRequested?.Invoke(this, System.EventArgs.Empty), _ => HasAdventure);
            VerifyCommand = new RelayCommand(_ => VerifyAdventureRequested?.Invoke(this, System.EventArgs.Empty), _ => HasAdventure);
            ScriptBrowserCommand = new RelayCommand(_ => ScriptBrowserRequested?.Invoke(this, System.EventArgs.Empty), _ => HasAdventure);
            PatternEditorCommand = new RelayCommand(_ => PatternEditorRequested?.Invoke(this, System.EventArgs.Empty), _ => HasAdventure);
            FindCommand = new RelayCommand(_ => FindRequested?.Invoke(this, System.EventArgs.Empty), _ => HasAdventure);
        }

        private async System.Threading.Tasks.Task ExecuteNew()
        {
            // Asks about unsaved work first, then leaves gathering the name, size and scripts to
            // whoever handles NewAdventureRequested. That handler is expected to call
            // CreateAdventure.
            if (!await ConfirmSaveOrDiscardAsync()) return;
            NewAdventureRequested?.Invoke(this, System.EventArgs.Empty);
        }

        public void CreateAdventure(string name, string author, string version, int columns, int rows,
            string startScript = "", string endScript = "")
        {
            // Clears the previous adventure, its recovery id, media folder and library text before
            // the new one is built.
            CloseCurrentAdventure();
            var adv = new Adventure
            {
                AdventureName = name,
                Author = author,
                Version = version,
                StartLocationId = 1,
                NextItemId = 1,
                LanguageProfile = Settings.DefaultLanguageProfile,
            };
            // Assigned before the scripts and library are seeded, because SeedDefaultScriptLibrary
            // returns early when Adventure is null.
            Adventure = adv;

            // The two default adventure scripts.
            string start = string.IsNullOrWhiteSpace(startScript)
                ? "# Welcome the player\nPlayer.Name = Game.Ask(\"What is your name, adventurer?\")\nOutputText(\"Welcome, \" AND Player.Name AND \"! Your adventure begins.\")\nOutputText(\"Type HELP at any time for guidance.\")"
                : startScript;
            // Blank or whitespace arguments select the built-in start and end scripts, so passing
            // "" gets the defaults rather than an empty event.
            if (!string.IsNullOrWhiteSpace(start)) adv.GlobalEvents["OnGameStart"] = start;

            string end = string.IsNullOrWhiteSpace(endScript)
                ? "# Show final score\nOutputText(\"Game over, \" AND Player.Name AND \".\")\nOutputText(\"Final score: \" AND Player.Score AND \" points.\")"
                : endScript;
            if (!string.IsNullOrWhiteSpace(end)) adv.GlobalEvents["OnGameEnd"] = end;

            // Seed the rest of the built-in trigger names up front so every one of them is
            // visible in the window, not only the two that were filled in.
            foreach (var trigger in GlobalScriptTemplates.KnownTriggers)
                if (!adv.GlobalEvents.ContainsKey(trigger))
                    adv.GlobalEvents[trigger] = GlobalScriptTemplates.Load(trigger);

            // The library is seeded before the grid is built. A new adventure has no media folder,
            // so only the library name and text are set here.
            SeedDefaultScriptLibrary();
            Map.CreateNewGrid(adv, columns, rows);
            Map.SetStartLocation(adv.StartLocationId);
            // A null path makes the first Save open the Save As dialog. The dirty flag makes close
            // and exit ask before the new adventure is lost.
            CurrentFilePath = null;
            IsDirty = true;
            StatusText = $"Created '{name}' — {columns}×{rows} grid";
        }

        /// <summary>
        /// Load the editor's default script library, so that a brand new adventure already
        /// has something to call. Quietly does nothing when the file cannot be read or does
        /// not parse - an empty library is still a valid adventure.
        /// </summary>
        private void SeedDefaultScriptLibrary()
        {
            string? path = Settings.DefaultScriptLibraryPath;
            // The library is optional. A missing setting, a path that does not exist or no open
            // adventure leaves the new adventure without one.
            if (Adventure == null || string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;

            // The Default.gnl shipped in the install's Libraries folder is not attached to new adventures.
            if (System.IO.Path.GetFileName(path).Equals("Default.gnl", System.StringComparison.OrdinalIgnoreCase)
                && System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))?.EndsWith("Libraries", System.StringComparison.OrdinalIgnoreCase) == true
                && System.IO.Path.GetFullPath(path).StartsWith(System.AppDomain.CurrentDomain.BaseDirectory, System.StringComparison.OrdinalIgnoreCase))
                return;

            try
            {
                string text = File.ReadAllText(path);
                // Only text that parses is attached. A file that fails TryLoad is ignored, so the
                // adventure never starts with a library the play panel cannot load.
                if (FenteZo.Core.Services.ScriptLibraryService.TryLoad(text, Path.GetFileName(path), out _) == null) return;

                Adventure.ScriptLibrary = Path.GetFileName(path);
                _scriptLibraryText = text;
            }
            catch { /* a missing or unreadable default should not stop a new adventure */ }
        }

        private void ShowAdventure(Adventure adv, string? mediaFolder, string? libraryText)
        {
            // Every load path goes through this method. It resets the previous adventure first,
            // then installs the new adventure, media folder and library.
            CloseCurrentAdventure();
            Adventure = adv;
            _mediaFolder = mediaFolder;
            _scriptLibraryText = libraryText;
            RefreshCoverImage();

            // The grid size is worked out from the furthest location's pixel position. With a box
            // width of 120 and a gap of 30, a location at GridX 600 gives 600 / 150 + 1 = 5
            // columns; no locations give a 1×1 grid.
            int maxX = adv.Locations.Count == 0 ? 0 : adv.Locations.Max(l => l.GridX);
            int maxY = adv.Locations.Count == 0 ? 0 : adv.Locations.Max(l => l.GridY);
            int cols = maxX / (Settings.LocationBoxWidth + Settings.GridGap) + 1;
            int rows = maxY / (Settings.LocationBoxHeight + Settings.GridGap) + 1;
            Map.BuildFromAdventure(adv, cols, rows);
        }

        /// <summary>Opens an adventure file. With no file name, the user picks one; the recent
        /// files menu passes its path.</summary>
        public async System.Threading.Tasks.Task ExecuteOpen(string? fileName = null)
        {
            // Unsaved work is settled before any dialog is shown, so cancelling that prompt leaves
            // the current adventure open.
            if (!await ConfirmSaveOrDiscardAsync()) return;
            var dlg = new OpenFileDialog
            {
                Title = "Open Adventure",
                Filter = "FenteZo Adventure Package (*.gnp)|*.gnp|FenteZo Adventure JSON (*.gna)|*.gna|All files (*.*)|*.*"
            };
            // A supplied file name skips the dialog entirely, as the recent files menu does.
            if (fileName == null && dlg.ShowDialog() != true) return;
            fileName ??= dlg.FileName;
            try
            {
                string? libraryText = null;
                Adventure adv;
                string? mediaFolder;
                // Only the .gna extension selects JSON. Every other name, including one picked
                // with the All files filter, is read as a package, which also supplies the media
                // folder and library text.
                if (fileName.EndsWith(".gna", System.StringComparison.OrdinalIgnoreCase))
                {
                    adv = await _json.LoadAdventureAsync(fileName);
                    mediaFolder = null;
                }
                else
                {
                    var result = await _pkg.LoadPackageAsync(fileName);
                    adv = result.Adventure;
                    mediaFolder = result.MediaFolder;
                    libraryText = result.LibraryText;
                }
                // Path and dirty flag are set after ShowAdventure, whose close step resets them.
                // The loaded file starts clean.
                ShowAdventure(adv, mediaFolder, libraryText);
                CurrentFilePath = fileName;
                IsDirty = false;
                // The recent list is saved to settings at once, then copied into the observable
                // collection the menu binds to.
                Settings.AddRecentFile(fileName);
                Settings.Save();
                RefreshRecentFiles();
                StatusText = "Loaded '" + Adventure!.AdventureName + "'";

                // An adventure from a newer designer can hold content this one would silently
                // drop the next time it's saved, so say so when it's opened rather than after.
                if (adv.FormatVersion > 1 || adv.MinEngineLevel > 1)
                    MessageBox.Show(
                        "This adventure was saved by a newer FenteZo Designer. You can edit it, but " +
                        "features this version doesn't know about can't be changed here. Update the " +
                        "Designer to use them.",
                        "Newer adventure", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (System.Exception ex) { MessageBox.Show("Failed to open file:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async System.Threading.Tasks.Task ExecuteSave()
        {
            // With no path yet, the save becomes Save As. A cancelled dialog leaves IsDirty true,
            // which ConfirmSaveOrDiscardAsync reads as a failed save.
            if (string.IsNullOrEmpty(CurrentFilePath)) await ExecuteSaveAs();
            else await SaveToPath(CurrentFilePath);
        }

        private async System.Threading.Tasks.Task ExecuteSaveAs()
        {
            var dlg = new SaveFileDialog
            {
                Title = "Save Adventure",
                Filter = "FenteZo Adventure Package (*.gnp)|*.gnp|FenteZo Adventure JSON (*.gna)|*.gna|All files (*.*)|*.*",
                DefaultExt = "gnp",
                FileName = _adventure?.AdventureName ?? "Adventure"
            };
            // Cancelling the dialog writes nothing and leaves the dirty flag as it was.
            if (dlg.ShowDialog() != true) return;
            await SaveToPath(dlg.FileName);
        }

        private async System.Threading.Tasks.Task SaveToPath(string path)
        {
            // All save routes end here; with nothing open there is nothing to write.
            if (_adventure == null) return;

            // Validate scripts before saving so errors are caught at design time
            var verify = VerifySyntax();
            // VerifySyntax returns null when there are no errors, so a clean adventure saves
            // without a prompt. At most five errors are listed, followed by a count of the rest.
            if (verify != null && verify.ErrorCount > 0)
            {
                var answer = MessageBox.Show(
                    $"The adventure has {verify.ErrorCount} script " +
                    $"error(s) that would crash at runtime:\n\n" +
                    string.Join("\n", verify.Errors.Take(5).Select(e => $"  • {e}")) +
                    (verify.ErrorCount > 5 ? $"\n  … and {verify.ErrorCount - 5} more." : "") +
                    "\n\nSave anyway? (Errors will persist until fixed.)",
                    "Script Errors Found", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                // Answering No aborts the save before any field is stamped or any file is touched.
                if (answer == MessageBoxResult.No) return;
            }

            try
            {
                // Revision, format and engine-level stamps, and the optional version bump, are
                // applied to the in-memory adventure before it is written.
                _adventure.RevisionNumber++;
                // The format stamps are computed here, at save time, not whenever a script or feature
                // last happened to be typed.
                _adventure.FormatVersion = 1;
                var parsed = new ParsedScripts(_adventure, null, null);
                // The minimum engine level is derived from the features the parsed scripts use. An
                // adventure above 1 is flagged as newer when it is opened.
                _adventure.MinEngineLevel = FeatureRegistry.ComputeMinEngineLevel(_adventure, parsed);
                ApplyAutoVersionIncrement();

                // Snapshot the previous file before overwriting it. Done on a worker thread because
                // a .gnp carries its media with it and copying that can block for a while - a save
                // that hangs quietly is worse than one that says "Saved (backup failed)".
                string backupNote = "";
                // The backup is taken before the file is overwritten. A failed backup is logged
                // and shown in the status text but does not stop the save.
                try { await System.Threading.Tasks.Task.Run(() => BackupService.BackUp(path)); }
                catch (System.Exception ex) { FenteZo.Core.Services.Diagnostics.ErrorLog.Write("Backup", ex); backupNote = " (backup failed, see the error log)"; }

                if (path.EndsWith(".gna", System.StringComparison.OrdinalIgnoreCase))
                    await _json.SaveAdventureAsync(_adventure, path);
                else
                {
                    // A package saved for the first time gets a media cache folder derived from
                    // its path. That folder is then kept as the current media folder.
                    string mediaFolder = _mediaFolder ?? AdventurePackageService.GetMediaCacheFolder(path);
                    await _pkg.SavePackageAsync(_adventure, path, mediaFolder, _scriptLibraryText);
                    _mediaFolder = mediaFolder;
                }
                CurrentFilePath = path;
                IsDirty = false;
                Settings.AddRecentFile(path);
                Settings.Save();
                RefreshRecentFiles();
                // Once the adventure is safely on disk, the session's recovery copy is no longer
                // needed and is removed.
                DeleteRecoveryCopy();
                StatusText = ("Saved to " + Path.GetFileName(path)) + backupNote;
            }
            catch (System.Exception ex) { MessageBox.Show("Failed to save:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void ApplyAutoVersionIncrement()
        {
            // Only runs when the setting is on, and only for versions that parse as
            // invariant-culture numbers. "1.2b" or "v3" are left untouched.
            if (_adventure == null || !Settings.AutoIncrementVersion) return;

            string current = _adventure.Version?.Trim() ?? "";
            if (!double.TryParse(current, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double version)) return;

            double next = version + Settings.VersionIncrementAmount;
            // The result keeps the longer of the two decimal parts. For example, "1.9" plus 0.1
            // gives "2.0" rather than "2", and "1.10" plus 1 gives "2.10".
            int places = System.Math.Max(DecimalPlacesOf(current),
                                         DecimalPlacesOf(Settings.VersionIncrementAmount.ToString(
                                             System.Globalization.CultureInfo.InvariantCulture)));
            _adventure.Version = next.ToString("F" + places,
                System.Globalization.CultureInfo.InvariantCulture);
        }

        private static int DecimalPlacesOf(string numericText)
        {
            int dot = numericText.IndexOf('.');
            // Counts characters after the first dot, so "1.25" gives 2 and "3" gives 0.
            return dot < 0 ? 0 : numericText.Length - dot - 1;
        }

        private async System.Threading.Tasks.Task ExecuteClose()
        {
            if (_adventure == null) return;
            // Declining the save prompt or cancelling a failed save keeps the adventure open.
            if (!await ConfirmSaveOrDiscardAsync()) return;
            CloseCurrentAdventure();
            StatusText = "Adventure closed";
        }

        private void CloseCurrentAdventure()
        {
            // Play mode stops first, while the adventure and play panel still exist. StopPlay
            // keeps its recording in Recording, and that is then cleared here.
            if (IsPlaying) StopPlay();
            Recording = null;
            // Clearing the id makes an auto-save write that is in flight delete its copy when it
            // finishes.
            _recoveryId = null;    // nothing worth protecting once the adventure is closed
            // Raised only when something was open, and before the map and fields are cleared, so
            // handlers can still read the old adventure.
            if (_adventure != null) AdventureClosing?.Invoke(this, System.EventArgs.Empty);
            Map.ClearSelection();
            Map.Locations.Clear();
            Map.LinkLines.Clear();
            Map.ClearPlayState();
            // Setting the property rather than the field raises HasAdventure and WindowTitle,
            // which disables the adventure commands.
            Adventure = null;
            _mediaFolder = null;
            _scriptLibraryText = null;
            RefreshCoverImage();
            CurrentFilePath = null;
            IsDirty = false;
            // Hidden last, since earlier steps such as StopPlay do not hide the panel themselves.
            PlayPanelVisible = false;
        }

        private async System.Threading.Tasks.Task ExecuteExit()
        {
            if (await ConfirmSaveOrDiscardAsync())
            {
                // Clearing the dirty flag keeps an auto-save tick that was already due from writing
                // a recovery copy after ConfirmSaveOrDiscardAsync has already decided not to keep one.
                IsDirty = false;
                System.Windows.Application.Current.Shutdown();
            }
        }

        public async System.Threading.Tasks.Task<bool> ConfirmSaveOrDiscardAsync()
        {
            // True means the caller may go on. With nothing open or nothing changed there is
            // nothing to ask.
            if (_adventure == null || !IsDirty) return true;
            var r = MessageBox.Show("Save changes to '" + _adventure.AdventureName + "' before continuing?", "Unsaved Changes", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            if (r == MessageBoxResult.Cancel) return false;
            if (r == MessageBoxResult.Yes)
            {
                await ExecuteSave();
                if (IsDirty) return false;   // Save was cancelled or failed
            }
            else
            {
                // Discarding the changes also discards this session's recovery copy - otherwise the
                // next launch offers to restore work the designer explicitly chose not to keep.
                DeleteRecoveryCopy();
            }
            return true;
        }

        private void StartPlay()
        {
            if (_adventure == null) return;
            // The library is passed as a function, so the play panel reads the library that is
            // current whenever it asks.
            PlayPanel = new PlayPanelViewModel(_adventure, Settings, _mediaFolder, () => CurrentScriptLibrary);
            // Feeds the player's current and visited locations to the map, which ClearPlayState
            // resets when play stops.
            PlayPanel.LocationChanged += (currentId, visitedIds) => Map.UpdatePlayState(currentId, visitedIds);
            PlayPanel.ReplayEnded += (stoppedAt, _) => ReplayStoppedLine = stoppedAt;
            PlayPanel.Recorder.IsRecording = RecorderEnabled;
            PlayPanel.BreakOnFailure = Settings.RecorderBreakOnFailure;

            // Initialise runs after all handlers and options are set, so events raised while the
            // game starts are not missed.
            PlayPanel.Initialise();

            PlayPanelVisible = true;
            IsPlaying = true;
            StatusText = "Play mode — testing adventure";
        }

        private void StopPlay()
        {
            // Sound and voice playback are stopped before the panel is dropped.
            PlayPanel?.StopAllSounds();
            PlayPanel?.StopVoice();

            if (PlayPanel != null)
            {
                // A recording still running at this point would otherwise be lost.
                PlayPanel.StopReplay();
                var finished = PlayPanel.Recorder.Snapshot();
                // A session that recorded nothing keeps the recording that was already loaded. Any
                // non-empty session, or the first session of all, replaces it.
                if (finished.Lines.Count > 0 || Recording == null)
                    Recording = finished;
                Settings.Save();
            }

            IsPlaying = false;
            PlayPanel = null;
            Map.ClearPlayState();
            StatusText = "Stopped play mode";
        }

        // ── Input recording (.gni) ────────────────────────────────────────

        private bool _recorderEnabled = true;

        /// <summary>Whether play mode records the player's input.</summary>
        public bool RecorderEnabled
        {
            get => _recorderEnabled;
            set
            {
                // Set reports whether the value changed, so assigning the same value does not
                // touch the recorder.
                if (!Set(ref _recorderEnabled, value)) return;
                if (PlayPanel != null) PlayPanel.Recorder.IsRecording = value;
            }
        }

        /// <summary>A loaded or just-finished recording. Null until one exists or is loaded.</summary>
        public GniFile? Recording { get; private set; }

        /// <summary>The command the last replay stopped at (-1 if none), highlighted when the recording is viewed.</summary>
        public int ReplayStoppedLine { get; private set; } = -1;

        /// <summary>Stop replaying at the first place the game disagrees with the recording.</summary>
        public bool RecorderBreakOnFailure
        {
            // Stored in Settings rather than a field. The setter saves the settings and raises the
            // change itself, and passes the value to a running play panel.
            get => Settings.RecorderBreakOnFailure;
            set
            {
                Settings.RecorderBreakOnFailure = value;
                if (PlayPanel != null) PlayPanel.BreakOnFailure = value;
                Settings.Save();
                OnPropertyChanged(nameof(RecorderBreakOnFailure));
            }
        }

        /// <summary>The live recording when play mode is running, otherwise the loaded one.</summary>
        public GniFile? GetRecording() => PlayPanel?.Recorder.Snapshot() ?? Recording;

        /// <summary>
        /// Installs a recording for viewing or replay. It resets the highlighted stop line and
        /// loads the same file into a live recorder when play mode runs.
        /// </summary>
        public void SetRecording(GniFile? file)
        {
            Recording = file;
            ReplayStoppedLine = -1;
            PlayPanel?.Recorder.Load(file);
        }

        public void ClearRecording()
        {
            PlayPanel?.Recorder.Clear();
            ReplayStoppedLine = -1;
            // Clears the lines in place on the held recording rather than dropping it, so its
            // other fields remain.
            Recording?.Lines.Clear();
            StatusText = "Recorded input cleared";
        }

        public void LoadRecording()
        {
            var dlg = new OpenFileDialog
            {
                Title = "Load Input Recording",
                Filter = "FenteZo Input (*.gni)|*.gni|All files (*.*)|*.*",
                InitialDirectory = RecorderFolder()
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                // A file that fails TryParse is reported with the parser's reason and leaves the
                // current recording unchanged.
                if (!GniFile.TryParse(File.ReadAllText(dlg.FileName), out GniFile file, out string problem))
                {
                    MessageBox.Show(Path.GetFileName(dlg.FileName) + " is not a valid input recording.\n" + problem,
                        "Load Input Recording", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The folder is remembered only after a successful parse, so the next load or save
                // dialog opens there.
                RememberRecorderFolder(dlg.FileName);
                SetRecording(file);
                StatusText = $"Loaded {file.Lines.Count} input lines from {Path.GetFileName(dlg.FileName)}";
            }
            catch (System.Exception ex) { MessageBox.Show("Failed to load recording:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        public void SaveRecording()
        {
            var current = GetRecording();
            // GetRecording prefers the live session, so input typed in a running game can be saved
            // without stopping it.
            if (current == null || current.Lines.Count == 0)
            {
                MessageBox.Show("There is no recorded input to save yet. Play the adventure first.",
                    "Save Input Recording", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new SaveFileDialog
            {
                Title = "Save Input Recording",
                Filter = "FenteZo Input (*.gni)|*.gni|All files (*.*)|*.*",
                DefaultExt = "gni",
                FileName = _adventure?.AdventureName ?? "Recording",
                InitialDirectory = RecorderFolder()
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                File.WriteAllText(dlg.FileName, current.ToText());
                RememberRecorderFolder(dlg.FileName);
                StatusText = $"Saved {current.Lines.Count} input lines to {Path.GetFileName(dlg.FileName)}";
            }
            catch (System.Exception ex) { MessageBox.Show("Failed to save recording:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Run the loaded recording against the game. A recording made from a different adventure,
        /// version or language may not match, so the user is warned before it is replayed.
        /// </summary>
        public async System.Threading.Tasks.Task PlayRecordingAsync()
        {
            var file = GetRecording();
            // A replay needs an open adventure and at least one recorded line.
            if (_adventure == null || file == null || file.Lines.Count == 0)
            {
                MessageBox.Show("There is no recorded input to play. Record a session or load a .gni file first.",
                    "Play Input Recording", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A second request while a replay runs is ignored rather than starting another.
            if (PlayPanel?.IsReplaying == true) return;

            // A recording is only meaningful against the adventure it was made from. The player
            // can still choose to try it - warn rather than refuse.
            var mismatch = new System.Collections.Generic.List<string>();
            // The adventure name is compared ignoring case. Version is compared exactly, and only
            // when the recording has one. Language is compared only when recorded, with a missing
            // adventure language treated as "".
            if (!file.AdventureName.Equals(_adventure.AdventureName, System.StringComparison.OrdinalIgnoreCase))
                mismatch.Add($"recorded for \"{file.AdventureName}\", not \"{_adventure.AdventureName}\"");
            if (file.Version.Length > 0 && file.Version != _adventure.Version)
                mismatch.Add($"recorded at version {file.Version} (this is {_adventure.Version})");
            if (file.Language.Length > 0 && !file.Language.Equals(_adventure.Language ?? "", System.StringComparison.OrdinalIgnoreCase))
                mismatch.Add($"recorded in language {file.Language}");
            if (mismatch.Count > 0 &&
                MessageBox.Show("This recording was " + string.Join("; ", mismatch) + ".\nThe replay may not match. Play it anyway?",
                    "Play Input Recording", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // The replay works on a copy, which also becomes the current recording, so the loaded
            // or live recording it came from is not changed by the replay.
            file = file.Clone();
            Recording = file;
            if (!IsPlaying) StartPlay();
            PlayPanel!.BreakOnFailure = Settings.RecorderBreakOnFailure;

            // Recording stays on during the replay, so the replayed session is captured like a
            // typed one.
            PlayPanel.Recorder.IsRecording = true;

            StatusText = "Replaying recorded input...";
            // The status text changes only after the replay task finishes, however it ends.
            await PlayPanel.ReplayAsync(file);
            StatusText = "Replay ended";
        }

        private string RecorderFolder()
        {
            // The last folder used for recordings wins if it still exists. The adventure's own
            // folder comes next, and an empty string leaves the dialog to choose.
            if (!string.IsNullOrEmpty(Settings.RecorderLastFolder) && Directory.Exists(Settings.RecorderLastFolder))
                return Settings.RecorderLastFolder;
            if (!string.IsNullOrEmpty(CurrentFilePath)) return Path.GetDirectoryName(CurrentFilePath) ?? "";
            return "";
        }

        private void RememberRecorderFolder(string path)
        {
            Settings.RecorderLastFolder = Path.GetDirectoryName(path) ?? string.Empty;
            Settings.Save();
        }

        private void RefreshRecentFiles()
        {
            // Rebuilt from Settings.RecentFiles each time, so the menu shows the same entries in
            // the same order as the saved settings.
            RecentFiles.Clear();
            foreach (var r in Settings.RecentFiles) RecentFiles.Add(r);
        }
        /// <summary>
        /// For edits made outside this view model, such as dialogs or map changes, so the title and
        /// Save command update.
        /// </summary>
        public void MarkDirty() => IsDirty = true;
        /// <summary>
        /// Force the window title to refresh even when no persisted field has changed.
        /// </summary>
        public void RefreshWindowTitle() => OnPropertyChanged(nameof(WindowTitle));

        /// <summary>
        /// These events ask the view to open the matching window. The commands that raise them are
        /// enabled only while an adventure is open, except New.
        /// </summary>
        public event System.EventHandler? NewAdventureRequested;
        public event System.EventHandler? AdventureSettingsRequested;
        public event System.EventHandler? VerifyAdventureRequested;
        public event System.EventHandler? GameStateRequested;
        public event System.EventHandler? ScriptBrowserRequested;
        public event System.EventHandler? FindRequested;
        public event System.EventHandler? PatternEditorRequested;
        /// <summary>Raised just before the current adventure's data is cleared, so views can drop
        /// references to it.</summary>
        public event System.EventHandler? AdventureClosing;

        public AdventureVerificationResult? VerifySyntax()
        {
            if (Adventure == null) return null;
            // Checks syntax only. A report without errors becomes null, so callers such as
            // SaveToPath test for null rather than reading ErrorCount.
            var report = new AdventureVerifier(Adventure, Adventure.LanguageProfile).Verify(VerificationLevel.Syntax);
            return report.ErrorCount == 0 ? null : report;
        }
    }
}
