/*
 * Lets the user edit application settings in a modal window. LoadSettings copies an AppSettings
 * object into the controls when the dialog is built, and SaveSettings validates the controls and
 * writes them back into that same object when OK is pressed. Editor syntax colours are held in
 * private hex-string fields, so the colour picker, swatches and preview can change them without
 * touching the settings until save. Two grids show a script style profile's keyword and method
 * mapping and the format codes' display tokens; each grid is rebuilt when its combo changes. Their
 * Custom and UserDefined variants are editable, validated, and written during save to JSON files
 * under the roaming application-data folder.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using FenteZo.Core.Scripting;
using System.ComponentModel;
using System.Windows.Data;
using FenteZo.Designer.Models;
using FenteZo.Designer.Services;

namespace FenteZo.Designer.Views
{
    public partial class PreferencesDialog : Window
    {
        /// <summary>
        /// The caller's settings object itself: SaveSettings assigns into it directly, so the
        /// caller sees the new values once OK succeeds.
        /// </summary>
        private readonly FenteZo.Designer.Models.AppSettings _settings;
        /// <summary>
        /// Set by SaveSettings only when the chosen theme differs from the stored one, and read by
        /// OkButton_Click to decide whether to show the restart notice.
        /// </summary>
        private bool _themeChanged;

        // ── editor colour state ───────────────────────────────────────────────
        private string _eKeyword   = "";
        /// <summary>
        /// Each of these hex colour strings starts empty and is filled from the settings by
        /// LoadSettings, which runs in the constructor before any swatch or preview brush is built
        /// from them.
        /// </summary>
        private string _eString    = "";
        private string _eNumber    = "";
        private string _eComment   = "";
        private string _eFunction  = "";
        private string _eFuncName  = "";
        private string _eObject    = "";
        private string _eBoolean   = "";
        private string _eVarStr    = "";
        private string _eVarNum    = "";
        private string _eVarBool   = "";
        private string _eVarUnk    = "";

        /// <summary>
        /// Rows of the keyword/method grid. RefreshMappingGrid replaces the whole collection, so
        /// unsaved edits are dropped when the profile combo changes; validation and save read
        /// whatever collection is current.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<MappingRow>
            _mappingRows = new();

        // Ordered code list: (DictionaryKey, Description).
        private static readonly (string Key, string Description)[] FormatCodeRowDefs =
        {
            ("<NL>",   "Newline"),
            ("<PARA>", "Paragraph break"),
            ("<TAB>",  "Tab"),
            ("<HR>",   "Horizontal rule"),
            ("<SP>",   "Non-breaking space"),
            ("<Q>",    "Literal quote"),
            ("<B>",    "Bold (open)"),
            ("</B>",   "Bold (close)"),
            ("<I>",    "Italic (open)"),
            ("</I>",   "Italic (close)"),
        };

        /// <summary>
        /// Rows of the format-code grid, rebuilt by RefreshFormatGrid in FormatCodeRowDefs order;
        /// ValidateCustomFormatRows and SaveCustomFormatProfile read the current collection.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<FormatCodeRow>
            _formatCodeRows = new();

        /// <summary>
        /// Turns a six-digit RRGGBB hex string into a solid brush; every swatch and preview colour
        /// in this dialog goes through here.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush HexBrush(string hex)
        {
            // The value is accepted with or without a leading '#'. Only the six characters after
            // it are read, so any trailing text such as an alpha pair is ignored.
            var h = hex.TrimStart('#');
            // Each pair is parsed as base 16, e.g. '#1E90FF' gives R=0x1E=30, G=0x90=144 and
            // B=0xFF=255, and FromRgb makes the brush fully opaque. Fewer than six digits makes
            // Substring throw, and a non-hex digit makes Convert.ToByte throw.
            return new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(
                    Convert.ToByte(h.Substring(0, 2), 16),
                    Convert.ToByte(h.Substring(2, 2), 16),
                    Convert.ToByte(h.Substring(4, 2), 16)));
        }
        /// <summary>
        /// Repaints all twelve swatch borders from the current fields after a bulk change (load or
        /// reset). PickColour, by contrast, repaints only the one swatch it changed.
        /// </summary>
        private void UpdateEditorSwatches()
        {
            SwKeyword.Background    = HexBrush(_eKeyword);
            SwString.Background     = HexBrush(_eString);
            SwNumber.Background     = HexBrush(_eNumber);
            SwComment.Background    = HexBrush(_eComment);
            SwFunction.Background   = HexBrush(_eFunction);
            SwFuncName.Background   = HexBrush(_eFuncName);
            SwObject.Background     = HexBrush(_eObject);
            SwBoolean.Background    = HexBrush(_eBoolean);
            SwVarString.Background  = HexBrush(_eVarStr);
            SwVarNumber.Background  = HexBrush(_eVarNum);
            SwVarBool.Background    = HexBrush(_eVarBool);
            SwVarUnknown.Background = HexBrush(_eVarUnk);
        }
        /// <summary>
        /// Recolours the sample text runs. The keyword colour feeds six runs (five keywords plus
        /// the function keyword), while the four variable colours have swatches but no run here.
        /// </summary>
        private void UpdateEditorPreview()
        {
            PrvComment.Foreground  = HexBrush(_eComment);
            PrvKeyword1.Foreground = HexBrush(_eKeyword);
            PrvKeyword2.Foreground = HexBrush(_eKeyword);
            PrvKeyword3.Foreground = HexBrush(_eKeyword);
            PrvKeyword4.Foreground = HexBrush(_eKeyword);
            PrvKeyword5.Foreground = HexBrush(_eKeyword);
            PrvNumber.Foreground   = HexBrush(_eNumber);
            PrvFuncKw.Foreground   = HexBrush(_eKeyword);
            PrvFuncName.Foreground = HexBrush(_eFuncName);
            PrvFunction.Foreground = HexBrush(_eFunction);
            PrvString.Foreground   = HexBrush(_eString);
            PrvObject.Foreground   = HexBrush(_eObject);
            PrvBoolean.Foreground  = HexBrush(_eBoolean);
        }
        /// <summary>
        /// Opens the colour picker seeded with the current hex and, through ref, writes the picked
        /// value back into whichever field the click handler passed. Cancelling or closing the
        /// picker leaves the field, the swatch and the preview unchanged.
        /// </summary>
        private void PickColour(ref string field, Border swatch)
        {
            var dlg = new ColourPickerDialog(field) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                field = dlg.SelectedHex;
                swatch.Background = HexBrush(field);
                // Only the preview needs a full refresh, because the single affected swatch was
                // repainted on the line above.
                UpdateEditorPreview();
            }
        }

        /// <summary>
        /// Each handler pairs one colour field with its swatch. The two must describe the same
        /// token, or the picked colour would be stored in one field and shown on another token's
        /// border.
        /// </summary>
        private void ChgKeyword_Click(object s, RoutedEventArgs e)    => PickColour(ref _eKeyword,  SwKeyword);
        private void ChgString_Click(object s, RoutedEventArgs e)     => PickColour(ref _eString,   SwString);
        private void ChgNumber_Click(object s, RoutedEventArgs e)     => PickColour(ref _eNumber,   SwNumber);
        private void ChgComment_Click(object s, RoutedEventArgs e)    => PickColour(ref _eComment,  SwComment);
        private void ChgFunction_Click(object s, RoutedEventArgs e)   => PickColour(ref _eFunction, SwFunction);
        private void ChgFuncName_Click(object s, RoutedEventArgs e)   => PickColour(ref _eFuncName, SwFuncName);
        private void ChgObject_Click(object s, RoutedEventArgs e)     => PickColour(ref _eObject,   SwObject);
        private void ChgBoolean_Click(object s, RoutedEventArgs e)    => PickColour(ref _eBoolean,  SwBoolean);
        private void ChgVarString_Click(object s, RoutedEventArgs e)  => PickColour(ref _eVarStr,   SwVarString);
        private void ChgVarNumber_Click(object s, RoutedEventArgs e)  => PickColour(ref _eVarNum,   SwVarNumber);
        private void ChgVarBool_Click(object s, RoutedEventArgs e)    => PickColour(ref _eVarBool,  SwVarBool);
        private void ChgVarUnknown_Click(object s, RoutedEventArgs e) => PickColour(ref _eVarUnk,   SwVarUnknown);

        /// <summary>
        /// Restores the built-in colours by reading them from a freshly constructed AppSettings, so
        /// the defaults come from that class's own initialisers. Only the dialog fields change
        /// here; _settings is updated on OK.
        /// </summary>
        private void ResetEditorColours_Click(object sender, RoutedEventArgs e)
        {
            var d = new FenteZo.Designer.Models.AppSettings();
            _eKeyword  = d.EditorColKeyword;
            _eString   = d.EditorColString;
            _eNumber   = d.EditorColNumber;
            _eComment  = d.EditorColComment;
            _eFunction = d.EditorColFunction;
            _eFuncName = d.EditorColFuncName;
            _eObject   = d.EditorColObject;
            _eBoolean  = d.EditorColBoolean;
            _eVarStr   = d.EditorColVarString;
            _eVarNum   = d.EditorColVarNumber;
            _eVarBool  = d.EditorColVarBool;
            _eVarUnk   = d.EditorColVarUnknown;
            UpdateEditorSwatches();
            UpdateEditorPreview();
        }

        /// <summary>
        /// Controls must exist before LoadSettings fills them, which is why InitializeComponent
        /// runs first.
        /// </summary>
        public PreferencesDialog(FenteZo.Designer.Models.AppSettings settings)
        {
            InitializeComponent();
            _settings = settings;
            LoadSettings();

            // The reset lambda only clears the text box; SaveSettings then stores the empty string
            // as the default library path.
            BtnBrowseDefaultLibrary.Click += BrowseDefaultLibrary_Click;
            BtnResetDefaultLibrary.Click += (_, __) => TxtDefaultLibrary.Text = string.Empty;
        }

        /// <summary>
        /// Lets the user pick a library file. The chosen path only goes into the text box and
        /// reaches the settings on OK.
        /// </summary>
        private void BrowseDefaultLibrary_Click(object sender, RoutedEventArgs e)
        {
            // InitialDirectory is set to the function library folder only when that folder exists;
            // otherwise null leaves the dialog at its own default location.
            var dlg = new OpenFileDialog
            {
                Title = "Default script library",
                Filter = "FenteZo script library (*.gnl)|*.gnl|All files (*.*)|*.*",
                InitialDirectory = System.IO.Directory.Exists(_settings.FunctionLibraryFolder)
                    ? _settings.FunctionLibraryFolder : null,
            };

            // A cancelled dialog returns false or null, which leaves the current text untouched.
            if (dlg.ShowDialog(this) == true)
            {
                TxtDefaultLibrary.Text = dlg.FileName;
            }
        }

        // ── Load ──────────────────────────────────────────────────────────────

        private void LoadSettings()
        {
            // Each radio group is set by equality, so a stored value outside the listed options
            // leaves the whole group unchecked. SaveSettings then reads that as the group's
            // fallback, which is SnapThenFree for this group.
            RbSnapAlways.IsChecked = _settings.GridSnap == GridSnapMode.AlwaysSnapped;
            RbSnapFree.IsChecked   = _settings.GridSnap == GridSnapMode.SnapThenFree;
            RbSnapNone.IsChecked   = _settings.GridSnap == GridSnapMode.FreePlace;

            // Same pattern; an unmatched stored value saves back as Always.
            RbLinksAlways.IsChecked   = _settings.LinkVisibility == LinkVisibility.Always;
            RbLinksSelected.IsChecked = _settings.LinkVisibility == LinkVisibility.SelectedOnly;
            RbLinksToggle.IsChecked   = _settings.LinkVisibility == LinkVisibility.Toggle;

            TxtBoxWidth.Text  = _settings.LocationBoxWidth.ToString();
            TxtBoxHeight.Text = _settings.LocationBoxHeight.ToString();
            TxtGridGap.Text   = _settings.GridGap.ToString();

            // An unmatched grid style saves back as Dots.
            RbGridNone.IsChecked  = _settings.GridStyle == GridStyle.None;
            RbGridDots.IsChecked  = _settings.GridStyle == GridStyle.Dots;
            RbGridLines.IsChecked = _settings.GridStyle == GridStyle.Lines;

            // An unmatched panel mode saves back as DockRight.
            RbPlayRight.IsChecked  = _settings.PlayPanel == PlayPanelMode.DockRight;
            RbPlayLeft.IsChecked   = _settings.PlayPanel == PlayPanelMode.DockLeft;
            RbPlayTop.IsChecked    = _settings.PlayPanel == PlayPanelMode.DockTop;
            RbPlayBottom.IsChecked = _settings.PlayPanel == PlayPanelMode.DockBottom;
            RbPlayFloat.IsChecked  = _settings.PlayPanel == PlayPanelMode.Float;
            TxtPlayWidth.Text      = _settings.PlayPanelWidth.ToString();
            TxtPlayHeight.Text     = _settings.PlayPanelHeight.ToString();

            ChkSpeechInput.IsChecked              = _settings.SpeechInputEnabled;
            SldSpeechThreshold.Value              = _settings.SpeechAutoSubmitThreshold;
            // Formatted as a whole percentage, e.g. a threshold of 0.85 shows as 85%, with
            // culture-dependent spacing; SldSpeechThreshold_ValueChanged keeps the label in step
            // afterwards.
            TxtSpeechThresholdLabel.Text          = $"{_settings.SpeechAutoSubmitThreshold:P0}";
            ChkSpeechPersistent.IsChecked         = _settings.SpeechPersistentListening;
            TxtSpeechStopWords.Text               = _settings.SpeechStopPhrases;
            TxtSpeechAcceptWords.Text             = _settings.SpeechAcceptPhrases;
            TxtSpeechRejectWords.Text             = _settings.SpeechRejectPhrases;

            // Provider names are compared exactly, including case. Any other stored name checks no
            // button and is saved back as "Mock".
            RbLlmMock.IsChecked   = _settings.LLMProvider == "Mock";
            RbLlmGemini.IsChecked = _settings.LLMProvider == "Gemini";
            RbLlmOpenAI.IsChecked = _settings.LLMProvider == "OpenAI";
            TxtApiKey.Password    = _settings.LLMApiKey;
            TxtLlmModel.Text      = _settings.LLMModel;
            ChkAutoSave.IsChecked    = _settings.AutoSaveEnabled;
            TxtAutoSaveMins.Text     = _settings.AutoSaveMinutes.ToString();
            ChkOpenItemEditor.IsChecked = _settings.OpenItemEditorOnCreate;
            // A null author or library path is shown as empty text, and SaveSettings stores the
            // trimmed text back, so null becomes an empty string after OK.
            TxtAuthorName.Text       = _settings.AuthorName ?? string.Empty;
            TxtDefaultLibrary.Text   = _settings.DefaultScriptLibraryPath ?? string.Empty;

            // Editor tab-size — select the matching combo entry, else fall back to 4.
            var tab = EditorTabBehavior.Clamp(_settings.EditorTabSize).ToString();
            // The stored size is clamped first and then compared as text against each item's
            // string content. If no item matches, the "4" item is chosen instead, and First throws
            // if the combo has no such item.
            CmbTabSize.SelectedItem = CmbTabSize.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(i => (string)i.Content == tab)
                ?? CmbTabSize.Items.Cast<ComboBoxItem>().First(i => (string)i.Content == "4");

            // Versioning
            ChkAutoIncrementVersion.IsChecked = _settings.AutoIncrementVersion;
            // Formatted with the invariant culture so it round-trips through the invariant parse
            // in SaveSettings, e.g. 0.1 shows as "0.1" and never as "0,1".
            TxtVersionIncrement.Text          = _settings.VersionIncrementAmount
                                                    .ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Theme
            RbThemeSystem.IsChecked = _settings.Theme == AppTheme.System;
            // With no theme radio checked, SaveSettings treats the theme as System.
            RbThemeDark.IsChecked   = _settings.Theme == AppTheme.Dark;
            RbThemeLight.IsChecked  = _settings.Theme == AppTheme.Light;

            // ── Script profile ───────────────────────────────────────────────
            foreach (ComboBoxItem item in CbStyleProfile.Items)
            {
                // Combo items carry their profile name in Tag, and the match ignores case, so a
                // stored "custom" selects the Custom item.
                if (string.Equals(item.Tag?.ToString(),
                        _settings.ScriptStyleProfile, StringComparison.OrdinalIgnoreCase))
                {
                    // Changing the selection raises SelectionChanged, so
                    // CbStyleProfile_SelectionChanged may rebuild the grid from the item's tag
                    // before the explicit refresh further down.
                    CbStyleProfile.SelectedItem = item;
                    break;
                }
            }
            // An empty or unknown stored name falls back to the first item.
            if (CbStyleProfile.SelectedItem == null) CbStyleProfile.SelectedIndex = 0;

            // Refresh mapping grid to match saved profile
            RefreshMappingGrid(_settings.ScriptStyleProfile);

            // ── Format codes ─────────────────────────────────────────────────
            foreach (ComboBoxItem item in CbFormatCodeStyle.Items)
            {
                if (string.Equals(item.Tag?.ToString(), _settings.FormatCodeStyle,
                        StringComparison.OrdinalIgnoreCase))
                {
                    CbFormatCodeStyle.SelectedItem = item;
                    break;
                }
            }
            if (CbFormatCodeStyle.SelectedItem == null) CbFormatCodeStyle.SelectedIndex = 1; // HTML fallback

            // As with the mapping grid above, this grid is built from the stored string rather
            // than the selected item's tag. The explicit call also covers the case where the
            // selection did not change and so raised no event.
            RefreshFormatGrid(_settings.FormatCodeStyle);

            // ── Editor colours ────────────────────────────────────────────────
            _eKeyword  = _settings.EditorColKeyword;
            _eString   = _settings.EditorColString;
            _eNumber   = _settings.EditorColNumber;
            _eComment  = _settings.EditorColComment;
            _eFunction = _settings.EditorColFunction;
            _eFuncName = _settings.EditorColFuncName;
            _eObject   = _settings.EditorColObject;
            _eBoolean  = _settings.EditorColBoolean;
            _eVarStr   = _settings.EditorColVarString;
            _eVarNum   = _settings.EditorColVarNumber;
            _eVarBool  = _settings.EditorColVarBool;
            _eVarUnk   = _settings.EditorColVarUnknown;
            // Swatches and preview are drawn only after every field is set, since the preview
            // reads the keyword colour into several runs.
            UpdateEditorSwatches();
            UpdateEditorPreview();
        }

        private void CbStyleProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Called by XAML; guard against null if controls not yet initialised
            if (MappingGrid == null || TblMappingHint == null || ColDisplay == null) return;
            // A missing selection or tag falls back to the English profile.
            var tag = (CbStyleProfile.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "English";
            RefreshMappingGrid(tag);
        }

        /// <summary>
        /// Rebuilds the mapping grid for the named profile. Only Custom is editable: its rows come
        /// from the saved custom file, or from English if that file cannot be read, while every
        /// other name goes to StyleProfileFactory. Switching away from Custom and back reloads from
        /// the file, so grid edits survive only if OK is pressed first.
        /// </summary>
        private void RefreshMappingGrid(string profileName)
        {
            bool isCustom = string.Equals(profileName, "Custom", StringComparison.OrdinalIgnoreCase);

            MappingGrid.IsReadOnly = !isCustom;
            TblMappingHint.Visibility = isCustom ? Visibility.Visible : Visibility.Collapsed;

            // Names not listed here, including English itself, show the English header.
            ColDisplay.Header = profileName switch
            {
                "CSharp"  => "C#",
                "Basic"   => "Basic",
                "Custom"  => "Custom  (double-click to edit)",
                _         => "English",
            };

            var profile = isCustom
                ? LoadCustomOrEnglish()
                : StyleProfileFactory.GetProfile(profileName);

            // BuildRows is lazy; the collection constructor enumerates it once here.
            _mappingRows = new System.Collections.ObjectModel.ObservableCollection<MappingRow>(
                BuildRows(profile));
            MappingGrid.ItemsSource = _mappingRows;

            // Grouping is applied to the collection's default view, which the grid displays, so
            // rows appear under their RowDefs group headers in RowDefs order.
            var view = System.Windows.Data.CollectionViewSource.GetDefaultView(_mappingRows);
            view.GroupDescriptions.Clear();
            view.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("Group"));
        }

        /// <summary>
        /// Same guard against controls not yet assigned as in the profile handler; a missing tag
        /// falls back to HTML.
        /// </summary>
        private void CbFormatCodeStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FormatGrid == null || TblFormatHint == null || ColFormatDisplay == null) return;
            var tag = (CbFormatCodeStyle.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "HTML";
            RefreshFormatGrid(tag);
        }

        /// <summary>
        /// Builds one row per FormatCodeRowDefs entry, always in that order and count. Only
        /// UserDefined is editable, and its tokens come from the saved JSON file; every other tag
        /// comes from StyleProfileFactory.
        /// </summary>
        private void RefreshFormatGrid(string styleTag)
        {
            bool isUserDefined = string.Equals(styleTag, "UserDefined", StringComparison.OrdinalIgnoreCase);

            FormatGrid.IsReadOnly = !isUserDefined;
            TblFormatHint.Visibility = isUserDefined ? Visibility.Visible : Visibility.Collapsed;

            ColFormatDisplay.Header = styleTag switch
            {
                "Programming" => "Programming",
                "HTML"        => "HTML",
                "UserDefined" => "User Defined  (double-click to edit)",
                _             => "Canonical",
            };

            var mapping = isUserDefined
                ? LoadCustomFormatCodesDict()
                : StyleProfileFactory.GetFormatCodes(styleTag);

            _formatCodeRows = new System.Collections.ObjectModel.ObservableCollection<FormatCodeRow>(
                FormatCodeRowDefs.Select(d =>
                {
                    // A code missing from the mapping, or mapped to empty text, shows its own key.
                    // For example, with no custom file the dictionary is empty, so the <B> row
                    // shows "<B>".
                    var display = mapping.TryGetValue(d.Key, out var tok) && !string.IsNullOrEmpty(tok)
                        ? tok : d.Key;
                    return new FormatCodeRow { Code = d.Key, Description = d.Description, Display = display };
                }));

            FormatGrid.ItemsSource = _formatCodeRows;
        }

        /// <summary>
        /// Reads the user-defined tokens from the roaming application-data folder. A missing file,
        /// an unreadable file or invalid JSON each give an empty dictionary, and a JSON null gives
        /// one too through the ?? new().
        /// </summary>
        private static Dictionary<string, string> LoadCustomFormatCodesDict()
        {
            var path = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "FenteZo", "CustomFormatCodes.json");

            if (!System.IO.File.Exists(path)) return new Dictionary<string, string>();
            try
            {
                var json = System.IO.File.ReadAllText(path);
                // The dictionary uses the default case-sensitive comparer, so stored keys must
                // match the codes exactly, e.g. "<NL>".
                return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
            }
            catch { return new Dictionary<string, string>(); }
        }

        /// <summary>
        /// Returns the saved custom profile, or the English profile when the file is missing,
        /// unreadable, invalid or holds JSON null.
        /// </summary>
        private static StyleProfile LoadCustomOrEnglish()
        {
            var path = CustomStylePath();
            if (!System.IO.File.Exists(path))
                return FenteZo.Core.Scripting.StyleProfileFactory.GetProfile("English");

            try
            {
                var json = System.IO.File.ReadAllText(path);
                var profile = System.Text.Json.JsonSerializer.Deserialize<FenteZo.Core.Scripting.StyleProfile>(json)
                              ?? FenteZo.Core.Scripting.StyleProfileFactory.GetProfile("English");
                // BuildReverseMaps runs on whatever the ?? produced, including the English
                // fallback for JSON null. The missing-file and catch paths return the factory
                // profile without this call.
                profile.BuildReverseMaps();
                return profile;
            }
            catch
            {
                return FenteZo.Core.Scripting.StyleProfileFactory.GetProfile("English");
            }
        }

        /// <summary>
        /// Shared by LoadCustomOrEnglish and SaveCustomProfile, so loading and saving always use
        /// the same file.
        /// </summary>
        private static string CustomStylePath() =>
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "FenteZo", "CustomStyle.json");

        // Display order: grouped by script construct
        // (group, english, category, dictKey)
        private static readonly (string Group, string English, string Category, string DictKey)[] RowDefs =
        {
            // Block structure
            ("Block Structure", "if",       "Keyword", "if"),
            ("Block Structure", "then",     "Keyword", "then"),
            ("Block Structure", "else",     "Keyword", "else"),
            ("Block Structure", "elseif",   "Keyword", "elseif"),
            ("Block Structure", "endif",    "Keyword", "endif"),
            // Loops
            ("Loops",           "repeat",    "Keyword", "repeat"),
            ("Loops",           "endrepeat", "Keyword", "endrepeat"),
            ("Loops",           "foreach",   "Keyword", "foreach"),
            ("Loops",           "next",      "Keyword", "next"),
            // Logic
            ("Logic",           "and",       "Keyword", "and"),
            ("Logic",           "or",        "Keyword", "or"),
            ("Logic",           "not",       "Keyword", "not"),
            // Values
            ("Values",          "true",      "Keyword", "true"),
            ("Values",          "false",     "Keyword", "false"),
            // Variables
            ("Variables",       "let",       "Keyword", "let"),
            // Control flow
            ("Control Flow",    "exit",      "Keyword", "exit"),
            ("Control Flow",    "call",      "Keyword", "call"),
            // Methods
            ("Methods",         "OutputText", "MethodAlias", "OutputText"),
            ("Methods",         "GameOver",   "MethodAlias", "GameOver"),
            ("Methods",         "Randomise",  "MethodAlias", "Randomise"),
            ("Methods",         "chance",     "MethodAlias", "chance"),
        };

        /// <summary>
        /// Maps each RowDefs entry to a grid row, taking the display word from the profile
        /// dictionary chosen by the row's category. A missing or empty entry falls back to the
        /// English word, e.g. a profile with no "elseif" key shows "elseif".
        /// </summary>
        private static IEnumerable<MappingRow> BuildRows(StyleProfile profile)
        {
            foreach (var d in RowDefs)
            {
                bool isFormatCode  = d.Category == "FormatCode";
                bool isMethodAlias = d.Category == "MethodAlias";
                var display = isFormatCode
                    ? (profile.FormatCodes.TryGetValue(d.DictKey, out var f) && !string.IsNullOrEmpty(f) ? f : d.English)
                    : isMethodAlias
                    ? (profile.MethodAliases.TryGetValue(d.DictKey, out var a) && !string.IsNullOrEmpty(a) ? a : d.English)
                    : (profile.Keywords.TryGetValue(d.DictKey, out var k) && !string.IsNullOrEmpty(k) ? k : d.English);

                yield return new MappingRow
                {
                    Group    = d.Group,
                    English  = d.English,
                    Category = d.Category,
                    DictKey  = d.DictKey,
                    Display  = display,
                };
            }
        }

        // ── Validate custom rows ───────────────────────────────────────────────

        /// <summary>Returns a list of error strings, or empty list if valid.</summary>
        private System.Collections.Generic.List<string> ValidateCustomRows()
        {
            var errors = new System.Collections.Generic.List<string>();

            foreach (var row in _mappingRows)
            {
                // Null or whitespace-only values are reported one per row, naming the English word
                // so the user can find it.
                if (string.IsNullOrWhiteSpace(row.Display))
                    errors.Add($"'{row.English}' has an empty display value — every entry must have a value.");
            }

            // Duplicates are checked within each category separately, so the same word may serve
            // as both a keyword and a method alias.
            CheckDuplicates("Keyword", "keyword", errors);
            CheckDuplicates("MethodAlias", "method alias", errors);

            return errors;
        }

        /// <summary>
        /// Groups the category's rows by display text, trimmed and compared without case, so " If"
        /// and "if" collide. Each group of two or more adds one message naming all its English
        /// words, e.g. "Duplicate keyword display 'if' used by: if, elseif."
        /// </summary>
        private void CheckDuplicates(string category, string label, System.Collections.Generic.List<string> errors)
        {
            var dupes = _mappingRows
                .Where(r => r.Category == category)
                .GroupBy(r => r.Display.Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1);

            foreach (var group in dupes)
            {
                errors.Add($"Duplicate {label} display '{group.Key}' used by: " +
                           string.Join(", ", group.Select(r => r.English)) + ".");
            }
        }

        // ── Save custom profile ────────────────────────────────────────────────

        private void SaveCustomProfile()
        {
            // Rebuilds the custom profile from the grid using case-insensitive dictionaries.
            // FormatCodes is written empty because the grid holds only keyword and method rows.
            var profile = new StyleProfile
            {
                Name          = "Custom",
                Keywords      = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                FormatCodes   = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                MethodAliases = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            };

            foreach (var row in _mappingRows)
            {
                // MethodAlias rows go to MethodAliases and every other row goes to Keywords, each
                // value trimmed.
                if (row.Category == "MethodAlias")
                    profile.MethodAliases[row.DictKey] = row.Display.Trim();
                else
                    profile.Keywords[row.DictKey] = row.Display.Trim();
            }

            // The folder is created if missing and the file is overwritten. I/O exceptions are not
            // caught here and pass up through SaveSettings.
            var path = CustomStylePath();
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            System.IO.File.WriteAllText(path,
                System.Text.Json.JsonSerializer.Serialize(profile,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>
        /// Only empty or whitespace values are rejected; unlike the keyword rows, repeated tokens
        /// are allowed here.
        /// </summary>
        private System.Collections.Generic.List<string> ValidateCustomFormatRows()
        {
            var errors = new System.Collections.Generic.List<string>();
            foreach (var row in _formatCodeRows)
            {
                if (string.IsNullOrWhiteSpace(row.Display))
                    errors.Add($"'{row.Code}' ({row.Description}) has an empty display value.");
            }
            return errors;
        }

        /// <summary>
        /// Writes every format row as its code mapped to its trimmed token, into the same file that
        /// LoadCustomFormatCodesDict reads. The codes come from FormatCodeRowDefs, where each one
        /// is distinct.
        /// </summary>
        private void SaveCustomFormatProfile()
        {
            var dict = _formatCodeRows.ToDictionary(r => r.Code, r => r.Display.Trim());
            var path = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "FenteZo", "CustomFormatCodes.json");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            System.IO.File.WriteAllText(path,
                JsonSerializer.Serialize(dict, new JsonSerializerOptions { WriteIndented = true }));
        }

        // ── Save ──────────────────────────────────────────────────────────────

        private bool SaveSettings()
        {
            // Every numeric field is checked before anything is written, so a rejected value
            // leaves _settings untouched. The first failing check shows its message and stops,
            // e.g. a box width of 30 or "abc" is rejected before the height is looked at.
            if (!int.TryParse(TxtBoxWidth.Text, out var boxW) || boxW < 40 || boxW > 400)
            { ShowError("Box width must be between 40 and 400."); return false; }

            if (!int.TryParse(TxtBoxHeight.Text, out var boxH) || boxH < 40 || boxH > 400)
            { ShowError("Box height must be between 40 and 400."); return false; }

            if (!int.TryParse(TxtGridGap.Text, out var gap) || gap < 4 || gap > 100)
            { ShowError("Grid gap must be between 4 and 100."); return false; }

            // The play panel sizes are parsed with the current culture, unlike the version
            // increment below.
            if (!double.TryParse(TxtPlayWidth.Text, out var plW) || plW < 160 || plW > 800)
            { ShowError("Play panel width must be between 160 and 800."); return false; }

            if (!double.TryParse(TxtPlayHeight.Text, out var plH) || plH < 100 || plH > 600)
            { ShowError("Play panel height must be between 100 and 600."); return false; }

            if (!int.TryParse(TxtAutoSaveMins.Text, out var autoMins) || autoMins < 1 || autoMins > 60)
            { ShowError("Auto-save interval must be between 1 and 60 minutes."); return false; }

            // Parsed with the invariant culture to match LoadSettings. Zero or a negative value is
            // rejected, while 0.01 passes.
            if (!double.TryParse(TxtVersionIncrement.Text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var versionIncrement) || versionIncrement <= 0)
            { ShowError("Version increment must be a positive number, e.g. 0.1 or 0.01."); return false; }

            // Custom mapping rows are validated only when Custom is selected; rows shown for other
            // profiles are not checked.
            if (((CbStyleProfile.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "English")
                    .Equals("Custom", StringComparison.OrdinalIgnoreCase))
            {
                var customErrors = ValidateCustomRows();
                if (customErrors.Count > 0)
                {
                    // All problems are listed in one message, one bullet each.
                    ShowError("Cannot save — custom keyword profile has issues:\n\n" +
                              string.Join("\n", customErrors.Select(m => "• " + m)));
                    return false;
                }
            }

            if (((CbFormatCodeStyle.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "HTML")
                    .Equals("UserDefined", StringComparison.OrdinalIgnoreCase))
            {
                var formatErrors = ValidateCustomFormatRows();
                if (formatErrors.Count > 0)
                {
                    ShowError("Cannot save — custom format codes have issues:\n\n" +
                              string.Join("\n", formatErrors.Select(m => "• " + m)));
                    return false;
                }
            }

            // When no radio in a group is checked, each chain ends in a fallback; for grid
            // snapping that is SnapThenFree.
            _settings.GridSnap = RbSnapAlways.IsChecked == true ? GridSnapMode.AlwaysSnapped :
                                 RbSnapNone.IsChecked   == true ? GridSnapMode.FreePlace     :
                                                                   GridSnapMode.SnapThenFree;

            _settings.LinkVisibility = RbLinksSelected.IsChecked == true ? LinkVisibility.SelectedOnly :
                                       RbLinksToggle.IsChecked   == true ? LinkVisibility.Toggle        :
                                                                            LinkVisibility.Always;

            _settings.LocationBoxWidth  = boxW;
            _settings.LocationBoxHeight = boxH;
            _settings.GridGap           = gap;

            _settings.GridStyle = RbGridLines.IsChecked == true ? GridStyle.Lines :
                                  RbGridNone.IsChecked  == true ? GridStyle.None  :
                                                                   GridStyle.Dots;

            _settings.PlayPanel = RbPlayLeft.IsChecked   == true ? PlayPanelMode.DockLeft   :
                                  RbPlayTop.IsChecked    == true ? PlayPanelMode.DockTop    :
                                  RbPlayBottom.IsChecked == true ? PlayPanelMode.DockBottom :
                                  RbPlayFloat.IsChecked  == true ? PlayPanelMode.Float      :
                                                                    PlayPanelMode.DockRight;
            _settings.PlayPanelWidth  = plW;
            _settings.PlayPanelHeight = plH;

            _settings.SpeechInputEnabled         = ChkSpeechInput.IsChecked  == true;
            _settings.SpeechAutoSubmitThreshold  = SldSpeechThreshold.Value;
            _settings.SpeechPersistentListening  = ChkSpeechPersistent.IsChecked == true;
            _settings.SpeechStopPhrases          = TxtSpeechStopWords.Text.Trim();
            _settings.SpeechAcceptPhrases        = TxtSpeechAcceptWords.Text.Trim();
            _settings.SpeechRejectPhrases        = TxtSpeechRejectWords.Text.Trim();

            _settings.LLMProvider = RbLlmGemini.IsChecked == true ? "Gemini" :
                                    RbLlmOpenAI.IsChecked == true ? "OpenAI" : "Mock";
            _settings.LLMApiKey = TxtApiKey.Password;
            _settings.LLMModel  = TxtLlmModel.Text.Trim();
            _settings.AutoSaveEnabled        = ChkAutoSave.IsChecked == true;
            _settings.AutoSaveMinutes        = autoMins;
            _settings.OpenItemEditorOnCreate = ChkOpenItemEditor.IsChecked == true;
            // The ?? string.Empty keeps Trim from running on a null Text.
            _settings.AuthorName             = (TxtAuthorName.Text ?? string.Empty).Trim();
            _settings.DefaultScriptLibraryPath = (TxtDefaultLibrary.Text ?? string.Empty).Trim();

            // A tab item whose text is not a number leaves the stored size unchanged; a numeric
            // one is clamped before it is stored.
            if (CmbTabSize.SelectedItem is ComboBoxItem tabItem &&
                int.TryParse((string)tabItem.Content, out var tabSize))
                _settings.EditorTabSize = EditorTabBehavior.Clamp(tabSize);
            EditorTabBehavior.Reload();   // apply to editors currently open

            _settings.AutoIncrementVersion  = ChkAutoIncrementVersion.IsChecked == true;
            _settings.VersionIncrementAmount = versionIncrement;

            // ── Script profile ────────────────────────────────────────────────
            var profileTag = (CbStyleProfile.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "English";
            // The custom rows were validated before the first write.
            if (profileTag.Equals("Custom", StringComparison.OrdinalIgnoreCase))
                SaveCustomProfile();
            // The name is stored after the custom file has been written, and the factory cache is
            // invalidated only after both steps.
            _settings.ScriptStyleProfile = profileTag;
            FenteZo.Core.Scripting.StyleProfileFactory.InvalidateCache();

            // ── Format codes ──────────────────────────────────────────────────
            var formatTag = (CbFormatCodeStyle.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "HTML";
            // Only UserDefined writes a file; choosing another style leaves any earlier custom
            // file in place for later use.
            if (formatTag.Equals("UserDefined", StringComparison.OrdinalIgnoreCase))
                SaveCustomFormatProfile();
            _settings.FormatCodeStyle = formatTag;

            // Compares against the value held before this save, so _themeChanged is raised only by
            // a real change.
            var oldTheme = _settings.Theme;
            _settings.Theme = RbThemeDark.IsChecked  == true ? AppTheme.Dark :
                              RbThemeLight.IsChecked == true ? AppTheme.Light :
                                                               AppTheme.System;
            if (_settings.Theme != oldTheme) _themeChanged = true;

            // ── Editor colours ────────────────────────────────────────────────
            _settings.EditorColKeyword    = _eKeyword;
            // The colour fields are copied without checks; they only ever hold values from the
            // settings, the defaults or the picker.
            _settings.EditorColString     = _eString;
            _settings.EditorColNumber     = _eNumber;
            _settings.EditorColComment    = _eComment;
            _settings.EditorColFunction   = _eFunction;
            _settings.EditorColFuncName   = _eFuncName;
            _settings.EditorColObject     = _eObject;
            _settings.EditorColBoolean    = _eBoolean;
            _settings.EditorColVarString  = _eVarStr;
            _settings.EditorColVarNumber  = _eVarNum;
            _settings.EditorColVarBool    = _eVarBool;
            _settings.EditorColVarUnknown = _eVarUnk;

            return true;
        }

        /// <summary>
        /// On failure, SaveSettings has already shown its own error, so the dialog stays open.
        /// Setting DialogResult closes a dialog opened with ShowDialog and returns true to the
        /// caller.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (!SaveSettings()) return;
            if (_themeChanged)
                MessageBox.Show(
                    "Theme changes will take effect after restarting FenteZo.",
                    "Restart Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            DialogResult = true;
        }

        /// <summary>
        /// ValueChanged can fire while InitializeComponent is still setting the slider's value,
        /// before the label field is assigned, which is why the label is checked for null.
        /// </summary>
        private void SldSpeechThreshold_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (TxtSpeechThresholdLabel != null)
                TxtSpeechThresholdLabel.Text = $"{e.NewValue:P0}";
        }

        /// <summary>
        /// Closes with false; nothing is written to _settings or to the custom files.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// Shows a warning box for every validation message; the caller must still return false
        /// itself.
        /// </summary>
        private void ShowError(string msg) =>
            MessageBox.Show(msg, "Invalid Value", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
