using System.Collections.Generic;

namespace FenteZo.Core.Models;

/// <summary>An exit from a location.</summary>
public class Link
{
    public string Direction { get; set; } = string.Empty;

    /// <summary>A navigation alias the player may type, e.g. "lake". Empty = none.</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>The exit's text in the room description, e.g. "a shimmering lake". Empty = none.</summary>
    public string ExitDescription { get; set; } = string.Empty;

    public bool IsEnabled { get; set; } = true;

    /// <summary>Tried in order; the first whose condition passes and that yields a location wins.</summary>
    public List<LinkDestination> Destinations { get; set; } = new List<LinkDestination>();

    public string GetExitDescription() => ExitDescription ?? string.Empty;
}
