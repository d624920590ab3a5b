/*
 * Finds content fields left blank in an adventure, graded by how much each matters. A fixed table
 * maps an owner type and field name to a need level and a readable label, and Need and Label read
 * it. Missing walks items, then locations, then NPCs, and passes each object's values to Check,
 * which reports only the blank ones the table marks recommended or required.
 */
using System.Collections.Generic;
using FenteZo.Core.Models;

namespace FenteZo.Core.Services
{
    /// <summary>
    /// How strongly a field matters.
    /// </summary>
    public enum FieldNeed
    {
        Optional,
        Recommended,
        Required
    }

    /// <summary>
    /// Which field rules demand.
    /// </summary>
    public static class FieldRules
    {
        /// <summary>
        /// Keys use default string equality, so lookups are case-sensitive, and any pair not listed
        /// counts as optional.
        /// </summary>
        private static readonly Dictionary<(string ownerType, string field), (FieldNeed need, string label)> Rules = new()
        {
            [("Item", "Name")]                  = (FieldNeed.Required, "name"),
            [("Item", "ShortDescription")]      = (FieldNeed.Recommended, "short description"),
            [("Item", "Description")]           = (FieldNeed.Recommended, "long description"),
            [("Location", "Name")]              = (FieldNeed.Required, "name"),
            [("Location", "ShortDescription")]  = (FieldNeed.Recommended, "short description"),
            [("Location", "LongDescription")]   = (FieldNeed.Recommended, "long description"),
                [("NPC", "Name")]                  = (FieldNeed.Required, "name"),
                [("NPC", "ShortDescription")]      = (FieldNeed.Recommended, "short description"),
                [("NPC", "Description")]           = (FieldNeed.Recommended, "long description"),
                [("Furniture", "Name")]              = (FieldNeed.Required, "name"),
                [("Furniture", "Description")]       = (FieldNeed.Recommended, "description")
        };

        public static FieldNeed Need(string ownerType, string field)
        {
            // For example, Need("Item", "Weight") gives Optional because no entry exists.
            return Rules.TryGetValue((ownerType, field), out var rule) ? rule.need : FieldNeed.Optional;
        }

        public static string Label(string ownerType, string field)
        {
            // An unlisted field falls back to its own field name as the label.
            return Rules.TryGetValue((ownerType, field), out var rule) ? rule.label : field;
        }

        /// <summary>
        /// Every field a rule covers that is empty, for items, locations and NPCs.
        /// </summary>
        public static IEnumerable<MissingField> Missing(Adventure adventure)
        {
            // As an iterator, this body runs only once enumeration starts, so the collections are
            // read at that point, not at the call.
            foreach (var item in adventure.Items)
            {
                foreach (var field in Check("Item", item.Name, ("Name", item.Name), ("ShortDescription", item.ShortDescription), ("Description", item.Description))) yield return field;
            }

            foreach (var location in adventure.Locations)
            {
                foreach (var field in Check("Location", location.Name, ("Name", location.Name), ("ShortDescription", location.ShortDescription), ("LongDescription", location.LongDescription))) yield return field;
            }

            foreach (var npc in adventure.NPCs)
            {
                foreach (var field in Check("NPC", npc.Name, ("Name", npc.Name), ("ShortDescription", npc.ShortDescription), ("Description", npc.Description))) yield return field;
            }
        }

        private static IEnumerable<MissingField> Check(string ownerType, string ownerName, params (string field, string value)[] fields)
        {
            foreach (var (field, value) in fields)
            {
                var need = Need(ownerType, field);
                // Values that are only whitespace count as blank; optional fields are skipped
                // whatever they hold.
                if (need == FieldNeed.Optional || !string.IsNullOrWhiteSpace(value)) continue;

                // For example, an item named "Lamp" whose ShortDescription is " " yields ("Item",
                // "Lamp", "ShortDescription", "short description", Recommended). If Name itself is
                // blank, the reported owner name is that blank value.
                yield return new MissingField(ownerType, ownerName, field, Label(ownerType, field), need);
            }
        }
    }
}
