namespace FenteZo.Core.Scripting
{
    /// <summary>
    /// Image show command
    /// </summary>
    /// <param name="Alias">Image alias</param>
    /// <param name="BorderColor">Border color</param>
    public record ImageShow(string Alias, string BorderColor = null);
}
