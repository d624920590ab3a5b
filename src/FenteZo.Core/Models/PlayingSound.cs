namespace FenteZo.Core.Models;

/// <summary>A sound the game has started, tracked by alias in GameState.PlayingSounds.</summary>
public class PlayingSound
{
    public string Alias { get; set; } = string.Empty;
    public bool IsPlaying { get; set; }

    /// <summary>A paused sound stays IsPlaying.</summary>
    public bool IsPaused { get; set; }
    public bool IsLooping { get; set; }

    /// <summary>0-100.</summary>
    public double CurrentVolume { get; set; }

    /// <summary>The media file's base volume, or 100 when no media file has the alias.</summary>
    public double RegisteredVolume { get; set; }
}
