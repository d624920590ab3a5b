namespace FenteZo.Designer.Services;

/// <summary>The designer's colour theme. "System" follows the Windows light/dark setting.</summary>
public enum AppTheme
{
    /// <summary>
    /// This is the zero value, so an unset theme follows Windows.
    /// </summary>
    System,
    Dark,
    Light
}
