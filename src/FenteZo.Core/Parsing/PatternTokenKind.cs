/*
 * Eight token kinds a pattern can contain, including dynamic placeholders.
 */
namespace FenteZo.Core.Parsing;

public enum PatternTokenKind
{
    Required,
    Optional,
    Wildcard,
    DynamicItem,
    DynamicNPC,
    DynamicDir,
    DynamicTopic,
    Literal
}
