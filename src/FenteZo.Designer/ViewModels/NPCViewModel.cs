/*
 * Wraps an NPC model for the designer. Its setters write straight through to the model and
 * announce dependent properties. It derives a short label and a tooltip, and computes where the
 * nth NPC tile sits inside a location box.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FenteZo.Designer.ViewModels;

public class NPCViewModel : ViewModelBase
{
    public const double TileWidth = 18;
    public const double TileHeight = 18;

    public NPCViewModel(FenteZo.Core.Models.NPC model)
    {
        Model = model;
    }

    public FenteZo.Core.Models.NPC Model { get; }

    public int Id { get => Model.Id; }

    public string Name
    {
        get => Model.Name;
        // DisplayLabel is derived from Name, so both are announced.
        set { Model.Name = value; OnPropertyChanged(nameof(Name)); OnPropertyChanged(nameof(DisplayLabel)); }
    }

    public string Description
    {
        get => Model.Description;
        set { Model.Description = value; OnPropertyChanged(nameof(Description)); }
    }

    public string ShortDescription
    {
        get => Model.ShortDescription;
        set { Model.ShortDescription = value; OnPropertyChanged(nameof(ShortDescription)); }
    }

    public bool IsEnabled
    {
        get => Model.IsEnabled;
        set { Model.IsEnabled = value; OnPropertyChanged(nameof(IsEnabled)); }
    }

    /// <summary>
    /// A blank name shows "N" plus the id, such as "N7"; otherwise the first two letters are shown
    /// upper-cased, so "guard" becomes "GU".
    /// </summary>
    public string DisplayLabel => string.IsNullOrWhiteSpace(Model.Name) ? $"N{Model.Id}" : (Model.Name.Length <= 2 ? Model.Name.ToUpper() : Model.Name[..2].ToUpper());

    public string TooltipText => $"NPC #{Model.Id}: {Model.Name}\n{Model.ShortDescription}";

    // Per-tile canvas position
    public double TileX { get; set; }
    public double TileY { get; set; }

    public static (double x, double y) TilePosition(int index, double boxX, double boxY, double boxWidth, double boxHeight)
    {
        // Tiles are 18 wide with 2 spacing inside a 4-pixel margin. A 100-wide box fits (92/20) =
        // 4 per row, so index 5 lands at column 1, row 1, offset 24 from the box's corner.
        // Math.Max keeps at least one tile per row.
        int tilesPerRow = Math.Max(1, (int)((boxWidth - 8) / (TileWidth + 2)));
        int col = index % tilesPerRow;
        int row = index / tilesPerRow;
        double x = boxX + 4 + (col * (TileWidth + 2));
        double y = boxY + 4 + (row * (TileHeight + 2));
        return (x, y);
    }
}
