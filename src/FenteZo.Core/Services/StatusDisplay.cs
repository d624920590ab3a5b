using FenteZo.Core.Models;

namespace FenteZo.Core.Services;

/// <summary>
/// Status figures derived from the adventure, kept in one place so every client shows the same.
/// </summary>
public static class StatusDisplay
{
    /// <summary>Percentage of the rooms visited.</summary>
    public static int ExploredPct(Adventure adventure, bool isGameOver = false)
    {
        // At game over the figure is always 100, whatever was visited.
        if (isGameOver) return 100;
        var total = adventure.Locations.Count;
        // No locations gives 0 rather than a division by zero.
        if (total == 0) return 0;
        var count = adventure.Locations.Count(l => l.VisitAbsolute > 0);
        // Integer division truncates, so 2 of 3 rooms is 66, and 100 needs every room visited.
        return count * 100 / total;
    }

    /// <summary>
    /// Score as shown - "7 / 20" when the adventure declares a total, otherwise the score alone.
    /// </summary>
    public static string ScoreText(Adventure adventure, int score)
    {
        // A total of zero or less shows the score alone.
        return adventure.TotalScore > 0 ? $"{score} / {adventure.TotalScore}" : score.ToString();
    }
}
