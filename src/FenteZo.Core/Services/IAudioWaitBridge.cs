namespace FenteZo.Core.Services;

/// <summary>
/// Awaitable back-channel for audio scripting. When a script suspends the round
/// on wait(), the coordinator calls out so the app can actually await playback.
/// </summary>
public interface IAudioWaitBridge
{
    /// <summary>Awaits the given alias finishing; no-op if nothing is playing under it.</summary>
    Task WaitForAliasAsync(string alias, CancellationToken ct);

    /// <summary>Awaits a cache file's appearance, plays it, and awaits that playback.</summary>
    Task PlayFileAndWaitAsync(string file, string alias, int? volume, CancellationToken ct);
}
