using System.Windows;
using System.Windows.Controls;
using FenteZo.Core.Services;

namespace FenteZo.Designer.Views
{
    /// <summary>
    /// Plain text editor for a walkthrough recording file. Validates live as the user
    /// types; the save button is only enabled when the text parses cleanly.
    /// </summary>
    public partial class RecordingEditorWindow : Window
    {
        /// <summary>
        /// Null until Save succeeds; it holds the text as it was parsed at that moment.
        /// </summary>
        public GniFile? Result { get; private set; }

        public RecordingEditorWindow(GniFile file, int highlightLine = -1)
        {
            InitializeComponent();

            Editor.Text = file.ToText();

            // Defer selection until the window is laid out, otherwise ScrollToLine has no
            // viewport to scroll within.
            Loaded += (_, _) =>
            {
                Editor.Focus();
                if (highlightLine >= 0)
                {
                    SelectCommandLine(highlightLine);
                }
            };
        }

        private void SelectCommandLine(int index)
        {
            // The editor serializes back through ToText, so blanks and comments are stable;
            // command N is the Nth non-blank, non-comment line.
            int commands = -1;
            for (int line = 1; line < Editor.LineCount; line++)
            {
                string text = Editor.GetLineText(line).Trim();
                if (text.Length == 0 || text.StartsWith('#'))
                {
                    continue;
                }

                // The counter starts at -1, so the first command line found matches index 0.
                commands++;
                if (commands == index)
                {
                    int start = Editor.GetCharacterIndexFromLineIndex(line);
                    Editor.Select(start, Editor.GetLineLength(line));
                    Editor.ScrollToLine(line);
                    return;
                }
            }
        }

        private void Editor_TextChanged(object sender, TextChangedEventArgs e)
        {
            // This can fire during InitializeComponent, before the elements declared after Editor
            // in the XAML exist.
            if (ErrorText == null || CountText == null || OkButton == null)
            {
                return;
            }

            // The text is parsed again on every keystroke, so the error, the count and Save always
            // reflect the current text.
            if (GniFile.TryParse(Editor.Text, out GniFile parsed, out string error))
            {
                ErrorText.Text = string.Empty;
                CountText.Text = $"{parsed.CommandCount} command(s)";
                OkButton.IsEnabled = true;
            }
            else
            {
                ErrorText.Text = error;
                CountText.Text = string.Empty;
                OkButton.IsEnabled = false;
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // The text is parsed again here, so Result always matches the text being saved.
            if (!GniFile.TryParse(Editor.Text, out GniFile parsed, out _))
            {
                return;
            }

            Result = parsed;
            DialogResult = true;
        }
    }
}
