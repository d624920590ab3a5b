/*
 * Shows the contents of a function library file and imports the items the user ticks. The
 * constructor loads the library and fills the header and the list in one pass. Each function and
 * script becomes an ImportItem row marked New or as replacing an entry of the same name.
 * Import_Click then copies the ticked rows into the adventure's global functions and procedures,
 * copies the file into the configured library folder, or both, depending on the two radio buttons.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using FenteZo.Core.Models;
using FenteZo.Designer.Models;

namespace FenteZo.Designer.Views
{
    public partial class ImportFunctionLibraryWindow : Window
    {
        private readonly Adventure _adventure;
        private readonly AppSettings _settings;
        private readonly GnfLibrary _library;
        private readonly string _filePath;

        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        public ImportFunctionLibraryWindow(Adventure adventure, string filePath, AppSettings settings)
        {
            InitializeComponent();
            _adventure = adventure;
            _settings = settings;
            _filePath = filePath;

            // Load problems do not stop the dialog: at most the first eight errors are shown, and
            // whatever did load is still listed.
            _library = GnfLibrary.Load(filePath, out var errors);
            if (errors.Count > 0)
            {
                MessageBox.Show("This library has problems:\n\n" + string.Join("\n", errors.Take(8)),
                    "Import Library", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            PopulateHeader();
            PopulateItems();
        }

        private void PopulateHeader()
        {
            TxtLibHeader.Text = _library.LibraryName;
            // The created part is appended only when that field is non-blank, so the line never
            // ends with a dangling separator.
            TxtLibMeta.Text = $"by {_library.Author}  •  v{_library.Version}" +
                              (!string.IsNullOrWhiteSpace(_library.Created) ? $"  •  {_library.Created}" : "");
            TxtLibDesc.Text = _library.Description;
        }

        private void PopulateItems()
        {
            foreach (var kv in _library.Functions.OrderBy(k => k.Key))
            {
                string name = kv.Key;
                var fn = kv.Value;
                // The replace status reflects the adventure as it is when the dialog opens.
                bool exists = _adventure.GlobalFunctions.ContainsKey(name);

                // Description from the function, or derived from the source's ### comment lines
                string desc = fn.Description;
                if (string.IsNullOrEmpty(desc))
                {
                    var lines = fn.Body.Split('\n');
                    // Each line whose trimmed text starts with ### loses that prefix and
                    // surrounding spaces, and the lines are joined with single spaces; for example
                    // "  ### Adds two numbers" becomes "Adds two numbers".
                    desc = string.Join(" ", lines.Where(l => l.TrimStart().StartsWith("###")).Select(l => l.TrimStart().Substring(3).Trim())).Trim();
                }

                ItemsList.Items.Add(new ImportItem
                {
                    ItemType = "Function",
                    Name = name,
                    Description = desc,
                    AlreadyExists = exists,
                    Status = exists ? "Already exists — will replace" : "New",
                    Function = fn
                });
            }

            // Scripts are listed after all functions, and each group is sorted by name.
            foreach (var kv in _library.Scripts.OrderBy(k => k.Key))
            {
                string name = kv.Key;
                var script = kv.Value;
                bool exists = _adventure.GlobalProcedures.ContainsKey(name);
                ItemsList.Items.Add(new ImportItem
                {
                    ItemType = "Script",
                    Name = name,
                    AlreadyExists = exists,
                    Status = exists ? "Already exists — will replace" : "New",
                    Script = script
                });
            }
        }

        /// <summary>
        /// Refresh regenerates the list's rows so the changed IsChecked values appear on screen.
        /// </summary>
        private void SelectAll_Click(object sender, RoutedEventArgs e) { foreach (ImportItem i in ItemsList.Items) i.IsChecked = true; ItemsList.Items.Refresh(); }
        private void SelectNone_Click(object sender, RoutedEventArgs e) { foreach (ImportItem i in ItemsList.Items) i.IsChecked = false; ItemsList.Items.Refresh(); }
        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            var selected = ItemsList.Items.Cast<ImportItem>().Where(i => i.IsChecked).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("Select at least one item to import.", "Import", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The two destinations are read separately; if neither is checked, nothing is written
            // but the dialog still closes with a true result.
            bool toAdventure = RdoAdventure.IsChecked == true;
            bool toLibrary = RdoLibraryFolder.IsChecked == true;

            foreach (var item in selected)
            {
                if (item.Function != null)
                {
                    // Functions are stored as the source text the library produces for that name,
                    // while scripts store their Body directly.
                    var src = _library.GetFunctionSource(item.Name);
                    if (toAdventure) _adventure.GlobalFunctions[item.Name] = src;
                }
                else if (item.Script != null)
                {
                    if (toAdventure) _adventure.GlobalProcedures[item.Name] = item.Script.Body;
                }
            }

            // Copy the GNF into the library folder
            if (toLibrary)
            {
                var folder = _settings.FunctionLibraryFolder;
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                var dest = Path.Combine(folder, Path.GetFileName(_filePath));
                // The copy is skipped only when the destination already exists and is the source
                // path itself; otherwise any existing file with that name is overwritten.
                if (!File.Exists(dest) || dest != _filePath)
                {
                    File.Copy(_filePath, dest, true);
                }
            }

            // Setting DialogResult closes a dialog opened with ShowDialog and tells the caller the
            // import ran.
            DialogResult = true;
        }
    }
}
