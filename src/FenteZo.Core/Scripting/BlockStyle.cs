namespace FenteZo.Core.Scripting;

public enum BlockStyle
{
    /// <summary>
    /// Keywords is the zero member, so an unset style reads as Keywords.
    /// </summary>
    Keywords,   // if ... then ... else ... endif
    Braces      // if ... { ... } else { ... }
}
