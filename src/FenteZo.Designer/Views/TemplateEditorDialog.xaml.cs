using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace FenteZo.Designer.Views;

/// <summary>
/// Small modal editor for a text template,
/// with a picker of available <c>[TOKEN]</c> substitutions.
/// </summary>
public partial class TemplateEditorDialog : Window
{
    /// <summary>Default tokens offered in the picker.</summary>
    private static readonly string[] DefaultTokens =
    {
        "[NOUN]",
        "[NOUN.Name]",
        "[NOUN.ShortDesc]",
        "[TARGET.Name]",
        "[MATCHES:list]",
        "[INVENTORY:list]",
        "[PLAYER.NAME]",
        "[LOCATION.NAME]",
    };

    /// <summary>
    /// Read live from the box, so it holds edits even after Cancel; check the dialog result first.
    /// </summary>
    public string ResultText => TemplateBox.Text;

    public TemplateEditorDialog(string initialText, IEnumerable<string> extraTokens = null)
    {
        InitializeComponent();
        TemplateBox.Text = initialText;

        // Build the token list.
        IEnumerable<string> tokens = extraTokens == null
            ? DefaultTokens
            : DefaultTokens.Concat(extraTokens).Distinct();

        // Defaults come first; Distinct drops any extra token that repeats one already listed.
        foreach (string tok in tokens)
        {
            TokenPicker.Items.Add(tok);
        }

        // Pre-select the first token if any.
        if (TokenPicker.Items.Count > 0)
        {
            TokenPicker.SelectedIndex = 0;
        }

        // OK button.
        OkButton.Click += (_, _) => { DialogResult = true; };

        // Insert button.
        InsertTokenButton.Click += InsertToken_Click;
    }

    /// <summary>Handles CLICK events of Insert token Button.</summary>
    private void InsertToken_Click(object sender, RoutedEventArgs e)
    {
        string token = TokenPicker.SelectedItem as string;
        if (token == null)
        {
            return;
        }

        int caret = TemplateBox.CaretIndex;
        // Assigning Text resets the caret, so it is moved past the token: caret 5 plus "[NOUN]"
        // gives 11, ready for the next insert.
        TemplateBox.Text = TemplateBox.Text.Insert(caret, token);
        TemplateBox.CaretIndex = caret + token.Length;
        // Clicking Insert moved focus to the button; return it so typing continues in the
        // template.
        TemplateBox.Focus();
    }
}
