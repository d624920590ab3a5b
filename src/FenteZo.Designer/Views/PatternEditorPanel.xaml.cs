/*
 * Edits a caller-owned list of command patterns in a master-detail layout. Initialise passes in
 * that list by reference, so adding, removing and reordering here changes the caller's list
 * directly. Selecting a pattern loads its fields under the _loading flag, so the change handlers
 * do not write the values straight back. Edits then go into the selected CommandPattern as they
 * happen. Its pattern text is kept in two views: card edits rebuild the text and the code box, and
 * the code box is parsed back into cards when it loses focus in code mode or when switching to
 * visual mode. The test area compiles the current pattern and matches typed input against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenteZo.Core.Parsing;
using FenteZo.Core.Services;
using FenteZo.Core.Models;

namespace FenteZo.Designer.Views
{
	/// <summary>
	/// A reusable editor panel for a list of CommandPattern instances.
	/// Has a master-detail layout: left list of patterns, right editor with visual card mode + pattern code view.
	/// </summary>
	public partial class PatternEditorPanel : UserControl
	{
		/// <summary>
		/// Optional callback for opening a script editor.
		/// </summary>
		public Func<System.Windows.Window, string, string, string, string> OpenScriptEditorCallback { get; set; }

		/// <summary>Optional subtitle shown under the Commands header.</summary>
		public string Subtitle
		{
			get { return TxtSubtitle.Text; }
			set
			{
				TxtSubtitle.Text = value;
				// Null or whitespace-only text collapses the subtitle, so it takes no layout
				// space.
				TxtSubtitle.Visibility = string.IsNullOrWhiteSpace(value)
					? System.Windows.Visibility.Collapsed
					: System.Windows.Visibility.Visible;
			}
		}

		/// <summary>
		/// This is the caller's own list once Initialise runs; it is not a copy.
		/// </summary>
		private List<CommandPattern> _patterns = new List<CommandPattern>();
		/// <summary>
		/// Until Initialise replaces it, every call returns 1, so any pattern added earlier gets id
		/// 1.
		/// </summary>
		private Func<int> _allocateId = () => 1;
		/// <summary>
		/// Null means nothing is selected, and LoadCurrentPattern then disables the editor.
		/// </summary>
		private CommandPattern _current;
		/// <summary>
		/// While true, the TextChanged, Checked and mode handlers return early, so filling the
		/// controls does not write back into the model or clear script fields.
		/// </summary>
		private bool _loading;
		/// <summary>
		/// Holds the mode in effect before the last toggle; EditorMode_Changed compares it with the
		/// radio button to detect a real switch.
		/// </summary>
		private bool _visualMode = true;
		private readonly List<TokenCardVm> _tokenCards = new List<TokenCardVm>();
		/// <summary>
		/// -1 means no card is selected; the move buttons do nothing in that state.
		/// </summary>
		private int _selectedCardIndex = -1;
		/// <summary>
		/// Set when the last parse threw PatternSyntaxException; adding cards is then refused, so
		/// an empty card list cannot overwrite the real pattern text.
		/// </summary>
		private bool _cardsInvalid;

		/// <summary>Name of the adventure being edited.</summary>
		public string AdventureName { get; set; } = string.Empty;

		public PatternEditorPanel()
		{
			InitializeComponent();
		}

		/// <summary>Initialises the panel with a list of patterns and an id allocator callback.</summary>
		public void Initialise(List<CommandPattern> patterns, Func<int> idAllocator)
		{
			_patterns = patterns;
			_allocateId = idAllocator;
			RefreshPatternList();
		}

		// ===== Master list =====

		private void RefreshPatternList()
		{
			// List<T> raises no change notifications, so ItemsSource is cleared and set again to
			// force the list to rebind after adds, removes and swaps.
			PatternList.ItemsSource = null;
			PatternList.ItemsSource = _patterns;
			TxtEmptyState.Visibility = _patterns.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
		}

		private void PatternList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Guard against calls during InitializeComponent (child controls not yet set)
			if (TxtLabel == null || TxtPriority == null || TxtPatternCode == null ||
				TxtInlineScript == null || TxtTrigger == null || TxtPreview == null ||
				RadScriptTrigger == null)
				return;

			// No selection, or an item that is not a CommandPattern, gives null, which clears and
			// disables the editor.
			_current = PatternList.SelectedItem as CommandPattern;
			LoadCurrentPattern();
		}

		private void LoadCurrentPattern()
		{
			_loading = true;
			// The finally clears _loading even on the early return for null. That return also
			// skips the visibility and preview updates below, which is why the preview is cleared
			// here.
			try
			{
				if (_current == null)
				{
					TxtLabel.Text = string.Empty;
					TxtPriority.Text = "0";
					TxtPatternCode.Text = string.Empty;
					TxtInlineScript.Text = string.Empty;
					TxtTrigger.Text = string.Empty;
					ClearTokenCards();
					TxtPreview.Text = string.Empty;
					EditorPanel.IsEnabled = false;
					return;
				}

				EditorPanel.IsEnabled = true;
				TxtLabel.Text = _current.Label;
				TxtPriority.Text = _current.Priority.ToString();

				// Determine script mode
				TxtInlineScript.Text = string.Empty;
				TxtTrigger.Text = string.Empty;
				// InlineScript wins over EventName. If both are set, the inline radio is chosen
				// and the trigger box stays empty. Because _loading is set, ScriptMode_Changed
				// does not clear the other field.
				if (!string.IsNullOrWhiteSpace(_current.InlineScript))
				{
					RadScriptInline.IsChecked = true;
					TxtInlineScript.Text = _current.InlineScript;
				}
				else if (!string.IsNullOrWhiteSpace(_current.EventName))
				{
					RadScriptTrigger.IsChecked = true;
					TxtTrigger.Text = _current.EventName;
				}
				else
				{
					RadScriptNone.IsChecked = true;
				}

				// Load code view
				TxtPatternCode.Text = _current.Pattern;

				// Parse into cards
				ParsePatternToCards(_current.Pattern);
			}
			finally
			{
				_loading = false;
			}

			// Runs after _loading is cleared; this call also re-runs inline script validation for
			// the loaded pattern.
			UpdateScriptPanelVisibility();
			UpdatePreview();
		}

		// ===== List buttons =====

		private void AddPattern_Click(object sender, RoutedEventArgs e)
		{
			// A new pattern starts as a single verb token. Selecting it below raises
			// SelectionChanged, which loads it into the editor.
			var newPattern = new CommandPattern
			{
				Id = _allocateId(),
				Label = string.Empty,
				Pattern = "VERB=[action]",
				IsEnabled = true
			};
			_patterns.Add(newPattern);
			RefreshPatternList();
			PatternList.SelectedItem = newPattern;
		}

		private void RemovePattern_Click(object sender, RoutedEventArgs e)
		{
			if (_current == null)
				return;

			// Setting _current to null and reloading leaves the editor blank and disabled after
			// the removal.
			_patterns.Remove(_current);
			_current = null;
			RefreshPatternList();
			LoadCurrentPattern();
		}

		private void MovePatternUp_Click(object sender, RoutedEventArgs e)
		{
			if (_current == null)
				return;

			int idx = _patterns.IndexOf(_current);
			// Index 0 is already at the top, and -1 means the pattern is no longer in the list;
			// both stop here.
			if (idx <= 0)
				return;

			// Swap
			var temp = _patterns[idx - 1];
			_patterns[idx - 1] = _patterns[idx];
			_patterns[idx] = temp;

			// Kept in a local because rebinding the list can reset the selection and, through
			// SelectionChanged, _current.
			var moved = _current;
			RefreshPatternList();
			PatternList.SelectedItem = moved;
		}

		private void MovePatternDown_Click(object sender, RoutedEventArgs e)
		{
			if (_current == null)
				return;

			int idx = _patterns.IndexOf(_current);
			// Stops for the last item (for example index 4 of 5) and for -1.
			if (idx < 0 || idx >= _patterns.Count - 1)
				return;

			// Swap
			var temp = _patterns[idx + 1];
			_patterns[idx + 1] = _patterns[idx];
			_patterns[idx] = temp;

			var moved = _current;
			RefreshPatternList();
			PatternList.SelectedItem = moved;
		}

		// ===== Detail editors =====

		private void TxtLabel_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (_loading || _current == null)
				return;
			// The trimmed label is stored while the box keeps the untrimmed text being typed.
			_current.Label = TxtLabel.Text.Trim();
			RefreshPatternListPreserveSelection();
		}

		private void TxtPriority_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (_loading || _current == null)
				return;
			// Text that does not parse, such as "12a" or an empty box, leaves the previous
			// priority in place; "-5" is accepted.
			if (int.TryParse(TxtPriority.Text, out int priority))
				_current.Priority = priority;
		}

		private void TxtInlineScript_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (_loading || _current == null)
				return;
			// Stored untrimmed, unlike the label and the trigger name.
			_current.InlineScript = TxtInlineScript.Text;
			ValidateInlineScript();
		}

		/// <summary>
		/// Runs script validation on the inline script and shows any errors below the text box.
		/// </summary>
		private void ValidateInlineScript()
		{
			if (TxtInlineScriptStatus == null)
				return;

			string script = TxtInlineScript.Text;
			// Status is hidden for a blank script or when inline mode is not chosen, so stale
			// errors never show in the other modes.
			if (string.IsNullOrWhiteSpace(script) || RadScriptInline.IsChecked != true)
			{
				TxtInlineScriptStatus.Visibility = System.Windows.Visibility.Collapsed;
				return;
			}

			try
			{
				// Only Error-severity issues are shown, one DisplayText per line; issues of other
				// severities are ignored.
				var errors = new ScriptValidator().Validate(script).Issues
					.Where(i => i.Severity == ValidationSeverity.Error)
					.Select(i => i.DisplayText)
					.ToList();

				if (errors.Count == 0)
				{
					TxtInlineScriptStatus.Visibility = System.Windows.Visibility.Collapsed;
					return;
				}

				TxtInlineScriptStatus.Text = string.Join("\n", errors);
				TxtInlineScriptStatus.Foreground = FindResource("BrushAccentDanger") as System.Windows.Media.Brush;
				TxtInlineScriptStatus.Visibility = System.Windows.Visibility.Visible;
			}
			catch (Exception ex)
			{
				// Any exception from the validator is shown as a status message instead of
				// escaping the TextChanged handler.
				TxtInlineScriptStatus.Text = "Validation error: " + ex.Message;
				TxtInlineScriptStatus.Foreground = FindResource("BrushAccentDanger") as System.Windows.Media.Brush;
				TxtInlineScriptStatus.Visibility = System.Windows.Visibility.Visible;
			}
		}

		private void TxtTrigger_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (_loading || _current == null)
				return;
			_current.EventName = TxtTrigger.Text.Trim();
		}

		// ===== Visual / Code editor mode toggle =====

		private void EditorMode_Changed(object sender, RoutedEventArgs e)
		{
			// These controls are still null when a radio button's Checked event fires during
			// InitializeComponent.
			if (VisualPanel == null || TxtPatternCode == null)
				return;

			// Don't process mode changes during initialization (would wipe card data)
			if (_loading)
				return;

			// IsChecked is a nullable bool; only true counts as visual mode.
			bool isVisual = RadVisual.IsChecked == true;

			// A repeated event for the mode already active only reapplies the visibility below.
			if (isVisual && !_visualMode)
			{
				// Switching to visual: parse pattern into cards
				_visualMode = true;
				SyncCodeToVisual();
			}
			else if (!isVisual && _visualMode)
			{
				// Switching to code: cards stay in sync, no-op.
				// Code text is already updated in visual mode via CommitCardsToPattern.
				_visualMode = false;
			}

			VisualPanel.Visibility = isVisual ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
			TxtPatternCode.Visibility = isVisual ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
		}

		private void SyncCodeToVisual()
		{
			// On a switch to visual, the code box is the source: its trimmed text replaces the
			// model's pattern before the cards are rebuilt.
			string code = TxtPatternCode.Text.Trim();
			if (_current != null)
				_current.Pattern = code;
			ParsePatternToCards(code);
			UpdatePreview();
		}

		private void TxtPatternCode_LostFocus(object sender, RoutedEventArgs e)
		{
			if (_loading || _current == null)
				return;
			string code = TxtPatternCode.Text.Trim();
			_current.Pattern = code;

			// In visual mode the cards are not rebuilt here; they are rebuilt from the code text
			// when switching back to visual.
			if (!_visualMode)
			{
				ParsePatternToCards(code);
				UpdatePreview();
			}
		}

		// ===== Visual token cards =====

		private void ParsePatternToCards(string pattern)
		{
			// On a syntax error the card list stays empty and adding cards is blocked, so the
			// pattern text is not replaced.
			_tokenCards.Clear();
			_selectedCardIndex = -1;
			_cardsInvalid = false;
			if (!string.IsNullOrWhiteSpace(pattern))
			{
				try
				{
					// Each compiled token becomes one card, in the same order as the tokens.
					var compiled = PatternCompiler.Compile(pattern);
					foreach (var token in compiled.Tokens)
						_tokenCards.Add(TokenCardVm.FromToken(token));
				}
				catch (PatternSyntaxException)
				{
					_cardsInvalid = true;
					// Invalid pattern — show empty visual; code view shows the real error
				}
			}
			// Runs on failure too, so the controls of the previous pattern's cards are removed.
			RebuildTokenCardUI();
		}

		private void RebuildTokenCardUI()
		{
			// Every card control is recreated on each call, so highlighting, indexes and event
			// handlers are all rebuilt together.
			TokenCardsPanel.Children.Clear();
			for (int i = 0; i < _tokenCards.Count; i++)
			{
				var card = _tokenCards[i];
				// A for loop shares a single variable i across iterations, so each closure needs
				// its own copy to hold this card's index.
				var idx = i; // capture for closures
				var cardControl = new PatternTokenCard();
				cardControl.Load(card);
				cardControl.Tag = idx;
				if (i == _selectedCardIndex)
				{
					// Highlight selected card
					cardControl.RootBorder.BorderBrush = (System.Windows.Media.Brush)FindResource("BrushAccent");
				}
				// Any edit to a card regenerates the whole pattern text from all of the cards.
				cardControl.Changed += () =>
				{
					CommitCardsToPattern();
					UpdatePreview();
				};
				cardControl.DeleteRequested += () =>
				{
					// The captured index stays valid because every removal rebuilds the controls.
					// Example: with 3 cards and card 2 selected, deleting card 2 leaves 2 cards
					// and moves the selection to index 1.
					_tokenCards.RemoveAt(idx);
					if (_selectedCardIndex >= _tokenCards.Count) _selectedCardIndex = _tokenCards.Count - 1;
					RebuildTokenCardUI();
					CommitCardsToPattern();
					UpdatePreview();
				};
				cardControl.MouseLeftButtonDown += (s, _) =>
				{
					_selectedCardIndex = idx;
					RebuildTokenCardUI();
				};
				TokenCardsPanel.Children.Add(cardControl);
			}
		}

		private void ClearTokenCards()
		{
			// Unlike ParsePatternToCards, this leaves _cardsInvalid as it was.
			_tokenCards.Clear();
			_selectedCardIndex = -1;
			TokenCardsPanel.Children.Clear();
		}

		private void CommitCardsToPattern()
		{
			if (_current == null)
				return;
			// Cards whose text is empty are dropped and the rest are joined with single spaces;
			// parts "a", "" and "b" give "a b".
			var parts = _tokenCards.Select(c => c.ToPatternText()).Where(s => !string.IsNullOrEmpty(s));
			string pattern = string.Join(" ", parts);
			_current.Pattern = pattern;
			// The code view mirrors the cards. The code box only reacts to LostFocus, so this
			// assignment does not trigger a reparse.
			TxtPatternCode.Text = pattern;
		}

		// ===== Preview =====

		private void UpdatePreview()
		{
			if (_current == null)
			{
				TxtPreview.Text = string.Empty;
				return;
			}
			// The preview shows the raw stored pattern text.
			TxtPreview.Text = _current.Pattern;
		}

		private void BtnAddToken_Click(object sender, RoutedEventArgs e)
		{
			// A left click opens the button's context menu; its items are handled by
			// AddToken_MenuClick.
			BtnAddToken.ContextMenu.IsOpen = true;
		}

		private void AddToken_MenuClick(object sender, RoutedEventArgs e)
		{
			// Refused while the pattern failed to parse, because committing the cards would
			// replace the unparsed text.
			if (!(sender is System.Windows.Controls.MenuItem menuItem) || _cardsInvalid)
				return;
			// A missing Tag or an unrecognised one falls through to a Verb card.
			string type = menuItem.Tag?.ToString() ?? "Verb";
			TokenCardVm card;
			switch (type)
			{
				case "Optional": card = new TokenCardVm { Kind = CardKind.Optional }; break;
				case "Item": card = new TokenCardVm { Kind = CardKind.Entity, EntityType = "ITEM", EntityRole = "NOUN" }; break;
				case "NPC": card = new TokenCardVm { Kind = CardKind.Entity, EntityType = "NPC", EntityRole = "TARGET" }; break;
				case "Direction": card = new TokenCardVm { Kind = CardKind.Entity, EntityType = "DIRECTION", EntityRole = "DIRECTION" }; break;
				case "Literal": card = new TokenCardVm { Kind = CardKind.Literal }; break;
				default: card = new TokenCardVm { Kind = CardKind.Verb }; break;
			}
			// Entity cards have no Words — they match any entity name at runtime.
			if (card.Kind != CardKind.Entity)
				card.Words.Add(card.Kind == CardKind.Optional ? "the" : (card.Kind == CardKind.Literal ? "word" : "verb"));
			_tokenCards.Add(card);
			// The new card becomes the selected one, so the move buttons act on it straight away.
			_selectedCardIndex = _tokenCards.Count - 1;
			RebuildTokenCardUI();
			CommitCardsToPattern();
			UpdatePreview();
		}

		private void MoveTokenUp_Click(object sender, RoutedEventArgs e)
		{
			// Both -1 (no selection) and 0 (already first) stop here.
			if (_selectedCardIndex <= 0)
				return;
			var temp = _tokenCards[_selectedCardIndex - 1];
			_tokenCards[_selectedCardIndex - 1] = _tokenCards[_selectedCardIndex];
			_tokenCards[_selectedCardIndex] = temp;
			_selectedCardIndex--;
			RebuildTokenCardUI();
			CommitCardsToPattern();
			UpdatePreview();
		}

		private void MoveTokenDown_Click(object sender, RoutedEventArgs e)
		{
			// Also stops when the selected card is the last one.
			if (_selectedCardIndex < 0 || _selectedCardIndex >= _tokenCards.Count - 1)
				return;
			var temp = _tokenCards[_selectedCardIndex + 1];
			_tokenCards[_selectedCardIndex + 1] = _tokenCards[_selectedCardIndex];
			_tokenCards[_selectedCardIndex] = temp;
			_selectedCardIndex++;
			RebuildTokenCardUI();
			CommitCardsToPattern();
			UpdatePreview();
		}

		// ===== Script mode toggle =====

		private void ScriptMode_Changed(object sender, RoutedEventArgs e)
		{
			// Radio changes made while loading are ignored, so loading does not clear the model's
			// script fields.
			if (_loading)
				return;

			// The panels are updated even when no pattern is selected.
			UpdateScriptPanelVisibility();

			if (_current == null)
				return;

			// Clear mutually exclusive fields
			if (RadScriptNone.IsChecked == true)
			{
				_current.InlineScript = string.Empty;
				_current.EventName = string.Empty;
			}
			else if (RadScriptInline.IsChecked == true)
			{
				_current.EventName = string.Empty;
			}
			else if (RadScriptTrigger.IsChecked == true)
			{
				_current.InlineScript = string.Empty;
			}
		}

		private void UpdateScriptPanelVisibility()
		{
			// Guard: controls may be null while InitializeComponent is still assigning them
			if (TxtInlineScript == null)
				return;

			bool isInline = RadScriptInline.IsChecked == true;
			bool isTrigger = RadScriptTrigger.IsChecked == true;

			TxtInlineScript.Visibility = isInline ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
			BtnOpenScriptEditor.Visibility = isInline ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
			TriggerRow.Visibility = isTrigger ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
			// Validation is re-run because the status display depends on whether inline mode is
			// chosen.
			ValidateInlineScript();
		}

		// ===== Script editor =====

		private void BtnOpenScriptEditor_Click(object sender, RoutedEventArgs e)
		{
			if (_current == null)
				return;

			// Use the ScriptEditorWindow directly
			var scripts = new System.Collections.Generic.Dictionary<string, string>
			{
				["InlineScript"] = _current.InlineScript
			};

			var editorWindow = new ScriptEditorWindow(
			string.IsNullOrEmpty(_current.Label) ? "Command" : _current.Label,
			"Pattern",
			scripts);
			// Owning the dialog ties it to the window that hosts this panel while ShowDialog
			// blocks.
			editorWindow.Owner = System.Windows.Window.GetWindow(this);
			if (editorWindow.ShowDialog() == true)
			{
				scripts = editorWindow.GetScripts();
				string result;
				// A missing key leaves result null, which is stored as an empty string.
				scripts.TryGetValue("InlineScript", out result);
				_current.InlineScript = result ?? string.Empty;

				// Keeps TxtInlineScript_TextChanged from writing the value straight back into the
				// model.
				_loading = true;
				TxtInlineScript.Text = _current.InlineScript;
				_loading = false;
			}
		}

		// ===== Test area =====

		private void TxtTestInput_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				// Enter runs the test, and marking the event handled stops further processing of
				// the key.
				TestPattern_Click(sender, e);
				e.Handled = true;
			}
		}

		private void TestPattern_Click(object sender, RoutedEventArgs e)
		{
			// Uses the model's pattern when one is selected; the code box text is used only when
			// nothing is selected.
			string pattern = _current?.Pattern ?? TxtPatternCode.Text.Trim();
			if (string.IsNullOrWhiteSpace(pattern))
			{
				TxtTestResult.Text = "No command to test.";
				TxtTestResult.Foreground = (System.Windows.Media.Brush)FindResource("BrushTextMuted");
				return;
			}

			string input = TxtTestInput.Text.Trim();
			if (string.IsNullOrEmpty(input))
			{
				// Empty input only focuses the box and leaves the previous result shown.
				TxtTestInput.Focus();
				return;
			}

			try
			{
				var compiled = PatternCompiler.Compile(pattern);
				// Each test uses a new, empty MatchContext.
				var result = PatternMatcher.Match(input, compiled, new MatchContext());

				if (result.IsMatch)
				{
					// Each captured role goes on its own line; roles {NOUN: lamp} give "✔ Matched"
					// followed by the line NOUN = "lamp".
					string rolesInfo = result.Roles.Count > 0
						? "\n" + string.Join("\n", result.Roles.Select(kvp => $"  {kvp.Key} = \"{kvp.Value}\""))
						: "\n  (no named roles captured)";
					TxtTestResult.Text = "✔ Matched" + rolesInfo;
					TxtTestResult.Foreground = (System.Windows.Media.Brush)FindResource("BrushAccentSuccess");
				}
				else
				{
					TxtTestResult.Text = "✗ No match";
					TxtTestResult.Foreground = (System.Windows.Media.Brush)FindResource("BrushAccentDanger");
				}
			}
			catch (PatternSyntaxException ex)
			{
				TxtTestResult.Text = "Syntax error: " + ex.Message;
				TxtTestResult.Foreground = (System.Windows.Media.Brush)FindResource("BrushAccentWarning");
			}
		}

		/// <summary>Refreshes the list display but preserves the current selection.</summary>
		private void RefreshPatternListPreserveSelection()
		{
			// Items.Refresh redraws the labels and keeps the selection, so the editor is not
			// reloaded, and the label box keeps its text, caret and focus while typing.
			PatternList.Items.Refresh();
		}
	}
}
