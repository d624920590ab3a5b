/*
 * Shows an adventure's locations as boxes on a canvas grid of Columns by Rows cells and keeps the
 * adventure model in step as the user selects, deletes, links, places and moves locations. Cell
 * geometry comes from the settings' box size and gap: cell (c, r) starts at Gap/2 +
 * c*(BoxWidth+Gap), Gap/2 + r*(BoxHeight+Gap), and snapping, compacting and grid sizing all use
 * this formula. BuildFromAdventure or CreateNewGrid fills Locations first. LinkLines holds copied
 * coordinates, so RebuildLinkLines must run after any change to selection, positions or links.
 * Items, NPCs, start location and play-state highlighting are also managed here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using FenteZo.Core.Models;
using Adventure = FenteZo.Core.Models.Adventure;
using Location = FenteZo.Core.Models.Location;
using FenteZo.Designer.Models;

namespace FenteZo.Designer.ViewModels;

/// <summary>
/// Fills the protected Items list directly, so no per-item notifications fire, then raises one
/// Count, one indexer and one Reset notification, so bound views refresh once for a whole batch.
/// </summary>
public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceAll(IEnumerable<T> items)
    {
        Items.Clear();
        foreach (var item in items)
            Items.Add(item);

        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        // "Item[]" is the property name WPF bindings watch for indexer changes.
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}

/// <summary>VM for the grid canvas.</summary>
public class MapViewModel : ViewModelBase
{
    private readonly AppSettings _settings;

    public AppSettings Settings => _settings;

    /// <summary>
    /// Assigning through Zoom runs the clamp and writes the clamped value back to the settings.
    /// </summary>
    public MapViewModel(AppSettings settings) { _settings = settings; Zoom = settings.CanvasZoom; }

    // ------------------------------------------------------------------
    // Grid properties
    // ------------------------------------------------------------------
    public ObservableCollection<LocationViewModel> Locations { get; } = new();
    public BulkObservableCollection<LinkLineViewModel> LinkLines { get; } = new();

    private int _columns = 10;
    private int _rows = 8;
    public int Columns
    {
        get => _columns;
        // CanvasWidth is computed from Columns, so it has to be announced here by hand; Rows does
        // the same for CanvasHeight.
        set { Set(ref _columns, value); OnPropertyChanged(nameof(CanvasWidth)); }
    }
    public int Rows
    {
        get => _rows;
        set { Set(ref _rows, value); OnPropertyChanged(nameof(CanvasHeight)); }
    }

    public double BoxWidth  => _settings.LocationBoxWidth;
    public double BoxHeight => _settings.LocationBoxHeight;
    public double Gap       => _settings.GridGap;
    public void NotifySettingsChanged()
    {
        OnPropertyChanged(nameof(Settings));
        // The canvas size follows the box size and gap, which come from the settings.
        OnPropertyChanged(nameof(CanvasWidth));
        OnPropertyChanged(nameof(CanvasHeight));
    }

    /// <summary>
    /// Each column takes one box plus one gap, with one extra gap added; for example, 10 columns,
    /// box width 100 and gap 20 give 10*120+20 = 1220.
    /// </summary>
    public double CanvasWidth  => Columns * (BoxWidth  + Gap) + Gap;
    public double CanvasHeight => Rows    * (BoxHeight + Gap) + Gap;

    private double _zoom = 1.0;
    public double Zoom
    {
        get => _zoom;
        // The stored value is held to 0.25..4.0, so a request of 5 keeps 4 both here and in the
        // settings.
        set { Set(ref _zoom, Math.Clamp(value, 0.25, 4.0)); _settings.CanvasZoom = _zoom; }
    }
    public void SetZoomPreset(double zoom) => Zoom = zoom;

    // ------------------------------------------------------------------
    // Selection
    // ------------------------------------------------------------------
    private ToolMode _activeTool;
    public ToolMode ActiveTool
    {
        get => _activeTool;
        set
        {
            Set(ref _activeTool, value);
            // Leaving the Link tool drops a half-chosen link source, so it does not carry over to
            // a later link session.
            if (value != ToolMode.Link) ClearLinkSource();
        }
    }

    public bool ShowAllLinks =>
        _settings.LinkVisibility == LinkVisibility.Always;

    public IEnumerable<LocationViewModel> SelectedLocations =>
        Locations.Where(l => l.IsSelected);

    /// <summary>
    /// This is the first selected location in collection order, not the most recently clicked one;
    /// it is computed on each read, so callers that change IsSelected raise its change notification
    /// themselves.
    /// </summary>
    public LocationViewModel? PrimarySelection =>
        Locations.FirstOrDefault(l => l.IsSelected);

    /// <summary>
    /// A non-additive click clears every selection and selects loc; an additive click toggles only
    /// loc. Link lines are rebuilt because the SelectedOnly visibility setting depends on the
    /// selection.
    /// </summary>
    public void SelectLocation(LocationViewModel loc, bool additive)
    {
        if (!additive)
            foreach (var l in Locations) l.IsSelected = false;

        if (additive)
            loc.IsSelected = !loc.IsSelected;
        else
            loc.IsSelected = true;

        OnPropertyChanged(nameof(PrimarySelection));
        RebuildLinkLines();
    }

    public void ClearSelection()
    {
        foreach (var l in Locations) l.IsSelected = false;
        OnPropertyChanged(nameof(PrimarySelection));
    }

    public void DeleteSelected(FenteZo.Core.Models.Adventure? adventure = null)
    {
        // The list is materialised first because Locations is modified inside the loop.
        var toRemove = Locations.Where(l => l.IsSelected).ToList();
        foreach (var loc in toRemove)
        {
            // Without an adventure, only the view models are removed and the model is left as it
            // was.
            if (adventure != null)
            {
                // Remove items assigned to this location
                foreach (var itemId in loc.Model.ItemIds.ToList())
                {
                    var item = adventure.Items.FirstOrDefault(i => i.Id == itemId);
                    if (item != null) adventure.Items.Remove(item);
                }
                // Remove NPCs assigned to this location
                foreach (int npcId in loc.Model.NpcIds.ToList())
                {
                    var npc = adventure.NPCs.FirstOrDefault(n => n.Id == npcId);
                    if (npc != null) adventure.NPCs.Remove(npc);
                }
                // Remove the location from adventure model
                adventure.Locations.Remove(loc.Model);
            }
            Locations.Remove(loc);
        }
        // Exits of the remaining locations that led to a deleted one go too, and a link left with
        // no destination goes with them.
        if (adventure != null)
        {
            var gone = toRemove.Select(l => l.Id).ToHashSet();
            // Each link drops its destinations that point at a deleted id, and the link itself
            // goes only if it lost one and is now empty. Example: a link to {3, 7} loses 3 and
            // stays with {7}, while a link to {3} alone is removed. A link that was already empty
            // and lost nothing stays.
            foreach (var other in adventure.Locations)
                other.Links.RemoveAll(link => link.Destinations.RemoveAll(d => gone.Contains(d.LocationId)) > 0
                                              && link.Destinations.Count == 0);
        }
        RebuildLinkLines();
    }

    // ------------------------------------------------------------------
    // Link creation
    // ------------------------------------------------------------------
    private LocationViewModel? _linkSource;
    public LocationViewModel? LinkSource
    {
        get => _linkSource;
        private set
        {
            // Moving the IsLinkSource flag from the old source to the new one keeps at most one
            // box marked through this setter.
            if (_linkSource != null) _linkSource.IsLinkSource = false;
            Set(ref _linkSource, value);
            if (_linkSource != null) _linkSource.IsLinkSource = true;
        }
    }

    /// <summary>
    /// Two-click protocol: the first click picks the source, clicking the same box again cancels,
    /// and clicking another box adds a one-way link from source to target. The main window's view
    /// model is then marked dirty if it is a MainViewModel, and the pending source is cleared.
    /// </summary>
    public void HandleLinkClick(LocationViewModel clicked)
    {
        if (LinkSource == null)
        {
            LinkSource = clicked;
            return;
        }
        if (LinkSource == clicked) { ClearLinkSource(); return; }

        CreateLink(LinkSource.Model, clicked.Model);
        (Application.Current.MainWindow?.DataContext as MainViewModel)?.MarkDirty();
        ClearLinkSource();
        RebuildLinkLines();
    }

    private void ClearLinkSource() => LinkSource = null;

    // ------------------------------------------------------------------
    // Build / create grid
    // ------------------------------------------------------------------
    public void BuildFromAdventure(FenteZo.Core.Models.Adventure adventure, int columns, int rows)
    {
        Columns = columns;
        Rows = rows;
        Locations.Clear();
        LinkLines.Clear();

        int startLocId = adventure.StartLocationId;
        foreach (var loc in adventure.Locations)
        {
            // Every box gets the current settings' size and is flagged as the start location when
            // its id matches the adventure's StartLocationId.
            var vm = new LocationViewModel(loc)
            {
                Width = BoxWidth,
                Height = BoxHeight,
                IsStartLocation = loc.Id == startLocId
            };
            vm.RebuildItemTiles(adventure);
            vm.RebuildNpcTiles(adventure.NPCs, BoxWidth, BoxHeight);
            Locations.Add(vm);
        }
        RebuildLinkLines();
    }

    public void CreateNewGrid(FenteZo.Core.Models.Adventure adventure, int columns, int rows)
    {
        Columns = columns;
        Rows = rows;
        Locations.Clear();
        LinkLines.Clear();
        // All existing model locations are discarded before the new grid is filled.
        adventure.Locations.Clear();

        int id = 1;
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < columns; c++)
            {
                // Ids run row by row from 1. With 10 columns, r=1 and c=2 gives id 13. With box
                // 100x60 and gap 20, it is placed at GridX 10+2*120 = 250 and GridY 10+1*80 = 90.
                var loc = new Location
                {
                    Id = id++,
                    Name = string.Empty,
                    GridX = (int)(Gap / 2 + c * (BoxWidth + Gap)),
                    GridY = (int)(Gap / 2 + r * (BoxHeight + Gap))
                };
                adventure.Locations.Add(loc);
                Locations.Add(new LocationViewModel(loc) { Width = BoxWidth, Height = BoxHeight });
            }
    }

    /// <summary>
    /// Ermittelt die kleinstmögliche Gittergröße, in die alle aktuell
    /// platzierten Locations passen.
    /// </summary>
    /// <returns>(Spalten, Zeilen) bei Mindestgröße 1 × 1.</returns>
    public (int cols, int rows) ComputeMinGridSize()
    {
        // An empty map still reports a 1 x 1 grid, and the maxima start at 1, so the result never
        // falls below 1 in either direction.
        if (Locations.Count == 0)
            return (1, 1);

        double step = BoxWidth + Gap;
        double stepY = BoxHeight + Gap;

        int maxCol = 1;
        int maxRow = 1;
        foreach (var loc in Locations)
        {
            // Counts the columns needed to reach this box's right edge. With box 100, gap 20 and
            // step 120, X=250 gives ceil(330/120) = 3 and X=10 gives ceil(90/120) = 1.
            int col = (int)Math.Ceiling((loc.X + BoxWidth - Gap) / step);
            int row = (int)Math.Ceiling((loc.Y + BoxHeight - Gap) / stepY);
            if (col > maxCol) maxCol = col;
            if (row > maxRow) maxRow = row;
        }
        return (maxCol, maxRow);
    }

    /// <summary>
    /// Passt die Gittergröße an neue Werte an.
    /// Bestehende Locations bleiben an ihren Positionen.
    /// </summary>
    public void ResizeGrid(int newColumns, int newRows)
    {
        // Only the counts change; locations outside the new bounds are neither moved nor clamped,
        // so link lines need no rebuild.
        Columns = newColumns;
        Rows = newRows;
    }

    /// <summary>
    /// Schiebt alle Locations Richtung Ursprung (0,0) und passt dann
    /// das Grid automatisch auf die genaue Mindestgröße an.
    /// </summary>
    public void CompactAndAutoFit()
    {
        if (Locations.Count == 0)
        {
            Columns = 1;
            Rows = 1;
            return;
        }

        double step = BoxWidth + Gap;
        double stepY = BoxHeight + Gap;
        double halfX = Gap / 2;
        double halfY = Gap / 2;

        // Compute minimum grid indices
        int minCol = int.MaxValue;
        int minRow = int.MaxValue;
        foreach (var loc in Locations)
        {
            // Each box is rounded to its nearest cell index. Math.Round rounds a midpoint to the
            // even index by default.
            int col = (int)Math.Round((loc.X - halfX) / step);
            int row = (int)Math.Round((loc.Y - halfY) / stepY);
            if (col < minCol) minCol = col;
            if (row < minRow) minRow = row;
        }

        // Shift all Locations so minimum index becomes 0
        if (minCol > 0 || minRow > 0)
        {
            // Every box moves by the same whole number of cells, so relative layout is kept.
            // Example: boxes in cells (2,1) and (4,3) move to (0,0) and (2,2), and the grid then
            // becomes 3 x 3.
            foreach (var loc in Locations)
            {
                loc.X = loc.X - minCol * step;
                loc.Y = loc.Y - minRow * stepY;
            }
        }

        // Now compute the new bounding box (minimal range)
        var (newCol, newRow) = ComputeMinGridSize();
        Columns = newCol;
        Rows = newRow;
        RebuildLinkLines();
    }

    /// <summary>
    /// Capture the current grid state so it can be restored later.
    /// </summary>
    public List<(int id, double x, double y)> SnapshotPositions()
        => Locations.Select(l => (l.Id, l.X, l.Y)).ToList();

    /// <summary>
    /// Restore columns, rows, and positions from a snapshot.
    /// </summary>
    public void RestoreGrid(int cols, int rows, List<(int id, double x, double y)> snapshot)
    {
        Columns = cols;
        Rows = rows;
        // Snapshot ids that no longer exist are skipped, and locations missing from the snapshot
        // keep their current position.
        foreach (var (id, x, y) in snapshot)
        {
            var loc = Locations.FirstOrDefault(l => l.Id == id);
            if (loc != null) { loc.X = x; loc.Y = y; }
        }
        RebuildLinkLines();
    }

    // ------------------------------------------------------------------
    // Snap to grid
    // ------------------------------------------------------------------
    public Point SnapToGrid(double x, double y)
    {
        double step = BoxWidth + Gap;
        double stepY = BoxHeight + Gap;
        double halfX = Gap / 2;
        double halfY = Gap / 2;

        // Example with box 100 and gap 20: x=200 gives round(190/120) = 2, which snaps to 10+2*120
        // = 250.
        int col = (int)Math.Round((x - halfX) / step);
        int row = (int)Math.Round((y - halfY) / stepY);

        // Positions outside the grid snap to the nearest edge cell. Columns and Rows must be at
        // least 1, since Math.Clamp throws when its maximum is below its minimum.
        col = Math.Clamp(col, 0, Columns - 1);
        row = Math.Clamp(row, 0, Rows - 1);

        return new Point(halfX + col * step, halfY + row * stepY);
    }

    // ------------------------------------------------------------------
    // Link helpers
    // ------------------------------------------------------------------
    private static void CreateLink(FenteZo.Core.Models.Location from, FenteZo.Core.Models.Location to)
    {
        // Direction based on relative grid position
        string dir = GuessDirection(from, to);
        // Direction names are compared ignoring case, and any existing link in that direction
        // blocks a new one, even to a different destination.
        var existing = from.Links.FirstOrDefault(l =>
            l.Direction.Equals(dir, StringComparison.OrdinalIgnoreCase));
        if (existing != null) return; // already linked

        from.Links.Add(new FenteZo.Core.Models.Link
        {
            Direction = dir,
            Description = string.Empty,
            Destinations = new List<LinkDestination> { new LinkDestination { LocationId = to.Id } }
        });
    }

    /// <summary>
    /// Uses the model's GridX/GridY, where y grows downward, so a positive dr means South. An axis
    /// wins when it exceeds twice the other. dc=240, dr=80 gives East; dc=240, dr=-160 gives
    /// NorthEast. Two locations at the same position fall through to "SouthWest".
    /// </summary>
    private static string GuessDirection(FenteZo.Core.Models.Location from, FenteZo.Core.Models.Location to)
    {
        int dc = to.GridX - from.GridX;
        int dr = to.GridY - from.GridY;

        if (Math.Abs(dc) > Math.Abs(dr) * 2)
            return dc > 0 ? "East" : "West";
        if (Math.Abs(dr) > Math.Abs(dc) * 2)
            return dr > 0 ? "South" : "North";
        if (dc > 0 && dr < 0) return "NorthEast";
        if (dc < 0 && dr < 0) return "NorthWest";
        if (dc > 0 && dr > 0) return "SouthEast";
        return "SouthWest";
    }

    public void RebuildLinkLines()
    {
        // ToDictionary throws on a repeated id, so location ids must be unique.
        var locById = Locations.ToDictionary(l => l.Id);
        var lines = new List<LinkLineViewModel>();

        foreach (var srcLoc in Locations)
        {
            // With Always, every source is drawn; with SelectedOnly, only selected sources are
            // drawn; any other setting draws no lines.
            bool showLinks = _settings.LinkVisibility == LinkVisibility.Always ||
                (_settings.LinkVisibility == LinkVisibility.SelectedOnly && srcLoc.IsSelected);

            if (showLinks)
            {
                foreach (var link in srcLoc.Model.Links)
                {
                    foreach (var dest in link.Destinations)
                    {
                        // Destinations with a non-positive id, or with an id that has no box on
                        // the map, are skipped, and each line runs from centre to centre.
                        if (dest.LocationId <= 0) continue;
                        if (!locById.TryGetValue(dest.LocationId, out var dstVm)) continue;

                        lines.Add(new LinkLineViewModel
                        {
                            FromX = srcLoc.X + srcLoc.Width / 2,
                            FromY = srcLoc.Y + srcLoc.Height / 2,
                            ToX = dstVm.X + dstVm.Width / 2,
                            ToY = dstVm.Y + dstVm.Height / 2,
                            Label = link.Direction,
                            IsSelected = srcLoc.IsSelected
                        });
                    }
                }
            }
        }

        // One ReplaceAll hands the canvas a single Reset instead of one event per line.
        LinkLines.ReplaceAll(lines);
    }

    // ------------------------------------------------------------------
    // Items
    // ------------------------------------------------------------------
    public Item CreateItemAtLocation(LocationViewModel locVm, FenteZo.Core.Models.Adventure adventure)
    {
        // Ids come from the adventure's allocator, as for duplicated and pasted items.
        int newId = adventure.AllocateItemId();

        var item = new Item
        {
            Id = newId,
            Name = $"Item {newId}"
        };
        // The item is registered in the adventure and listed on the location, and the tiles are
        // rebuilt so it appears at once.
        adventure.Items.Add(item);
        locVm.Model.ItemIds.Add(newId);
        locVm.RebuildItemTiles(adventure);
        return item;
    }

    public void UpdateItemTilePositions(FenteZo.Core.Models.Adventure adventure)
    {
        foreach (var locVm in Locations)
        {
            // Rebuilds every box's item tiles, for example after boxes have moved.
            locVm.RebuildItemTiles(adventure);
        }
    }

    // ------------------------------------------------------------------
    // Play state
    // ------------------------------------------------------------------
    public void UpdatePlayState(int currentLocationId, IEnumerable<int> visitedLocationIds)
    {
        var visitedSet = visitedLocationIds.ToHashSet();
        foreach (var locVm in Locations)
        {
            locVm.IsCurrentLocation = (locVm.Id == currentLocationId);
            // A location is flagged either as current or as visited, never as both.
            locVm.IsVisited = visitedSet.Contains(locVm.Id) && locVm.Id != currentLocationId;
        }
    }

    public void ClearPlayState()
    {
        foreach (var locVm in Locations)
        {
            locVm.IsCurrentLocation = false;
            locVm.IsVisited = false;
        }
    }

    // ------------------------------------------------------------------
    // NPCs
    // ------------------------------------------------------------------
    public void SetStartLocation(int startLocationId)
    {
        foreach (var locVm in Locations)
        {
            // With unique ids, at most one box ends up flagged as the start.
            locVm.IsStartLocation = locVm.Id == startLocationId;
        }
    }

    public NPCViewModel CreateNPCAtLocation(LocationViewModel loc, Adventure adventure)
    {
        // The new id is one above the highest existing NPC id: NPCs 1 and 4 give 5, and an empty
        // list gives 1.
        int nextId = AllocateNPCId(adventure);
        var npc = new NPC
        {
            Id = nextId,
            Name = string.Empty,
            IsEnabled = true,
            CurrentLocationId = loc.Model.Id,
            MovementMode = NpcMovementMode.Stationary
        };
        // The NPC records its location, and the location lists the NPC; both sides are set
        // together.
        adventure.NPCs.Add(npc);
        loc.Model.NpcIds.Add(npc.Id);
        return new NPCViewModel(npc);
    }

    /// <summary>
    /// Max + 1, so deleting the highest NPC lets its id be reused.
    /// </summary>
    private static int AllocateNPCId(Adventure adventure)
        => adventure.NPCs.Count > 0 ? adventure.NPCs.Max(n => n.Id) + 1 : 1;
}

/// <summary>VM for a drawn link line.</summary>
public class LinkLineViewModel : ViewModelBase
{
    /// <summary>
    /// These setters raise no change notification, so a line keeps the values it was built with;
    /// RebuildLinkLines creates fresh instances instead.
    /// </summary>
    public double FromX { get; set; }
    public double FromY { get; set; }
    public double ToX   { get; set; }
    public double ToY    { get; set; }
    public string Label  { get; set; } = string.Empty;
    public bool IsSelected { get; set; }

    /// <summary>
    /// Midpoint of the line; for example, from (60,40) to (180,40) gives MidX 120.
    /// </summary>
    public double MidX => (FromX + ToX) / 2;
    public double MidY => (FromY + ToY) / 2;
}
