/*
 * Drives one token card in a pattern designer. Load stores a TokenCardVm, and Refresh redraws the
 * header, panels and word chips from it according to its Kind. Words are edited in place on the
 * view model's Words list, and entity type and role are taken from combo selections; each accepted
 * edit raises Changed. The delete button only raises DeleteRequested and leaves removal to the
 * listener. A flag shared between Refresh and the combo handlers stops programmatic selections
 * from being reported as user edits.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace FenteZo.Designer.Views
{
    /// <summary>
    /// Code-behind for PatternTokenCard.xaml.
    /// Handles word list management (add/remove chips), add-word inline row,
    /// and entity type/role combo changes.
    /// </summary>
    public partial class PatternTokenCard : UserControl
    {
        /// <summary>
        /// Stays null until Load is called, which is why the refresh and handler methods check it
        /// before use.
        /// </summary>
        private TokenCardVm _vm;
        private bool _suppressEntityEvents;

        /// <summary>Raised when the user edits this card (word or entity change).</summary>
        public event Action Changed;

        /// <summary>Raised when the user clicks the delete (×) button.</summary>
        public event Action DeleteRequested;

        public PatternTokenCard() { InitializeComponent(); }

        /// <summary>Bind to a TokenCardVm and populate all controls.</summary>
        internal void Load(TokenCardVm vm)
        {
            _vm = vm;
            Refresh();
        }

        /// <summary>Expose the bound VM for the canvas serializer.</summary>
        internal TokenCardVm ViewModel => _vm;

        // ── Refresh UI ──────────────────────────────────────────────────────

        private void Refresh()
        {
            // Refresh does nothing before Load, so the card keeps whatever the XAML shows.
            if (_vm == null) return;

            // Header
            TxtHeader.Text = _vm.Kind switch
            {
                CardKind.Verb => "🔵 VERB",
                CardKind.Optional => "⬜ OPTIONAL",
                CardKind.Entity => "🟢 ENTITY",
                _ => "LITERAL"
            };
            var brushKey = _vm.Kind switch
            {
                CardKind.Verb => "BrushTokenCardVerb",
                CardKind.Optional => "BrushTokenCardOptional",
                CardKind.Entity => "BrushTokenCardEntity",
                _ => "BrushTokenCardLiteral"
            };
            // If the resource is missing or is not a Brush, the header falls back to gray instead
            // of losing its background.
            HeaderBorder.Background = System.Windows.Application.Current.Resources[brushKey] as System.Windows.Media.Brush
                                     ?? System.Windows.Media.Brushes.Gray;

            // Section visibility
            var isEntity = _vm.Kind == CardKind.Entity;
            var isLiteral = _vm.Kind == CardKind.Literal;
            WordsPanel.Visibility = isEntity ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            EntityPanel.Visibility = isEntity ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            // Verb, Optional and Literal cards all use the word list; only Entity cards use the
            // combos.
            if (!isEntity)
            {
                RefreshWordList();
                // Hide "+ Add word" button for Literal cards (exactly 1 word — no extras allowed)
                BtnAddWord.Visibility = isLiteral
                    ? System.Windows.Visibility.Collapsed
                    : System.Windows.Visibility.Visible;
                // Refresh closes any half-finished add-word row, so its typed text is abandoned.
                AddWordRow.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                // Setting selections below raises SelectionChanged; without this flag the handlers
                // would write the same values back and raise Changed during a plain reload.
                _suppressEntityEvents = true;
                // Clearing first means an EntityType that matches no item leaves the combo empty
                // rather than keeping the previous card's selection.
                CboEntityType.SelectedIndex = -1;
                foreach (ComboBoxItem item in CboEntityType.Items)
                    if (item.Content?.ToString() == _vm.EntityType) { CboEntityType.SelectedItem = item; break; }

                CboEntityRole.SelectedIndex = -1;
                foreach (ComboBoxItem item in CboEntityRole.Items)
                    if (item.Content?.ToString() == _vm.EntityRole) { CboEntityRole.SelectedItem = item; break; }
                _suppressEntityEvents = false;
            }
        }

        private void RefreshWordList()
        {
            // Words is edited in place, and assigning the same list reference again would not
            // rebuild the chips, so the source is cleared before it is reattached.
            WordsList.ItemsSource = null;
            WordsList.ItemsSource = _vm?.Words;
        }

        // ── Word chip remove ────────────────────────────────────────────────

        private void RemoveWord_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_vm == null || !(sender is Button btn)) return;
            // Each chip's remove button carries its word in Tag.
            var word = btn.Tag as string;
            if (word == null) return;
            // With a single word such as "go", clicking its remove button shows this warning and
            // the list stays unchanged.
            if (_vm.Words.Count <= 1)
            {
                System.Windows.MessageBox.Show("A token must have at least one word.",
                    "Cannot Remove", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            // Removes the first match; CommitNewWord rejects duplicates, so only one entry can
            // match.
            _vm.Words.Remove(word);
            RefreshWordList();
            Changed?.Invoke();
        }

        // ── Add word ────────────────────────────────────────────────────────

        private void BtnAddWord_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AddWordRow.Visibility = System.Windows.Visibility.Visible;
            BtnAddWord.Visibility = System.Windows.Visibility.Collapsed;
            // The box is cleared so text from an earlier cancelled attempt does not reappear.
            TxtNewWord.Clear();
            TxtNewWord.Focus();
        }

        private void ConfirmAddWord_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CommitNewWord();
        }

        private void TxtNewWord_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Return)
            {
                CommitNewWord();
                // Marking the key handled keeps Enter or Escape from also reaching other handlers
                // on the card.
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                CancelAddWord();
                e.Handled = true;
            }
        }

        private void CommitNewWord()
        {
            // Input is trimmed and lowercased, so "  Run " is stored as "run" and the duplicate
            // check ignores case.
            var word = TxtNewWord.Text.Trim().ToLowerInvariant();
            // Empty or already-present words are dropped without a message and without raising
            // Changed.
            if (!string.IsNullOrEmpty(word) && _vm != null && !_vm.Words.Contains(word))
            {
                _vm.Words.Add(word);
                RefreshWordList();
                Changed?.Invoke();
            }
            // The row closes whether the word was added or rejected.
            CancelAddWord();
        }

        private void CancelAddWord()
        {
            AddWordRow.Visibility = System.Windows.Visibility.Collapsed;
            // Restore "+ Add word" only for non-Literal kinds
            BtnAddWord.Visibility = _vm?.Kind == CardKind.Literal
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
        }

        // ── Entity combos ───────────────────────────────────────────────────

        private void EntityType_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressEntityEvents || _vm == null) return;
            if (CboEntityType.SelectedItem is ComboBoxItem sel)
            {
                // Falls back to "ITEM" when the selected item has no content.
                _vm.EntityType = sel.Content?.ToString() ?? "ITEM";
                Changed?.Invoke();
            }
        }

        private void EntityRole_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressEntityEvents || _vm == null) return;
            if (CboEntityRole.SelectedItem is ComboBoxItem sel)
            {
                // Falls back to "NOUN" when the selected item has no content.
                _vm.EntityRole = sel.Content?.ToString() ?? "NOUN";
                Changed?.Invoke();
            }
        }

        // ── Delete ──────────────────────────────────────────────────────────

        private void BtnDeleteCard_Click(object sender, System.Windows.RoutedEventArgs e)
            => DeleteRequested?.Invoke();
    }
}
