/*
 * How much a field is needed: optional, required, or recommended.
 */
namespace FenteZo.Core.Services;

public enum FieldNeed
{
    Optional,
    Required,
    Recommended
}
