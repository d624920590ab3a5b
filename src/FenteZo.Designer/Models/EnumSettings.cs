namespace FenteZo.Designer.Models;

// Settings enums for the Map Designer.

/// <summary>When links between locations are shown.</summary>
public enum LinkVisibility
{
    /// <summary>Links always shown.</summary>
    Always,
    /// <summary>Only the selected node's links show.</summary>
    SelectedOnly,
    /// <summary>Use the View-tab toggle.</summary>
    Toggle
}

/// <summary>Where the walkthrough map panel docks.</summary>
public enum PlayPanelMode
{
    /// <summary>
    /// DockRight is the zero value, so an unset PlayPanelMode docks right.
    /// </summary>
    DockRight,
    DockLeft,
    DockTop,
    DockBottom,
    Float
}

/// <summary>Visual style of the map grid background.</summary>
public enum GridStyle
{
    /// <summary>
    /// None is the zero value of an unset GridStyle.
    /// </summary>
    None,
    Dots,
    Lines
}

/// <summary>How the canvas position-snap guides an object's placement: always snapped to the grid
/// while moving, snapped only for the drop, or left completely free.</summary>
public enum GridSnapMode
{
    /// <summary>
    /// AlwaysSnapped is the zero value of an unset GridSnapMode.
    /// </summary>
    AlwaysSnapped,
    SnapThenFree,
    FreePlace
}
