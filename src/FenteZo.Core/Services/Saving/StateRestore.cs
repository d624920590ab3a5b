/*
 * Copies a loaded GameState onto a live one through reflection, keeping the live objects where it
 * can. Restore first copies every top-level property except the session set, which includes
 * Adventure. It then merges the adventure property by property: keyed lists update matching
 * installed elements in place and keep them, while any other property is replaced with the source
 * value. Finally, remembered references that no longer resolve to the same object in the live
 * adventure are cleared.
 */
using System.Collections;
using System.Reflection;
using System.Text.Json.Serialization;
using FenteZo.Core.Models;

namespace FenteZo.Core.Services.Saving;

/// <summary>
/// Copies a save's dynamic state onto another <see cref="GameState"/> in place, so that anything
/// holding a reference to the state object keeps working.
/// </summary>
public static class StateRestore
{
    // The adventure is restored separately and merges in place; these stay with the engine.
    private static readonly HashSet<string> SessionProperties = new(StringComparer.Ordinal)
    {
        nameof(GameState.Adventure),
        nameof(GameState.SaveFilePath),
        nameof(GameState.EngineLevel),
        nameof(GameState.OutputHistory),
        nameof(GameState.ExtensionData)
    };

    // These stay as the installed adventure has them.
    private static readonly HashSet<string> FixedAdventureProperties = new(StringComparer.Ordinal)
    {
        nameof(Adventure.LanguageProfile),
        nameof(Adventure.ExtensionData)
    };

    public static void Restore(GameState target, GameState source)
    {
        CopyProperties(target, source, SessionProperties);
        RestoreAdventure(target.Adventure, source.Adventure);

        // The turn's remembered references would otherwise point at the old object.
        var adventure = target.Adventure;
        // A remembered object is kept only if looking up its id in the live adventure returns that
        // exact instance. Otherwise it is nulled. The topic is always cleared.
        if (target.LastMentionedItem is { } lastItem && !ReferenceEquals(adventure.GetItem(lastItem.Id), lastItem))
        {
            target.LastMentionedItem = null;
        }
        if (target.LastMentionedTarget is { } lastTarget && !ReferenceEquals(adventure.GetItem(lastTarget.Id), lastTarget))
        {
            target.LastMentionedTarget = null;
        }
        if (target.LastMentionedNPC is { } lastNpc && !ReferenceEquals(adventure.GetNPC(lastNpc.Id), lastNpc))
        {
            target.LastMentionedNPC = null;
        }
        target.LastMentionedTopic = null;
    }

    private static void RestoreAdventure(Adventure target, Adventure source)
    {
        foreach (var property in SerialisedProperties(typeof(Adventure)))
        {
            if (FixedAdventureProperties.Contains(property.Name))
            {
                continue;
            }

            // A non-null key names the property that identifies elements of that list.
            var key = DiffKeys.KeyFor(property.Name);
            if (key != null &&
                property.GetValue(target) is IList targetList &&
                property.GetValue(source) is IList sourceList &&
                TryMergeKeyedList(targetList, sourceList, key))
            {
                continue;
            }

            // Not a list, not keyed, or not every element keyed: replace the whole value.
            property.SetValue(target, property.GetValue(source));
        }
    }

    private static bool TryMergeKeyedList(IList target, IList source, string key)
    {
        // The key is looked up on the list's first generic argument. A non-generic list, or an
        // element type without that property, falls back to replacing the whole list.
        var property = target.GetType().GetGenericArguments().FirstOrDefault()?.GetProperty(key);
        if (property == null)
        {
            return false;
        }

        var existing = new Dictionary<object, object>();
        foreach (var element in target)
        {
            var id = element == null ? null : property.GetValue(element);
            // A null element, a null id or a duplicate id in the live list abandons the merge
            // before anything has changed.
            if (id == null || !existing.TryAdd(id, element))
            {
                return false;
            }
        }

        var merged = new List<object>();
        // The merged list follows the source order. Installed elements that are missing from the
        // source are dropped, and source elements with no installed match are added as they are.
        foreach (var element in source)
        {
            var id = element == null ? null : property.GetValue(element);
            if (id != null && existing.TryGetValue(id, out var current))
            {
                // Mutate the installed object rather than replacing it, so references to it
                // stay valid.
                CopyProperties(current, element!, except: null);
                merged.Add(current);
            }
            else
            {
                merged.Add(element!);
            }
        }

        // The list instance itself is kept, and only its contents are replaced.
        target.Clear();
        foreach (var element in merged)
        {
            target.Add(element);
        }
        return true;
    }

    private static void CopyProperties(object target, object source, HashSet<string>? except)
    {
        // Values are assigned as they are, so reference-type values end up shared with the source
        // object.
        foreach (var property in SerialisedProperties(target.GetType()))
        {
            if (except != null && except.Contains(property.Name))
            {
                continue;
            }
            property.SetValue(target, property.GetValue(source));
        }
    }

    /// <summary>
    /// Public instance properties that are readable, have a public setter and are not indexers.
    /// Only those marked JsonIgnore with Condition Always are excluded.
    /// </summary>
    private static IEnumerable<PropertyInfo> SerialisedProperties(Type type)
        => type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.CanRead && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0)
            .Where(p =>
            {
                var attribute = p.GetCustomAttribute<JsonIgnoreAttribute>();
                return attribute?.Condition != JsonIgnoreCondition.Always;
            });
}
