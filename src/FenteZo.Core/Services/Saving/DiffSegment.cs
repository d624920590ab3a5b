namespace FenteZo.Core.Services.Saving;

/// <summary>
/// One segment of a path into a document: either a property of an object, or an element of a keyed list, picked by its key value and, where that value repeats, by its occurrence.
/// </summary>
public sealed record DiffSegment(string? Property, string? KeyProperty = null, string? KeyValue = null, bool KeyIsString = false, int Occurrence = 1)
{
    #region Properties

    /// <summary>
    /// Whether the segment picks an element of a list rather than a property.
    /// </summary>
    public bool IsSelector
    {
        get
        {
            // Only KeyProperty decides the kind; Property is null for a selector.
            return KeyProperty != null;
        }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Creates a segment for a property.
    /// </summary>
    public static DiffSegment Prop(string name)
    {
        return new DiffSegment(name, null, null, false, 1);
    }

    /// <summary>
    /// Creates a segment that picks an element of a list by its key.
    /// </summary>
    public static DiffSegment Select(string keyProperty, string keyValue, bool isString, int occurrence = 1)
    {
        // Occurrence is 1-based: 1 picks the first element with this key value, and Format writes
        // it without a "#n" suffix.
        return new DiffSegment(null, keyProperty, keyValue, isString, occurrence);
    }

    #endregion
}
