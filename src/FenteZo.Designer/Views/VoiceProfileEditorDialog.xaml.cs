using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using FenteZo.Core.Models;
using FenteZo.Core.Services;
using FenteZo.Designer.Services;
using Window = System.Windows.Window;

namespace FenteZo.Designer.Views
{
    /// <summary>
    /// Editor dialog for Voice Profiles. Provides a form for filling all fields
    /// and an inline provider mapping grid.
    /// </summary>
    public partial class VoiceProfileEditorDialog : Window
    {
        /// <summary>
        /// Assigned only by Ok_Click. After Cancel or closing the window it keeps its null! initial
        /// value, so callers should read it only when ShowDialog returned true.
        /// </summary>
        public VoiceProfile Profile { get; private set; } = null!;

        private ObservableCollection<ProviderMappingRow> _mappings = new ObservableCollection<ProviderMappingRow>();

        /// <summary>Init the component.</summary>
        /// <param name="profile">The profile to edit, or new profile for create mode.</param>
        public VoiceProfileEditorDialog(VoiceProfile profile)
        {
            InitializeComponent();
            PopulateFields(profile);
        }

        /// <summary>Populate the form fields from a profile.</summary>
        /// <param name="profile">The profile.</param>
        private void PopulateFields(VoiceProfile profile)
        {
            TxtName.Text = profile.Name;
            TxtDescription.Text = profile.Description;
            TxtLocale.Text = profile.Locale;
            TxtPitch.Text = profile.Pitch;
            TxtRate.Text = profile.Rate;
            TxtVolume.Text = profile.Volume;

            // Combo values are matched case-insensitively against their string Content.
            SelectComboItem(CmbGender, profile.Gender);
            SelectComboItem(CmbAge, profile.AgeGroup);
            SelectComboItem(CmbTexture, profile.Texture);

            // Grid rows are new objects built from the profile's pairs, so grid edits never touch
            // the passed-in profile's dictionary. Ok_Click builds a fresh one instead.
            _mappings = new ObservableCollection<ProviderMappingRow>(
                profile.ProviderMapping.Select(kv => new ProviderMappingRow { Key = kv.Key, Value = kv.Value }));
            ProviderMappingsGrid.ItemsSource = _mappings;
        }

        /// <summary>Select a combo box item by its string content ignoring case.</summary>
        /// <param name="cmb">The combo box.</param>
        /// <param name="value">The value to find.</param>
        private static void SelectComboItem(System.Windows.Controls.ComboBox cmb, string value)
        {
            // Every item must be a ComboBoxItem. The foreach cast throws for any other item type.
            foreach (System.Windows.Controls.ComboBoxItem item in cmb.Items)
            {
                if (string.Equals(item.Content?.ToString(), value, System.StringComparison.OrdinalIgnoreCase))
                {
                    cmb.SelectedItem = item;
                    return;
                }
            }
            // The XAML declares no items for these combos, so the loop finds nothing and editable
            // combos just show the stored text. Non-editable combos with items fall back to the
            // first item.
            if (cmb.IsEditable)
            {
                cmb.Text = value;
            }
            else if (cmb.Items.Count > 0)
            {
                cmb.SelectedIndex = 0;
            }
        }

        /// <summary>Read the selected string from a combo box (which may be editable).</summary>
        /// <param name="cmb">The combo box.</param>
        private string ComboValue(System.Windows.Controls.ComboBox cmb)
        {
            // A selected item wins over typed text, so the text is only read when nothing matches
            // a list item.
            if (cmb.SelectedItem is System.Windows.Controls.ComboBoxItem item)
            {
                return item.Content?.ToString() ?? string.Empty;
            }
            return cmb.Text ?? string.Empty;
        }

        /// <summary>OK handler: validate, build profile, set DialogResult.</summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event args.</param>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Commit any in-progress DataGrid edit so the last cell value is captured
            ProviderMappingsGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);

            string name = TxtName.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Profile Name is required.", "Invalid", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtName.Focus();
                return;
            }

            // Keys compare case-insensitively after trimming, so rows "Azure" and " azure"
            // collapse into one entry and the later row's voice wins. Rows with a blank key are
            // dropped, and a null voice becomes an empty string.
            var mapping = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var row in _mappings)
            {
                if (!string.IsNullOrWhiteSpace(row.Key))
                {
                    mapping[row.Key.Trim()] = row.Value?.Trim() ?? string.Empty;
                }
            }

            // Blank pitch, rate or volume is saved as "default". Other text fields are saved
            // trimmed and may be empty.
            Profile = new VoiceProfile
            {
                Name = name,
                Description = TxtDescription.Text.Trim(),
                Gender = ComboValue(CmbGender),
                AgeGroup = ComboValue(CmbAge),
                Locale = TxtLocale.Text.Trim(),
                Texture = ComboValue(CmbTexture),
                Pitch = string.IsNullOrWhiteSpace(TxtPitch.Text) ? "default" : TxtPitch.Text.Trim(),
                Rate = string.IsNullOrWhiteSpace(TxtRate.Text) ? "default" : TxtRate.Text.Trim(),
                Volume = string.IsNullOrWhiteSpace(TxtVolume.Text) ? "default" : TxtVolume.Text.Trim(),
                ProviderMapping = mapping
            };
            // Setting DialogResult closes the dialog and makes ShowDialog return it.
            DialogResult = true;
        }

        /// <summary>Cancel handler.</summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event args.</param>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>Preview the current form state using SAPI.</summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event args.</param>
        private async void Preview_Click(object sender, RoutedEventArgs e)
        {
            // With a using declaration in an async method, the provider is disposed when the
            // method ends, after the awaited SpeakAsync completes, not when the first await
            // yields.
            using var provider = new SapiTTSProvider();
            if (!provider.IsAvailable)
            {
                MessageBox.Show("SAPI is not available on this device.", "Preview", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            ProviderMappingsGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            // Same mapping rules as Ok_Click. Keep both in step, or the preview will speak with a
            // different mapping than the one that gets saved.
            var mapping = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var row in _mappings)
            {
                if (!string.IsNullOrWhiteSpace(row.Key))
                {
                    mapping[row.Key.Trim()] = row.Value?.Trim() ?? string.Empty;
                }
            }

            // The preview runs without the name check and leaves out Description, so it can be
            // heard before the form would pass OK.
            var preview = new VoiceProfile
            {
                Name = TxtName.Text.Trim(),
                Gender = ComboValue(CmbGender),
                AgeGroup = ComboValue(CmbAge),
                Locale = TxtLocale.Text.Trim(),
                Texture = ComboValue(CmbTexture),
                Pitch = string.IsNullOrWhiteSpace(TxtPitch.Text) ? "default" : TxtPitch.Text.Trim(),
                Rate = string.IsNullOrWhiteSpace(TxtRate.Text) ? "default" : TxtRate.Text.Trim(),
                Volume = string.IsNullOrWhiteSpace(TxtVolume.Text) ? "default" : TxtVolume.Text.Trim(),
                ProviderMapping = mapping
            };

            string voiceId = await provider.ResolveVoiceIdAsync(preview);
            DeliverySettings ds = DeliverySettings.FromProfile(preview);
            await provider.SpeakAsync("Testing this voice profile.", voiceId, ds, default(System.Threading.CancellationToken));
        }
    }

    /// <summary>One row in the provider mapping editor table.</summary>
    public class ProviderMappingRow
    {
        public string Key { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }
}
