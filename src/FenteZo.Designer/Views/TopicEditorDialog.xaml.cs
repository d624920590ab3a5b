/*
 * Edits a talk topic view model through a modal window: the constructor copies the view model's
 * keyword, aliases, visibility and response into the controls, and only the OK handler writes them
 * back, trimmed, before closing with a true result. The script is handled separately, through a
 * nested script editor window whose accepted result goes straight into the view model.
 */
using FenteZo.Designer.ViewModels;
using FenteZo.Core.Models;
using System;
using System.Windows;
using WpfControls = System.Windows.Controls;

namespace FenteZo.Designer.Views;

/// <summary>
/// Modal dialog for editing a Talk Topic: keyword, aliases, visible flag, response, and a Script...
/// button that opens ScriptEditorWindow.
/// </summary>
public partial class TopicEditorDialog : Window
{
    private readonly TopicViewModel _vm;
    private readonly Adventure      _adventure;

    public TopicEditorDialog(TopicViewModel vm, Adventure adventure = null)
    {
        InitializeComponent();
        _vm        = vm;
        _adventure = adventure;

        KeywordBox.Text        = vm.Keyword;
        AliasBox.Text          = vm.Aliases;
        VisibleBox.IsChecked   = vm.IsVisible;
        ResponseBox.Text       = vm.Response;

        ScriptButton.Click  += ScriptButton_Click;
        OkButton.Click      += OkButton_Click;
        CancelButton.Click  += CancelButton_Click;
    }

    /// <summary>Handles CLICK events of Script Button.</summary>
    private void ScriptButton_Click(object sender, RoutedEventArgs e)
    {
        string title = KeywordBox.Text.Length > 0 ? KeywordBox.Text : "Topic";
        var win = new ScriptEditorWindow(title, "Topic", _vm.Script, _adventure)
        {
            Owner = this,
        };
        if (win.ShowDialog() == true)
        {
            // The script is written as soon as the script editor is accepted, so a later Cancel in
            // this dialog leaves the new script in place.
            _vm.Script = win.GetScript();
        }
    }

    /// <summary>Handles CLICK events of Ok Button.</summary>
    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // A blank or whitespace-only keyword is rejected and the dialog stays open, with nothing
        // written to the view model.
        if (string.IsNullOrWhiteSpace(KeywordBox.Text))
        {
            MessageBox.Show("Keyword is required.", "Missing Keyword", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _vm.Keyword   = KeywordBox.Text.Trim();
        _vm.Aliases   = AliasBox.Text.Trim();
        // An indeterminate check box state counts as not visible.
        _vm.IsVisible = VisibleBox.IsChecked ?? false;
        _vm.Response  = ResponseBox.Text.Trim();
        DialogResult  = true;
    }

    /// <summary>Handles CLICK events of Cancel Button.</summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
