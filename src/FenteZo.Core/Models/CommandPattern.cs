using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FenteZo.Core.Models;

public class CommandPattern
{
    public int Id { get; set; }
    public int Priority { get; set; }

    // Low-level round-trip escape hatch for un-modelled JSON.
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement> ExtensionData { get; set; }
    public string Label { get; set; } = string.Empty;

    public string Pattern { get; set; } = string.Empty;

    /// <summary>
    /// Whitespace-only counts as absent for both the inline script and the event.
    /// </summary>
    public bool HasInlineScript => !string.IsNullOrWhiteSpace(InlineScript);
    public string InlineScript { get; set; } = string.Empty;
    public bool HasEvent => !string.IsNullOrWhiteSpace(EventName);
    /// <summary>The event this pattern raises. The wire field is "TriggerName".</summary>
    [JsonPropertyName("TriggerName")]
    public string EventName { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
}
