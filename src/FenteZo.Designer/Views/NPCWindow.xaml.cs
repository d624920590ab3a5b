using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenteZo.Core.Models;
using FenteZo.Designer.Controls;
using FenteZo.Designer.ViewModels;

namespace FenteZo.Designer.Views;

/// <summary>
/// Dialog for editing an NPC.
/// </summary>
public partial class NPCWindow : Window
{
  private readonly ObservableCollection<TopicViewModel> _topics = [];
  private readonly NPC _npc;
  private readonly Adventure? _adventure;
  private readonly int _currentLocationId;

  // Variables/events are edited in place by their nested editors; we snapshot them on open so
  // Cancel (below) can roll those in-place edits back.
  private readonly List<Variable> _origVariables;
  private readonly Dictionary<string, string> _origEvents;
  private bool _closeHandled;

  /// <summary>
  /// Initializes a new instance of the <see cref="NPCWindow"/> class.
  /// </summary>
  /// <param name="npc">The NPC to edit.</param>
  /// <param name="adventure">The adventure (used to show carried item names and edit items).</param>
  /// <param name="currentLocationId">The location currently open in the editor (powers the location-picker buttons); 0 when there is none.</param>
  public NPCWindow(NPC npc, Adventure? adventure = null, int currentLocationId = 0)
  {
    this.InitializeComponent();
    _npc = npc;
    FieldNeedBehavior.Apply(this.TxtName, "NPC", "Name");
    FieldNeedBehavior.Apply(this.TxtShortDesc, "NPC", "ShortDescription");
    FieldNeedBehavior.Apply(this.TxtLongDesc, "NPC", "Description");
    FieldNeedBehavior.AddLegend(this);
    _adventure = adventure;
    _currentLocationId = currentLocationId;

    // Snapshot the rollback-able collections (variables are cloned; events remember their values).
    _origVariables = npc.Variables.Select(CloneVariable).ToList();
    // The values are strings, so copying the dictionary is enough to keep the snapshot independent
    // of later edits.
    _origEvents = new Dictionary<string, string>(npc.Events);

    foreach (var topic in npc.Topics)
    {
      _topics.Add(new TopicViewModel(topic));
    }

    this.TopicsListView.ItemsSource = _topics;
    this.AddTopicButton.Click += this.OnAddTopic_Click;
    this.EditTopicButton.Click += this.OnEditTopic_Click;
    this.DeleteTopicButton.Click += this.OnDeleteTopic_Click;
    this.TopicsListView.MouseDoubleClick += this.OnTopicDoubleClick;

    this.PopulateFields();
  }

  /// <summary>
  /// Creates an independent copy of a generic <see cref="Variable"/> for the rollback snapshot.
  /// </summary>
  private static Variable CloneVariable(Variable v)
  {
    // This is a field-by-field copy, so grid edits to the original Variable objects do not change
    // the snapshot.
    return new Variable { Name = v.Name, Type = v.Type, Value = v.Value };
  }

  /// <summary>
  /// Populates the form fields from the NPC's current data.
  /// </summary>
  private void PopulateFields()
  {
    this.TxtId.Text = _npc.Id.ToString();
    this.TxtName.Text = _npc.Name;
    // Whitespace-only display names show as empty, which lets the focus handler fill in the name.
    this.TxtDisplayName.Text = string.IsNullOrWhiteSpace(_npc.DisplayName) ? string.Empty : _npc.DisplayName;
    this.TxtAliases.Text = string.Join(", ", _npc.Aliases);
    this.TxtShortDesc.Text = _npc.ShortDescription;
    this.TxtLongDesc.Text = _npc.Description;
    this.TxtVoiceProfile.Text = _npc.VoiceProfile ?? string.Empty;
    this.ChkEnabled.IsChecked = _npc.IsEnabled;

    this.ChkNpcVisible.IsChecked = _npc.IsVisible;
    this.ChkStatic.IsChecked = _npc.IsStatic;
    this.ChkVisible.IsChecked = _npc.ItemsVisible;

    this.RbStationary.IsChecked = _npc.MovementMode == NpcMovementMode.Stationary;
    this.RbRandomList.IsChecked = _npc.MovementMode == NpcMovementMode.RandomFromList;
    this.RbWander.IsChecked = _npc.MovementMode == NpcMovementMode.Wander;
    this.RbWeightedRandom.IsChecked = _npc.MovementMode == NpcMovementMode.WeightedRandom;
    this.RbPatrolRoute.IsChecked = _npc.MovementMode == NpcMovementMode.PatrolRoute;
    this.RbScripted.IsChecked = _npc.MovementMode == NpcMovementMode.Scripted;

    this.TxtLocationIds.Text = string.Join(", ", _npc.MovementLocationIds);
    this.TxtLocationWeights.Text = string.Join(", ", _npc.LocationWeights.Select(kvp => $"{kvp.Key}:{kvp.Value}"));
    this.TxtPatrolRoute.Text = string.Join(", ", _npc.PatrolRoute);
    this.TxtLeaveMessage.Text = _npc.LeaveMessage;
    this.TxtEnterMessage.Text = _npc.EnterMessage;

    // This explicit call also covers an NPC whose mode matches no radio, because then no Checked
    // event fires.
    this.UpdateMovementPanels();

    // The grid is bound to the NPC's own list, so edits land in place. That is why the constructor
    // takes a snapshot.
    this.VariablesGrid.ItemsSource = _npc.Variables;
    this.RefreshCarriedItems();
  }

  /// <summary>
  /// Resolves the carried item ids to item names for the read-only carried items list.
  /// </summary>
  private void RefreshCarriedItems()
  {
    // Without an adventure, ids cannot be resolved to names, so the list stays empty.
    if (_adventure == null)
    {
      this.CarriedItemsList.ItemsSource = null;
      return;
    }

    // Ids with no matching item are left out, so every listed row is a real Item.
    List<Item> items = _npc.CarriedItemIds.Select(id => _adventure.GetItem(id)).Where(i => i != null).Cast<Item>().ToList();
    this.CarriedItemsList.ItemsSource = items;
  }

  /// <summary>
  /// Handles the movement-mode radio button checked event: shows exactly the panel that matches
  /// the selected mode (Random List needs its location-id list, Weighted Random needs its weights).
  /// </summary>
  private void MovementMode_Checked(object sender, RoutedEventArgs e)
  {
    this.UpdateMovementPanels();
  }

  /// <summary>
  /// Updates the visibility of the three panels that belong to specific movement modes.
  /// </summary>
  private void UpdateMovementPanels()
  {
    // Null-guarded: the radio buttons' Checked handlers can fire while the window is still
    // being constructed (InitializeComponent), i.e. before these controls are wired up.
    if (this.GbAllowedLocations == null || this.GbLocationWeights == null || this.GbPatrolRoute == null || this.RbRandomList == null || this.RbWeightedRandom == null || this.RbPatrolRoute == null)
    {
      return;
    }

    // Stationary, Wander and Scripted show none of the three panels.
    this.GbAllowedLocations.Visibility = this.RbRandomList.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    this.GbLocationWeights.Visibility = this.RbWeightedRandom.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    this.GbPatrolRoute.Visibility = this.RbPatrolRoute.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
  }

  /// <summary>
  /// Handles the "add current location" button of the allowed-locations panel: appends the id of
  /// the location open in this editor to the comma-separated list (without duplicates).
  /// </summary>
  private void AddCurrentLocation_Click(object sender, RoutedEventArgs e)
  {
    // 0 means no location is open. Non-positive ids are ignored.
    if (_currentLocationId <= 0)
    {
      return;
    }

    string id = _currentLocationId.ToString();
    string existing = this.TxtLocationIds.Text.Trim();
    // Entries are trimmed, so the duplicate check compares "7" with " 7" as equal text.
    List<string> parts = string.IsNullOrEmpty(existing) ? new List<string>() : existing.Split(',').Select(s => s.Trim()).ToList();
    if (!parts.Contains(id))
    {
      parts.Add(id);
    }
    this.TxtLocationIds.Text = string.Join(", ", parts);
  }

  /// <summary>
  /// Handles the "Clear" button of the allowed-locations panel: empties the id list.
  /// </summary>
  private void ClearLocations_Click(object sender, RoutedEventArgs e)
  {
    this.TxtLocationIds.Text = string.Empty;
  }

  /// <summary>
  /// Handles the "Add current location" button of the patrol-route panel.
  /// </summary>
  private void AddCurrentPatrolLocation_Click(object sender, RoutedEventArgs e)
  {
    if (_currentLocationId <= 0)
    {
      return;
    }

    // Route stops are an ORDERED sequence, so appending is always right (revisits included).
    string id = _currentLocationId.ToString();
    string existing = this.TxtPatrolRoute.Text.Trim();
    List<string> parts = string.IsNullOrEmpty(existing) ? new List<string>() : existing.Split(',').Select(s => s.Trim()).ToList();
    // No duplicate check here, so a stop can be visited more than once.
    parts.Add(id);
    this.TxtPatrolRoute.Text = string.Join(", ", parts);
  }

  /// <summary>
  /// Handles the "Clear" button of the patrol-route panel.
  /// </summary>
  private void ClearPatrolRoute_Click(object sender, RoutedEventArgs e)
  {
    this.TxtPatrolRoute.Text = string.Empty;
  }

  /// <summary>
  /// Opens the carried item that was double-clicked (only items that exist in the adventure
  /// are rendered as rows, so the selection is always editable).
  /// </summary>
  private void CarriedItems_DoubleClick(object sender, MouseButtonEventArgs e)
  {
    if (this.CarriedItemsList.SelectedItem is not Item item)
    {
      return;
    }

    // Only reachable with an adventure, because the list stays empty without one.
    ItemWindow window = new ItemWindow(item, _adventure) { Owner = this };
    bool? dialogResult = window.ShowDialog();
    if (dialogResult == true)
    {
      this.RefreshCarriedItems();
      (System.Windows.Application.Current.MainWindow?.DataContext as ViewModels.MainViewModel)?.MarkDirty();
    }
  }

  /// <summary>
  /// Handles the scripts button click event: edits the NPC's event scripts live (in place).
  /// </summary>
  private void ScriptsButton_Click(object sender, RoutedEventArgs e)
  {
    // Falls back to the id when the name box is empty, e.g. "NPC #12".
    ScriptEditorWindow window = new ScriptEditorWindow(
      this.TxtName.Text.Length > 0 ? this.TxtName.Text : $"NPC #{_npc.Id}",
      "NPC",
      _npc.Events)
    {
      Owner = this
    };

    if (window.ShowDialog() == true)
    {
      // Clearing first removes scripts that the editor no longer returns. Refilling keeps the same
      // dictionary instance.
      _npc.Events.Clear();
      foreach (KeyValuePair<string, string> kvp in window.GetScripts())
      {
        _npc.Events[kvp.Key] = kvp.Value;
      }
    }
  }

  /// <summary>
  /// Handles the add topic button click event: opens the topic editor and adds the new topic on OK.
  /// </summary>
  private void OnAddTopic_Click(object sender, RoutedEventArgs e)
  {
    TopicViewModel topicViewModel = new TopicViewModel();
    TopicEditorDialog dialog = new TopicEditorDialog(topicViewModel, _adventure) { Owner = this };
    if (dialog.ShowDialog() == true)
    {
      _topics.Add(topicViewModel);
    }
  }

  /// <summary>
  /// Handles the edit topic button click event: opens the topic editor for the selected topic.
  /// </summary>
  private void OnEditTopic_Click(object sender, RoutedEventArgs e)
  {
    this.EditSelectedTopic();
  }

  /// <summary>
  /// Handles the topic double click event: opens the topic editor for the clicked topic.
  /// </summary>
  private void OnTopicDoubleClick(object sender, MouseButtonEventArgs e)
  {
    this.EditSelectedTopic();
  }

  /// <summary>
  /// Opens the topic editor for the selected topic.
  /// </summary>
  private void EditSelectedTopic()
  {
    if (this.TopicsListView.SelectedItem is not TopicViewModel topicViewModel)
    {
      return;
    }

    TopicEditorDialog dialog = new TopicEditorDialog(topicViewModel, _adventure) { Owner = this };
    // The result is ignored. The dialog edits the view model in place, and OK copies it back.
    dialog.ShowDialog();
  }

  /// <summary>
  /// Handles the delete topic button click event: removes the selected topic after confirmation.
  /// </summary>
  private void OnDeleteTopic_Click(object sender, RoutedEventArgs e)
  {
    if (this.TopicsListView.SelectedItem is not TopicViewModel topicViewModel)
    {
      return;
    }

    if (MessageBox.Show("Delete topic \"" + topicViewModel.Keyword + "\"?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
    {
      _topics.Remove(topicViewModel);
    }
  }

  /// <summary>
  /// Handles the display name control's focus gained event; copies the name into it when it is
  /// still empty and selects the text.
  /// </summary>
  private void TxtDisplayName_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
  {
    // Fills only an empty box, so a display name already typed is never overwritten.
    if (this.TxtDisplayName.Text.Length == 0 && this.TxtName.Text.Trim().Length > 0)
    {
      this.TxtDisplayName.Text = this.TxtName.Text.Trim();
      this.TxtDisplayName.SelectAll();
    }
  }

  /// <summary>
  /// Handles the ok button click event.
  /// </summary>
  private void OkButton_Click(object sender, RoutedEventArgs e)
  {
    // Refuse to close while a required field is left empty.
    if (!FieldNeedBehavior.CheckRequired(this, this))
      return;

    _npc.Name = this.TxtName.Text.Trim();
    string display = this.TxtDisplayName.Text.Trim();
    // DisplayName is null when it is empty or an exact, case-sensitive copy of Name. With Name
    // "Guard", "Guard" stores null but "guard" is kept.
    _npc.DisplayName = display.Length == 0 || display.Equals(_npc.Name, System.StringComparison.Ordinal) ? null : display;
    // Blank entries are dropped. "a, ,b" gives ["a", "b"].
    _npc.Aliases = this.TxtAliases.Text.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).ToList();
    _npc.ShortDescription = this.TxtShortDesc.Text.Trim();
    // Not trimmed, so leading and trailing line breaks are kept.
    _npc.Description = this.TxtLongDesc.Text;
    _npc.VoiceProfile = string.IsNullOrWhiteSpace(this.TxtVoiceProfile.Text) ? null : this.TxtVoiceProfile.Text.Trim();
    _npc.IsEnabled = this.ChkEnabled.IsChecked ?? false;

    _npc.IsVisible = this.ChkNpcVisible.IsChecked ?? false;
    _npc.IsStatic = this.ChkStatic.IsChecked ?? false;
    _npc.ItemsVisible = this.ChkVisible.IsChecked ?? false;

    // If no radio is checked, the NPC falls back to Stationary.
    _npc.MovementMode = (this.RbRandomList.IsChecked ?? false) ? NpcMovementMode.RandomFromList
      : (this.RbWander.IsChecked ?? false) ? NpcMovementMode.Wander
      : (this.RbWeightedRandom.IsChecked ?? false) ? NpcMovementMode.WeightedRandom
      : (this.RbPatrolRoute.IsChecked ?? false) ? NpcMovementMode.PatrolRoute
      : (this.RbScripted.IsChecked ?? false) ? NpcMovementMode.Scripted
      : NpcMovementMode.Stationary;
    // Non-numeric entries are dropped silently. "4, x, 7" gives [4, 7].
    _npc.MovementLocationIds = this.TxtLocationIds.Text.Split(',', System.StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => int.TryParse(s, out _)).Select(int.Parse).ToList();
    // Entries that are not exactly "int:int" are dropped, and a repeated id keeps its last weight.
    // "3:2, 5:1, 3:4, x:1" gives {3:4, 5:1}.
    _npc.LocationWeights = this.TxtLocationWeights.Text.Split(',', System.StringSplitOptions.RemoveEmptyEntries)
      .Select(s => s.Trim().Split(':'))
      .Where(parts => parts.Length == 2 && int.TryParse(parts[0].Trim(), out _) && int.TryParse(parts[1].Trim(), out _))
      .GroupBy(parts => int.Parse(parts[0].Trim()))
      .ToDictionary(group => group.Key, group => int.Parse(group.Last()[1].Trim()));
    // Order and repeats are kept, because the route is a sequence. "2, 5, 2" stays [2, 5, 2].
    _npc.PatrolRoute = this.TxtPatrolRoute.Text.Split(',', System.StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => int.TryParse(s, out _)).Select(int.Parse).ToList();
    // Keeps PatrolIndex inside the new route. A route that shrank or became empty restarts at 0.
    if (_npc.PatrolIndex >= _npc.PatrolRoute.Count)
    {
      _npc.PatrolIndex = 0;
    }
    _npc.LeaveMessage = this.TxtLeaveMessage.Text.Trim();
    _npc.EnterMessage = this.TxtEnterMessage.Text.Trim();

    // Topics are written back only here, so topics added, edited or deleted in this window never
    // reach the NPC on Cancel or close.
    _npc.Topics = _topics.Select(t => t.ToModel()).ToList();

    // Set the flag before DialogResult: assigning DialogResult closes the window and runs
    // OnClosing right away, which would otherwise roll back the variable and event edits that OK
    // keeps.
    _closeHandled = true;
    // Variables/events were edited in place by their nested editors; they stay as edited.
    this.DialogResult = true;
  }

  /// <summary>
  /// Handles the cancel button click event: rolls back the live (in-place) variable/event edits,
  /// writes nothing else, and closes.
  /// </summary>
  private void CancelButton_Click(object sender, RoutedEventArgs e)
  {
    // Set before rolling back so the OnClosing raised by the DialogResult assignment skips a
    // second rollback.
    _closeHandled = true;
    this.RollBackLiveEdits();
    this.DialogResult = false;
  }

  /// <summary>
  /// Handles the window closing event — covers the window being closed WITHOUT a button click
  /// (Alt+F4, OS close). Without this the live variable/event edits would survive the window
  /// being dismissed.
  /// </summary>
  protected override void OnClosing(CancelEventArgs e)
  {
    base.OnClosing(e);

    // Only an explicit OK or Cancel sets this flag, so reaching past this check means the window
    // was closed another way.
    if (_closeHandled)
    {
      // An explicit button click already decided the outcome; OK must keep its edits, Cancel
      // was rolled back in its own handler.
      return;
    }

    // Set before assigning DialogResult below, so this rollback runs only once.
    _closeHandled = true;
    this.RollBackLiveEdits();

    // Closing without a button counts as Cancel.
    this.DialogResult = false;
  }

  /// <summary>
  /// Restores the variables and events to their snapshot values.
  /// </summary>
  private void RollBackLiveEdits()
  {
    // The cloned snapshot list replaces the edited list, together with any rows added or deleted
    // in the grid.
    _npc.Variables = _origVariables;
    // The same dictionary instance is refilled, so every holder of _npc.Events sees the restored
    // scripts.
    _npc.Events.Clear();
    foreach (var kvp in _origEvents)
    {
      _npc.Events[kvp.Key] = kvp.Value;
    }
  }

}
