using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using FenteZo.Designer.Models;

namespace FenteZo.Designer.Services
{
    /// <summary>
    /// Space-based Tab and Shift+Tab indentation for multi-line script editors.
    /// </summary>
    public static class EditorTabBehavior
    {
        /// <summary>
        /// Null means the setting has not been read yet.
        /// </summary>
        private static int? _tabSize;

        /// <summary>Number of spaces a handled Tab press inserts, from the effective settings.</summary>
        public static int TabSize
        {
            get
            {
                if (_tabSize == null)
                {
                    // If reading the settings fails, the size falls back to 4. Either value stays
                    // cached until Reload.
                    try { _tabSize = Clamp(AppSettings.Load().EditorTabSize); }
                    catch { _tabSize = 4; }
                }
                return _tabSize.Value;
            }
        }

        /// <summary>Forces a re-read of the settings on the next Tab press.</summary>
        public static void Reload() => _tabSize = null;

        /// <summary>
        /// Keeps the size in 1..8, so Clamp(0) gives 1 and Clamp(12) gives 8.
        /// </summary>
        public static int Clamp(int v) => Math.Min(8, Math.Max(1, v));

        /// <summary>
        /// Call once at startup. Registers a class-level PreviewKeyDown handler for
        /// TextBox so every TextBox in the app gets the same behaviour.
        /// </summary>
        public static void RegisterGlobally()
        {
            EventManager.RegisterClassHandler(
                typeof(TextBox),
                UIElement.PreviewKeyDownEvent,
                new KeyEventHandler(OnTextBoxPreviewKeyDown));
        }

        private static void OnTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Tab) return;
            if (sender is not TextBox box) return;
            // Only editable boxes that accept both tabs and returns are handled. Every other
            // TextBox keeps WPF's own Tab handling.
            if (!box.AcceptsTab || !box.AcceptsReturn || box.IsReadOnly) return;

            // Only handle the bare Tab and Shift+Tab gestures. Anything with Alt,
            // Ctrl or Win modifiers falls through to the default behaviour.
            var modifiers = Keyboard.Modifiers;
            const ModifierKeys others = ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows;
            if ((modifiers & others) != ModifierKeys.None) return;

            // Marking the event handled first stops the TextBox from inserting its own tab
            // character.
            e.Handled = true;

            var isShift = (modifiers & ModifierKeys.Shift) != 0;
            var tabSize = TabSize;
            var spaces = new string(' ', tabSize);
            var text = box.Text;
            var selStart = box.SelectionStart;
            var selLength = box.SelectionLength;
            // A selection inside a single line does not count. Tab then replaces that selection
            // with spaces.
            var hasMultiLineSelection = selLength > 0 && text
                .Substring(selStart, selLength)
                .Contains('\n');

            // Plain Tab with no multi-line selection: insert spaces at the caret
            // and put the caret right after them.
            if (!isShift && !hasMultiLineSelection)
            {
                box.SelectedText = spaces;
                box.CaretIndex = selStart + tabSize;
                return;
            }

            // Multi-line selection or shift-Tab: indent / outdent every line that
            // the selection touches.
            var lineStart = selStart == 0 ? 0 : text.LastIndexOf('\n', Math.Max(0, selStart - 1)) + 1;
            var selEnd = selStart + selLength;
            // A selection ending right after a newline stops at that line, not the next one.
            var endsAtNewline = selLength > 0 && text[selEnd - 1] == '\n';
            if (endsAtNewline) selEnd--;
            // The block runs to the end of the line holding the selection end, or to the end of
            // the text when no newline follows.
            var lineEnd = text.IndexOf('\n', selEnd);
            if (lineEnd < 0) lineEnd = text.Length;

            var block = text.Substring(lineStart, lineEnd - lineStart);
            // Only '\n' is split on. A '\r' stays at the end of its line, so CRLF text comes back
            // unchanged after the join.
            var lines = block.Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                if (!isShift)
                {
                    lines[i] = spaces + lines[i];
                    continue;
                }

                // Shift+Tab: remove up to tabSize leading spaces, or one tab.
                var remove = 0;
                // Removes at most tabSize leading spaces. With tabSize 4, six leading spaces
                // become two.
                while (remove < tabSize && remove < lines[i].Length && lines[i][remove] == ' ')
                {
                    remove++;
                }
                // A leading tab is removed only when the line has no leading spaces.
                if (remove == 0 && lines[i].Length > 0 && lines[i][0] == '\t')
                {
                    remove = 1;
                }
                lines[i] = lines[i].Substring(remove);
            }

            var newBlock = string.Join("\n", lines);
            box.Select(lineStart, lineEnd - lineStart);
            box.SelectedText = newBlock;
            // Reselecting the whole rewritten block lets repeated presses act on the same lines.
            box.Select(lineStart, newBlock.Length + (endsAtNewline ? 1 : 0));
        }

        /// <summary>
        /// Tab handling for a RichTextBox, whose caret cannot be moved by string
        /// offset. A handled press inserts <see cref="TabSize"/> spaces — or, with
        /// Shift, removes up to that many leading spaces (or one tab) from the
        /// caret's line. Returns false for other keys and for Tab with Ctrl, Alt
        /// or Win held.
        /// </summary>
        public static bool HandleRichTextBox(RichTextBox box, KeyEventArgs e)
        {
            if (e.Key != Key.Tab) return false;
            var modifiers = Keyboard.Modifiers;
            if ((modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != ModifierKeys.None) return false;

            var size = TabSize;
            if ((modifiers & ModifierKeys.Shift) == 0)
            {
                box.Selection.Text = new string(' ', size);
                // Collapsing the selection after the inserted spaces makes the next press insert
                // rather than replace.
                box.CaretPosition = box.Selection.End;
                box.Selection.Select(box.CaretPosition, box.CaretPosition);
                return true;
            }

            var lineStart = box.CaretPosition.GetLineStartPosition(0);
            // True is still returned, so the key counts as handled even when nothing changed.
            if (lineStart == null) return true;

            // The probed text ends at the next line's start, or at the document end on the last
            // line.
            var lineProbe = new TextRange(lineStart, lineStart.GetLineStartPosition(1) ?? box.Document.ContentEnd);
            int remove = 0;
            var line = lineProbe.Text;
            while (remove < size && remove < line.Length && line[remove] == ' ')
            {
                remove++;
            }
            if (remove == 0 && line.Length > 0 && line[0] == '\t')
            {
                remove = 1;
            }
            if (remove > 0)
            {
                var end = lineStart.GetPositionAtOffset(remove);
                // When no position exists at that offset, nothing is removed.
                if (end != null) new TextRange(lineStart, end).Text = string.Empty;
            }
            return true;
        }
    }
}
