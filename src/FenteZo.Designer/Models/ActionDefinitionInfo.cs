namespace FenteZo.Designer.Models;

using System;
using System.Linq;
using FenteZo.Core.Services;

/// <summary>
/// One built-in action as the pattern editor describes it: its names, the Input properties a
/// script can read for it, its outcomes and the notes on what the engine does.
/// </summary>
public class ActionDefinitionInfo
{
    /// <summary>Lowercase shortname, the key in <see cref="ActionOutcomeDefinitions.All"/>.</summary>
    public string Name { get; }
    public string DisplayName { get; }
    public string Description { get; }
    public string[] AvailableInputProperties { get; }

    public ActionDefinitionInfo(string name, string displayName, string description, params string[] availableInputProperties)
    {
        Name = name;
        DisplayName = displayName;
        Description = description;
        AvailableInputProperties = availableInputProperties;
    }

    /// <summary>The action's outcomes from the built-in outcome table; empty when it has none.</summary>
    public OutcomeDefinition[] Outcomes => BuiltInOutcomes.ByAction.TryGetValue(Name, out BuiltInOutcome[] builtIn)
        ? builtIn.Select(o => new OutcomeDefinition(o.Name, o.Description)).ToArray()
        : Array.Empty<OutcomeDefinition>();

    /// <summary>The action's notes from <see cref="ActionOutcomeDefinitions.Behaviour"/>; empty when it has none.</summary>
    public string[] BuiltInBehaviour => ActionOutcomeDefinitions.Behaviour.TryGetValue(Name, out string[] notes)
        ? notes
        : Array.Empty<string>();
}
