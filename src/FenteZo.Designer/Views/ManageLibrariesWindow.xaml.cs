/*
 * Shows the function library files (*.gnf) in the folder named by the settings, with each file's
 * library name, version, author and function count. The folder path in `_settings` is shared by
 * every handler: listing, opening in Explorer, changing it (which saves the settings) and deleting
 * files all read it. Importing needs both an adventure given to the constructor and a selected
 * row, and hands that row's file to the import dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using FenteZo.Core.Models;
using FenteZo.Designer.Models;
using Microsoft.Win32;

namespace FenteZo.Designer.Views;

/// <summary>
/// Manage the function library folder: view, open, import and remove libraries.
/// </summary>
public partial class ManageLibrariesWindow : Window
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private readonly AppSettings _settings;
    private readonly Adventure? _adventure;

    public ManageLibrariesWindow(AppSettings settings, Adventure? adventure = null)
    {
        InitializeComponent();
        _settings  = settings;
        _adventure = adventure;
        TxtFolder.Text = settings.FunctionLibraryFolder;
        LoadList();
        // Without an adventure there is nothing to import into, so the button stays off whatever
        // is selected.
        if (_adventure == null) BtnImport.IsEnabled = false;
    }

    private void LoadList()
    {
        // Clearing first lets every reload rebuild the list without duplicate rows.
        LibList.Items.Clear();
        string dir = _settings.FunctionLibraryFolder;
        // A missing folder leaves the list empty rather than throwing.
        if (!Directory.Exists(dir)) return;
        foreach (string f in Directory.GetFiles(dir, "*.gnf"))
        {
            try
            {
                // A file that fails to load is left out while the rest are still listed.
                GnfLibrary lib = GnfLibrary.Load(f, out _);
                LibList.Items.Add(new LibraryListItem
                {
                    LibraryName   = lib.LibraryName,
                    Version       = lib.Version,
                    Author        = lib.Author,
                    FunctionCount = lib.Functions.Count,
                    FilePath      = f
                });
            }
            catch { /* skip unreadable */ }
        }
    }

    private void LibList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guards against the handler running before the button field is assigned.
        if (BtnImport == null) return;
        BtnImport.IsEnabled = _adventure != null && LibList.SelectedItem is LibraryListItem;
    }

    private void ChangeFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title           = "Select library folder — open any file inside it",
            Filter          = "Any file (*.*)|*.*",
            CheckFileExists = false,
            FileName        = "Select this folder",
            InitialDirectory= _settings.FunctionLibraryFolder
        };
        // With `CheckFileExists` off, the placeholder name can be accepted as is, and only its
        // directory is kept, e.g. "Libs\Select this folder" gives "Libs".
        if (dlg.ShowDialog() != true) return;
        string? dir = Path.GetDirectoryName(dlg.FileName);
        if (string.IsNullOrEmpty(dir)) return;
        _settings.FunctionLibraryFolder = dir;
        _settings.Save();
        TxtFolder.Text = dir;
        LoadList();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        string dir = _settings.FunctionLibraryFolder;
        // Creating the folder first gives Explorer an existing path to open.
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        // Quoting keeps a path with spaces as one argument.
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
    }

    private void ImportSelected_Click(object sender, RoutedEventArgs e)
    {
        if (LibList.SelectedItem is not LibraryListItem li) return;
        if (_adventure == null) return;

        // Pop the import dialog directly for the chosen file.
        var win = new ImportFunctionLibraryWindow(_adventure, li.FilePath, _settings) { Owner = this };
        win.ShowDialog();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (LibList.SelectedItem is not LibraryListItem li) return;
        if (MessageBox.Show($"Delete '{li.LibraryName}' from disk?\n{li.FilePath}",
                            "Remove Library", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // The list reloads only after a successful delete; on failure it is left unchanged and the
        // error is shown.
        try { File.Delete(li.FilePath); LoadList(); }
        catch (Exception ex) { MessageBox.Show("Could not delete file:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void Reload_Click(object sender, RoutedEventArgs e) => LoadList();
    private void Close_Click(object sender, RoutedEventArgs e)  => Close();
}

/// <summary>
/// One row of the library list; `FilePath` is what import and remove act on.
/// </summary>
public class LibraryListItem
{
    public string LibraryName   { get; set; } = "";
    public string Version       { get; set; } = "";
    public string Author        { get; set; } = "";
    public int    FunctionCount { get; set; }
    public string FilePath      { get; set; } = "";
}
