using System.Collections.Generic;

namespace FenteZo.Core.Models;

/// <summary>A subject the player can ask an NPC about.</summary>
public class Topic
{
    public string Keyword { get; set; } = string.Empty;
    public List<string> Aliases { get; set; } = new List<string>();

    /// <summary>Hidden topics cannot be asked about or listed.</summary>
    public bool IsVisible { get; set; } = true;
    public bool IsDiscussed { get; set; }

    /// <summary>Fixed text, printed before any script output.</summary>
    public string Response { get; set; } = string.Empty;
    public string Script { get; set; } = string.Empty;
}
