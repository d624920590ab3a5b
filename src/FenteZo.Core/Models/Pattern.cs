using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenteZo.Core.Models;

/// <summary>
/// Where a pattern applies. Drives matching order.
/// Default = built-in engine pattern (ships with every adventure).
/// </summary>
public enum PatternType
{
    /// <summary>
    /// Default is the zero member, so an unset type reads as the built-in kind.
    /// </summary>
    Default,
    Global,
    Location,
    Item,
    NPC
}

/// <summary>
/// Adventure-level pattern scope.
/// Global = always active. Location = active at named location. Item = active when item is held.
/// </summary>
public enum PatternScope
{
    /// <summary>
    /// Global is the zero member, so an unset scope reads as always active.
    /// </summary>
    Global,
    Location,
    Item
}

/// <summary>
/// Adventure-level pattern status. No Default — Default patterns are the
/// built-in library that ships with the engine.
/// </summary>
public enum PatternStatus
{
    /// <summary>
    /// Active is the zero member, so an unset status reads as Active.
    /// </summary>
    Active,
    Suppressed,
    Removed
}
