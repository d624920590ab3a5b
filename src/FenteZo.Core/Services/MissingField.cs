namespace FenteZo.Core.Services
{
    /// <summary>An authored field left unfilled — the inspector's "fill these in" list, computed like FindOrphans from the adventure and its scripts (reference-adventure producers, heuristic by its nature).</summary>
    public record MissingField(string OwnerType, string OwnerName, string Field, string Label, FieldNeed Need);
}
