namespace FenteZo.Designer.Models;

/// <summary>One outcome of an action: its name (as Respond uses it) and what it means.</summary>
public class OutcomeDefinition
{
    public string Name { get; }
    public string Description { get; }

    public OutcomeDefinition(string name, string description)
    {
        Name = name;
        Description = description;
    }
}
