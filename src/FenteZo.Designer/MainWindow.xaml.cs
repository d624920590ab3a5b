/*
 * Hosts the designer's main window. It creates the MainViewModel, listens for its request events
 * and opens the matching dialog or tool window for each one. It also lays out the play panel in
 * one of four dock positions or as a floating window. The game-state, find and floating play-panel
 * windows are kept in fields so only one of each exists, and the game-state and find fields are
 * cleared again by their Closed handlers. Find results come back through NavigateToFindResult,
 * which picks an editor by owner kind and writes confirmed script edits back into the adventure
 * model. Closing is done in two passes: a dirty adventure cancels the first close, and
 * ConfirmThenCloseAsync sets _closeConfirmed and closes again after the prompt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FenteZo.Core.Models;
using FenteZo.Designer.Models;
using FenteZo.Designer.Services;
using FenteZo.Designer.ViewModels;
using FenteZo.Designer.Views;
using FenteZo.Core.Services;

namespace FenteZo.Designer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The floating play panel is reused across hides while the mode stays Float; it is
        /// discarded only when another dock mode is applied or the main window closes.
        /// </summary>
        private PlayPanelWindow? _floatingPanel;
        /// <summary>
        /// The single open game-state window, or null; its Closed handler resets this so the next
        /// request builds a new one.
        /// </summary>
        private GameStateWindow? _gameStateWindow;
        /// <summary>
        /// The single open find window, or null; it is reset by its Closed handler in the same way
        /// as the game-state window.
        /// </summary>
        private FindWindow? _findWindow;
        /// <summary>
        /// Set only after the save-or-discard prompt succeeds, so the second Close() passes through
        /// OnClosing without prompting again.
        /// </summary>
        private bool _closeConfirmed;

        // x:Name controls — generated fields exist due to x:Class, no wrapper needed

        private MainViewModel Vm => (MainViewModel)DataContext;

        /// <summary>
        /// The view model is assigned to DataContext before anything else because the Vm property
        /// casts DataContext, and every handler below reads it.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            var vm = new MainViewModel();
            DataContext = vm;

            vm.AdventureClosing += OnAdventureClosing;
            vm.NewAdventureRequested += OnNewAdventureRequested;
            vm.AdventureSettingsRequested += OnAdventureSettingsRequested;
            vm.VerifyAdventureRequested += OnVerifyAdventureRequested;
            vm.ScriptBrowserRequested += OnScriptBrowserRequested;
            vm.FindRequested += OnFindRequested;
            vm.PatternEditorRequested += OnPatternEditorRequested;
            vm.GameStateRequested += OnGameStateRequested;
            vm.PropertyChanged += OnVmPropertyChanged;

            // The menu is filled once now and then rebuilt in full on every change to the
            // recent-files collection.
            RefreshRecentFilesMenu();
            vm.RecentFiles.CollectionChanged += (_, _) => RefreshRecentFilesMenu();

            // Dock layout, map subscription, tool indicator and the recovery offer wait for
            // Loaded, when the window and its grid are in place.
            Loaded += (_, _) =>
            {
                ApplyPlayPanelDock(Vm.Settings.PlayPanel);
                SubscribeMapToolChanges();
                UpdateToolIndicator();
                // The recovery task is started without awaiting, so the Loaded handler returns at
                // once.
                Vm.OfferRecoveryAsync();
            };
        }

        /// <summary>
        /// The dialog is pre-filled with the author name from settings; cancelling leaves the
        /// current adventure untouched.
        /// </summary>
        private void OnNewAdventureRequested(object? sender, EventArgs e)
        {
            var dialog = new NewAdventureDialog(Vm.Settings.AuthorName) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                Vm.CreateAdventure(dialog.AdventureName, dialog.Author, dialog.Version,
                    dialog.Columns, dialog.Rows, dialog.StartScript, dialog.EndScript);
            }
        }

        /// <summary>
        /// Three property names trigger work of their own, but the tool indicator is refreshed
        /// after every property change, so it also updates when Map is replaced.
        /// </summary>
        private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.PlayPanelVisible))
                ApplyPlayPanelDock(Vm.Settings.PlayPanel);
            if (e.PropertyName == nameof(MainViewModel.Map))
                SubscribeMapToolChanges();
            if (e.PropertyName == nameof(MainViewModel.PlayPanel))
            {
                // Reattach or close the game-state window when the play engine is created or torn down.
                if (Vm.PlayPanel != null)
                    _gameStateWindow?.SetViewModel(Vm.PlayPanel);
                else
                    _gameStateWindow?.Close();
            }
            UpdateToolIndicator();
        }

        /// <summary>
        /// A second request only brings the existing window forward, and without a running play
        /// panel nothing opens.
        /// </summary>
        private void OnGameStateRequested(object? sender, EventArgs e)
        {
            if (_gameStateWindow != null)
            {
                _gameStateWindow.Activate();
                return;
            }

            if (Vm.PlayPanel == null)
                return;

            _gameStateWindow = new GameStateWindow(Vm.PlayPanel) { Owner = this };
            // Clearing the field on Closed lets the next request create a fresh window and lets
            // OnVmPropertyChanged skip a closed one through its null checks.
            _gameStateWindow.Closed += (_, _) => _gameStateWindow = null;
            _gameStateWindow.Show();
        }

        /// <summary>
        /// Hooks the current map view model so that a change of ActiveTool updates the status
        /// indicator; it runs on Loaded and each time the Map property changes.
        /// </summary>
        private void SubscribeMapToolChanges()
        {
            if (Vm.Map == null) return;
            Vm.Map.PropertyChanged += (_, e2) =>
            {
                if (e2.PropertyName == nameof(MapViewModel.ActiveTool))
                    UpdateToolIndicator();
            };
        }

        /// <summary>
        /// Collapses every dock region and splitter to zero first, then opens only the region for
        /// the given mode, so switching sides never leaves the old region open. The host sits in
        /// column 0 or 4 (or row 0 or 4) and spans all five tracks in the other direction.
        /// </summary>
        private void ApplyPlayPanelDock(PlayPanelMode mode)
        {
            // Reset splitters
            GridLength Px(double v) => new(v);

            ColLeft.Width = Px(0); ColLeft.MinWidth = 0;
            ColRight.Width = Px(0); ColRight.MinWidth = 0;
            ColLeftSplit.Width = Px(0);
            ColRightSplit.Width = Px(0);
            RowTop.Height = Px(0); RowTop.MinHeight = 0;
            RowBottom.Height = Px(0); RowBottom.MinHeight = 0;
            RowTopSplit.Height = Px(0);
            RowBotSplit.Height = Px(0);

            // Leaving Float mode discards the floating window so it does not linger beside the
            // docked panel.
            if (mode != PlayPanelMode.Float && _floatingPanel != null)
            {
                _floatingPanel.Discard();
                _floatingPanel = null;
            }

            // In Float mode a hidden panel only hides the existing window, keeping it for reuse,
            // and the window is created lazily on the first visible Float.
            if (mode == PlayPanelMode.Float)
            {
                if (!Vm.PlayPanelVisible)
                {
                    _floatingPanel?.HideSilently();
                    return;
                }
                if (_floatingPanel == null)
                    _floatingPanel = new PlayPanelWindow(Vm, Vm.Settings) { Owner = this };
                _floatingPanel.Show();
                _floatingPanel.Activate();
                return;
            }

            // When a docked panel is hidden, every region stays at the zero size set by the reset
            // above.
            if (!Vm.PlayPanelVisible)
                return;

            switch (mode)
            {
                case PlayPanelMode.DockRight:
                {
                    // A saved width is used only if it is above 50 px; for example, a saved 40
                    // gives 320 and a saved 400 gives 400. MinWidth 150 stops the splitter from
                    // collapsing the panel.
                    double width = Vm.Settings.PlayPanelWidth > 50 ? Vm.Settings.PlayPanelWidth : 320;
                    ColRight.Width = Px(width); ColRight.MinWidth = 150;
                    ColRightSplit.Width = Px(5);
                    // Row 0 with a span of 5 gives the panel the full window height in the
                    // rightmost column.
                    Grid.SetRow(PlayPanelHost, 0); Grid.SetRowSpan(PlayPanelHost, 5);
                    Grid.SetColumn(PlayPanelHost, 4); Grid.SetColumnSpan(PlayPanelHost, 1);
                    break;
                }
                case PlayPanelMode.DockLeft:
                {
                    double width = Vm.Settings.PlayPanelWidth > 50 ? Vm.Settings.PlayPanelWidth : 320;
                    ColLeft.Width = Px(width); ColLeft.MinWidth = 150;
                    ColLeftSplit.Width = Px(5);
                    // This is the mirror of DockRight: full height in column 0, with the same
                    // width rule.
                    Grid.SetRow(PlayPanelHost, 0); Grid.SetRowSpan(PlayPanelHost, 5);
                    Grid.SetColumn(PlayPanelHost, 0); Grid.SetColumnSpan(PlayPanelHost, 1);
                    break;
                }
                case PlayPanelMode.DockTop:
                {
                    // Heights follow the same rule with a floor of 50 px, a default of 300 and a
                    // minimum of 100, so a saved 80 stays 80 and a saved 0 becomes 300.
                    double height = Vm.Settings.PlayPanelHeight > 50 ? Vm.Settings.PlayPanelHeight : 300;
                    RowTop.Height = Px(height); RowTop.MinHeight = 100;
                    RowTopSplit.Height = Px(5);
                    Grid.SetRow(PlayPanelHost, 0); Grid.SetRowSpan(PlayPanelHost, 1);
                    Grid.SetColumn(PlayPanelHost, 0); Grid.SetColumnSpan(PlayPanelHost, 5);
                    break;
                }
                case PlayPanelMode.DockBottom:
                {
                    double height = Vm.Settings.PlayPanelHeight > 50 ? Vm.Settings.PlayPanelHeight : 300;
                    RowBottom.Height = Px(height); RowBottom.MinHeight = 100;
                    RowBotSplit.Height = Px(5);
                    // Row 4 spanning all five columns puts the panel across the full width at the
                    // bottom.
                    Grid.SetRow(PlayPanelHost, 4); Grid.SetRowSpan(PlayPanelHost, 1);
                    Grid.SetColumn(PlayPanelHost, 0); Grid.SetColumnSpan(PlayPanelHost, 5);
                    break;
                }
            }
        }

        /// <summary>
        /// Each entry shows only the file name, with the full path as tooltip; the C# foreach
        /// variable is fresh per pass, so each click opens its own path.
        /// </summary>
        private void RefreshRecentFilesMenu()
        {
            RecentFilesMenu.Items.Clear();
            foreach (var path in Vm.RecentFiles)
            {
                var item = new MenuItem
                {
                    Header = Path.GetFileName(path),
                    ToolTip = path
                };
                item.Click += async (_, _) => await Vm.ExecuteOpen(path);
                RecentFilesMenu.Items.Add(item);
            }
        }

        /// <summary>
        /// The media folder comes from the view model's MediaFolder first, and otherwise from the
        /// cache folder derived from the saved file path.
        /// </summary>
        private void Media_Click(object sender, RoutedEventArgs e)
        {
            if (Vm.Adventure == null)
            {
                MessageBox.Show("Please open or create an adventure first.", "No Adventure",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var mediaFolder = Vm.MediaFolder ?? (Vm.CurrentFilePath != null
                ? AdventurePackageService.GetMediaCacheFolder(Vm.CurrentFilePath) : null);
            // An unsaved adventure has neither folder, so the user is asked to save it as a .gnp
            // package first.
            if (mediaFolder == null)
            {
                MessageBox.Show("Please save the adventure as a .gnp file before adding media.\n\n" +
                    "Media files are stored inside the adventure package.",
                    "Save Required", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new MediaManagerWindow(Vm.Adventure, mediaFolder) { Owner = this };
            dlg.ShowDialog();
            // The dialog's result is not checked, so the adventure is marked dirty after every
            // visit to the media manager.
            Vm.MarkDirty();
        }

        /// <summary>
        /// The adventure is marked dirty only on OK; find results for adventure commands and
        /// command overrides also land here.
        /// </summary>
        private void OnPatternEditorRequested(object? sender, EventArgs e)
        {
            if (Vm.Adventure == null) return;
            var dlg = new PatternEditorWindow(Vm.Adventure, Vm.Settings) { Owner = this };
            if (dlg.ShowDialog() == true)
                Vm.MarkDirty();
        }

        /// <summary>
        /// The adventure's own command file as text; the adventure is marked dirty only on OK.
        /// </summary>
        private void AdventurePatterns_Click(object sender, RoutedEventArgs e)
        {
            if (Vm.Adventure == null) return;
            var dlg = new AdventurePatternEditor(Vm.Adventure.AdventurePatterns) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            Vm.Adventure.AdventurePatterns = dlg.PatternText;
            Vm.MarkDirty();
        }

        private void ResizeGrid_Click(object sender, RoutedEventArgs e)
        {
            if (Vm.Adventure == null)
            {
                MessageBox.Show("Please open or create an adventure first.", "No Adventure",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The dialog works on the map view model directly, so the status text reads the new
            // size back from Map, for example "Grid resized to 12 × 8".
            var dlg = new ResizeGridDialog(Vm.Map) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                Vm.MarkDirty();
                Vm.StatusText = $"Grid resized to {Vm.Map.Columns} × {Vm.Map.Rows}";
            }
        }

        private void RenumberLocations_Click(object sender, RoutedEventArgs e)
        {
            var adventure = Vm.Adventure;
            // An adventure with no locations gets the same message as having no adventure at all.
            if (adventure == null || adventure.Locations.Count == 0)
            {
                MessageBox.Show("Please open or create an adventure first.", "No Adventure",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The horizontal pitch is box width plus gap and the vertical pitch is box height plus
            // gap, with half the gap as the third argument; for example, BoxWidth 120 and Gap 20
            // give 140 and 10.
            var mapping = LocationRenumberer.BuildMapping(adventure,
                Vm.Map.BoxWidth + Vm.Map.Gap, Vm.Map.BoxHeight + Vm.Map.Gap, Vm.Map.Gap / 2.0);
            // The mapping pairs old ids with new ones, and if every id maps to itself there is
            // nothing to renumber.
            if (mapping.All(kv => kv.Key == kv.Value))
            {
                MessageBox.Show("Locations are already numbered in grid order.", "Renumber Locations",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var confirm = MessageBox.Show(
                "Renumber all locations 1…N in grid order (top-left first, left to right, " +
                "then the next row)?\n\n" +
                "Exits, the start location and NPC/item location fields are updated automatically.\n" +
                "Numbers typed inside SCRIPTS are not changed — a list of those to check will be shown.\n" +
                "Saved games made before this will no longer match.\n\n" +
                "Nothing is written to disk until you save.",
                "Renumber Locations",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.OK)
                return;

            // The map cards are rebuilt from the changed model so they show the new numbers,
            // keeping the current column and row counts.
            var result = LocationRenumberer.Apply(adventure, mapping);
            Vm.Map.BuildFromAdventure(adventure, Vm.Map.Columns, Vm.Map.Rows);
            Vm.MarkDirty();
            Vm.StatusText = $"Renumbered {result.ChangedCount} location(s)";

            // The report lists what Apply returned, including the script numbers the confirmation
            // says must be checked by hand.
            new RenumberReportWindow(result) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// On OK the settings are saved and the map's link lines and display are refreshed. The
        /// dock is also reapplied, because the play panel mode may have changed, and the auto-save
        /// settings are applied again.
        /// </summary>
        private void Preferences_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new PreferencesDialog(Vm.Settings) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                Vm.Settings.Save();
                Vm.Map.RebuildLinkLines();
                Vm.Map.NotifySettingsChanged();
                ApplyPlayPanelDock(Vm.Settings.PlayPanel);
                Vm.ApplyAutoSaveSettings();
            }
        }

        private void OpenBackupsFolder_Click(object sender, RoutedEventArgs e)
        {
            // The folder is created first so the shell has something to open even before any
            // backup exists.
            var folder = BackupService.BackupsFolder;
            Directory.CreateDirectory(folder);
            // UseShellExecute hands the folder path to the shell, which opens it in the file
            // browser instead of trying to run it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder)
            {
                UseShellExecute = true
            });
        }

        private void RecorderLoad_Click(object sender, RoutedEventArgs e) => Vm.LoadRecording();

        private void RecorderSave_Click(object sender, RoutedEventArgs e) => Vm.SaveRecording();

        private void RecorderClear_Click(object sender, RoutedEventArgs e) => Vm.ClearRecording();

        /// <summary>
        /// Stopping a replay is a no-op when no play panel exists.
        /// </summary>
        private void RecorderStop_Click(object sender, RoutedEventArgs e) => Vm.PlayPanel?.StopReplay();

        /// <summary>
        /// This is an async void event handler, so the replay's exceptions are caught here; an
        /// exception escaping it would reach the dispatcher unhandled.
        /// </summary>
        private async void RecorderPlay_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await Vm.PlayRecordingAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Replay failed:\n" + ex.Message, "Play Input Recording",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The editor receives the current recording and the line where the last replay stopped;
        /// its result replaces the recording only when the dialog returns OK with a non-null
        /// Result.
        /// </summary>
        private void RecorderView_Click(object sender, RoutedEventArgs e)
        {
            var current = Vm.GetRecording();
            if (current == null)
            {
                MessageBox.Show("There is no recorded input yet. Play the adventure first, or load a .gni file.",
                    "Input Recording", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dlg = new RecordingEditorWindow(current, Vm.ReplayStoppedLine) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.Result != null)
                Vm.SetRecording(dlg.Result);
        }

        /// <summary>
        /// Only the flag is flipped here; OnVmPropertyChanged sees PlayPanelVisible change and
        /// reapplies the dock layout.
        /// </summary>
        private void TogglePlayPanel_Click(object sender, RoutedEventArgs e)
        {
            Vm.PlayPanelVisible = !Vm.PlayPanelVisible;
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            new AboutWindow { Owner = this }.ShowDialog();
        }

        private void Donate_Click(object sender, RoutedEventArgs e)
        {
            new DonateWindow { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Help is looked up as Help/index.html under the application's base folder and opened by
        /// the shell in the default browser.
        /// </summary>
        private void Help_Click(object sender, RoutedEventArgs e)
        {
            var helpPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Help", "index.html");
            if (File.Exists(helpPath))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(helpPath)
                {
                    UseShellExecute = true
                });
            else
                MessageBox.Show("Help files not found. Please check the application folder.", "Help",
                    MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Any ToolMode not listed clears the indicator text.
        /// </summary>
        private void UpdateToolIndicator()
        {
            if (Vm.Map == null) return;
            ToolIndicator.Text = Vm.Map.ActiveTool switch
            {
                ToolMode.Select   => "Location tool — click to select, drag to move",
                ToolMode.Link     => "Link tool — click source then destination",
                ToolMode.AddItem  => "Item tool — click a location to place an item",
                ToolMode.AddNPC   => "NPC tool — click a location to place an NPC",
                _                 => string.Empty
            };
        }

        /// <summary>
        /// The settings window edits the adventure model directly, so after OK the map's start
        /// marker, the window title and the cover image are refreshed from the model.
        /// </summary>
        private void OnAdventureSettingsRequested(object? sender, EventArgs e)
        {
            if (Vm.Adventure == null) return;
            var dlg = new AdventureSettingsWindow(Vm.Adventure) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                Vm.MarkDirty();
                Vm.Map.SetStartLocation(Vm.Adventure.StartLocationId);
                Vm.RefreshWindowTitle();
                Vm.RefreshCoverImage();
                Vm.StatusText = $"Settings saved for '{Vm.Adventure.AdventureName}'";
            }
        }

        // ── Script libraries ──────────────────────────────────────────────────

        private void AdventureScriptLibrary_Click(object sender, RoutedEventArgs e)
        {
            // The library window is given the whole view model as well as the settings.
            if (Vm.Adventure == null) return;
            new AdventureScriptLibraryWindow(Vm, Vm.Settings) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Works on .gnl library files outside any adventure: Yes opens an existing file, No
        /// creates a new template, and Cancel stops. Creating the folder is best-effort, and any
        /// error there is ignored before the dialogs open.
        /// </summary>
        private void StandaloneScriptLibraries_Click(object sender, RoutedEventArgs e)
        {
            var folder = Vm.Settings.FunctionLibraryFolder;
            try { Directory.CreateDirectory(folder); } catch { }

            var choice = MessageBox.Show(
                this,
                "Open an existing library?\n\nYes = open a .gnl file\nNo = create a new library",
                "Script Libraries", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (choice == MessageBoxResult.Cancel) return;

            string path;
            FenteZo.Core.Scripting.ScriptLibrary library;
            if (choice == MessageBoxResult.Yes)
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "FenteZo script library (*.gnl)|*.gnl|All files (*.*)|*.*",
                    InitialDirectory = folder
                };
                if (dlg.ShowDialog(this) != true) return;
                path = dlg.FileName;
                // The parser gets the file text together with its file name, and returns a
                // library, errors, or both.
                var parsed = FenteZo.Core.Scripting.ScriptLibraryParser.Parse(File.ReadAllText(path),
                    Path.GetFileName(path));
                library = parsed.Library!;
                // When no library comes back, at most the first six errors are shown and nothing
                // opens.
                if (library == null)
                {
                    MessageBox.Show(this, string.Join("\n",
                        parsed.Errors.Take(6).Select(d => d.ToString())),
                        "Can't open library");
                    return;
                }
            }
            else
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "FenteZo script library (*.gnl)|*.gnl",
                    DefaultExt = ".gnl",
                    InitialDirectory = folder,
                    FileName = "MyLibrary.gnl"
                };
                if (dlg.ShowDialog(this) != true) return;
                path = dlg.FileName;
                // A new library is a template named after the chosen file without its extension,
                // so "MyLibrary.gnl" gives "MyLibrary".
                library = FenteZo.Core.Scripting.ScriptLibraryParser.CreateTemplate(
                    Path.GetFileNameWithoutExtension(path));
            }

            // Both paths end in the same modal editor, which receives the library, its file name
            // and its full path.
            new ScriptLibraryEditorWindow(library, Path.GetFileName(path), null, path, null)
            {
                Owner = this
            }.ShowDialog();
        }

        private void ManageLibraries_Click(object sender, RoutedEventArgs e)
        {
            new ManageLibrariesWindow(Vm.Settings, Vm.Adventure) { Owner = this }.ShowDialog();
            // The window gives no result, so after an import could have run the adventure is
            // marked dirty, as after the media dialog.
            if (Vm.Adventure != null) Vm.MarkDirty();
        }

        private void ExportFunctionLibrary_Click(object sender, RoutedEventArgs e)
        {
            if (Vm.Adventure == null) return;
            // Export needs an open adventure and works on it together with the settings.
            new ExportFunctionLibraryWindow(Vm.Adventure, Vm.Settings) { Owner = this }.ShowDialog();
        }

        private void OnVerifyAdventureRequested(object? sender, EventArgs e)
        {
            if (Vm.Adventure == null) return;
            // Verification checks the adventure against the current script library.
            new VerifyAdventureWindow(Vm.Adventure, Vm.CurrentScriptLibrary) { Owner = this }.ShowDialog();
        }

        private void OnFindRequested(object? sender, EventArgs e)
        {
            if (Vm.Adventure == null) return;
            // Only one find window exists at a time; it gets NavigateToFindResult as its callback
            // for chosen results.
            if (_findWindow != null)
            {
                _findWindow.Activate();
                return;
            }
            _findWindow = new FindWindow(Vm.Adventure, NavigateToFindResult) { Owner = this };
            _findWindow.Closed += (_, _) => _findWindow = null;
            _findWindow.Show();
        }

        /// <summary>
        /// Routes a chosen find result to an editor by owner kind. A script match first tries the
        /// trigger as an event key and then as a command pattern's text, opening the editor at the
        /// matched line. A non-script match selects and centres the map card instead, and every
        /// case that breaks falls through to the adventure settings window.
        /// </summary>
        private void NavigateToFindResult(FenteZo.Core.Services.FindResult r)
        {
            var adventure = Vm.Adventure;
            if (adventure == null) return;

            switch (r.OwnerKind)
            {
                case FenteZo.Core.Services.FindOwnerKind.Location:
                {
                    // A result whose owner is not a Location breaks out and falls through to
                    // adventure settings.
                    if (r.OwnerObject is not Location location) break;
                    var vmLoc = Vm.Map.Locations.FirstOrDefault(l => l.Model == location);

                    // The event dictionary is checked before patterns, so a trigger naming both an
                    // event and a pattern opens the event.
                    if (r.IsScript && r.Trigger != null && location.Events.ContainsKey(r.Trigger))
                    {
                        EditEventScripts(location.Name, "Location", location.Events, r);
                        return;
                    }
                    if (r.IsScript && r.Trigger != null)
                    {
                        var pattern = location.Patterns.FirstOrDefault(p => p.Pattern == r.Trigger);
                        if (pattern != null)
                        {
                            EditPatternScript(location.Name, pattern, r);
                            return;
                        }
                    }
                    // Non-script match: select and center the card, then open its editor.
                    if (vmLoc == null) return;
                    Vm.Map.SelectLocation(vmLoc, false);
                    MapView.CenterOn(vmLoc);
                    MapView.OpenLocationEditor(vmLoc);
                    return;
                }
                case FenteZo.Core.Services.FindOwnerKind.Item:
                {
                    if (r.OwnerObject is not Item item) break;
                    if (r.IsScript && r.Trigger != null && item.Events.ContainsKey(r.Trigger))
                    {
                        EditEventScripts(item.Name, "Item", item.Events, r);
                        return;
                    }
                    if (r.IsScript && r.Trigger != null)
                    {
                        var pattern = item.Patterns.FirstOrDefault(p => p.Pattern == r.Trigger);
                        if (pattern != null)
                        {
                            EditPatternScript(item.Name, pattern, r);
                            return;
                        }
                    }
                    // The item's card is the first location listing its id; the item editor opens
                    // even when no location holds it.
                    var vmLoc = Vm.Map.Locations.FirstOrDefault(l => l.Model.ItemIds.Contains(item.Id));
                    if (vmLoc != null)
                    {
                        Vm.Map.SelectLocation(vmLoc, false);
                        MapView.CenterOn(vmLoc);
                    }
                    MapView.OpenItemEditor(item);
                    return;
                }
                case FenteZo.Core.Services.FindOwnerKind.NPC:
                {
                    if (r.OwnerObject is not NPC npc) break;
                    if (r.IsScript && r.Trigger != null && npc.Events.ContainsKey(r.Trigger))
                    {
                        EditEventScripts(npc.Name, "NPC", npc.Events, r);
                        return;
                    }
                    if (r.IsScript && r.Trigger != null)
                    {
                        var pattern = npc.Patterns.FirstOrDefault(p => p.Pattern == r.Trigger);
                        if (pattern != null)
                        {
                            EditPatternScript(npc.Name, pattern, r);
                            return;
                        }
                    }
                    OpenNpcFromFind(npc);
                    return;
                }
                case FenteZo.Core.Services.FindOwnerKind.Topic:
                {
                    // A topic result needs its parent NPC for the editor title, for example
                    // "Guard: password"; without one it falls through to settings.
                    if (r.OwnerObject is not Topic topic || r.ParentNpc == null) break;
                    if (r.IsScript)
                    {
                        var script = EditSingleScript($"{r.ParentNpc.Name}: {topic.Keyword}", "Topic", topic.Script, r.Line);
                        if (script != null)
                        {
                            topic.Script = script;
                            Vm.MarkDirty();
                        }
                        return;
                    }
                    OpenNpcFromFind(r.ParentNpc);
                    return;
                }
                case FenteZo.Core.Services.FindOwnerKind.GlobalEvent:
                {
                    // The whole GlobalEvents dictionary is edited, with the matched trigger
                    // preselected.
                    if (r.Trigger != null)
                    {
                        EditEventScripts("Global", "Global", adventure.GlobalEvents, r);
                        return;
                    }
                    break;
                }
                case FenteZo.Core.Services.FindOwnerKind.GlobalProcedure:
                {
                    if (r.Trigger != null)
                    {
                        // For procedures the trigger is the procedure name, which keys the
                        // GlobalProcedures lookup and the write-back.
                        var script = EditSingleScript(r.Trigger, "Procedure",
                            adventure.GlobalProcedures[r.Trigger], r.Line);
                        if (script != null)
                        {
                            adventure.GlobalProcedures[r.Trigger] = script;
                            Vm.MarkDirty();
                        }
                        return;
                    }
                    break;
                }
                case FenteZo.Core.Services.FindOwnerKind.GlobalFunction:
                {
                    if (r.Trigger != null)
                    {
                        var script = EditSingleScript(r.Trigger, "Function",
                            adventure.GlobalFunctions[r.Trigger], r.Line);
                        if (script != null)
                        {
                            adventure.GlobalFunctions[r.Trigger] = script;
                            Vm.MarkDirty();
                        }
                        return;
                    }
                    break;
                }
                case FenteZo.Core.Services.FindOwnerKind.Daemon:
                {
                    if (r.OwnerObject is not Daemon daemon) break;
                    // Inline daemon scripts have no stable id; only globally-named procedures do.
                    if (adventure.GlobalProcedures.ContainsKey(daemon.Script))
                    {
                        var script = EditSingleScript(daemon.Script, "Procedure",
                            adventure.GlobalProcedures[daemon.Script], 1);
                        if (script != null)
                        {
                            adventure.GlobalProcedures[daemon.Script] = script;
                            Vm.MarkDirty();
                        }
                    }
                    else
                    {
                        Vm.StatusText = $"Daemon '{daemon.Name}' has an inline script — no separate editor.";
                    }
                    return;
                }
                // Adventure command and command override matches have no per-object editor, so the
                // pattern editor is opened instead.
                case FenteZo.Core.Services.FindOwnerKind.AdventurePatterns:
                case FenteZo.Core.Services.FindOwnerKind.PatternOverride:
                    OnPatternEditorRequested(this, EventArgs.Empty);
                    return;
                // The media handler is reused, including its checks for a missing adventure and an
                // unsaved file.
                case FenteZo.Core.Services.FindOwnerKind.Media:
                    Media_Click(this, new RoutedEventArgs());
                    return;
            }

            // This is reached by every case that breaks and by any owner kind not handled above.
            OnAdventureSettingsRequested(this, EventArgs.Empty);
        }

        /// <summary>
        /// The NPC editor gets the first location that lists the NPC, or null when no card holds
        /// it.
        /// </summary>
        private void OpenNpcFromFind(NPC npc)
        {
            var vmLoc = Vm.Map.Locations.FirstOrDefault(l => l.Model.NpcIds.Contains(npc.Id));
            if (vmLoc != null)
            {
                Vm.Map.SelectLocation(vmLoc, false);
                MapView.CenterOn(vmLoc);
            }
            MapView.OpenNPCEditor(npc, vmLoc);
        }

        /// <summary>
        /// The editor works on the whole event dictionary, with the matched trigger selected and
        /// the matched line as InitialFindLine.
        /// </summary>
        private void EditEventScripts(string ownerName, string ownerType,
            Dictionary<string, string> events, FenteZo.Core.Services.FindResult r)
        {
            var editor = new ScriptEditorWindow(ownerName, ownerType, events, Vm.Adventure,
                Vm.Adventure!.LanguageProfile, r.Trigger) { Owner = this, InitialFindLine = r.Line };
            if (editor.ShowDialog() != true) return;
            var updated = editor.GetScripts();
            // On OK the dictionary is cleared and refilled in place, so the owning object keeps
            // the same instance and events deleted in the editor are removed.
            events.Clear();
            foreach (var kv in updated) events[kv.Key] = kv.Value;
            Vm.MarkDirty();
        }

        /// <summary>
        /// The pattern's inline script is replaced, and the adventure marked dirty, only when the
        /// editor returns a script.
        /// </summary>
        private void EditPatternScript(string ownerName, CommandPattern pattern, FenteZo.Core.Services.FindResult r)
        {
            var script = EditSingleScript(ownerName, "Command", pattern.InlineScript, r.Line);
            if (script == null) return;
            pattern.InlineScript = script;
            Vm.MarkDirty();
        }

        /// <summary>
        /// Returns the edited text on OK and null on cancel; every caller uses null to skip both
        /// the write-back and MarkDirty.
        /// </summary>
        private string? EditSingleScript(string ownerName, string ownerType, string script, int line)
        {
            var editor = new ScriptEditorWindow(ownerName, ownerType, script, Vm.Adventure)
            {
                Owner = this,
                InitialFindLine = line
            };
            return editor.ShowDialog() == true ? editor.GetScript() : null;
        }

        private void OnScriptBrowserRequested(object? sender, EventArgs e)
        {
            if (Vm.Adventure == null) return;
            // The script browser is modeless, and a new instance opens on each request.
            var browser = new ScriptBrowserWindow(Vm.Adventure, Vm.Settings, Vm.CurrentScriptLibrary)
            {
                Owner = this
            };
            browser.Show();
        }

        /// <summary>
        /// The owned windows are copied to a list first, because closing one changes OwnedWindows
        /// during the loop; the floating play panel is left open.
        /// </summary>
        private void OnAdventureClosing(object? sender, EventArgs e)
        {
            // Close all windows owned by this MainWindow except the floating play panel.
            foreach (var owned in OwnedWindows.Cast<Window>().ToList())
            {
                if (owned != _floatingPanel)
                    owned.Close();
            }
        }

        /// <summary>
        /// Closes nothing when the prompt is declined; on success the flag is set before Close() so
        /// OnClosing lets the window go.
        /// </summary>
        private async Task ConfirmThenCloseAsync()
        {
            if (await Vm.ConfirmSaveOrDiscardAsync())
            {
                _closeConfirmed = true;
                // A prompt answered at once finishes inside OnClosing, where WPF refuses Close().
                await Task.Yield();
                Close();
            }
        }

        /// <summary>
        /// A dirty adventure cancels the first close and runs the prompt on its own; once
        /// confirmed, the panel size and settings are saved on the way out.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Prompt first so a pending dirty state can save before shutdown cleanup.
            if (Vm.IsDirty && !_closeConfirmed)
            {
                e.Cancel = true;
                // The prompt task is not awaited; e.Cancel keeps the window open while it runs.
                _ = ConfirmThenCloseAsync();
                return;
            }

            // The splitter-dragged size of the visible docked panel is stored, so the next
            // ApplyPlayPanelDock restores it. A zero actual size is skipped, which keeps the saved
            // value.
            if (Vm.PlayPanelVisible)
            {
                var mode = Vm.Settings.PlayPanel;
                if (mode == PlayPanelMode.DockRight && ColRight.ActualWidth > 0)
                    Vm.Settings.PlayPanelWidth = ColRight.ActualWidth;
                else if (mode == PlayPanelMode.DockLeft && ColLeft.ActualWidth > 0)
                    Vm.Settings.PlayPanelWidth = ColLeft.ActualWidth;
                else if (mode == PlayPanelMode.DockTop && RowTop.ActualHeight > 0)
                    Vm.Settings.PlayPanelHeight = RowTop.ActualHeight;
                else if (mode == PlayPanelMode.DockBottom && RowBottom.ActualHeight > 0)
                    Vm.Settings.PlayPanelHeight = RowBottom.ActualHeight;
            }
            // On every close that is allowed to proceed, the floating panel is discarded and the
            // settings are saved.
            _floatingPanel?.Discard();
            _floatingPanel = null;
            Vm.Settings.Save();
            base.OnClosing(e);
        }
    }
}
