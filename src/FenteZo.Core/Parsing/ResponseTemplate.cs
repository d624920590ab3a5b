/*
 * Holds a response template as raw text plus ordered segments; each segment has a part kind and
 * optional fields for a value, role, property, and a condition with then and else text.
 */
namespace FenteZo.Core.Parsing;

public class TemplateSegment
{
    public TemplatePart Part { get; init; }
    public string Value { get; init; } = string.Empty;
    public string? RoleName { get; init; }
    public string? Property { get; init; }
    public string? ConditionRole { get; init; }
    public string? ConditionCheck { get; init; }
    public string? ThenText { get; init; }
    public string? ElseText { get; init; }
}

public class ResponseTemplate
{
    public string Raw { get; init; } = string.Empty;
    public List<TemplateSegment> Segments { get; init; } = new();
}
