namespace FenteZo.Designer.ViewModels;

/// <summary>A location's status in the walkthrough.</summary>
public enum LocationPlayStatus
{
    /// <summary>
    /// This is the zero value. The status converter gives it the plain box brush.
    /// </summary>
    None,
    Start,
    Visited,
    Current
}
