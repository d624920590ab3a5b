/*
 * Adapts adventure model objects for the designer canvas and its editing grids.
 * FurnitureItemViewModel edits copies of a furniture item's values and builds a new FurnitureItem
 * on demand, while ItemViewModel and LocationViewModel write most edits straight into the model
 * they wrap and raise notifications for the computed properties that depend on each edit.
 * LocationViewModel rebuilds its item and NPC tile collections from adventure data and places each
 * tile with a static TilePosition helper. Canvas position, selection, cut opacity and play-mode
 * flags live only in the view models, except location X and Y, which go to the model's grid
 * coordinates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using FenteZo.Core.Models;

namespace FenteZo.Designer.ViewModels
{
    /// <summary>
    /// Holds copies of the model's values rather than a reference, so edits reach a FurnitureItem
    /// only through ToModel, which builds a new instance.
    /// </summary>
    public class FurnitureItemViewModel : ViewModelBase
    {
        private string _name = string.Empty;
        private string _aliases = string.Empty;
        private string _description = string.Empty;

        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(); }
        }

        public string Aliases
        {
            get => _aliases;  // stored as comma-separated string for editing
            // AliasDisplay is derived from Aliases, so it is notified too, or the grid would keep
            // showing the old truncated text.
            set { _aliases = value; OnPropertyChanged(); OnPropertyChanged(nameof(AliasDisplay)); }
        }

        public string Description
        {
            get => _description;
            set { _description = value; OnPropertyChanged(); OnPropertyChanged(nameof(DescriptionPreview)); }
        }

        /// <summary>Comma-separated aliases truncated to 35 chars for grid display.</summary>
        public string AliasDisplay => Aliases.Length <= 35 ? Aliases : Aliases[..35] + "…";

        /// <summary>Description truncated to 55 chars for grid display.</summary>
        public string DescriptionPreview => Description.Length <= 55 ? Description : Description[..55] + "…";

        /// <summary>Init the component.</summary>
        public FurnitureItemViewModel() { }

        /// <summary>Create from model.</summary>
        public FurnitureItemViewModel(FurnitureItem model)
        {
            // Writes the backing fields directly, so no change notifications are raised during
            // construction.
            _name = model.Name;
            // Aliases ["chair", "seat"] become "chair, seat"; ToModel splits on commas and trims,
            // giving the list back, but drops empty entries and splits any alias that itself
            // contains a comma.
            _aliases = string.Join(", ", model.Aliases);
            _description = model.Description;
        }

        /// <summary>Convert to model.</summary>
        public FurnitureItem ToModel() => new FurnitureItem
        {
            Name = Name.Trim(),
            Aliases = Aliases
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList(),
            Description = Description.Trim(),
        };
    }

    /// <summary>
    /// Wraps an Item by reference: the text, weight, size and flag setters write into Model at
    /// once, while X, Y and IsSelected exist only here.
    /// </summary>
    public class ItemViewModel : ViewModelBase
    {
        public Item Model { get; }

        /// <summary>Init the component.</summary>
        public ItemViewModel(Item model)
        {
            Model = model;
        }

        /// <summary>
        /// Canvas position held in the view model; Item carries no position.
        /// </summary>
        public double X { get => _x; set => Set(ref _x, value); }
        public double Y { get => _y; set => Set(ref _y, value); }

        public bool IsSelected
        {
            get => _isSelected;
            set => Set(ref _isSelected, value);
        }

        public int Id => Model.Id;

        public string Name
        {
            get => Model.Name;
            // DisplayLabel is built from Name, so it is notified with it.
            set { Model.Name = value; OnPropertyChanged(); OnPropertyChanged(nameof(DisplayLabel)); }
        }

        public string ShortDescription
        {
            get => Model.ShortDescription;
            set { Model.ShortDescription = value; OnPropertyChanged(); }
        }

        public string Description
        {
            get => Model.Description;
            set { Model.Description = value; OnPropertyChanged(); }
        }

        public float Weight
        {
            get => Model.Weight;
            set { Model.Weight = value; OnPropertyChanged(); }
        }

        public float Size
        {
            get => Model.Size;
            set { Model.Size = value; OnPropertyChanged(); }
        }

        public bool IsPickable
        {
            get => Model.IsPickable;
            set { Model.IsPickable = value; OnPropertyChanged(); }
        }

        public bool IsWearable
        {
            get => Model.IsWearable;
            set { Model.IsWearable = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Has no setter here; the ContainerCapacity setter raises its notification so bindings
        /// re-read it after a capacity edit.
        /// </summary>
        public bool IsContainer => Model.IsContainer;

        public int ContainerCapacity
        {
            get => Model.ContainerCapacity;
            set { Model.ContainerCapacity = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsContainer)); }
        }

        /// <summary>Up to 2-letter abbreviation shown inside the tile square; upper-cased for display.</summary>
        public string DisplayLabel => !string.IsNullOrWhiteSpace(Name)
            ? (Name.Length <= 2 ? Name.ToUpper() : Name[..2].ToUpper())
            : $"#{Id}";

        /// <summary>Multi-line tooltip: #id Name, short (fallback: long description)</summary>
        public string TooltipText => !string.IsNullOrEmpty(ShortDescription)
            ? $"#{Id} {Name}\n{ShortDescription}"
            : $"#{Id} {Name}\n{Description}";

        /// <summary>
        /// Tile size in canvas units, used by TilePosition for spacing and bottom alignment.
        /// </summary>
        public const double TileWidth = 18;
        public const double TileHeight = 18;

        /// <summary>Returns (tileX, tileY) for the slot at the given 0-based index.
        /// Index 0 is leftmost; slots run in a single row along the bottom of the box.</summary>
        public static (double tileX, double tileY) TilePosition(int index, double boxWidth, double boxHeight)
        {
            // Tiles sit in one row with a 2-unit gap; index 3 in a 100-high box gives tileX 2 + 3
            // * 20 = 62 and tileY 100 - 18 - 2 = 80.
            const double padding = 2;
            double tileX = padding + index * (TileWidth + padding);
            double tileY = boxHeight - TileHeight - padding;
            return (tileX, tileY);
        }

        private double _x;
        private double _y;
        private bool _isSelected;
    }

    /// <summary>
    /// Wraps a Location by reference; X, Y, Name, descriptions and the reachability flag write into
    /// Model, while size, opacity and the selection and play flags are view-only.
    /// </summary>
    public class LocationViewModel : ViewModelBase
    {
        public Location Model { get; }

        /// <summary>
        /// Plain properties with no notification; RebuildItemTiles reads them for tile placement,
        /// so they must be set before rebuilding.
        /// </summary>
        public double Width { get; set; } = 100;
        public double Height { get; set; } = 100;
        /// <summary>
        /// 1.0 means not cut; ClipboardTooltip shows only while the value is below 1.0.
        /// </summary>
        private double _opacity = 1.0;

        /// <summary>Individual item tiles rendered as a ribbon at the bottom of the box.</summary>
        public ObservableCollection<ItemTileViewModel> ItemTiles { get; } = new ObservableCollection<ItemTileViewModel>();

        /// <summary>Rebuild item tiles from adventure item/NPC data.</summary>
        public void RebuildItemTiles(Adventure adventure)
        {
            // Cleared first so a repeated rebuild replaces tiles instead of appending duplicates.
            ItemTiles.Clear();
            // One counter runs through all three loops; location items A (a container holding B
            // and C) and D plus an NPC carrying E fill slots A0, B1, C2, D3, E4.
            int slot = 0;
            foreach (var id in Model.ItemIds)
            {
                var item = adventure.GetItem(id);
                // Ids with no matching item are skipped without using up a slot, leaving no gap in
                // the row.
                if (item == null) continue;
                var (tx, ty) = ItemViewModel.TilePosition(slot++, Width, Height);
                ItemTiles.Add(new ItemTileViewModel(new ItemViewModel(item)) { X = tx, Y = ty });
                // contained sub-items
                if (item.IsContainer)
                    foreach (var cid in item.ContainedItemIds)
                    {
                        var ci = adventure.GetItem(cid);
                        if (ci == null) continue;
                        var (cx2, cy2) = ItemViewModel.TilePosition(slot++, Width, Height);
                        ItemTiles.Add(new ItemTileViewModel(new ItemViewModel(ci), isContained: true) { X = cx2, Y = cy2 });
                    }
            }
            // NPC carried items
            foreach (var npcId in Model.NpcIds)
            {
                // Unlike RebuildNpcTiles, this does not check IsEnabled, so a disabled NPC's
                // carried items still get tiles.
                var npc = adventure.GetNPC(npcId);
                if (npc == null) continue;
                foreach (var itemId in npc.CarriedItemIds)
                {
                    var carried = adventure.GetItem(itemId);
                    if (carried == null) continue;
                    var (cx, cy) = ItemViewModel.TilePosition(slot++, Width, Height);
                    ItemTiles.Add(new ItemTileViewModel(new ItemViewModel(carried), isNpcCarried: true) { X = cx, Y = cy });
                }
            }
        }

        /// <summary>NPC tiles shown inside the location box.</summary>
        public ObservableCollection<NPCTileViewModel> NpcTiles { get; } = new ObservableCollection<NPCTileViewModel>();

        /// <summary>Rebuild NPC tiles for the enabled NPCs using NPCViewModel.TilePosition.</summary>
        public void RebuildNpcTiles(IEnumerable<NPC> allNpcs, double boxWidth, double boxHeight)
        {
            // Cleared first so each rebuild replaces the previous NPC tiles.
            NpcTiles.Clear();
            // Advances only for NPCs that get a tile, so skipped or disabled NPCs leave no gaps.
            int index = 0;
            foreach (int npcId in Model.NpcIds)
            {
                // Linear search by Id; if several NPCs share an Id the first one wins.
                var npc = allNpcs.FirstOrDefault(n => n.Id == npcId);
                if (npc == null || !npc.IsEnabled) continue;
                // Placement uses the box size passed in, not this view model's Width and Height.
                var (tileX, tileY) = NPCViewModel.TilePosition(index, 0, 0, boxWidth, boxHeight);
                // Label: "Guard" gives "GU", "Al" gives "AL", an empty name with Id 7 gives "N7";
                // a whitespace-only name is kept as it is, since only null or empty falls back.
                NpcTiles.Add(new NPCTileViewModel
                {
                    Model = npc,
                    DisplayLabel = string.IsNullOrEmpty(npc.Name) ? $"N{npc.Id}" : npc.Name.Length > 2 ? npc.Name.Substring(0, 2).ToUpper() : npc.Name.ToUpper(),
                    TooltipText = $"NPC #{npc.Id}: {npc.Name}\n{npc.ShortDescription}",
                    TileX = tileX,
                    TileY = tileY,
                });
                index++;
            }
        }

        /// <summary>Init the component.</summary>
        public LocationViewModel(Location model)
        {
            Model = model;
        }

        public double X
        {
            get => Model.GridX;
            // GridX is an int, so the cast truncates toward zero: 123.9 is stored as 123 and read
            // back as 123.
            set { Model.GridX = (int)value; OnPropertyChanged(); }
        }

        public double Y
        {
            get => Model.GridY;
            set { Model.GridY = (int)value; OnPropertyChanged(); }
        }

        /// <summary>
        /// A blank or whitespace-only name falls back to the id, e.g. "#12".
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(Model.Name) ? $"#{Model.Id}" : Model.Name;
        public string IdLabel => $"#{Model.Id}";

        public bool SkipReachabilityWarning
        {
            get => Model.SkipReachabilityWarning;
            set { Model.SkipReachabilityWarning = value; OnPropertyChanged(); }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => Set(ref _isSelected, value);
        }

        public bool IsLinkSource
        {
            get => _isLinkSource;
            set => Set(ref _isLinkSource, value);
        }

        // --- play-mode visited-map properties ---
        public bool IsStartLocation
        {
            get => _isStartLocation;
            // Each play flag also notifies PlayStatus, which is computed from all three.
            set { Set(ref _isStartLocation, value); OnPropertyChanged(nameof(PlayStatus)); }
        }

        public bool IsCurrentLocation
        {
            get => _isCurrentLocation;
            set { Set(ref _isCurrentLocation, value); OnPropertyChanged(nameof(PlayStatus)); }
        }

        public bool IsVisited
        {
            get => _isVisited;
            set { Set(ref _isVisited, value); OnPropertyChanged(nameof(PlayStatus)); }
        }

        public LocationPlayStatus PlayStatus
        {
            get
            {
                // Precedence is Current, then Visited, then Start; a start location that was
                // visited but is not current shows as Visited.
                if (_isCurrentLocation) return LocationPlayStatus.Current;
                if (_isVisited) return LocationPlayStatus.Visited;
                if (_isStartLocation) return LocationPlayStatus.Start;
                return LocationPlayStatus.None;
            }
        }

        /// <summary>
        /// Below 1.0 while the location is cut and held in the clipboard (awaiting paste), 1.0 otherwise.
        /// </summary>
        public double Opacity
        {
            get => _opacity;
            // ClipboardTooltip depends on opacity, so it is notified with it.
            set { Set(ref _opacity, value); OnPropertyChanged(nameof(ClipboardTooltip)); }
        }

        /// <summary>Hint shown while cut; null hides the tooltip entirely.</summary>
        public string? ClipboardTooltip =>
            _opacity < 1.0 ? "CUT — right-click the canvas to paste, or press Ctrl+V" : null;

        public int Id => Model.Id;

        public string Name
        {
            get => Model.Name;
            // DisplayName is derived from Name, so it is notified too.
            set { Model.Name = value; OnPropertyChanged(); OnPropertyChanged(nameof(DisplayName)); }
        }

        public string LongDescription
        {
            get => Model.LongDescription;
            set { Model.LongDescription = value; OnPropertyChanged(); }
        }

        public string ShortDescription
        {
            get => Model.ShortDescription;
            set { Model.ShortDescription = value; OnPropertyChanged(); }
        }

        private bool _isSelected;
        private bool _isLinkSource;
        private bool _isStartLocation;
        private bool _isCurrentLocation;
        private bool _isVisited;
    }

    /// <summary>Wraps an item with an absolute canvas position for drag-and-drop tiles.</summary>
    public class ItemTileViewModel : ViewModelBase
    {
        /// <summary>
        /// The container and NPC-carried flags are fixed at construction; position is assigned
        /// afterwards, as RebuildItemTiles does in its object initializer.
        /// </summary>
        public ItemViewModel Item { get; }
        public bool IsContained { get; }
        public bool IsNpcCarried { get; }

        /// <summary>
        /// RebuildItemTiles fills these from ItemViewModel.TilePosition, which measures from the
        /// box's left and top edges.
        /// </summary>
        public double X { get => _x; set => Set(ref _x, value); }
        public double Y { get => _y; set => Set(ref _y, value); }

        /// <summary>Init the component.</summary>
        public ItemTileViewModel(ItemViewModel item, bool isContained = false, bool isNpcCarried = false)
        {
            Item = item;
            IsContained = isContained;
            IsNpcCarried = isNpcCarried;
        }

        private double _x;
        private double _y;
    }

    /// <summary>Wraps an NPC with an absolute canvas position for display inside a location tile.</summary>
    public class NPCTileViewModel
    {
        /// <summary>
        /// Set by the initializer in RebuildNpcTiles; the class raises no notifications, so a
        /// changed NPC shows only after the tiles are rebuilt.
        /// </summary>
        public NPC Model { get; set; } = null!;
        public string DisplayLabel { get; set; } = string.Empty;
        public string TooltipText { get; set; } = string.Empty;
        public double TileX { get; set; }
        public double TileY { get; set; }
    }
}
