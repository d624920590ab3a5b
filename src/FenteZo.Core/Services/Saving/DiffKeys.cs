namespace FenteZo.Core.Services.Saving;

/// <summary>
/// Identity metadata for the list properties of a game item: keyed collections
/// whose items carry a declared identity field, whole-value lists that have no
/// such identity, and primitive set lists.
/// </summary>
public static class DiffKeys
{
    // Keyed collections: each item has a declared identity field.
    private static readonly Dictionary<string, string> Keys = new(StringComparer.Ordinal)
    {
        ["Locations"] = "Id",
        ["Items"] = "Id",
        ["NPCs"] = "Id",
        ["Daemons"] = "Name",
        ["Timers"] = "Name",
        ["GlobalVariables"] = "Name",
        ["Variables"] = "Name",
        ["MediaFiles"] = "FileName",
        ["Furniture"] = "Name",
        ["Topics"] = "Keyword",
        ["Patterns"] = "Id",
        ["OutcomeScripts"] = "Name",
        ["Links"] = "Direction",
    };

    // Lists with no stable in-document identity.
    private static readonly HashSet<string> WholeValueLists = new(StringComparer.Ordinal)
    {
        "Destinations", "Journal",
    };

    // Primitive sets.
    private static readonly HashSet<string> SetLists = new(StringComparer.Ordinal)
    {
        "VisitedLocationIds",
    };

    /// <summary>
    /// The declared identity field for a keyed-collection property, or
    /// <c>null</c> if the property is not a declared keyed list.
    /// </summary>
    public static string? KeyFor(string listProperty) =>
        Keys.TryGetValue(listProperty, out var key) ? key : null;

    /// <summary>
    /// Whether a property is a declared whole-value list — treated as a single unit.
    /// </summary>
    public static bool IsWholeValueList(string listProperty) => WholeValueLists.Contains(listProperty);

    /// <summary>
    /// Whether a property is a declared primitive set.
    /// </summary>
    public static bool IsSet(string listProperty) => SetLists.Contains(listProperty);

    /// <summary>
    /// Every property that has a declared identity key.
    /// </summary>
    public static IReadOnlyCollection<string> KeyedLists => Keys.Keys;

    /// <summary>
    /// Every property declared whole-value.
    /// </summary>
    public static IReadOnlyCollection<string> DeclaredWholeValueLists => WholeValueLists;
}
