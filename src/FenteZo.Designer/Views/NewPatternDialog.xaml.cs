/*
 * Collects a pattern's type, owner, action name and phrasing, checks the phrasing by compiling it,
 * and on Create builds a new active entry that the caller reads from CreatedEntry once the dialog
 * closes with a true result. Every handler shares the validated flag: changing the type or either
 * text box clears it, only a successful Validate sets it, and Create stays disabled until it is
 * set and every input is filled.
 */
using System.Linq;
using System.Windows;
using FenteZo.Core.Models;
using FenteZo.Core.Parsing;

namespace FenteZo.Designer.Views
{
	public partial class NewPatternDialog : Window
	{
		/// <summary>
		/// Stays null when the dialog is cancelled or closed without Create.
		/// </summary>
		public PatternEditorEntry? CreatedEntry { get; private set; }
		private readonly Adventure _adventure;
		/// <summary>
		/// Set only by a phrasing that compiles; cleared by any change to type, action or phrasing,
		/// so edited text must be validated again.
		/// </summary>
		private bool _validated;

		public NewPatternDialog(Adventure adventure)
		{
			_adventure = adventure;
			InitializeComponent();

			TypeCombo.Items.Add(PatternType.Global);
			TypeCombo.Items.Add(PatternType.Location);
			TypeCombo.Items.Add(PatternType.Item);
			TypeCombo.Items.Add(PatternType.NPC);
			TypeCombo.SelectedIndex = 0;
			// The handler is attached after the first selection is made, so that selection does
			// not run it; the direct call below fills the owner list instead, and its null event
			// argument is never read.
			TypeCombo.SelectionChanged += TypeCombo_SelectionChanged;

			ActionBox.TextChanged += Input_Changed;
			PatternBox.TextChanged += Input_Changed;
			ValidateBtn.Click += ValidateBtn_Click;
			CreateBtn.Click += CreateBtn_Click;
			CancelBtn.Click += (_, _) => DialogResult = false;

			TypeCombo_SelectionChanged(this, null!);
		}

		private void TypeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			// Returns early if the owner list control does not exist yet.
			if (OwnerCombo == null) return;
			OwnerCombo.Items.Clear();
			_validated = false;
			UpdateCreateEnabled();

			if (TypeCombo.SelectedItem is not PatternType type) return;

			switch (type)
			{
				case PatternType.Global:
					// Global patterns have a single fixed owner with id 0, and the list is
					// disabled because there is nothing to choose.
					OwnerCombo.Items.Add(new OwnerItem("(adventure)", 0));
					OwnerCombo.IsEnabled = false;
					break;
				case PatternType.Location:
					foreach (var loc in _adventure.Locations.OrderBy(l => l.Name))
						OwnerCombo.Items.Add(new OwnerItem(loc.Name, loc.Id));
					OwnerCombo.IsEnabled = true;
					break;
				case PatternType.Item:
					foreach (var item in _adventure.Items.OrderBy(i => i.Name))
						OwnerCombo.Items.Add(new OwnerItem(item.Name, item.Id));
					OwnerCombo.IsEnabled = true;
					break;
				case PatternType.NPC:
					foreach (var npc in _adventure.NPCs.OrderBy(n => n.Name))
						OwnerCombo.Items.Add(new OwnerItem(npc.Name, npc.Id));
					OwnerCombo.IsEnabled = true;
					break;
			}

			// An adventure with no locations, items or NPCs of the chosen kind gets an empty list
			// and no selection, which keeps Create disabled.
			OwnerCombo.SelectedIndex = OwnerCombo.Items.Count > 0 ? 0 : -1;
			// Shows each OwnerItem by its Name property.
			OwnerCombo.DisplayMemberPath = "Name";
		}

		private void Input_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			_validated = false;
			UpdateCreateEnabled();
		}

		private void ValidateBtn_Click(object sender, RoutedEventArgs e)
		{
			ValidateResult.Visibility = Visibility.Visible;
			var action = ActionBox.Text.Trim();
			var pattern = PatternBox.Text.Trim();

			if (string.IsNullOrEmpty(action))
			{
				ValidateResult.Text = "✗ Action name is required.";
				ValidateResult.Foreground = FindResource("BrushAccentDanger") as System.Windows.Media.Brush;
				_validated = false;
				UpdateCreateEnabled();
				return;
			}
			if (string.IsNullOrEmpty(pattern))
			{
				ValidateResult.Text = "✗ Phrasing is required.";
				ValidateResult.Foreground = FindResource("BrushAccentDanger") as System.Windows.Media.Brush;
				_validated = false;
				UpdateCreateEnabled();
				return;
			}

			try
			{
				// The phrasing is compiled as the engine compiles it (the file parser would only
				// log a bad one), and any exception it throws is shown and keeps Create disabled.
				PatternCompiler.Compile(pattern);
				ValidateResult.Text = "✓ Phrasing is valid";
				ValidateResult.Foreground = FindResource("BrushAccentSuccess") as System.Windows.Media.Brush;
				_validated = true;
			}
			catch (System.Exception ex)
			{
				ValidateResult.Text = $"✗ {ex.Message}";
				ValidateResult.Foreground = FindResource("BrushAccentDanger") as System.Windows.Media.Brush;
				_validated = false;
			}
			UpdateCreateEnabled();
		}

		private void UpdateCreateEnabled()
		{
			if (CreateBtn == null) return;
			// Whitespace-only text counts as empty, matching the trimmed checks in Validate; the
			// null-conditional reads tolerate calls made before the controls exist.
			CreateBtn.IsEnabled = _validated
				&& !string.IsNullOrWhiteSpace(ActionBox?.Text)
				&& !string.IsNullOrWhiteSpace(PatternBox?.Text)
				&& OwnerCombo?.SelectedItem != null;
		}

		private void CreateBtn_Click(object sender, RoutedEventArgs e)
		{
			// Rechecks the flag, since the button's enabled state is only updated by these
			// handlers.
			if (!_validated) return;
			var type = (PatternType)TypeCombo.SelectedItem;
			var owner = (OwnerItem)OwnerCombo.SelectedItem;
			var action = ActionBox.Text.Trim();
			var pattern = PatternBox.Text.Trim();

			CreatedEntry = new PatternEditorEntry
			{
				Type = type,
				IsDefault = false,
				Owner = owner.Name,
				OwnerId = owner.Id,
				Action = action,
				Pattern = pattern,
				Status = PatternStatus.Active,
				// The same "succeed" outcome loaded commands carry, so the new command's script
				// can be edited and is saved.
				Outcomes = { new PatternOutcome { Name = "succeed" } }
			};
			DialogResult = true;
		}

		/// <summary>
		/// Pairs an owner's display name with its id; the id becomes the entry's OwnerId.
		/// </summary>
		private record OwnerItem(string Name, int Id);
	}
}
