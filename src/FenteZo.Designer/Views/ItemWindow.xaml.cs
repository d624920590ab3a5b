using FenteZo.Core.Models;
using FenteZo.Designer.Converters;
using FenteZo.Designer.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FenteZo.Designer.Views
{
    /// <summary>
    /// Window for editing an item.
    /// </summary>
    public partial class ItemWindow : Window
    {
        /// <summary>
        /// The item being edited. Edits work on the live item and cancel rolls them back.
        /// </summary>
        private readonly Item _item;

        /// <summary>
        /// The item's variables before this dialog's edits, so cancel can put them back.
        /// </summary>
        private readonly List<Variable> _origVariables;

        /// <summary>
        /// The item's scripts before this dialog's edits, so cancel can put them back.
        /// </summary>
        private readonly Dictionary<string, string> _origEvents;

        /// <summary>
        /// The item's commands before this dialog's edits, so cancel can put them back.
        /// </summary>
        private readonly List<CommandPattern> _origPatterns;

        /// <summary>
        /// JSON snapshot of the item's patterns before editing. Used to restore on cancel, because the shared
        /// pattern panel edits the item's patterns list IN PLACE (clear + add the same objects), so restoring by
        /// reference alone can't undo in-place changes.
        /// </summary>
        private readonly string _origPatternsJson;

        /// <summary>
        /// Indicates the close handling already ran (so rollback happens exactly once).
        /// </summary>
        private bool _closeHandled;

        /// <summary>
        /// Adventure the dialog edits against (for reading existing variables), may be null.
        /// </summary>
        private readonly Adventure _adventure;

        /// <summary>
        /// The contents being edited while the dialog is open. Copied from the item on load and written back on OK — it
        /// can't be edited in place because that would need an undo when the dialog is cancelled.
        /// </summary>
        private readonly List<int> _contents;

        /// <summary>
        /// The contents the item had when the dialog opened, so OK can work out which items moved in or out.
        /// </summary>
        private readonly List<int> _origContents;

        /// <summary>
        /// A single entry in one of the contents lists.
        /// </summary>
        /// <param name="Id">Id of the item.</param>
        /// <param name="Text">Text shown in the list.</param>
        private sealed record ItemEntry(int Id, string Text);

        /// <summary>
        /// Creates a new <see cref="ItemWindow"/> instance.
        /// </summary>
        /// <param name="item">Item to edit</param>
        public ItemWindow(Item item, Adventure adventure = null)
        {
            // The XAML looks up BoolToVis as a StaticResource while InitializeComponent runs, so
            // the converter has to be registered before that call.
            Resources.Add("BoolToVis", new BoolToVisibilityConverter());
            InitializeComponent();

            _item = item;
            FieldNeedBehavior.Apply(TxtName, "Item", "Name");
            FieldNeedBehavior.Apply(TxtShortDesc, "Item", "ShortDescription");
            FieldNeedBehavior.Apply(TxtLongDesc, "Item", "Description");
            FieldNeedBehavior.AddLegend(this);
            // This is a copy of each Variable, because the grid edits the item's own Variable
            // objects.
            _origVariables = item.Variables.Select(v => new Variable { Name = v.Name, Type = v.Type, Value = v.Value }).ToList();
            // This is a shallow copy. The script editor's result is written back by clearing and
            // refilling _item.Events.
            _origEvents = new Dictionary<string, string>(item.Events);
            _origPatterns = new List<CommandPattern>(item.Patterns);
            // JSON snapshot: restores the in-place-mutated pattern objects on cancel.
            try { _origPatternsJson = System.Text.Json.JsonSerializer.Serialize(item.Patterns); } catch { _origPatternsJson = null; }
            _adventure = adventure;
            // These are two separate copies. _contents changes with Add and Remove, while
            // _origContents stays fixed for the diff made on OK.
            _origContents = new List<int>(item.ContainedItemIds);
            _contents = new List<int>(item.ContainedItemIds);

            PopulateFields();
        }
        
        /// <summary>
        /// Fills all fields with item values.
        /// </summary>
        private void PopulateFields()
        {
            TxtId.Text = _item.Id.ToString();
            TxtName.Text = _item.Name;
            // A whitespace-only display name is shown as empty, so the focus handler can fill it
            // with the name.
            TxtDisplayName.Text = string.IsNullOrWhiteSpace(_item.DisplayName) ? string.Empty : _item.DisplayName;
            TxtAliases.Text = string.Join(", ", _item.Aliases);
            TxtPluralName.Text = _item.PluralName ?? string.Empty;
            TxtWeight.Text = _item.Weight.ToString("G");
            TxtSize.Text = _item.Size.ToString("G");
            ChkPickable.IsChecked = _item.IsPickable;
            ChkWearable.IsChecked = _item.IsWearable;
            ChkContainer.IsChecked = _item.IsContainer;
            ChkVisible.IsChecked = _item.IsVisible;
            ChkSkipOrphanWarning.IsChecked = _item.SkipOrphanWarning;
            // A stored capacity of -1 (unlimited) or 0 (not a container) is shown as "0". OK turns
            // "0" back into -1.
            TxtCapacity.Text = _item.ContainerCapacity > 0 ? _item.ContainerCapacity.ToString() : "0";
            // With no short description, the description's first line becomes the short one and
            // the rest becomes the long one. For example, "A lamp.\nIt is brass.\nOld." gives "A
            // lamp." and "It is brass.\nOld.".
            if (!string.IsNullOrEmpty(_item.ShortDescription))
            {
                TxtShortDesc.Text = _item.ShortDescription;
                TxtLongDesc.Text = _item.Description;
            }
            else
            {
                var parts = _item.Description.Split('\n', 2);
                TxtShortDesc.Text = parts[0];
                TxtLongDesc.Text = parts.Length > 1 ? parts[1] : string.Empty;
            }
            // The grid is bound to the item's own list, so edits are live and need the rollback on
            // cancel.
            VariablesGrid.ItemsSource = _item.Variables;
            RefreshContents();
            PatternPanel.Subtitle = "Commands that only work while this item is in the room or being carried. They are checked before the adventure's commands.";
            // A new command gets the highest existing id + 1, or 1 when the list is empty. For
            // example, ids 3 and 7 give 8.
            PatternPanel.Initialise(_item.Patterns, () => _item.Patterns.Count > 0 ? _item.Patterns.Max(p => p.Id) + 1 : 1);
        }
        
        /// <summary>
        /// Copies a nameless item's technical name into its Display Name when the field gains focus, so it can be edited.
        /// </summary>
        private void TxtDisplayName_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // The field is only filled when it is empty and the name is not blank, so a typed
            // display name is never overwritten.
            if (TxtDisplayName.Text.Length == 0 && TxtName.Text.Trim().Length > 0)
            {
                TxtDisplayName.Text = TxtName.Text.Trim();
                TxtDisplayName.SelectAll();
            }
        }
        
        /// <summary>
        /// Checks the given state and saves the changes to the item.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (!FieldNeedBehavior.CheckRequired(this, this))
                return;

            // TryParse without a format provider uses the current culture's decimal separator.
            if (!float.TryParse(TxtWeight.Text, out float weight))
            {
                ShowError("Weight must be a number.");
                return;
            }
            if (!float.TryParse(TxtSize.Text, out float size))
            {
                ShowError("Size must be a number.");
                return;
            }
            int capacity = 0;
            // Capacity is only parsed for containers, otherwise it stays 0. Negative numbers are
            // rejected.
            if (ChkContainer.IsChecked == true && ( !int.TryParse(TxtCapacity.Text.Trim(), out capacity) || capacity < 0))
            {
                ShowError("Container capacity must be a whole number (0 = unlimited).");
                return;
            }

            _item.Name = TxtName.Text.Trim();
            string displayName = TxtDisplayName.Text.Trim();
            // A display name equal to the name (compared case-sensitively) is stored as null.
            _item.DisplayName = displayName.Length > 0 && !displayName.Equals(_item.Name) ? displayName : null;
            _item.PluralName = TxtPluralName.Text.Trim();
            // Empty and blank entries are dropped, so "key, , brass key" gives ["key", "brass
            // key"].
            _item.Aliases = TxtAliases.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            _item.Weight = weight;
            _item.Size = size;
            _item.IsPickable = ChkPickable.IsChecked == true;
            _item.IsWearable = ChkWearable.IsChecked == true;
            _item.IsVisible = ChkVisible.IsChecked == true;
            _item.SkipOrphanWarning = ChkSkipOrphanWarning.IsChecked == true;
            // A capacity of 0 means unlimited and is stored as -1. A non-container always gets 0.
            _item.ContainerCapacity = ChkContainer.IsChecked != true ? 0 : capacity == 0 ? -1 : capacity;
            ApplyContentsChanges();
            string shortDesc = TxtShortDesc.Text.Trim();
            string longDesc = TxtLongDesc.Text.Trim();
            _item.ShortDescription = shortDesc;
            // An empty long description falls back to the short one, so Description is never
            // emptier than ShortDescription.
            _item.Description = string.IsNullOrEmpty(longDesc) ? shortDesc : longDesc;
            // The flag is set before DialogResult because setting DialogResult closes the window
            // and runs OnClosing, which would otherwise roll back the values just saved.
            _closeHandled = true;
            DialogResult = true;
        }
        
        /// <summary>
        /// Opens the Scripting window for this item.
        /// </summary>
        private void ScriptsButton_Click(object sender, RoutedEventArgs e)
        {
            ScriptEditorWindow window = new ScriptEditorWindow(
                TxtName.Text.Length > 0 ? TxtName.Text : "Item #" + _item.Id,
                "Item", _item.Events)
            { Owner = this };
            if (window.ShowDialog() == true)
            {
                // The dictionary is cleared and refilled, not replaced, so scripts deleted in the
                // editor disappear and the item keeps the same instance.
                _item.Events.Clear();
                foreach (var kvp in window.GetScripts())
                    _item.Events[kvp.Key] = kvp.Value;
            }
        }
        
        /// <summary>
        /// Closes the dialog without saving the changes.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set first so OnClosing doesn't roll back a second time. A failing
            // rollback is swallowed so Cancel still closes the dialog.
            _closeHandled = true;
            try
            {
                RollBackLiveEdits();
            }
            catch { }

            DialogResult = false;
        }

        /// <summary>
        /// Rolls in-place edits back once when the dialog is closed by the caption's close control or Alt+F4.
        /// </summary>
        /// <param name="e">event arguments</param>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);

            if (_closeHandled)
                return;

            _closeHandled = true;

            RollBackLiveEdits();
        }

        /// <summary>
        /// Rolls in-place edits of variables, scripts and commands back to their original values.
        /// </summary>
        private void RollBackLiveEdits()
        {
            // The list is replaced, not refilled. The grid stays bound to the edited list, but the
            // window is closing.
            _item.Variables = _origVariables;

            _item.Events.Clear();
            foreach (var kvp in _origEvents)
                _item.Events[kvp.Key] = kvp.Value;

            // The list instance is kept and refilled, so anything holding a reference to it sees
            // the restore. The JSON copies are used when available. The original references are
            // only a fallback and may still carry in-place edits.
            _item.Patterns.Clear();

            List<CommandPattern> restored = null;
            if (_origPatternsJson != null)
            {
                try { restored = System.Text.Json.JsonSerializer.Deserialize<List<CommandPattern>>(_origPatternsJson); }
                catch { restored = null; }
            }

            // Prefer the deserialised copies, which no in-place edit can have touched
            _item.Patterns.AddRange(restored ?? _origPatterns);
        }

        /// <summary>
        /// Redraws both contents lists from the current list of contents.
        /// </summary>
        private void RefreshContents()
        {
            // No adventure means the item window was opened without one, so there is nothing to show.
            if (_adventure == null)
            {
                ContentsList.ItemsSource = null;
                AvailableList.ItemsSource = null;
                ContentsNote.Text = "Open this item from the map or a location to manage its contents.";
                return;
            }

            // An id with no matching item is left out of the list.
            ContentsList.ItemsSource = _contents
                .Select(id => _adventure.GetItem(id))
                .Where(i => i != null)
                .Select(i => new ItemEntry(i.Id, DisplayName(i) + "  (#" + i.Id + ")"))
                .ToList();

            // Only items in the container's own location can go inside it.
            Location holder = FindContainerLocation(_item.Id, 8);
            if (holder == null)
            {
                AvailableList.ItemsSource = null;
                ContentsNote.Text = "Place this container in a location (or give it to an NPC in one) to choose items from that location.";
                return;
            }

            ContentsNote.Text = "Showing items in " + (string.IsNullOrWhiteSpace(holder.Name) ? "location #" + holder.Id : holder.Name) + ". Adding one moves it into this container.";
            AvailableList.ItemsSource = holder.ItemIds
                .Select(id => _adventure.GetItem(id))
                .Where(i => i != null && i.Id != _item.Id && !_contents.Contains(i.Id) && !ContainsTransitively(i, _item.Id, 8))
                .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                .Select(i => new ItemEntry(i.Id, DisplayName(i) + "  (#" + i.Id + ")"))
                .ToList();
        }

        /// <summary>
        /// Returns the location an item is attached to, searching containers holding it on the way down.
        /// </summary>
        /// <param name="itemId">Id of the item</param>
        /// <param name="depth">maximum depth of containers to follow</param>
        /// <returns>the holding location, or null</returns>
        private Location FindContainerLocation(int itemId, int depth)
        {
            if (_adventure == null || depth <= 0)
                return null;

            // This uses the same order as ApplyContentsChanges: location, then NPC, then the
            // container holding the item.
            Location loc = _adventure.Locations.FirstOrDefault(l => l.ItemIds.Contains(itemId));
            if (loc != null)
                return loc;

            NPC npc = _adventure.NPCs.FirstOrDefault(n => n.CarriedItemIds.Contains(itemId));
            if (npc != null)
                return _adventure.GetLocation(npc.CurrentLocationId);

            // An item listing its own id is not treated as its own holder.
            Item holder = _adventure.Items.FirstOrDefault(i => i.Id != itemId && i.ContainedItemIds.Contains(itemId));
            return holder != null ? FindContainerLocation(holder.Id, depth - 1) : null;
        }
        
        private static string DisplayName(Item i)
        {
            if (!string.IsNullOrWhiteSpace(i.Name))
                return i.Name;

            return "(unnamed item)";
        }
        
        /// <summary>
        /// Whether <paramref name="id"/> is inside <paramref name="container"/>, directly or in something it holds.
        /// </summary>
        /// <param name="container">The item whose contents are being walked</param>
        /// <param name="id">The item to look for</param>
        /// <param name="depth">maximum depth of containers to follow</param>
        /// <returns>true if the item is found inside the container</returns>
        private bool ContainsTransitively(Item container, int id, int depth)
        {
            // The depth limit keeps a cycle of containers from recursing without end.
            if (depth <= 0)
                return false;

            foreach (int cid in container.ContainedItemIds)
            {
                if (cid == id)
                    return true;

                Item inner = _adventure.GetItem(cid);
                if (inner != null && ContainsTransitively(inner, id, depth - 1))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Moves the items chosen in the list of available items into this container.
        /// </summary>
        private void AddToContainer_Click(object sender, RoutedEventArgs e)
        {
            // ToList takes a snapshot of the selection before the lists are rebuilt. With nothing
            // selected, a double-click does nothing.
            foreach (ItemEntry entry in AvailableList.SelectedItems.OfType<ItemEntry>().ToList())
            {
                // The contents never hold the same id twice.
                if (!_contents.Contains(entry.Id))
                    _contents.Add(entry.Id);
            }
            RefreshContents();
        }

        /// <summary>
        /// Takes the chosen items out of the container.
        /// </summary>
        private void RemoveFromContainer_Click(object sender, RoutedEventArgs e)
        {
            foreach (ItemEntry entry in ContentsList.SelectedItems.OfType<ItemEntry>().ToList())
                _contents.Remove(entry.Id);
            RefreshContents();
        }

        /// <summary>
        /// Writes the edited contents back to the item and to the lists that place the items in the world.
        /// An item added here is taken out of every location, NPC and other container, and an item removed here is put
        /// back into whatever holds the container (location, NPC or another container).
        /// </summary>
        private void ApplyContentsChanges()
        {
            if (_adventure == null)
                return;

            // Unticking "Is a container" empties it on OK, so every original content counts as
            // removed and goes back to the container's holder.
            List<int> chosen = ChkContainer.IsChecked == true ? _contents : new List<int>();

            // Except works on sets, so duplicates collapse. For example, original [2, 5] and
            // chosen [5, 9] give added [9] and removed [2].
            List<int> added = chosen.Except(_origContents).ToList();
            List<int> removed = _origContents.Except(chosen).ToList();

            List<int> placement = null;
            // The holder is searched in this order: location, then NPC, then another container.
            // placement is that holder's live list, so removed items go straight back into the
            // world. It stays null when the container is placed nowhere, and removed items are
            // then left unplaced.
            Location holder = _adventure.Locations.FirstOrDefault(l => l.ItemIds.Contains(_item.Id));
            if (holder != null)
            {
                placement = holder.ItemIds;
            }
            else
            {
                NPC npc = _adventure.NPCs.FirstOrDefault(n => n.CarriedItemIds.Contains(_item.Id));
                if (npc != null)
                    placement = npc.CarriedItemIds;
                else
                    placement = _adventure.Items.FirstOrDefault(i => i.Id != _item.Id && i.ContainedItemIds.Contains(_item.Id))?.ContainedItemIds;
            }

            foreach (int id in added)
            {
                foreach (Location l in _adventure.Locations)
                    l.ItemIds.RemoveAll(x => x == id);
                foreach (NPC n in _adventure.NPCs)
                    n.CarriedItemIds.RemoveAll(x => x == id);
                foreach (Item o in _adventure.Items)
                {
                    // This container is skipped because its list is replaced just below.
                    if (o.Id != _item.Id)
                        o.ContainedItemIds.RemoveAll(x => x == id);
                }
            }

            // This is a fresh copy, so the item never shares its list with the dialog's working
            // list.
            _item.ContainedItemIds = new List<int>(chosen);

            foreach (int id in removed)
            {
                // An id is only added if it isn't already there, so the holder's list gains no
                // duplicate.
                if (placement != null && !placement.Contains(id))
                    placement.Add(id);
            }
        }

        /// <summary>
        /// Handles the container check box being checked or unchecked.
        /// </summary>
        private void ChkContainer_Changed(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Displays an error message.
        /// </summary>
        /// <param name="msg">text to display</param>
        private void ShowError(string msg)
        {
            MessageBox.Show(msg, "Invalid Value", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    
    /// <summary>
    /// Represents a single item in the main window's item list.
    /// </summary>
    internal class ItemListEntry
    {
        /// <summary>
        /// Gets the item displayed on the row.
        /// </summary>
        public Item Item { get; }

        /// <summary>
        /// Gets the container holding the item, or null if it isn't inside one.
        /// </summary>
        public Item ContainerItem { get; }

        /// <summary>
        /// Gets the name of the container, or null if the item isn't inside one.
        /// </summary>
        public string ContainerName => ContainerItem?.Name;

        /// <summary>
        /// Initialises a new <see cref="ItemListEntry"/> instance.
        /// </summary>
        /// <param name="item">The item to display on the row.</param>
        /// <param name="containerItem">The container holding the item, or null if it isn't inside one.</param>
        public ItemListEntry(Item item, Item containerItem = null)
        {
            Item = item;
            ContainerItem = containerItem;
        }
    }
}
