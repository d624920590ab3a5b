/*
 * Collects the settings for a new adventure and exposes them as read-only properties. These
 * properties hold their defaults until OK passes validation; only then are they filled from the
 * text boxes and the dialog closes with a true result.
 */
using System.Windows;

namespace FenteZo.Designer.Views
{
    /// <summary>
    /// Dialog for creating a new adventure — collects project name, author, version,
    /// grid size, and start/end scripts.
    /// </summary>
    public partial class NewAdventureDialog : Window
    {
        /// <summary>
        /// Chains with an empty author, so the author box keeps its XAML default.
        /// </summary>
        public NewAdventureDialog() : this(string.Empty) { }

        public string AdventureName { get; private set; } = string.Empty;
        public string Author        { get; private set; } = string.Empty;
        public string Version       { get; private set; } = "1.0";
        public int    Columns       { get; private set; } = 10;
        public int    Rows          { get; private set; } = 8;
        public string StartScript   { get; private set; } = string.Empty;
        public string EndScript     { get; private set; } = string.Empty;

        public NewAdventureDialog(string defaultAuthor)
        {
            InitializeComponent();
            // A blank or whitespace-only default author leaves the box untouched.
            if (!string.IsNullOrWhiteSpace(defaultAuthor))
                TxtAuthor.Text = defaultAuthor;

            // Focus the name box so the user can type immediately
            TxtName.Focus();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order, and the first failure shows a warning, focuses its box and
            // returns without setting any property.
            if (string.IsNullOrWhiteSpace(TxtName.Text))
            {
                MessageBox.Show("Please enter a project name.", "Required",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtName.Focus();
                return;
            }

            // A non-numeric value or one outside 1–50 is rejected, so "0" and "51" both fail while
            // "50" passes.
            if (!int.TryParse(TxtColumns.Text, out int cols) || cols < 1 || cols > 50)
            {
                MessageBox.Show("Columns must be a number between 1 and 50.", "Invalid",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtColumns.Focus();
                return;
            }

            if (!int.TryParse(TxtRows.Text, out int rows) || rows < 1 || rows > 50)
            {
                MessageBox.Show("Rows must be a number between 1 and 50.", "Invalid",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtRows.Focus();
                return;
            }

            // Name, author and version are trimmed, while the scripts are stored exactly as typed.
            AdventureName = TxtName.Text.Trim();
            Author        = TxtAuthor.Text.Trim();
            // A blank version falls back to "1.0", which matches the property's initial value.
            Version       = string.IsNullOrWhiteSpace(TxtVersion.Text) ? "1.0"
                            : TxtVersion.Text.Trim();
            Columns       = cols;
            Rows          = rows;
            StartScript   = TxtStartScript.Text;
            EndScript     = TxtEndScript.Text;
            // Setting DialogResult closes the window when it was shown with ShowDialog.
            DialogResult  = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
