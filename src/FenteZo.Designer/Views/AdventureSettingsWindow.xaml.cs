using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FenteZo.Core.Models;
using FenteZo.Core.Parsing;

namespace FenteZo.Designer.Views;

/// <summary>
/// Edits the adventure's own top-level settings: name, author, version, language, description,
/// start location, front screen and intro, score and rooms-explored display, sound, volume,
/// command matching, narrator voice, save compatibility, the voice profiles and the global
/// variables. The fields are written back only on OK; the caller then marks the adventure changed.
/// </summary>
public partial class AdventureSettingsWindow : Window
{
    /// <summary>Stands for an empty front screen image.</summary>
    private const string NoImage = "(none)";

    private readonly Adventure _adventure;
    /// <summary>Working copy of the voice profiles, written back on OK.</summary>
    private readonly Dictionary<string, VoiceProfile> _voices;
    /// <summary>Rows of the Global Variables grid, written back as typed variables on OK.</summary>
    private readonly List<GlobalVarRow> _globalVars;

    public AdventureSettingsWindow(Adventure adventure)
    {
        InitializeComponent();
        _adventure = adventure;

        TxtName.Text        = adventure.AdventureName;
        TxtAuthor.Text      = adventure.Author;
        TxtVersion.Text     = adventure.Version;
        TxtLanguage.Text    = adventure.Language;
        TxtDescription.Text = adventure.Description;

        foreach (var location in adventure.Locations.OrderBy(l => l.Id))
        {
            var entry = new ComboBoxItem { Content = $"#{location.Id}  {location.Name}", Tag = location.Id };
            CmbStartLocation.Items.Add(entry);
            if (location.Id == adventure.StartLocationId) CmbStartLocation.SelectedItem = entry;
        }

        CmbFrontImage.Items.Add(NoImage);
        foreach (var name in adventure.MediaFiles.Where(m => m.IsImage).Select(m => m.FileName)
                     .Distinct().OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            CmbFrontImage.Items.Add(name);
        // An image no longer among the media files is still offered, so OK keeps it.
        if (!string.IsNullOrWhiteSpace(adventure.FrontScreenImage) && !CmbFrontImage.Items.Contains(adventure.FrontScreenImage))
            CmbFrontImage.Items.Add(adventure.FrontScreenImage);
        CmbFrontImage.SelectedItem = string.IsNullOrWhiteSpace(adventure.FrontScreenImage) ? NoImage : adventure.FrontScreenImage;
        TxtFrontText.Text = adventure.FrontScreenText;
        TxtIntro.Text     = adventure.IntroText;

        ChkShowScore.IsChecked = adventure.ShowScore;
        TxtTotalScore.Text     = adventure.TotalScore.ToString();
        ChkShowRooms.IsChecked = adventure.ShowRoomsExplored;
        CmbSoundMode.ItemsSource   = Enum.GetValues<SoundMode>();
        CmbSoundMode.SelectedItem  = adventure.SoundMode;
        SldVolume.Value            = adventure.DefaultVolume;
        CmbStrictness.ItemsSource  = Enum.GetValues<MatchStrictness>();
        CmbStrictness.SelectedItem = adventure.MatchStrictness;
        TxtNarratorVoice.Text = adventure.NarratorVoiceId;
        TxtSavesFrom.Text     = adventure.SavesCompatibleFromRevision.ToString();
        TxtRevision.Text      = $"(current revision {adventure.RevisionNumber})";
        _voices = new Dictionary<string, VoiceProfile>(adventure.VoiceProfiles);
        RefreshVoices();
        ColGlobalVarType.ItemsSource = Enum.GetValues<VarType>();
        _globalVars = adventure.GlobalVariables.Select(v => new GlobalVarRow
            { Name = v.Name, Type = v.Type, ValueText = Convert.ToString(v.Value) ?? string.Empty }).ToList();
        GlobalVarsGrid.ItemsSource = _globalVars;

        TxtName.Focus();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // The dialog stays open on a bad field, with focus on it.
        if (string.IsNullOrWhiteSpace(TxtName.Text))
        {
            MessageBox.Show(this, "Please enter a name for the adventure.", "Required",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtName.Focus();
            return;
        }
        if (!int.TryParse(TxtTotalScore.Text.Trim(), out int totalScore) || totalScore < 0)
        {
            MessageBox.Show(this, "The maximum score must be a whole number, 0 or more.", "Invalid",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtTotalScore.Focus();
            return;
        }
        if (!int.TryParse(TxtSavesFrom.Text.Trim(), out int savesFrom) || savesFrom < 0)
        {
            MessageBox.Show(this, "The revision must be a whole number, 0 or more.", "Invalid",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtSavesFrom.Focus();
            return;
        }
        // The last cell edit is committed first. Rows without a name are dropped; a value that
        // does not read as its type keeps the dialog open on the Global Variables tab.
        GlobalVarsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        var globals = new List<Variable>();
        foreach (var row in _globalVars.Where(r => !string.IsNullOrWhiteSpace(r.Name)))
        {
            object? value = ToValue(row.Type, row.ValueText);
            if (value == null)
            {
                MessageBox.Show(this, $"The value of the global variable '{row.Name.Trim()}' is not a {row.Type}.", "Invalid",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                GlobalVarsTab.IsSelected = true;
                return;
            }
            globals.Add(new Variable { Name = row.Name.Trim(), Type = row.Type, Value = value });
        }

        // Single-line fields are trimmed; the texts are kept exactly as typed.
        _adventure.AdventureName = TxtName.Text.Trim();
        _adventure.Author        = TxtAuthor.Text.Trim();
        _adventure.Version       = string.IsNullOrWhiteSpace(TxtVersion.Text) ? "1.0" : TxtVersion.Text.Trim();
        _adventure.Language      = TxtLanguage.Text.Trim();
        _adventure.Description   = TxtDescription.Text;

        // Without a selection (e.g. no locations yet) the start location is left as it was.
        if (CmbStartLocation.SelectedItem is ComboBoxItem { Tag: int startId })
            _adventure.StartLocationId = startId;
        _adventure.FrontScreenImage = CmbFrontImage.SelectedItem is string image && image != NoImage ? image : string.Empty;
        _adventure.FrontScreenText  = TxtFrontText.Text;
        _adventure.IntroText        = TxtIntro.Text;

        _adventure.ShowScore         = ChkShowScore.IsChecked == true;
        _adventure.TotalScore        = totalScore;
        _adventure.ShowRoomsExplored = ChkShowRooms.IsChecked == true;
        if (CmbSoundMode.SelectedItem is SoundMode soundMode) _adventure.SoundMode = soundMode;
        _adventure.DefaultVolume     = (int)Math.Round(SldVolume.Value);
        if (CmbStrictness.SelectedItem is MatchStrictness strictness) _adventure.MatchStrictness = strictness;
        _adventure.NarratorVoiceId   = TxtNarratorVoice.Text.Trim();
        _adventure.SavesCompatibleFromRevision = savesFrom;
        _adventure.VoiceProfiles = _voices;
        _adventure.GlobalVariables = globals;

        DialogResult = true;
    }

    /// <summary>
    /// The value a row's text stands for under its type (a Float as a double, as the adventure
    /// file reads it); null when the text does not read as that type. A String keeps its text.
    /// </summary>
    private static object? ToValue(VarType type, string text) => type switch
    {
        VarType.Bool  => bool.TryParse(text.Trim(), out bool b) ? b : null,
        VarType.Int   => int.TryParse(text.Trim(), out int i) ? i : null,
        VarType.Float => double.TryParse(text.Trim(), out double d) ? d : null,
        _             => text,
    };

    private void RefreshVoices() =>
        LstVoices.ItemsSource = _voices.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();

    private void AddVoice_Click(object sender, RoutedEventArgs e) => EditVoice(null);

    private void EditVoice_Click(object sender, RoutedEventArgs e)
    {
        if (LstVoices.SelectedItem is string key) EditVoice(key);
    }

    /// <summary>
    /// A new profile is stored under its name; an edited one keeps its key, which NPCs and the
    /// narrator refer to.
    /// </summary>
    private void EditVoice(string? key)
    {
        var dlg = new VoiceProfileEditorDialog(key == null ? new VoiceProfile() : _voices[key]) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        _voices[key ?? dlg.Profile.Name] = dlg.Profile;
        RefreshVoices();
    }

    private void RemoveVoice_Click(object sender, RoutedEventArgs e)
    {
        if (LstVoices.SelectedItem is not string key) return;
        _voices.Remove(key);
        RefreshVoices();
    }
}
