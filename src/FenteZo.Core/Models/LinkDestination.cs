using System.Text.Json.Serialization;

namespace FenteZo.Core.Models;

public class LinkDestination
{
    /// <summary>A script condition. Empty = always passes.</summary>
    public string Condition { get; set; } = string.Empty;

    /// <summary>A fixed destination. 0 or less = none.</summary>
    public int LocationId { get; set; }

    /// <summary>An expression giving the location id, used when LocationId is not set.</summary>
    public string DestinationScript { get; set; } = string.Empty;

    /// <summary>
    /// The single "Destination" field of older files, a location id or a script. AdventureMigrations
    /// moves it into LocationId or DestinationScript and clears it, so it is left out on save.
    /// </summary>
    [JsonPropertyName("Destination")]
    public string _LegacyDestination { get; set; }
}
