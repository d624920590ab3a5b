/*
 * Edits one location in a modal dialog. Links, variables, patterns, item and NPC ids, events and
 * container contents are changed directly on the model as the user works. The constructor first
 * takes copies of those so they can be put back. OK writes the text fields, media choices and
 * furniture into the model. Cancel, the close button or Alt+F4 restores the copies through
 * RollBackLiveEdits, and _closeHandled makes sure only one of these close paths runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenteZo.Core.Models;
using FenteZo.Designer.ViewModels;

namespace FenteZo.Designer.Views;

/// <summary>Dialog to create or edit a location (its metadata, links, patterns and scripts).</summary>
public partial class LocationWindow : Window
{
    /// <summary>
    /// Wraps the location being edited; its Model is what the list edits change in place.
    /// </summary>
    private readonly LocationViewModel _vm;
    /// <summary>
    /// May be null; then the item and NPC lists stay empty and the media combos offer only "(none)"
    /// plus the current alias.
    /// </summary>
    private readonly Adventure? _adventure;
    /// <summary>
    /// Working copy of the furniture shown in the list; it reaches the model only when OK replaces
    /// Model.Furniture, so a cancel leaves the model's furniture untouched.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<FurnitureItemViewModel> _furnitureItems = new();
    // Snapshot of everything an edit can change, used to roll back live edits on cancel.
    private readonly List<Link> _origLinks;
    private readonly List<Variable> _origVariables;
    private readonly List<CommandPattern> _origPatterns;
    private readonly List<int> _origItemIds;
    private readonly List<int> _origNpcIds;
    private readonly Dictionary<string, string> _origEvents;
    /// <summary>
    /// Only containers listed directly in the location's ItemIds when the dialog opened are
    /// recorded, keyed by item id.
    /// </summary>
    private readonly Dictionary<int, List<int>> _origContainerContents = new();
    /// <summary>
    /// Set by OK and Cancel before DialogResult closes the window, so OnClosing neither undoes an
    /// accepted edit nor rolls back a second time.
    /// </summary>
    private bool _closeHandled;

    public LocationWindow(LocationViewModel vm, Adventure? adventure = null)
    {
        InitializeComponent();
        _vm = vm;
        // Required-field marking: Name, Short and Long description each need text.
        Controls.FieldNeedBehavior.Apply(TxtName, "Location", "Name");
        Controls.FieldNeedBehavior.Apply(TxtShortDesc, "Location", "ShortDescription");
        Controls.FieldNeedBehavior.Apply(TxtLongDesc, "Location", "LongDescription");
        Controls.FieldNeedBehavior.AddLegend(this);
        _adventure = adventure;
        TxtId.Text = vm.Id.ToString();
        TxtName.Text = vm.Name;
        TxtShortDesc.Text = vm.ShortDescription;
        TxtLongDesc.Text = vm.LongDescription;
        ChkSkipReachability.IsChecked = vm.SkipReachabilityWarning;
        PopulateMediaCombos(CmbImage, true, vm.Model.ImageAlias);
        PopulateMediaCombos(CmbAudio, false, vm.Model.AudioAlias);
        ChkAudioLoop.IsChecked = vm.Model.AudioLoop;
        vm.Model.Events.TryGetValue("OnHint", out string? hintScript);
        // A location without an OnHint event shows an empty box.
        TxtHintScript.Text = hintScript ?? string.Empty;
        // Each link and each of its destinations is rebuilt as a new object, so later edits to the
        // live links cannot alter the snapshot.
        _origLinks = vm.Model.Links.Select(static l => new Link
        {
            Direction = l.Direction,
            Description = l.Description,
            ExitDescription = l.ExitDescription,
            IsEnabled = l.IsEnabled,
            Destinations = l.Destinations.Select(static d => new LinkDestination { Condition = d.Condition, LocationId = d.LocationId, DestinationScript = d.DestinationScript }).ToList()
        }).ToList();
        _origVariables = vm.Model.Variables.Select(static v => new Variable { Name = v.Name, Type = v.Type, Value = v.Value }).ToList();
        _origPatterns = vm.Model.Patterns.Select(static p => new CommandPattern { Id = p.Id, Label = p.Label, Pattern = p.Pattern, Priority = p.Priority, InlineScript = p.InlineScript, EventName = p.EventName, IsEnabled = p.IsEnabled }).ToList();
        _origItemIds = new List<int>(vm.Model.ItemIds);
        _origNpcIds = new List<int>(vm.Model.NpcIds);
        // A new dictionary with the same entries, so clearing or rewriting Model.Events leaves
        // this copy intact.
        _origEvents = new Dictionary<string, string>(vm.Model.Events);
        if (adventure is not null)
        {
            // Only items whose ids are already on the location are checked, and only their
            // ContainedItemIds are copied.
            foreach (int itemId in vm.Model.ItemIds)
            {
                Item? item = adventure.GetItem(itemId);
                if (item is not null && item.IsContainer)
                {
                    _origContainerContents[itemId] = new List<int>(item.ContainedItemIds);
                }
            }
        }
        // The grid is bound straight to the model's list, so variable edits land on the model
        // immediately.
        VariablesGrid.ItemsSource = vm.Model.Variables;
        RefreshLinksList();
        RefreshItemsList();
        RefreshNpcsList();
        foreach (FurnitureItem furniture in vm.Model.Furniture)
        {
            _furnitureItems.Add(new FurnitureItemViewModel(furniture));
        }
        FurnitureListView.ItemsSource = _furnitureItems;
        AddFurnitureButton.Click += OnAddFurniture_Click;
        EditFurnitureButton.Click += OnEditFurniture_Click;
        DeleteFurnitureButton.Click += OnDeleteFurniture_Click;
        FurnitureListView.MouseDoubleClick += OnFurnitureDoubleClick;
        PatternPanel.Subtitle = "Commands that only work here. They are checked before the adventure's commands.";
        // The lambda hands out the next pattern id as one more than the highest existing id, or 1
        // when there are none; with ids 3 and 7 the next is 8.
        PatternPanel.Initialise(vm.Model.Patterns, () => vm.Model.Patterns.Count == 0 ? 1 : vm.Model.Patterns.Max(static p => p.Id) + 1);
    }

    /// <summary>
    /// Fills a media combo with "(none)" and the adventure's image or audio aliases, keeping the current
    /// alias selectable even when it is no longer among the media files.
    /// </summary>
    private void PopulateMediaCombos(ComboBox box, bool images, string current)
    {
        // "(none)" goes first and stands for an empty alias; OkButton_Click maps it back to
        // string.Empty.
        box.Items.Add("(none)");
        // Aliases are filtered by media kind, blanks are dropped, and exact duplicates are removed
        // before the list is sorted without regard to case.
        IEnumerable<string> aliases = (_adventure?.MediaFiles ?? new List<MediaFile>())
            .Where(m => m.IsImage == images && !string.IsNullOrWhiteSpace(m.Alias))
            .Select(static m => m.Alias)
            .Distinct()
            .OrderBy(static a => a, StringComparer.OrdinalIgnoreCase);
        foreach (string alias in aliases)
        {
            box.Items.Add(alias);
        }
        // An alias no longer among the media files is added at the end so the saved value still
        // shows and can be kept.
        if (!string.IsNullOrWhiteSpace(current) && !box.Items.Contains(current))
        {
            box.Items.Add(current);
        }
        // An empty or whitespace alias selects "(none)"; any other value selects the matching
        // entry, which the previous step guarantees is present.
        box.SelectedItem = string.IsNullOrWhiteSpace(current) ? "(none)" : current;
    }

    private void RefreshLinksList()
    {
        // Clearing ItemsSource first makes the list re-read the collection even though the same
        // instance is assigned again.
        LinksList.ItemsSource = null;
        LinksList.ItemsSource = _vm.Model.Links;
    }

    /// <summary>
    /// Lists the item tiles assigned to the location, indenting the items a container holds under it.
    /// </summary>
    private void RefreshItemsList()
    {
        if (_adventure is null)
        {
            ItemsList.ItemsSource = null;
            return;
        }

        // Top-level items get a null container. Items held by a container follow it with that
        // container as their parent, one level deep only.
        List<ItemListEntry> entries = new();
        foreach (int id in _vm.Model.ItemIds)
        {
            Item? item = _adventure.GetItem(id);
            if (item is null)
            {
                // Ids that no longer resolve to an item are skipped without an entry.
                continue;
            }

            entries.Add(new ItemListEntry(item, null));
            if (item.IsContainer)
            {
                foreach (int containedId in item.ContainedItemIds)
                {
                    Item? containedItem = _adventure.GetItem(containedId);
                    if (containedItem is not null)
                    {
                        entries.Add(new ItemListEntry(containedItem, item));
                    }
                }
            }
        }
        ItemsList.ItemsSource = entries;
    }

    private void RefreshNpcsList()
    {
        if (_adventure is null)
        {
            NpcsList.ItemsSource = null;
            return;
        }
        // NPC ids with no matching NPC are dropped, and the Cast only narrows the type after the
        // null filter.
        List<FenteZo.Core.Models.NPC> npcs = _vm.Model.NpcIds
            .Select(id => _adventure.GetNPC(id))
            .Where(n => n is not null)
            .Cast<FenteZo.Core.Models.NPC>()
            .ToList();
        NpcsList.ItemsSource = npcs;
    }

    private void NpcsList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (NpcsList.SelectedItem is not FenteZo.Core.Models.NPC npc)
        {
            return;
        }
        // The location id is passed so the NPC editor knows which location it was opened from.
        NPCWindow npcWindow = new NPCWindow(npc, _adventure, _vm.Model.Id) { Owner = this };
        // The list and the main window's dirty flag are updated only when the NPC editor returns
        // true.
        if (npcWindow.ShowDialog() == true)
        {
            RefreshNpcsList();
            MarkMainDirty();
        }
    }

    private void ItemsList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ItemsList.SelectedItem is not ItemListEntry entry)
        {
            return;
        }
        // The item editor works on the item object itself; only container contents are covered by
        // this dialog's rollback.
        var itemWindow = new ItemWindow(entry.Item, _adventure) { Owner = this };
        if (itemWindow.ShowDialog() == true)
        {
            RefreshItemsList();
            MarkMainDirty();
        }
    }

    private void RemoveItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ItemListEntry entry })
        {
            return;
        }
        // A nested entry is taken out of its container only. A top-level entry is taken off the
        // location, and any items it holds stay recorded inside it.
        if (entry.ContainerItem is not null)
        {
            entry.ContainerItem.ContainedItemIds.Remove(entry.Item.Id);
        }
        else
        {
            _vm.Model.ItemIds.Remove(entry.Item.Id);
        }
        if (_adventure is not null)
        {
            // Tiles are rebuilt after the id lists change so the map shows the new set of items.
            _vm.RebuildItemTiles(_adventure);
        }
        RefreshItemsList();
        MarkMainDirty();
    }

    /// <summary>
    /// Moves a location item into one of the location's containers. If there are several containers a
    /// small menu pops up to pick one, otherwise the item is placed into the only container directly.
    /// </summary>
    private void MoveToContainer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ItemListEntry entry })
        {
            return;
        }
        // Candidates are the location's top-level containers, excluding the item being moved so it
        // cannot be placed inside itself.
        List<Item> containers = _vm.Model.ItemIds
        .Select(id => _adventure?.GetItem(id))
            .OfType<Item>()
            .Where(i => i.IsContainer && i.Id != entry.Item.Id)
            .ToList();
        if (containers.Count == 0)
        {
            MessageBox.Show("There are no containers in this location.", "No Containers", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (containers.Count == 1)
        {
            // With exactly one candidate the move happens at once, without a menu.
            MoveItemIntoContainer(entry.Item, containers[0]);
            return;
        }

        // The menu opens under the clicked button, and each entry moves the item into its
        // container when clicked.
        ContextMenu menu = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (Item container in containers)
        {
            MenuItem menuItem = new MenuItem { Header = container.Name };
            menuItem.Click += (_, _) => MoveItemIntoContainer(entry.Item, container);
            menu.Items.Add(menuItem);
        }
        menu.IsOpen = true;
    }

    private void MoveItemIntoContainer(Item item, Item container)
    {
        // The item leaves the location's top-level list, and the Contains check keeps the
        // container from listing the same id twice.
        _vm.Model.ItemIds.Remove(item.Id);
        if (!container.ContainedItemIds.Contains(item.Id))
        {
            container.ContainedItemIds.Add(item.Id);
        }
        if (_adventure is not null)
        {
            _vm.RebuildItemTiles(_adventure);
        }
        RefreshItemsList();
        MarkMainDirty();
    }

    private void RemoveNpc_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: FenteZo.Core.Models.NPC npc })
        {
            return;
        }
        _vm.Model.NpcIds.Remove(npc.Id);
        if (_adventure is not null)
        {
            // NPC tiles are rebuilt with the location's current width and height after the id is
            // removed.
            _vm.RebuildNpcTiles(_adventure.NPCs, _vm.Width, _vm.Height);
        }
        RefreshNpcsList();
        MarkMainDirty();
    }

    private void MarkMainDirty()
    {
        (Application.Current.MainWindow?.DataContext as MainViewModel)?.MarkDirty();
    }

    private void AddLink_Click(object sender, RoutedEventArgs e)
    {
        // A blank direction adds nothing and leaves the input boxes as they are.
        string direction = NewLinkDirection.Text.Trim();
        if (string.IsNullOrWhiteSpace(direction))
        {
            return;
        }
        // A numeric entry links straight to a location; anything else is stored as a destination script.
        string destText = NewLinkDest.Text.Trim();
        List<LinkDestination> destinations = new List<LinkDestination>();
        // An empty destination box gives a link with no destinations. "12" becomes LocationId 12,
        // while text that is not an integer is kept as DestinationScript.
        if (!string.IsNullOrWhiteSpace(destText))
        {
            if (int.TryParse(destText, out int locationId))
            {
                destinations.Add(new LinkDestination { LocationId = locationId });
            }
            else
            {
                destinations.Add(new LinkDestination { DestinationScript = destText });
            }
        }
        Link link = new Link
        {
            Direction = direction,
            Description = NewLinkDescription.Text.Trim(),
            ExitDescription = NewLinkExitDesc?.Text.Trim() ?? string.Empty,
            IsEnabled = true,
            Destinations = destinations
        };
        _vm.Model.Links.Add(link);
        RefreshLinksList();
        NewLinkDirection.Clear();
        NewLinkDescription.Clear();
        NewLinkDest.Clear();
        // The exit-description box is null-checked here, as it is when the link is built.
        if (NewLinkExitDesc is not null)
        {
            NewLinkExitDesc.Text = string.Empty;
        }
    }

    private void RemoveLink_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: Link link })
        {
            _vm.Model.Links.Remove(link);
            RefreshLinksList();
        }
    }

    private void OnAddFurniture_Click(object sender, RoutedEventArgs e)
    {
        // The new furniture item joins the list only if its editor returns true.
        FurnitureItemViewModel newItem = new FurnitureItemViewModel();
        FurnitureEditorDialog dialog = new FurnitureEditorDialog(newItem) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            _furnitureItems.Add(newItem);
        }
    }

    private void OnEditFurniture_Click(object sender, RoutedEventArgs e)
    {
        EditSelectedFurniture();
    }

    private void OnFurnitureDoubleClick(object sender, MouseButtonEventArgs e)
    {
        EditSelectedFurniture();
    }

    private void EditSelectedFurniture()
    {
        if (FurnitureListView.SelectedItem is not FurnitureItemViewModel selected)
        {
            return;
        }
        // The selected view model is handed to the editor as is, and the value ShowDialog returns
        // is not checked.
        FurnitureEditorDialog dialog = new FurnitureEditorDialog(selected) { Owner = this };
        dialog.ShowDialog();
    }

    private void OnDeleteFurniture_Click(object sender, RoutedEventArgs e)
    {
        if (FurnitureListView.SelectedItem is not FurnitureItemViewModel selected)
        {
            return;
        }
        // Deletion needs a Yes in the confirmation box; any other answer keeps the item.
        MessageBoxResult result = MessageBox.Show($"Delete furniture item \"{selected.Name}\"?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result == MessageBoxResult.Yes)
        {
            _furnitureItems.Remove(selected);
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // If a required field is empty, the dialog stays open and nothing is written.
        if (!Controls.FieldNeedBehavior.CheckRequired(this, this))
        {
            return;
        }
        // Push the editable fields into the model (the list edits already live on the model).
        _vm.Name = TxtName.Text.Trim();
        _vm.ShortDescription = TxtShortDesc.Text;
        _vm.LongDescription = TxtLongDesc.Text;
        _vm.SkipReachabilityWarning = ChkSkipReachability.IsChecked == true;
        // A selection of "(none)", or no selection at all, stores an empty alias.
        _vm.Model.ImageAlias = CmbImage.SelectedItem is string image && image != "(none)" ? image : string.Empty;
        _vm.Model.AudioAlias = CmbAudio.SelectedItem is string audio && audio != "(none)" ? audio : string.Empty;
        _vm.Model.AudioLoop = ChkAudioLoop.IsChecked == true;
        // Apply furniture grid items to model
        _vm.Model.Furniture = _furnitureItems.Select(static f => f.ToModel()).ToList();
        // Must come before DialogResult, because setting DialogResult closes the window and
        // OnClosing would otherwise roll the edits back.
        _closeHandled = true;
        DialogResult = true;
    }

    private void ScriptsButton_Click(object sender, RoutedEventArgs e)
    {
        string title = TxtName.Text.Trim();
        if (title.Length == 0)
        {
            // With an empty name the title falls back to the id, for example "Location #5".
            title = $"Location #{_vm.Id}";
        }
        ScriptEditorWindow scripts = new ScriptEditorWindow(title, "Location", _vm.Model.Events) { Owner = this };
        if (scripts.ShowDialog() == true)
        {
            // The editor's result replaces every event. The same dictionary instance is kept, so
            // snapshot and rollback still refer to it.
            _vm.Model.Events.Clear();
            foreach (KeyValuePair<string, string> entry in scripts.GetScripts())
            {
                _vm.Model.Events[entry.Key] = entry.Value;
            }
            // Keep the hint-script box in sync with whatever OnHint came out of the script window.
            _vm.Model.Events.TryGetValue("OnHint", out string? hintScript);
            // Setting the box raises TxtHintScript_TextChanged, which writes OnHint back into
            // Events or removes it when blank.
            TxtHintScript.Text = hintScript ?? string.Empty;
        }
    }

    /// <summary>Keeps the location's OnHint event in step with what is typed in the hint-script box.</summary>
    private void TxtHintScript_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Returns early if the handler runs before the constructor has assigned _vm.
        if (_vm is null)
        {
            return;
        }
        // Blank or whitespace-only text removes the OnHint key instead of storing an empty script.
        if (string.IsNullOrWhiteSpace(TxtHintScript.Text))
        {
            _vm.Model.Events.Remove("OnHint");
        }
        else
        {
            _vm.Model.Events["OnHint"] = TxtHintScript.Text;
        }
    }

    /// <summary>Opens the hint-script editor (a single OnHint block with the full script editor).</summary>
    private void OpenHintScriptEditor_Click(object sender, RoutedEventArgs e)
    {
        string title = TxtName.Text.Trim();
        if (title.Length == 0)
        {
            title = $"Location #{_vm.Id}";
        }
        // The editor gets its own one-entry dictionary, so Events changes only through the text
        // box and its TextChanged handler.
        var hintScripts = new Dictionary<string, string> { ["OnHint"] = TxtHintScript.Text };
        ScriptEditorWindow win = new ScriptEditorWindow(title, "Location", hintScripts, _adventure) { Owner = this };
        if (win.ShowDialog() == true)
        {
            // If the editor returns no OnHint, the box is cleared, which in turn removes the
            // event.
            win.GetScripts().TryGetValue("OnHint", out string? hintScript);
            TxtHintScript.Text = hintScript ?? string.Empty;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Marked as handled first so the OnClosing run that DialogResult triggers does not roll
        // back a second time.
        _closeHandled = true;
        RollBackLiveEdits();
        DialogResult = false;
    }

    /// <inheritdoc />
    protected override void OnClosing(CancelEventArgs e)
    {
        // Runs the base handling first, then rolls back only when neither OK nor Cancel has
        // already dealt with the close.
        base.OnClosing(e);
        if (_closeHandled)
        {
            return;
        }
        // X button or Alt+F4
        _closeHandled = true;
        // A close through the title bar or keyboard is treated like Cancel.
        RollBackLiveEdits();
        DialogResult = false;
    }

    /// <summary>
    /// Restores everything an edit could have changed (links, variables, patterns, items, npcs, scripts,
    /// item containers, tiles) to the state they had when the dialog opened.
    /// </summary>
    private void RollBackLiveEdits()
    {
        // The snapshot lists themselves are put back on the model, not copies of them.
        _vm.Model.Links = _origLinks;
        _vm.Model.Variables = _origVariables;
        _vm.Model.Patterns = _origPatterns;
        // Item and NPC ids get fresh copies, which leaves the snapshot lists unchanged.
        _vm.Model.ItemIds = new List<int>(_origItemIds);
        _vm.Model.NpcIds = new List<int>(_origNpcIds);
        // Events are refilled in place rather than replaced, so the model keeps the same
        // dictionary instance.
        _vm.Model.Events.Clear();
        foreach (KeyValuePair<string, string> entry in _origEvents)
        {
            _vm.Model.Events[entry.Key] = entry.Value;
        }
        if (_adventure is not null)
        {
            // Only containers recorded when the dialog opened get their contents back, and each
            // gets a new list so the snapshot is not shared.
            foreach (KeyValuePair<int, List<int>> entry in _origContainerContents)
            {
                int itemId = entry.Key;
                List<int> contents = entry.Value;
                Item? item = _adventure.GetItem(itemId);
                if (item is not null)
                {
                    item.ContainedItemIds = new List<int>(contents);
                }
            }
            // Tiles are rebuilt from the restored ids so the map matches the restored model.
            _vm.RebuildItemTiles(_adventure);
            _vm.RebuildNpcTiles(_adventure.NPCs, _vm.Width, _vm.Height);
        }
    }
}
