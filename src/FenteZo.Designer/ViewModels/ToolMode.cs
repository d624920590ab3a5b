namespace FenteZo.Designer.ViewModels;

/// <summary>The active map tool.</summary>
public enum ToolMode
{
    /// <summary>
    /// Select is the zero value of an unset ToolMode.
    /// </summary>
    Select,
    Link,
    AddItem,
    AddNPC
}
