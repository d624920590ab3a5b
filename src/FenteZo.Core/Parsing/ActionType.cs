/*
 * The actions a parsed command can resolve to, covering objects, looking, movement, conversation,
 * meta commands and custom actions.
 */
namespace FenteZo.Core.Parsing;

public enum ActionType
{
    /// <summary>
    /// Unknown comes first, so an unset ActionType is Unknown.
    /// </summary>
    Unknown,
    Get, Drop, Put, Break, Use, UseOn, Give, Eat, Drink, Wear, Remove,
    Look, Examine, Read, Listen,
    Go, Enter, Leave, Up, Down, North, South, East, West,
    NorthEast, NorthWest, SouthEast, SouthWest,
    Talk, Ask, Topics, Open, Close, Push, Pull, Climb, Inventory,
    Wait, Help, Hint, Recap, QuickRecap, LastEntry, Again,
    Save, Quit, QuitConfirmYes, QuitConfirmNo, Undo,
    Custom, Show
}
