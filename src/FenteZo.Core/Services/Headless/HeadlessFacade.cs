using FenteZo.Core.Models;
using FenteZo.Core.Scripting;
using FenteZo.Core.Services.Saving;

namespace FenteZo.Core.Services.Headless;

/// <summary>
/// An installed adventure's content, separate from a save's dynamic state.
/// </summary>
public sealed record LoadedAdventure(Adventure Adventure, ScriptLibrary? Library,
    string? MediaFolder, CompatibilityResult Compatibility)
{
    /// <summary>The canonical baseline, for diffing saves against.</summary>
    public string Baseline => SaveGameService.Baseline(Adventure);
}

/// <summary>
/// Loading an adventure from disk without a player.
/// </summary>
public static class PackageLoader
{
    /// <summary>
    /// Loads either a FenteZo package (<c>.gnp</c>) or a bare adventure JSON file. A bare file has
    /// no scripts or media.
    /// </summary>
    public static async Task<LoadedAdventure> LoadAsync(string path, string? mediaFolder = null)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("File not found: " + path);
        }

        // Case-insensitive. Any other extension is read as bare adventure JSON.
        if (path.EndsWith(".gnp", StringComparison.OrdinalIgnoreCase))
        {
            // Extracted to a throwaway folder unless the caller asked to keep the media.
            var temp = mediaFolder == null
                ? Path.Combine(Path.GetTempPath(), "fentezo_load_" + Guid.NewGuid().ToString("N"))
                : null;

            try
            {
                // Exactly one of mediaFolder and temp is non-null here.
                var loaded = await new AdventurePackageService()
                    .LoadPackageAsync(path, mediaFolder ?? temp!)
                    .ConfigureAwait(false);

                // With a throwaway folder, MediaFolder is reported as null, because the folder is
                // deleted before the caller gets the result.
                return new LoadedAdventure(loaded.Adventure, loaded.Library,
                    temp == null ? loaded.MediaFolder : null, loaded.Compatibility);
            }
            finally
            {
                // A cleanup failure is swallowed so it cannot replace the load's result or
                // exception.
                try
                {
                    if (temp != null && Directory.Exists(temp))
                    {
                        Directory.Delete(temp, recursive: true);
                    }
                }
                catch
                {
                    // Best effort; the OS cleans its temp directory eventually.
                }
            }
        }

        var adventure = await new JsonService().LoadAdventureAsync(path).ConfigureAwait(false);
        // A bare file has no library and no media folder, and its compatibility is worked out from
        // the adventure alone.
        return new LoadedAdventure(adventure, null, null, CompatibilityResult.For(adventure));
    }
}
