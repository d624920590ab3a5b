/*
 * Runs a text search over the whole adventure through AdventureSearcher, keeps the full result
 * list, and shows only the rows whose category matches the selected filter entry. A new search
 * runs on the find button, an option checkbox, SearchFor, and after each opened match. Changing
 * the category only re-filters the stored list without searching again. Opening a row by
 * double-click or Return passes its result to the callback given by the owner, and Escape closes
 * the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using FenteZo.Core.Models;
using FenteZo.Core.Services;

namespace FenteZo.Designer.Views
{
    /// <summary>
    /// Search for a string across the whole adventure.  One line per match in a single list, and the categories filter it.
    /// Opening a match navigates to it, after which the search runs again.
    /// </summary>
    public partial class FindWindow : Window
    {
        /// <summary>
        /// Display labels for CategoryBox; ApplyCategoryFilter maps each label to a result category
        /// key, so renaming a label changes which results it matches.
        /// </summary>
        private static readonly string[] Categories = { "Everything", "Scripts", "Descriptions", "Names", "Commands", "Settings" };

        private readonly Adventure _adventure;
        private readonly Action<FindResult> _navigate;     // opens the match
        /// <summary>
        /// Unfiltered results of the last search: RunSearch replaces it and ApplyCategoryFilter
        /// reads it.
        /// </summary>
        private List<FindResult> _all = new List<FindResult>();

        public FindWindow(Adventure adventure, Action<FindResult> navigate)
        {
            InitializeComponent();
            _adventure = adventure;
            _navigate = navigate;
            CategoryBox.ItemsSource = Categories;
            CategoryBox.SelectedIndex = 0;
            // Focus and select-all wait for Loaded, so they take effect once the window is shown.
            Loaded += (_, _) => { SearchBox.Focus(); SearchBox.SelectAll(); };
        }

        /// <summary>   Sets the search text and searches, keeping the window open. </summary>
        public void SearchFor(string text)
        {
            SearchBox.Text = text;
            SearchBox.Focus();
            SearchBox.SelectAll();
            RunSearch();
        }

        // ---------------------------------------------------------------- search

        private void FindButton_Click(object sender, RoutedEventArgs e)     => RunSearch();
        private void Option_Changed(object sender, RoutedEventArgs e)        => RunSearch();
        /// <summary>
        /// The IsLoaded guard skips the SelectionChanged raised while the constructor sets
        /// SelectedIndex, before the window has loaded.
        /// </summary>
        private void Category_Changed(object sender, SelectionChangedEventArgs e) { if (IsLoaded) ApplyCategoryFilter(); }

        public void RunSearch()
        {
            var text = SearchBox.Text;
            // Empty text clears the results instead of calling the searcher. The status is set
            // after filtering because ApplyCategoryFilter returns early on empty text without
            // touching it.
            if (string.IsNullOrEmpty(text))
            {
                _all = new List<FindResult>();
                ApplyCategoryFilter();
                StatusText.Text = "Type something to find.";
                return;
            }

            _all = AdventureSearcher.Search(_adventure, new SearchOptions(text, ChkMatchCase.IsChecked == true, ChkWholeWord.IsChecked == true));
            ApplyCategoryFilter();
        }

        private void ApplyCategoryFilter()
        {
            var category = CategoryBox.SelectedItem as string ?? "Everything";
            // Example: "Scripts" gives "Script", "Names" gives "Name", "Settings" gives "Setting",
            // "Commands" gives "Pattern", and "Everything" gives null, which keeps all rows; the
            // comparison below ignores case.
            string key = category == "Everything" ? null : category == "Commands" ? "Pattern" : category.TrimEnd('s');

            var rows = _all
                .Where(r => key == null || r.Category.Equals(key, System.StringComparison.OrdinalIgnoreCase))
                .Select(r => new FindRow(r))
                .ToList();
            ResultList.ItemsSource = rows;

            if (string.IsNullOrEmpty(SearchBox.Text)) return;
            // Places are distinct (OwnerKind, OwnerName) pairs, so three rows where two share an
            // owner read "3 matches in 2 places".
            int places = rows.Select(r => (r.Result.OwnerKind, r.Result.OwnerName)).Distinct().Count();
            StatusText.Text = rows.Count == 0 ? "No matches." : $"{rows.Count} match{(rows.Count == 1 ? "" : "es")} in {places} place{(places == 1 ? "" : "s")}";
        }

        // ---------------------------------------------------------------- results

        // The snippet text with the search term bolded
        private void SnippetText_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBlock tb || tb.Tag is not FindRow row) return;
            string snippet = row.Result.Snippet;
            // Uses the same case rule as the search and bolds only the first occurrence found in
            // the snippet.
            int index = snippet.IndexOf(SearchBox.Text, ChkMatchCase.IsChecked == true ? System.StringComparison.Ordinal : System.StringComparison.OrdinalIgnoreCase);
            tb.Inlines.Clear();
            // IndexOf returns 0 for an empty search string, so the empty check keeps an empty bold
            // run out. Text not found in the snippet shows it plain.
            if (index < 0 || string.IsNullOrEmpty(SearchBox.Text))
            {
                tb.Inlines.Add(new Run(snippet));
                return;
            }

            // Example: snippet "open the door" and text "the" give index 5, so the runs are "open
            // ", bold "the", and " door".
            tb.Inlines.Add(new Run(snippet.Substring(0, index)));
            tb.Inlines.Add(new Run(snippet.Substring(index, SearchBox.Text.Length)) { FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("BrushAccent") });
            tb.Inlines.Add(new Run(snippet.Substring(index + SearchBox.Text.Length)));
        }

        private void ResultList_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => OpenSelected();

        private void ResultList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            OpenSelected();
            e.Handled = true;
        }

        private void OpenSelected()
        {
            if (ResultList.SelectedItem is not FindRow row) return;
            _navigate(row.Result);
            RunSearch();   // what was opened may have changed
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Handling Escape in the preview pass closes the window even when a focused child
            // would otherwise consume the key.
            if (e.Key == Key.Escape) { Close(); e.Handled = true; return; }
            base.OnPreviewKeyDown(e);
        }
    }
}
