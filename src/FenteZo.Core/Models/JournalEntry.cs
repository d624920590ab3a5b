namespace FenteZo.Core.Models;

public class JournalEntry
{
    /// <summary>The turn the entry was made.</summary>
    public int Turn { get; set; }
    public string Text { get; set; } = string.Empty;
}
