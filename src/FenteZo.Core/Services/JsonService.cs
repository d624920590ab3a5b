/*
 * Reads and writes adventure files and save games as JSON. Adventure loading runs in a fixed
 * order: check the file exists, deserialise with the shared options, validate the whole structure,
 * and only then apply migrations. Save-game text is built and parsed by SaveGameService; this
 * class only finds the file and writes it. Every write first creates the target directory, then
 * goes through a temporary file that replaces the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using FenteZo.Core.Models;
using FenteZo.Core.Services.Saving;

namespace FenteZo.Core.Services;

public class JsonService
{
    // Pretty-printed and human-editable.
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null,   // honour [JsonPropertyName] short keys only
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The same settings as <see cref="Options"/>, without indentation.</summary>
    internal static readonly JsonSerializerOptions Canonical = new(Options) { WriteIndented = false };

    public async Task SaveAdventureAsync(Adventure adventure, string filePath)
    {
        // The directory must exist first because the temporary file is created beside the target,
        // in the same folder.
        EnsureDirectory(filePath);
        string json = JsonSerializer.Serialize(adventure, Options);
        await WriteAtomicallyAsync(filePath, json).ConfigureAwait(false);
    }

    public async Task<Adventure> LoadAdventureAsync(string filePath)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException($"Adventure file not found: {filePath}");

        string json = await File.ReadAllTextAsync(filePath).ConfigureAwait(false);
        // Deserialize returns null when the file holds the JSON literal null, so the null check
        // turns that case into an InvalidDataException instead of handing back a null adventure.
        var adventure = JsonSerializer.Deserialize<Adventure>(json, Options)
            ?? throw new InvalidDataException($"Failed to deserialise adventure: {filePath}");
        ValidateAdventure(adventure);
        // After validation, so a corrupt file is reported as corrupt rather than as some migration's error.
        AdventureMigrations.ApplyAll(adventure);
        return adventure;
    }

    /// <summary>
    /// Synchronous twin of LoadAdventureAsync, with the same validate-then-migrate order; a change
    /// to either load path belongs in both.
    /// </summary>
    public Adventure LoadAdventure(string filePath)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException($"Adventure file not found: {filePath}");

        string json = File.ReadAllText(filePath);
        var adventure = JsonSerializer.Deserialize<Adventure>(json, Options)
            ?? throw new InvalidDataException($"Failed to deserialise adventure: {filePath}");
        ValidateAdventure(adventure);
        AdventureMigrations.ApplyAll(adventure);
        return adventure;
    }

    public async Task SaveGameAsync(GameState state, string filePath)
    {
        EnsureDirectory(filePath);
        // SaveGameService.Write builds the whole save text in memory before any file is touched,
        // so the atomic write covers the complete content.
        await WriteAtomicallyAsync(filePath, SaveGameService.Write(state)).ConfigureAwait(false);
    }

    /// <summary>
    /// <paramref name="packageAdventure"/> is the adventure the save is loaded against.
    /// </summary>
    public async Task<SaveLoadResult> LoadGameAsync(string filePath, Adventure packageAdventure)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException($"Save file not found: {filePath}");

        string json = await File.ReadAllTextAsync(filePath).ConfigureAwait(false);
        // Parsing the save and matching it to packageAdventure happen inside SaveGameService.Load;
        // only the missing-file case is handled here.
        return SaveGameService.Load(json, packageAdventure);
    }

    private void ValidateAdventure(Adventure adventure)
    {
        // Problems are collected rather than thrown one at a time, so one exception lists them
        // all. For example, a blank name plus one duplicated item ID gives "Adventure file has 2
        // error(s):" followed by both lines.
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(adventure.AdventureName))
            errors.Add("AdventureName is missing.");

        if (adventure.StartLocationId <= 0)
            errors.Add("StartLocationId is not set.");
        if (adventure.GetLocation(adventure.StartLocationId) == null)
            errors.Add($"StartLocationId {adventure.StartLocationId} does not exist in Locations.");

        foreach (var dup in adventure.Locations.GroupBy(l => l.Id).Where(g => g.Count() > 1).Select(g => g.Key))
            errors.Add($"Duplicate Location ID: {dup}");

        foreach (var dup in adventure.Items.GroupBy(i => i.Id).Where(g => g.Count() > 1).Select(g => g.Key))
            errors.Add($"Duplicate Item ID: {dup}");

        // Only destinations with a positive LocationId are checked; zero or negative IDs pass
        // without an error.
        foreach (var loc in adventure.Locations)
            foreach (var link in loc.Links)
                foreach (var dest in link.Destinations)
                    if (dest.LocationId > 0 && adventure.GetLocation(dest.LocationId) == null)
                        errors.Add($"Location {loc.Id} link '{link.Direction}' points to non-existent location {dest.LocationId}.");

        if (errors.Count > 0)
            throw new InvalidDataException($"Adventure file has {errors.Count} error(s):\n" + string.Join("\n", errors));
    }

    private static void EnsureDirectory(string filePath)
    {
        string? dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
    }

    /// <summary>Write to a temp file then rename, so a power cut mid-save can't leave a truncated save.</summary>
    private static async Task WriteAtomicallyAsync(string filePath, string content)
    {
        // The random GUID suffix, in "N" format with no hyphens, keeps two saves to the same path
        // from sharing one temporary file. Keeping it in the target's folder keeps it on the same
        // volume, which File.Replace requires.
        string tempPath = filePath + ".tmp" + Guid.NewGuid().ToString("N");
        await File.WriteAllTextAsync(tempPath, content).ConfigureAwait(false);
        // File.Replace needs an existing destination, so a first save uses File.Move instead. The
        // null backup argument means no backup copy of the old file is kept.
        if (File.Exists(filePath))
            File.Replace(tempPath, filePath, null);
        else
            File.Move(tempPath, filePath);
    }

    /// <summary>
    /// Uses the indented options. Canonical is the compact variant for internal callers.
    /// </summary>
    public string ToJson<T>(T obj) => JsonSerializer.Serialize(obj, Options);
}
