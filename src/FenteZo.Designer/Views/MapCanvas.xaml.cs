/*
 * Implements the designer's interactive map canvas. It draws a background grid and lets the user
 * select, drag and rubber-band location boxes. Context menus and keyboard shortcuts edit,
 * duplicate, cut, copy, paste and delete locations, NPCs and items. Each edit updates both the
 * Adventure reached through the main window's MainViewModel and the MapViewModel bound as
 * DataContext, then marks the document dirty and sets status text. Three record fields form an
 * internal clipboard: a location clip clears the other two, while NPC and item clips may coexist.
 * The mouse handlers share drag and rubber-band state across their down, move and up events, and
 * rely on mouse capture to see the whole gesture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using FenteZo.Core.Models;
using FenteZo.Core.Scripting;
using FenteZo.Designer.Models;
using FenteZo.Designer.ViewModels;

namespace FenteZo.Designer.Views
{
    public partial class MapCanvas : UserControl
    {
        #region Clipboard records

        /// <summary>
        /// Data is a metadata copy from ShallowCopyLocationMeta, so it carries no Id and no
        /// contents. ItemIds and NpcIds hold the contents separately and are filled only for a cut.
        /// OriginalId lets a cut paste keep its id. SourceVm is the box that is faded on cut and
        /// removed when the cut is pasted.
        /// </summary>
        private sealed record LocationClip(
            Location       Data,
            List<int>      ItemIds,
            List<int>      NpcIds,
            int            OriginalId,
            LocationViewModel SourceVm,
            bool           IsCut);

        /// <summary>
        /// Holds a detached NPC copy from DeepCopyNPC, which has no Id, so every paste assigns a
        /// new one; IsCut decides whether the paste keeps the name and clears the clip.
        /// </summary>
        private sealed record NpcClip(
            NPC  Data,
            bool IsCut);

        /// <summary>
        /// Holds a detached item copy from DeepCopyItem, which has no Id; every paste allocates one
        /// from the adventure.
        /// </summary>
        private sealed record ItemClip(
            Item Data,
            bool IsCut);

        /// <summary>
        /// Set by CutLocation and CopyLocation, which null the other two clips. PasteLocation
        /// clears it after any paste, so a copied location pastes only once.
        /// </summary>
        private LocationClip? _locationClip;
        /// <summary>
        /// NPC and item clips are cleared only by a location cut or copy, by CancelClipboard and by
        /// pasting a cut, so both can be held at once.
        /// </summary>
        private NpcClip?      _npcClip;
        private ItemClip?     _itemClip;

        #endregion

        /// <summary>
        /// Set by middle-clicking a tile so that the Delete key removes that NPC instead of the
        /// selected locations. It is cleared by a left press on the background, by middle-clicking
        /// an item tile, and by the Delete key itself.
        /// </summary>
        private (NPC npc, LocationViewModel locVm)? _pendingDeleteNpc;
        private (Item item, LocationViewModel locVm)? _pendingDeleteItem;

        // Drag state
        private readonly Dictionary<LocationViewModel, Point> _dragStartPositions = new();
        /// <summary>
        /// Canvas position where the press began. Each move takes its delta from here and applies
        /// it to the saved start positions, so snapping and rounding never accumulate across moves.
        /// </summary>
        private Point _dragStartMouse;
        /// <summary>
        /// Stays false until the pointer has moved more than 4 px on an axis, so a plain click
        /// neither nudges a box nor marks the document dirty.
        /// </summary>
        private bool  _isDragging;

        // Rubber-band state
        private bool  _isRubberBanding;
        /// <summary>
        /// Fixed corner of the selection rectangle in MainCanvas coordinates; the opposite corner
        /// follows the pointer.
        /// </summary>
        private Point _rubberBandStart;

        /// <summary>
        /// Casts DataContext directly: a null DataContext gives null, which the Vm?. calls
        /// tolerate, while any other type throws.
        /// </summary>
        private MapViewModel Vm => (MapViewModel)DataContext;

        /// <summary>
        /// Focusable is set so the control can take keyboard focus; the mouse handlers call
        /// Focus(), after which OnKeyDown receives Delete, Escape and the Ctrl shortcuts.
        /// </summary>
        public MapCanvas()
        {
            InitializeComponent();
            Loaded            += OnLoaded;
            DataContextChanged += OnDataContextChanged;
            KeyDown           += OnKeyDown;
            Focusable         = true;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            DrawGrid();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribes from the previous view model so its later Columns, Rows or Settings
            // changes no longer redraw this canvas. The grid is then drawn for the new context, or
            // just cleared if that context is not a MapViewModel.
            if (e.OldValue is MapViewModel old)
                old.PropertyChanged -= OnVmPropertyChanged;
            if (e.NewValue is MapViewModel vm)
                vm.PropertyChanged += OnVmPropertyChanged;
            DrawGrid();
        }

        private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only changes that alter the cell count or the grid style trigger a redraw; every
            // other property change is ignored.
            if (e.PropertyName is nameof(MapViewModel.Columns)
                                or nameof(MapViewModel.Rows)
                                or nameof(MapViewModel.Settings))
                DrawGrid();
        }

        /// <summary>
        /// Rebuilds the background from scratch, clearing children first so repeated calls don't
        /// stack shapes. A cell spans one box plus one gap, so with BoxWidth 120 and Gap 40 marks
        /// fall every 160 px. Each axis needs one more mark than it has cells.
        /// </summary>
        private void DrawGrid()
        {
            GridDotsCanvas.Children.Clear();
            if (DataContext is not MapViewModel vm) return;

            var style = vm.Settings.GridStyle;
            if (style == GridStyle.None) return;

            // Uses the application's BrushGridDot resource when it exists, otherwise a fixed dark
            // grey brush.
            var brush = (SolidColorBrush?)Application.Current.TryFindResource("BrushGridDot")
                        ?? new SolidColorBrush(Color.FromRgb(0x45, 0x47, 0x5A));

            double cellW = vm.BoxWidth  + vm.Gap;
            double cellH = vm.BoxHeight + vm.Gap;

            if (style == GridStyle.Dots)
            {
                // Places one dot at every cell corner, (Rows+1) × (Columns+1) in all: 10 columns
                // and 8 rows give 11 × 9 = 99 dots.
                for (int row = 0; row <= vm.Rows; row++)
                {
                    for (int col = 0; col <= vm.Columns; col++)
                    {
                        double x = col * cellW;
                        double y = row * cellH;
                        var dot = new Ellipse { Width = 3, Height = 3, Fill = brush };
                        // Offsetting by half of the 3 px size centres each dot on its corner
                        // instead of hanging it below and to the right.
                        Canvas.SetLeft(dot, x - 1.5);
                        Canvas.SetTop(dot, y - 1.5);
                        GridDotsCanvas.Children.Add(dot);
                    }
                }
            }
            else // Lines
            {
                // Draws Columns+1 vertical and Rows+1 horizontal lines, each spanning the whole
                // grid. They are not hit-testable, so clicks pass through them to what lies
                // beneath.
                double totalW = vm.Columns * cellW;
                double totalH = vm.Rows    * cellH;

                for (int col = 0; col <= vm.Columns; col++)
                {
                    double x = col * cellW;
                    GridDotsCanvas.Children.Add(new Line
                    {
                        X1 = x, Y1 = 0, X2 = x, Y2 = totalH,
                        Stroke = brush, StrokeThickness = 1,
                        IsHitTestVisible = false
                    });
                }
                for (int row = 0; row <= vm.Rows; row++)
                {
                    double y = row * cellH;
                    GridDotsCanvas.Children.Add(new Line
                    {
                        X1 = 0, Y1 = y, X2 = totalW, Y2 = y,
                        Stroke = brush, StrokeThickness = 1,
                        IsHitTestVisible = false
                    });
                }
            }
        }

        #region Helpers: format, confirm, duplicate

        /// <summary>
        /// Id 7 named "Cellar" gives "#7 (Cellar)"; a blank or whitespace-only name gives just
        /// "#7".
        /// </summary>
        private static string FormatLocationName(Location loc) =>
            string.IsNullOrWhiteSpace(loc.Name)
                ? $"#{loc.Id}"
                : $"#{loc.Id} ({loc.Name})";

        /// <summary>
        /// Shows a Yes/No warning whose default button is No, so pressing Enter declines; it
        /// returns true only for Yes.
        /// </summary>
        private static bool Confirm(string message) =>
            MessageBox.Show(message, "Confirm Delete",
                MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) == MessageBoxResult.Yes;

        /// <summary>
        /// Returns the stem plus the first counter, from 1, whose result is not already taken,
        /// compared case-insensitively. Even an unused name gets a counter, so "Tavern" becomes
        /// "Tavern1". For "Tavern3" with "tavern1" existing, the stem is "Tavern", "Tavern1" is
        /// taken ignoring case, and "Tavern2" is returned. A name made only of digits keeps its
        /// full text as the stem, so "42" gives "421".
        /// </summary>
        private static string GetDuplicateName(string baseName, IEnumerable<string> existingNames)
        {
            var existing = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
            // Strip any trailing digits so "Tavern3" → "Tavern"
            string stem = System.Text.RegularExpressions.Regex.Replace(baseName, @"\d+$", "");
            if (string.IsNullOrWhiteSpace(stem)) stem = baseName;
            int n = 1;
            // The loop always ends, because the set of names is finite and the counter keeps
            // growing.
            while (true)
            {
                string candidate = $"{stem}{n}";
                if (!existing.Contains(candidate)) return candidate;
                n++;
            }
        }

        /// <summary>
        /// Builds a new Location from another's descriptions, media aliases, grid position, events,
        /// patterns and variables. Id, ItemIds and NpcIds are left for the caller. Each pattern
        /// gets a fresh id from the adventure, so the copy never shares pattern ids with its
        /// source. Variables are rebuilt as new objects, while event values are assigned as they
        /// are.
        /// </summary>
        private static Location ShallowCopyLocationMeta(Location src, Adventure adv)
        {
            var loc = new Location
            {
                Name             = src.Name,
                LongDescription  = src.LongDescription,
                ShortDescription = src.ShortDescription,
                ImageAlias       = src.ImageAlias,
                AudioAlias       = src.AudioAlias,
                AudioLoop        = src.AudioLoop,
                GridX            = src.GridX,
                GridY            = src.GridY,
            };
            foreach (var evt in src.Events)
                loc.Events[evt.Key] = evt.Value;
            foreach (var p in src.Patterns)
                loc.Patterns.Add(new CommandPattern
                {
                    Id          = adv.AllocatePatternId(),
                    Label       = p.Label,
                    Pattern     = p.Pattern,
                    InlineScript = p.InlineScript,
                    EventName   = p.EventName,
                    Priority    = p.Priority,
                    IsEnabled   = p.IsEnabled,
                });
            foreach (var v in src.Variables)
                loc.Variables.Add(new Core.Models.Variable { Name = v.Name, Value = v.Value });
            return loc;
        }

        /// <summary>
        /// Copies an NPC's descriptive fields, movement settings, movement location ids, events and
        /// variables. Id and CurrentLocationId are not copied: PasteNPC sets both, DuplicateNPC
        /// sets only Id.
        /// </summary>
        private static NPC DeepCopyNPC(NPC src)
        {
            var npc = new NPC
            {
                Name             = src.Name,
                Description      = src.Description,
                ShortDescription = src.ShortDescription,
                IsEnabled        = src.IsEnabled,
                IsStatic         = src.IsStatic,
                IsAlive          = src.IsAlive,
                MovementMode     = src.MovementMode,
                VoiceProfile     = src.VoiceProfile,
                FollowsPlayer    = src.FollowsPlayer,
                ItemsVisible     = src.ItemsVisible,
            };
            npc.MovementLocationIds.AddRange(src.MovementLocationIds);
            foreach (var evt in src.Events)
                npc.Events[evt.Key] = evt.Value;
            foreach (var v in src.Variables)
                npc.Variables.Add(new Core.Models.Variable { Name = v.Name, Value = v.Value });
            return npc;
        }

        /// <summary>
        /// Copies an item's properties, events, patterns and variables, but not its Id or
        /// ContainedItemIds. With an adventure, each pattern gets a newly allocated id; with null,
        /// it keeps the source pattern's id.
        /// </summary>
        private static Item DeepCopyItem(Item src, Adventure? adv)
        {
            var item = new Item
            {
                Name              = src.Name,
                Description       = src.Description,
                Weight            = src.Weight,
                Size              = src.Size,
                IsPickable        = src.IsPickable,
                IsWearable        = src.IsWearable,
                IsVisible         = src.IsVisible,
                IsOpen            = src.IsOpen,
                ContainerCapacity = src.ContainerCapacity,
            };
            foreach (var evt in src.Events)
                item.Events[evt.Key] = evt.Value;
            foreach (var p in src.Patterns)
                item.Patterns.Add(new CommandPattern
                {
                    Id           = adv?.AllocatePatternId() ?? p.Id,
                    Label        = p.Label,
                    Pattern      = p.Pattern,
                    InlineScript = p.InlineScript,
                    EventName    = p.EventName,
                    Priority     = p.Priority,
                    IsEnabled    = p.IsEnabled,
                });
            foreach (var v in src.Variables)
                item.Variables.Add(new Core.Models.Variable { Name = v.Name, Value = v.Value });
            return item;
        }

        /// <summary>
        /// Places the copy one cell to the right on the same row: GridX 20 with BoxWidth 120 and
        /// Gap 40 gives 180. Its id is one more than the highest existing id (1 if there are none),
        /// and its name comes from GetDuplicateName. The copy holds no items or NPCs. It is added
        /// to the adventure and to the map, and then link lines are rebuilt.
        /// </summary>
        private void DuplicateLocation(LocationViewModel locVm)
        {
            var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
            // Does nothing when the main window has no MainViewModel or no adventure is loaded.
            if (mainVm?.Adventure is not { } adv) return;

            var src     = locVm.Model;
            var newLoc  = ShallowCopyLocationMeta(src, adv);
            newLoc.Id   = adv.Locations.Count > 0 ? adv.Locations.Max(l => l.Id) + 1 : 1;
            newLoc.Name = GetDuplicateName(src.Name, adv.Locations.Select(l => l.Name));
            newLoc.GridX = src.GridX + (int)(Vm.BoxWidth + Vm.Gap);
            newLoc.GridY = src.GridY;

            adv.Locations.Add(newLoc);
            Vm.Locations.Add(new LocationViewModel(newLoc) { Width = Vm.BoxWidth, Height = Vm.BoxHeight });
            Vm.RebuildLinkLines();
            mainVm.MarkDirty();
            mainVm.StatusText = $"Duplicated location as '{newLoc.Name}'";
        }

        /// <summary>
        /// The copy gets the highest NPC id plus one and a duplicate name. When a location is
        /// given, the new id is added to its NpcIds and its NPC tiles are rebuilt; otherwise the
        /// copy exists only in the adventure's NPC list.
        /// </summary>
        private void DuplicateNPC(NPC src, LocationViewModel? locVm)
        {
            var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
            if (mainVm?.Adventure is not { } adv) return;

            var newNpc  = DeepCopyNPC(src);
            newNpc.Id   = adv.NPCs.Count > 0 ? adv.NPCs.Max(n => n.Id) + 1 : 1;
            newNpc.Name = GetDuplicateName(src.Name, adv.NPCs.Select(n => n.Name));

            adv.NPCs.Add(newNpc);
            if (locVm != null)
            {
                locVm.Model.NpcIds.Add(newNpc.Id);
                locVm.RebuildNpcTiles(adv.NPCs, locVm.Width, locVm.Height);
            }
            mainVm.MarkDirty();
            mainVm.StatusText = $"Duplicated NPC as '{newNpc.Name}'";
        }

        /// <summary>
        /// Item ids come from the adventure's allocator rather than from max + 1. The copy joins
        /// the given location's ItemIds only when a location is passed.
        /// </summary>
        private void DuplicateItem(Item src, LocationViewModel? locVm)
        {
            var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
            if (mainVm?.Adventure is not { } adv) return;

            var newItem = DeepCopyItem(src, adv);
            newItem.Id   = adv.AllocateItemId();
            newItem.Name = GetDuplicateName(src.Name, adv.Items.Select(i => i.Name));

            adv.Items.Add(newItem);
            if (locVm != null)
            {
                locVm.Model.ItemIds.Add(newItem.Id);
                locVm.RebuildItemTiles(adv);
            }
            mainVm.MarkDirty();
            mainVm.StatusText = $"Duplicated item as '{newItem.Name}'";
        }

        #endregion

        /// <summary>
        /// UpdateLayout refreshes the viewport size before it is used. Offsets are clamped at 0: a
        /// box centred at x = 160 in an 800 px viewport scrolls to 0, not −240. The centre is
        /// scaled by the zoom, because the canvas is drawn scaled.
        /// </summary>
        public void CenterOn(LocationViewModel locVm)
        {
            MapScroller.UpdateLayout();
            double cx = (locVm.X + locVm.Width  / 2.0) * Vm.Zoom;
            double cy = (locVm.Y + locVm.Height / 2.0) * Vm.Zoom;
            MapScroller.ScrollToHorizontalOffset(Math.Max(0, cx - MapScroller.ViewportWidth  / 2));
            MapScroller.ScrollToVerticalOffset(  Math.Max(0, cy - MapScroller.ViewportHeight / 2));
        }

        #region Location window

        /// <summary>
        /// Opens the modal location editor, owned by the main window. Only an OK result marks the
        /// document dirty and rebuilds this location's item and NPC tiles and the map's link lines.
        /// With no adventure loaded, null is passed to the window and tiles are not rebuilt.
        /// </summary>
        public void OpenLocationEditor(LocationViewModel locVm)
        {
            var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
            var win = new LocationWindow(locVm, mainVm?.Adventure)
            {
                Owner = Application.Current.MainWindow
            };
            if (win.ShowDialog() == true)
            {
                (Application.Current.MainWindow?.DataContext as MainViewModel)?.MarkDirty();

                // Refresh tile labels
                if (mainVm?.Adventure != null)
                {
                    locVm.RebuildItemTiles(mainVm.Adventure);
                    locVm.RebuildNpcTiles(mainVm.Adventure.NPCs, locVm.Width, locVm.Height);
                }
                Vm?.RebuildLinkLines();
            }
        }

        private void OpenScriptEditor(LocationViewModel locVm)
        {
            // The title falls back to "Location #<id>" when the name is empty, and the location's
            // current event dictionary is handed in.
            var win = new ScriptEditorWindow(
                locVm.Name.Length > 0 ? locVm.Name : $"Location #{locVm.Id}",
                "Location",
                locVm.Model.Events,
                null,
                null,
                null)
            {
                Owner = Application.Current.MainWindow
            };
            if (win.ShowDialog() == true)
            {
                // Clearing before copying back makes the dialog's result the complete set, so an
                // event removed in the editor disappears from the location too.
                locVm.Model.Events.Clear();
                foreach (var kv in win.GetScripts())
                    locVm.Model.Events[kv.Key] = kv.Value;
                (Application.Current.MainWindow?.DataContext as MainViewModel)?.MarkDirty();
            }
        }

        #endregion

        #region Cut / Copy / Paste — Locations

        /// <summary>
        /// A cut leaves the location on the map and in the adventure until it is pasted. The clip
        /// captures metadata plus the current item and NPC id lists, and the source box is faded to
        /// 0.4 opacity and deselected. ClearCutHighlight runs first, so an earlier cut source
        /// regains full opacity. Both other clips are dropped.
        /// </summary>
        private void CutLocation(LocationViewModel locVm)
        {
            ClearCutHighlight();
            var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
            if (mainVm?.Adventure == null) return;

            _locationClip = new LocationClip(
                ShallowCopyLocationMeta(locVm.Model, mainVm.Adventure),
                new List<int>(locVm.Model.ItemIds),
                new List<int>(locVm.Model.NpcIds),
                locVm.Model.Id,
                locVm,
                IsCut: true);
            _npcClip   = null;
            _itemClip  = null;
            locVm.Opacity    = 0.4;
            locVm.IsSelected = false;
            mainVm.StatusText = $"Cut '{locVm.DisplayName}' — right-click canvas to paste, or Ctrl+V";
        }

        /// <summary>
        /// A copy captures metadata only, with empty content lists, so pasting it yields an empty
        /// location; the source keeps its opacity and selection.
        /// </summary>
        private void CopyLocation(LocationViewModel locVm)
        {
            ClearCutHighlight();
            var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
            if (mainVm?.Adventure == null) return;

            _locationClip = new LocationClip(
                ShallowCopyLocationMeta(locVm.Model, mainVm.Adventure),
                new List<int>(),
                new List<int>(),
                locVm.Model.Id,
                locVm,
                IsCut: false);
            _npcClip  = null;
            _itemClip = null;
            mainVm.StatusText = $"Copied '{locVm.DisplayName}' — right-click canvas to paste, or Ctrl+V";
        }

        /// <summary>
        /// Pastes at the snapped canvas position. A cut reuses the original id and name, reattaches
        /// the saved item and NPC ids, and removes the source model and box after adding the new
        /// one. A copy gets the next free id and a duplicate name. In both cases the clip is
        /// cleared and link lines are rebuilt.
        /// </summary>
        private void PasteLocation(Point canvasPosition)
        {
            if (_locationClip == null) return;
            var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
            if (mainVm?.Adventure is not { } adv) return;

            var src    = _locationClip.Data;
            var newLoc = ShallowCopyLocationMeta(src, adv);
            newLoc.Id  = _locationClip.IsCut ? _locationClip.OriginalId : NextLocationId(adv);
            newLoc.Name = _locationClip.IsCut
                ? src.Name
                : GetDuplicateName(src.Name, adv.Locations.Select(l => l.Name));

            var pos    = Vm.SnapToGrid(canvasPosition.X, canvasPosition.Y);
            newLoc.GridX = (int)pos.X;
            newLoc.GridY = (int)pos.Y;

            if (_locationClip.IsCut)
            {
                // Move the location: restore original ID, restore content, update NPC CurrentLocationId
                newLoc.ItemIds.AddRange(_locationClip.ItemIds);
                newLoc.NpcIds.AddRange(_locationClip.NpcIds);

                // Each listed NPC whose CurrentLocationId equals the original id is given the
                // pasted location's id; NPCs with any other current location are left alone.
                foreach (var npcId in _locationClip.NpcIds)
                {
                    var npc = adv.NPCs.FirstOrDefault(n => n.Id == npcId);
                    if (npc != null && npc.CurrentLocationId == _locationClip.OriginalId)
                        npc.CurrentLocationId = newLoc.Id;
                }
            }

            adv.Locations.Add(newLoc);
            // IsStartLocation is derived from the id, so a cut start location keeps its start
            // marker after the move.
            var locVm = new LocationViewModel(newLoc)
            {
                Width  = Vm.BoxWidth,
                Height = Vm.BoxHeight,
                IsStartLocation = newLoc.Id == adv.StartLocationId
            };
            // Only a cut carries contents, so tiles are built only in that case.
            if (_locationClip.IsCut)
            {
                locVm.RebuildItemTiles(adv);
                locVm.RebuildNpcTiles(adv.NPCs, locVm.Width, locVm.Height);
            }
            Vm.Locations.Add(locVm);

            // Remove the cut source
            if (_locationClip.IsCut)
            {
                // Until these two removals run, the source and the pasted location share one id in
                // both lists.
                adv.Locations.Remove(_locationClip.SourceVm.Model);
                Vm.Locations.Remove(_locationClip.SourceVm);
            }

            _locationClip = null;
            Vm.RebuildLinkLines();
            mainVm.MarkDirty();
            mainVm.StatusText = $"Pasted '{newLoc.Name}'";
        }

        /// <summary>
        /// Ids 1, 4 and 9 give 10; an empty list gives 1.
        /// </summary>
        private static int NextLocationId(Adventure adv) =>
            adv.Locations.Count > 0 ? adv.Locations.Max(l => l.Id) + 1 : 1;

        /// <summary>
        /// Adds an empty location at the free cell nearest the click, then opens its editor. The
        /// location is added and the document marked dirty before the editor opens, so it stays
        /// whatever the dialog returns. If every cell is taken, nothing is added and the status
        /// text says so.
        /// </summary>
        private void AddLocationAt(Point canvasPosition)
        {
            var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
            if (mainVm?.Adventure is not { } adv) return;

            var snapped = Vm.SnapToGrid(canvasPosition.X, canvasPosition.Y);
            var free    = FindFreeCell(snapped);
            if (free == null)
            {
                mainVm.StatusText = "No free grid cell — enlarge the grid (Tools ▸ Grid…)";
                return;
            }

            var loc = new Location { Id = NextLocationId(adv), GridX = (int)free.Value.X, GridY = (int)free.Value.Y };
            adv.Locations.Add(loc);
            var locVm = new LocationViewModel(loc) { Width = Vm.BoxWidth, Height = Vm.BoxHeight };
            Vm.Locations.Add(locVm);
            mainVm.MarkDirty();
            mainVm.StatusText = $"Added location #{loc.Id}";
            OpenLocationEditor(locVm);
        }

        /// <summary>
        /// Boxes sit at Gap/2 + index × cell, so cell indices are recovered by subtracting Gap/2,
        /// dividing by the cell size and rounding: with BoxWidth 120 and Gap 40, X 500 gives (500 −
        /// 20) / 160 = 3, column 3. Free cells are ordered by Manhattan distance from the start,
        /// and OrderBy is stable, so ties go to the earlier cell in row-major order. Returns null
        /// when no cell is free, including zero rows or columns.
        /// </summary>
        private Point? FindFreeCell(Point start)
        {
            double cellW = Vm.BoxWidth + Vm.Gap;
            double cellH = Vm.BoxHeight + Vm.Gap;
            var taken = Vm.Locations
                .Select(l => ((int)Math.Round((l.X - Vm.Gap / 2) / cellW),
                              (int)Math.Round((l.Y - Vm.Gap / 2) / cellH)))
                .ToHashSet();

            int sc = (int)Math.Round((start.X - Vm.Gap / 2) / cellW);
            int sr = (int)Math.Round((start.Y - Vm.Gap / 2) / cellH);

            return Enumerable.Range(0, Vm.Rows)
                .SelectMany(r => Enumerable.Range(0, Vm.Columns)
                    .Select(c => (col: c, row: r)))
                .Where(p => !taken.Contains(p))
                .OrderBy(p => Math.Abs(p.col - sc) + Math.Abs(p.row - sr))
                .Select(p => (Point?)new Point(Vm.Gap / 2 + p.col * cellW, Vm.Gap / 2 + p.row * cellH))
                .FirstOrDefault();
        }

        /// <summary>
        /// Called from Escape and the canvas menu. It restores the cut source's opacity before
        /// dropping all three clips. A cut NPC or item was already removed from the adventure when
        /// it was cut, so dropping its clip leaves it out.
        /// </summary>
        private void CancelClipboard()
        {
            ClearCutHighlight();
            _locationClip = null;
            _npcClip      = null;
            _itemClip     = null;
            var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
            if (mainVm != null) mainVm.StatusText = "Clipboard cleared";
        }

        /// <summary>
        /// Only a location cut fades its source, so only that case needs restoring.
        /// </summary>
        private void ClearCutHighlight()
        {
            if (_locationClip?.IsCut == true)
                _locationClip.SourceVm.Opacity = 1.0;
        }

        #endregion

        #region Tool mode helpers

        /// <summary>
        /// The map view model creates the item and attaches it to the location first. When the
        /// open-on-create setting is on, cancelling the editor removes the item from the adventure
        /// and from the location and rebuilds the tiles. With the setting off, the item stays and
        /// the document is marked dirty.
        /// </summary>
        private void HandleItemToolClick(LocationViewModel locVm)
        {
            var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
            if (mainVm?.Adventure == null) return;

            var newItem = Vm.CreateItemAtLocation(locVm, mainVm.Adventure);
            // Open the editor on the new item immediately
            if (mainVm.Settings.OpenItemEditorOnCreate)
            {
                var win = new ItemWindow(newItem, mainVm.Adventure) { Owner = Application.Current.MainWindow };
                if (win.ShowDialog() == true)
                {
                    mainVm.MarkDirty();
                    locVm.RebuildItemTiles(mainVm.Adventure);
                }
                else
                {
                    // Remove the placeholder on cancel
                    mainVm.Adventure.Items.Remove(newItem);
                    locVm.Model.ItemIds.Remove(newItem.Id);
                    locVm.RebuildItemTiles(mainVm.Adventure);
                }
            }
            else
            {
                mainVm.MarkDirty();
            }
        }

        /// <summary>
        /// Edits any item; on OK it marks the document dirty and rebuilds the item and NPC tiles of
        /// every location on the map.
        /// </summary>
        public void OpenItemEditor(Core.Models.Item item)
        {
            var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
            var win = new ItemWindow(item, mainVm?.Adventure)
            {
                Owner = Application.Current.MainWindow
            };
            if (win.ShowDialog() == true)
            {
                mainVm?.MarkDirty();
                if (mainVm?.Adventure != null)
                    foreach (var lvm in Vm.Locations)
                    {
                        lvm.RebuildItemTiles(mainVm.Adventure);
                        lvm.RebuildNpcTiles(mainVm.Adventure.NPCs, lvm.Width, lvm.Height);
                    }
            }
        }

        /// <summary>
        /// The NPC is created at the location before the window opens, and that location's id is
        /// passed as the editor's current location. Cancelling removes the NPC from the adventure's
        /// list and from the location's NpcIds.
        /// </summary>
        private void HandleNPCToolClick(LocationViewModel locVm)
        {
            var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
            if (mainVm?.Adventure == null) return;

            // Open the editor with the adventure so the location picker works
            var newNpc = Vm.CreateNPCAtLocation(locVm, mainVm.Adventure).Model;
            var win = new NPCWindow(newNpc, mainVm.Adventure, currentLocationId: locVm.Model.Id)
            {
                Owner = Application.Current.MainWindow
            };
            if (win.ShowDialog() == true)
            {
                mainVm.MarkDirty();
                locVm.RebuildNpcTiles(mainVm.Adventure.NPCs, locVm.Width, locVm.Height);
            }
            else
            {
                mainVm.Adventure.NPCs.Remove(newNpc);
                locVm.Model.NpcIds.Remove(newNpc.Id);
            }
        }

        /// <summary>
        /// locVm only supplies the default current location (0 when absent) and is the single
        /// location whose NPC tiles are rebuilt on OK.
        /// </summary>
        public void OpenNPCEditor(Core.Models.NPC npc, LocationViewModel? locVm = null)
        {
            var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
            int defaultLocId = locVm?.Model.Id ?? 0;
            var win = new NPCWindow(npc, mainVm?.Adventure, currentLocationId: defaultLocId)
            {
                Owner = Application.Current.MainWindow
            };
            if (win.ShowDialog() == true)
            {
                mainVm?.MarkDirty();
                if (locVm != null && mainVm?.Adventure != null)
                    locVm.RebuildNpcTiles(mainVm.Adventure.NPCs, locVm.Width, locVm.Height);
            }
        }

        #endregion

        #region NPC cut / copy / paste

        /// <summary>
        /// Removes the NPC's id from the given location and the NPC from the adventure, rebuilding
        /// tiles only when a location is passed. It does nothing without an adventure, and callers
        /// mark the document dirty.
        /// </summary>
        private void DeleteNpc(NPC npc, LocationViewModel? locVm)
        {
            var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
            if (mainVm?.Adventure == null) return;
            locVm?.Model.NpcIds.Remove(npc.Id);
            mainVm.Adventure.NPCs.Remove(npc);
            if (locVm != null)
                locVm.RebuildNpcTiles(mainVm.Adventure.NPCs, locVm.Width, locVm.Height);
        }

        /// <summary>
        /// Marks presses on NPC tiles handled so they don't route on to handlers of enclosing
        /// elements. Middle-click opens a menu for this NPC and makes it the Delete key's target; a
        /// double-click opens the NPC editor. The owning location is the first one whose NpcIds
        /// contains the NPC's id, and may be null.
        /// </summary>
        private void NPCTile_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not NPCTileViewModel tileVm) return;
            e.Handled = true;

            // Middle-click → quick context menu for just this NPC
            if (e.ChangedButton == MouseButton.Middle)
            {
                var locVm = Vm?.Locations.FirstOrDefault(l => l.Model.NpcIds.Contains(tileVm.Model.Id));
                // Without an owning location the Delete key gets no NPC target, though the menu
                // entries still run with a null location.
                _pendingDeleteNpc = locVm != null ? (tileVm.Model, locVm) : null;
                _pendingDeleteItem = null;

                var ctx = new ContextMenu();

                var cutItem = new MenuItem { Header = "✂️ Cut NPC" };
                cutItem.Click += (_, _) => CutNPC(tileVm.Model, locVm);
                ctx.Items.Add(cutItem);

                var copyItem = new MenuItem { Header = "📋 Copy NPC" };
                copyItem.Click += (_, _) => CopyNPC(tileVm.Model);
                ctx.Items.Add(copyItem);

                ctx.Items.Add(new Separator());
                var npcDup = new MenuItem { Header = "⧉ Duplicate NPC" };
                npcDup.Click += (_, _) => DuplicateNPC(tileVm.Model, locVm);
                ctx.Items.Add(npcDup);

                ctx.Items.Add(new Separator());
                var delNpc = new MenuItem { Header = "🗑 Delete NPC" };
                delNpc.Click += (_, _) =>
                {
                    // The menu entry confirms on its own and clears the pending NPC, so a later
                    // Delete key press won't ask again.
                    if (!Confirm($"Delete NPC \"{tileVm.Model.Name}\"?")) return;
                    DeleteNpc(tileVm.Model, locVm);
                    _pendingDeleteNpc = null;
                    (Application.Current.MainWindow?.DataContext as MainViewModel)?.MarkDirty();
                };
                ctx.Items.Add(delNpc);

                ctx.IsOpen = true;
                return;
            }

            // Double-click → open editor
            if (e.ClickCount == 2)
            {
                var locVm = Vm?.Locations.FirstOrDefault(l => l.Model.NpcIds.Contains(tileVm.Model.Id));
                OpenNPCEditor(tileVm.Model, locVm);
            }
        }

        /// <summary>
        /// When both the location and the adventure are known, cutting removes the NPC from both at
        /// once and keeps a detached copy; the paste later creates a new NPC with a new id. The
        /// location clip is cleared, but an item clip is kept.
        /// </summary>
        private void CutNPC(NPC src, LocationViewModel? locVm)
        {
            _npcClip       = new NpcClip(DeepCopyNPC(src), IsCut: true);
            _locationClip  = null;

            var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
            if (locVm != null && mainVm?.Adventure != null)
            {
                locVm.Model.NpcIds.Remove(src.Id);
                mainVm.Adventure.NPCs.Remove(src);
                locVm.RebuildNpcTiles(mainVm.Adventure.NPCs, locVm.Width, locVm.Height);
                mainVm.MarkDirty();
            }
            mainVm!.StatusText = $"Cut NPC '{src.Name}' — right-click a location then Paste NPC, or Ctrl+V";
        }

        /// <summary>
        /// Copying leaves the adventure unchanged, and the clip survives pasting, so the same NPC
        /// can be pasted repeatedly.
        /// </summary>
        private void CopyNPC(NPC src)
        {
            _npcClip      = new NpcClip(DeepCopyNPC(src), IsCut: false);
            _locationClip = null;
            var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
            mainVm!.StatusText = $"Copied NPC '{src.Name}' — right-click a location then Paste NPC, or Ctrl+V";
        }

        /// <summary>
        /// Each paste gets the highest NPC id plus one and has its current location set to the
        /// target. A cut keeps its name and empties the clip after one paste; a copy gets a
        /// duplicate name such as "Guard1".
        /// </summary>
        private void PasteNPC(LocationViewModel targetLocVm)
        {
            if (_npcClip == null) return;
            var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
            if (mainVm?.Adventure is not { } adv) return;

            var src   = _npcClip.Data;
            var npc   = DeepCopyNPC(src);
            npc.Id    = adv.NPCs.Count > 0 ? adv.NPCs.Max(n => n.Id) + 1 : 1;
            npc.Name  = _npcClip.IsCut ? src.Name : GetDuplicateName(src.Name, adv.NPCs.Select(n => n.Name));
            npc.CurrentLocationId = targetLocVm.Id;

            adv.NPCs.Add(npc);
            targetLocVm.Model.NpcIds.Add(npc.Id);
            targetLocVm.RebuildNpcTiles(adv.NPCs, targetLocVm.Width, targetLocVm.Height);

            if (_npcClip.IsCut) _npcClip = null;
            mainVm.MarkDirty();
            mainVm.StatusText = $"Pasted NPC '{npc.Name}' → '{targetLocVm.DisplayName}'";
        }

        #endregion

        #region Item cut / copy / paste

        /// <summary>
        /// Like CutNPC, the item leaves the location and the adventure at once when both are known.
        /// DeepCopyItem receives the adventure here, so the clip's patterns already carry fresh
        /// ids.
        /// </summary>
        private void CutItem(Item src, LocationViewModel? locVm)
        {
            var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
            _itemClip     = new ItemClip(DeepCopyItem(src, mainVm?.Adventure), IsCut: true);
            _locationClip = null;

            if (locVm != null && mainVm?.Adventure != null)
            {
                locVm.Model.ItemIds.Remove(src.Id);
                // Also remove from adventure.Items
                RemoveOrphanedItem(src.Id, mainVm.Adventure);
                locVm.RebuildItemTiles(mainVm.Adventure);
                mainVm.MarkDirty();
            }
            mainVm!.StatusText = $"Cut item '{src.Name}' — right-click a location then Paste Item, or Ctrl+V";
        }

        /// <summary>
        /// Removes the first item with that id, if there is one.
        /// </summary>
        private static void RemoveOrphanedItem(int itemId, Adventure adv)
        {
            var item = adv.Items.FirstOrDefault(i => i.Id == itemId);
            if (item != null) adv.Items.Remove(item);
        }

        /// <summary>
        /// Copying changes nothing in the adventure, and the clip survives pastes.
        /// </summary>
        private void CopyItem(Item src)
        {
            var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
            _itemClip     = new ItemClip(DeepCopyItem(src, mainVm?.Adventure), IsCut: false);
            _locationClip = null;
            mainVm!.StatusText = $"Copied item '{src.Name}' — right-click a location then Paste Item, or Ctrl+V";
        }

        /// <summary>
        /// Each paste allocates a new item id, which goes into the target's ItemIds, and
        /// DeepCopyItem allocates fresh pattern ids once more. The clip is cleared only after
        /// pasting a cut.
        /// </summary>
        private void PasteItem(LocationViewModel targetLocVm)
        {
            if (_itemClip == null) return;
            var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
            if (mainVm?.Adventure is not { } adv) return;

            var src  = _itemClip.Data;
            var item = DeepCopyItem(src, adv);
            item.Id   = adv.AllocateItemId();
            item.Name = _itemClip.IsCut ? src.Name : GetDuplicateName(src.Name, adv.Items.Select(i => i.Name));

            adv.Items.Add(item);
            targetLocVm.Model.ItemIds.Add(item.Id);
            targetLocVm.RebuildItemTiles(adv);

            if (_itemClip.IsCut) _itemClip = null;
            mainVm.MarkDirty();
            mainVm.StatusText = $"Pasted item '{item.Name}' → '{targetLocVm.DisplayName}'";
        }

        #endregion

        #region Per-item context menu

        /// <summary>
        /// Besides the location's list, the id is removed from every adventure item's
        /// ContainedItemIds, so no item in the adventure still lists it as contents.
        /// </summary>
        private void DeleteItem(Item item, LocationViewModel? locVm)
        {
            var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
            if (mainVm?.Adventure == null) return;

            locVm?.Model.ItemIds.Remove(item.Id);
            foreach (var container in mainVm.Adventure.Items)
                container.ContainedItemIds.Remove(item.Id);
            mainVm.Adventure.Items.Remove(item);
            if (locVm != null)
                locVm.RebuildItemTiles(mainVm.Adventure);
        }

        /// <summary>
        /// Mirrors NPCTile_MouseDown for item tiles. The tile's Item exposes an Id, used to find
        /// the owning location, and a Model, which the operations act on.
        /// </summary>
        private void ItemTile_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not ItemTileViewModel tileVm) return;
            e.Handled = true;

            // Middle-click → quick context menu for just this item
            if (e.ChangedButton == MouseButton.Middle)
            {
                var locVm = Vm?.Locations.FirstOrDefault(l => l.Model.ItemIds.Contains(tileVm.Item.Id));
                _pendingDeleteItem = locVm != null ? (tileVm.Item.Model, locVm) : null;
                _pendingDeleteNpc  = null;

                var ctx = new ContextMenu();

                var itemCut = new MenuItem { Header = "✂️ Cut Item" };
                itemCut.Click += (_, _) => CutItem(tileVm.Item.Model, locVm);
                ctx.Items.Add(itemCut);

                var itemCopy = new MenuItem { Header = "📋 Copy Item" };
                itemCopy.Click += (_, _) => CopyItem(tileVm.Item.Model);
                ctx.Items.Add(itemCopy);

                ctx.Items.Add(new Separator());
                var itemDup = new MenuItem { Header = "⧉ Duplicate Item" };
                itemDup.Click += (_, _) => DuplicateItem(tileVm.Item.Model, locVm);
                ctx.Items.Add(itemDup);

                ctx.Items.Add(new Separator());
                var delItem = new MenuItem { Header = "🗑 Delete Item" };
                delItem.Click += (_, _) =>
                {
                    if (!Confirm($"Delete item \"{tileVm.Item.Model.Name}\"?")) return;
                    DeleteItem(tileVm.Item.Model, locVm);
                    _pendingDeleteItem = null;
                    (Application.Current.MainWindow?.DataContext as MainViewModel)?.MarkDirty();
                };
                ctx.Items.Add(delItem);

                ctx.IsOpen = true;
                return;
            }

            // Double-click → open editor
            if (e.ClickCount == 2)
            {
                var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
                // OpenItemEditor already rebuilds every location's tiles on OK; the owning
                // location is rebuilt once more here whatever the dialog returned.
                OpenItemEditor(tileVm.Item.Model);
                if (mainVm?.Adventure != null)
                    Vm.Locations.FirstOrDefault(l => l.Model.ItemIds.Contains(tileVm.Item.Id))
                        ?.RebuildItemTiles(mainVm.Adventure);
            }
        }

        #endregion

        #region Location drag handling

        /// <summary>
        /// A right press builds this location's context menu. Otherwise the active tool decides:
        /// Link passes the box to the view model, and AddItem or AddNPC create content in it. In
        /// any other mode, a double-click opens the editor and a single click updates the selection
        /// and prepares a drag.
        /// </summary>
        private void LocationBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not LocationViewModel locVm) return;
            e.Handled = true;
            Focus();

            if (e.RightButton == MouseButtonState.Pressed)
            {
                var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
                var ctx    = new ContextMenu();

                // ── Edit / script items ───────────────────────────────────────────
                var editLoc = new MenuItem { Header = "✏ Edit Location…" };
                editLoc.Click += (_, _) => OpenLocationEditor(locVm);
                ctx.Items.Add(editLoc);

                var scriptItem = new MenuItem { Header = "📝 Edit Scripts…" };
                scriptItem.Click += (_, _) => OpenScriptEditor(locVm);
                ctx.Items.Add(scriptItem);

                ctx.Items.Add(new Separator());

                // The entry is checked when this location is already the start, and disabled
                // without an adventure. Clicking it sets the id on the adventure and calls
                // SetStartLocation on the map view model.
                var setStart = new MenuItem
                {
                    Header  = "⭐ Set as Start Location",
                    IsEnabled = mainVm?.Adventure != null,
                    IsChecked = mainVm?.Adventure?.StartLocationId == locVm.Id
                };
                setStart.Click += (_, _) =>
                {
                    if (mainVm?.Adventure == null) return;
                    mainVm.Adventure.StartLocationId = locVm.Id;
                    Vm.SetStartLocation(locVm.Id);
                    mainVm.MarkDirty();
                    mainVm.StatusText = $"Start location set to '{locVm.DisplayName}'";
                };
                ctx.Items.Add(setStart);

                // ── Cut / copy (single location) ─────────────────────────────────
                var cutLoc = new MenuItem { Header = "✂️ Cut Location\tCtrl+X" };
                cutLoc.Click += (_, _) => CutLocation(locVm);
                ctx.Items.Add(cutLoc);

                var copyLoc = new MenuItem { Header = "📋 Copy Location\tCtrl+C" };
                copyLoc.Click += (_, _) => CopyLocation(locVm);
                ctx.Items.Add(copyLoc);

                var dupLoc = new MenuItem { Header = "⧉ Duplicate Location" };
                dupLoc.Click += (_, _) => DuplicateLocation(locVm);
                ctx.Items.Add(dupLoc);

                // ── Paste entries (shown when there is something in the clipboard) ─
                if (_npcClip != null)
                {
                    // Paste entries appear here only for a held NPC or item clip; a location clip
                    // is pasted from the background menu instead.
                    var pasteNpc = new MenuItem { Header = $"📋 Paste NPC '{_npcClip.Data.Name}' Here\tCtrl+V" };
                    pasteNpc.Click += (_, _) => PasteNPC(locVm);
                    ctx.Items.Add(pasteNpc);
                }
                if (_itemClip != null)
                {
                    var pasteItem = new MenuItem { Header = $"📋 Paste Item '{_itemClip.Data.Name}' Here\tCtrl+V" };
                    pasteItem.Click += (_, _) => PasteItem(locVm);
                    ctx.Items.Add(pasteItem);
                }

                ctx.Items.Add(new Separator());

                // ── Delete ────────────────────────────────────────────────────────
                var del = new MenuItem { Header = "🗑 Delete Location" };
                del.Click += (_, _) =>
                {
                    // The warning mentions contents only when the location holds any items or
                    // NPCs.
                    bool anyContent = locVm.Model.ItemIds.Count + locVm.Model.NpcIds.Count > 0;
                    var msg = anyContent
                        ? $"Delete location {FormatLocationName(locVm.Model)}?\nAll items and NPCs in this location will also be deleted."
                        : $"Delete location {FormatLocationName(locVm.Model)}?";
                    if (!Confirm(msg)) return;
                    // Selecting only this box, non-additively, before DeleteSelected limits the
                    // delete to it and drops any other selection.
                    Vm.SelectLocation(locVm, false);
                    Vm.DeleteSelected(mainVm?.Adventure);
                    mainVm?.MarkDirty();
                };
                ctx.Items.Add(del);

                ctx.IsOpen = true;
                e.Handled = true;
                return;
            }

            var vm = Vm;

            switch (vm.ActiveTool)
            {
                case ToolMode.Link:
                    vm.HandleLinkClick(locVm);
                    break;

                case ToolMode.AddItem:
                    HandleItemToolClick(locVm);
                    break;

                case ToolMode.AddNPC:
                    HandleNPCToolClick(locVm);
                    e.Handled = true;
                    break;

                default:
                    // Double-click → open editor
                    if (e.ClickCount == 2)
                    {
                        OpenLocationEditor(locVm);
                        break;
                    }

                    // Single-click → select + prepare drag
                    bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
                    // With Ctrl the box is passed to SelectLocation as additive. A plain click on
                    // an unselected box selects only that box, while a plain click on an already
                    // selected box keeps the whole selection so a group can be dragged.
                    if (ctrl || !locVm.IsSelected)
                        vm.SelectLocation(locVm, ctrl);

                    // Every selected box's position is recorded so they all move by the same
                    // delta. Capturing the mouse keeps move and up events coming to this box even
                    // after the pointer leaves it.
                    _dragStartMouse = e.GetPosition(MainCanvas);
                    _dragStartPositions.Clear();
                    foreach (var sel in vm.SelectedLocations)
                        _dragStartPositions[sel] = new Point(sel.X, sel.Y);

                    _isDragging = false;
                    fe.CaptureMouse();
                    break;
            }
        }

        /// <summary>
        /// While the left button stays down after a press on a box, each move sets every recorded
        /// box to its start position plus the total delta, clamped at 0. A box starting at (200,
        /// 100) dragged by (−250, 30) lands at (0, 130). AlwaysSnapped mode then snaps each
        /// position, and link lines are rebuilt on every move.
        /// </summary>
        private void LocationBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (_dragStartPositions.Count == 0 || e.LeftButton != MouseButtonState.Pressed)
                return;

            var current = e.GetPosition(MainCanvas);
            var delta   = current - _dragStartMouse;

            if (!_isDragging && (Math.Abs(delta.X) > 4 || Math.Abs(delta.Y) > 4))
                _isDragging = true;

            if (!_isDragging) return;

            var vm      = Vm;
            bool snap   = vm?.Settings.GridSnap == GridSnapMode.AlwaysSnapped;

            foreach (var (locVm, orig) in _dragStartPositions)
            {
                double newX = Math.Max(0, orig.X + delta.X);
                double newY = Math.Max(0, orig.Y + delta.Y);

                if (snap && vm != null)
                {
                    var snapPos = vm.SnapToGrid(newX, newY);
                    newX = snapPos.X;
                    newY = snapPos.Y;
                }

                locVm.X = newX;
                locVm.Y = newY;
            }

            Vm?.RebuildLinkLines();
        }

        /// <summary>
        /// After a real drag, SnapThenFree snaps each moved box once and the document is marked
        /// dirty. A click without a drag changes nothing. Capture is released and drag state
        /// cleared either way.
        /// </summary>
        private void LocationBox_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragStartPositions.Count == 0) return;

            if (_isDragging)
            {
                // Optional free-move snap on release
                var vm = Vm;
                if (vm != null && vm.Settings.GridSnap == GridSnapMode.SnapThenFree)
                {
                    foreach (var locVm in _dragStartPositions.Keys)
                    {
                        var snapped = vm.SnapToGrid(locVm.X, locVm.Y);
                        locVm.X = snapped.X;
                        locVm.Y = snapped.Y;
                    }
                    vm.RebuildLinkLines();
                }

                (Application.Current.MainWindow?.DataContext as MainViewModel)?.MarkDirty();
            }

            (sender as FrameworkElement)?.ReleaseMouseCapture();
            _dragStartPositions.Clear();
            _isDragging = false;
        }

        #endregion

        #region Canvas rubber band

        /// <summary>
        /// Only presses whose original source is a Canvas, an Ellipse or a Line go further; any
        /// other source returns at once.
        /// </summary>
        private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only start rubber band on background (not on link lines or other canvases)
            if (e.OriginalSource is not Canvas and not Ellipse and not System.Windows.Shapes.Line)
                return;

            // A left press on the background clears the tile targets, so Delete applies to
            // locations again.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                _pendingDeleteItem = null;
                _pendingDeleteNpc  = null;
            }

            Focus();

            if (e.RightButton == MouseButtonState.Pressed)
            {
                // Capture the canvas position now, before the context menu opens
                var pastePos = e.GetPosition(MainCanvas);

                var ctx = new ContextMenu();

                var addLoc = new MenuItem { Header = "➕ Add Location Here" };
                addLoc.Click += (_, _) => AddLocationAt(pastePos);
                ctx.Items.Add(addLoc);

                // The paste and cancel entries appear only while a location is on the clipboard;
                // the paste label says whether it moves the location or pastes a copy.
                if (_locationClip != null)
                {
                    ctx.Items.Add(new Separator());
                    var paste = new MenuItem
                    {
                        Header = _locationClip.IsCut
                            ? $"📋 Paste Location '{_locationClip.Data.Name}' Here"
                            : $"📋 Paste Copy of '{_locationClip.Data.Name}' Here"
                    };
                    paste.Click += (_, _) => PasteLocation(pastePos);
                    ctx.Items.Add(paste);

                    var cancel = new MenuItem { Header = "✖ Cancel Cut/Copy" };
                    cancel.Click += (_, _) => CancelClipboard();
                    ctx.Items.Add(cancel);
                }

                ctx.IsOpen = true;
                e.Handled  = true;
                return;
            }

            // Without Ctrl the selection is cleared first. The band starts as a zero-size
            // rectangle at the press point, and the canvas captures the mouse so the band keeps
            // following the pointer outside it.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Clear selection, then start rubber band
                if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                    Vm?.ClearSelection();

                _rubberBandStart = e.GetPosition(MainCanvas);
                _isRubberBanding = true;
                Canvas.SetLeft(RubberBandRect, _rubberBandStart.X);
                Canvas.SetTop(RubberBandRect,  _rubberBandStart.Y);
                RubberBandRect.Width      = 0;
                RubberBandRect.Height     = 0;
                RubberBandRect.Visibility = Visibility.Visible;
                MainCanvas.CaptureMouse();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Normalises the rectangle so it can be dragged in any direction: start (200, 150) and
        /// pointer (120, 300) give left 120, top 150, width 80, height 150.
        /// </summary>
        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isRubberBanding || e.LeftButton != MouseButtonState.Pressed) return;

            var current = e.GetPosition(MainCanvas);
            double x    = Math.Min(current.X, _rubberBandStart.X);
            double y    = Math.Min(current.Y, _rubberBandStart.Y);
            double w    = Math.Abs(current.X - _rubberBandStart.X);
            double h    = Math.Abs(current.Y - _rubberBandStart.Y);

            Canvas.SetLeft(RubberBandRect, x);
            Canvas.SetTop(RubberBandRect,  y);
            RubberBandRect.Width  = w;
            RubberBandRect.Height = h;
        }

        /// <summary>
        /// A band under 4 px in both width and height counts as a click and adds nothing; since
        /// both must be small, a 2 × 100 band still selects. Every box the band touches, not only
        /// boxes fully inside it, is added to the selection.
        /// </summary>
        private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isRubberBanding) return;
            _isRubberBanding = false;
            RubberBandRect.Visibility = Visibility.Collapsed;
            MainCanvas.ReleaseMouseCapture();

            var band = new Rect(
                Canvas.GetLeft(RubberBandRect),
                Canvas.GetTop(RubberBandRect),
                RubberBandRect.Width,
                RubberBandRect.Height);

            if (band.Width < 4 && band.Height < 4) return; // was just a click

            var vm = Vm;
            if (vm == null) return;

            foreach (var locVm in vm.Locations)
            {
                var locRect = new Rect(locVm.X, locVm.Y, locVm.Width, locVm.Height);
                if (band.IntersectsWith(locRect))
                    vm.SelectLocation(locVm, true);
            }
        }

        #endregion

        #region Keyboard shortcuts

        /// <summary>
        /// Delete removes, in order of priority, a middle-clicked item, then a middle-clicked NPC,
        /// and otherwise the selected locations, each after confirmation. Escape clears the
        /// clipboard. Ctrl+C and Ctrl+X act on the primary selection only. Ctrl+V pastes a held
        /// location, otherwise any held NPC and item into the primary selection.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

            // ── Delete ────────────────────────────────────────────────────────────
            if (e.Key == Key.Delete)
            {
                var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;

                if (_pendingDeleteItem is { } pendingItem)
                {
                    var (item, locVm) = pendingItem;
                    if (Confirm($"Delete item \"{item.Name}\"?"))
                    {
                        DeleteItem(item, locVm);
                        mainVm?.MarkDirty();
                    }
                    // The pending tile is cleared even when the user declines, so the next Delete
                    // press goes to the locations.
                    _pendingDeleteItem = null;
                    e.Handled = true;
                    return;
                }

                if (_pendingDeleteNpc is { } pendingNpc)
                {
                    var (npc, locVm) = pendingNpc;
                    if (Confirm($"Delete NPC \"{npc.Name}\"?"))
                    {
                        DeleteNpc(npc, locVm);
                        mainVm?.MarkDirty();
                    }
                    _pendingDeleteNpc = null;
                    e.Handled = true;
                    return;
                }

                var selected = Vm?.Locations.Where(l => l.IsSelected).ToList();
                if (selected?.Count > 0)
                {
                    // One message covers every selected location; the contents warning appears if
                    // any one of them holds items or NPCs.
                    bool anyContent = selected.Any(l => l.Model.ItemIds.Count + l.Model.NpcIds.Count > 0);
                    string names = string.Join(", ", selected.Select(l => FormatLocationName(l.Model)));
                    string msg = selected.Count == 1
                        ? $"Delete location {names}?{(anyContent ? "\nAll items and NPCs in this location will also be deleted." : "")}"
                        : $"Delete {selected.Count} locations ({names})?{(anyContent ? "\nAll items and NPCs in these locations will also be deleted." : "")}";
                    if (Confirm(msg))
                    {
                        Vm!.DeleteSelected(mainVm?.Adventure);
                        mainVm?.MarkDirty();
                    }
                }
                // Delete is marked handled even when nothing was selected.
                e.Handled = true;
                return;
            }

            // ── Escape — cancel clipboard ─────────────────────────────────────────
            if (e.Key == Key.Escape)
            {
                CancelClipboard();
                e.Handled = true;
                return;
            }

            // ── Ctrl+C — copy ─────────────────────────────────────────────────────
            if (ctrl && e.Key == Key.C)
            {
                var selected = Vm?.PrimarySelection;
                if (selected != null) { CopyLocation(selected); e.Handled = true; }
                return;
            }

            // ── Ctrl+X — cut ──────────────────────────────────────────────────────
            if (ctrl && e.Key == Key.X)
            {
                var selected = Vm?.PrimarySelection;
                if (selected != null) { CutLocation(selected); e.Handled = true; }
                return;
            }

            // ── Ctrl+V — paste ────────────────────────────────────────────────────
            if (ctrl && e.Key == Key.V)
            {
                if (_locationClip != null)
                {
                    // Paste location offset from source by one box
                    var src     = _locationClip.Data;
                    // The paste point lies one cell to the right of the source's stored position,
                    // and PasteLocation then snaps it: GridX 20 with BoxWidth 120 and Gap 40 gives
                    // (180, GridY). For a cut, the source is removed, so the location moves one
                    // cell right.
                    double offX = src.GridX + Vm.BoxWidth + Vm.Gap;
                    PasteLocation(new Point(offX, src.GridY));
                    e.Handled = true;
                }
                else
                {
                    // Paste NPC or item into the selected location
                    var selected = Vm?.PrimarySelection;
                    // Both checks run, so when an NPC clip and an item clip are both held, a
                    // single Ctrl+V pastes both into the selected location.
                    if (selected != null && _npcClip != null) { PasteNPC(selected);  e.Handled = true; }
                    if (selected != null && _itemClip != null) { PasteItem(selected); e.Handled = true; }
                }
            }
        }

        #endregion
    }
}
