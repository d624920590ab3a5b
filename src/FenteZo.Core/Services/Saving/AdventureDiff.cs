namespace FenteZo.Core.Services.Saving;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

/// <summary>
/// Compares two versions of an adventure document and writes down how they differ, as a list of <see cref="SaveChange"/>, and applies such a list back onto a document (<see cref="Apply"/>).
///
/// Objects are compared property by property. Lists whose elements all carry the key that <see cref="DiffKeys"/> names for the property are matched by that key; an element that shares its key value with an earlier one is told apart by its occurrence. Only elements one version has and the other does not are reported as added or removed, and an element in both is compared on its own properties.
/// A list that <see cref="DiffKeys"/> marks as a set is compared regardless of order; any other list is replaced as a whole when it differs.
/// </summary>
public static class AdventureDiff
{
    #region Public Methods

    /// <summary>
    /// Gets the list of changes that turn the baseline into the current version. A property whose value is null is treated the same as one that is missing.
    /// </summary>
    public static IReadOnlyList<SaveChange> Compute(JsonNode baseline, JsonNode current)
    {
        var changes = new List<SaveChange>();
        Diff(new List<DiffSegment>(), baseline, current, changes);
        return changes;
    }

    #endregion

    #region Diff

    private static void Diff(List<DiffSegment> path, JsonNode? b, JsonNode? c, List<SaveChange> changes)
    {
        if (b is JsonObject o && c is JsonObject n)
        {
            foreach (var (property, value) in n)
            {
                path.Add(DiffSegment.Prop(property));
                // A property missing or null on either side is not compared further: absent on
                // both sides is no change, absent now is a remove, otherwise the new value is set.
                if (!(o.TryGetPropertyValue(property, out var old) && old != null && value != null))
                {
                    if (value == null && old == null)
                    {
                        path.RemoveAt(path.Count - 1);
                        continue;
                    }
                    // Values are cloned because a JsonNode can have only one parent; the change
                    // stays detached from current.
                    changes.Add(value == null
                        ? new SaveChange("remove", DiffPath.Format(path), null)
                        : new SaveChange("set", DiffPath.Format(path), value.DeepClone()));
                    path.RemoveAt(path.Count - 1);
                    continue;
                }
                DiffValue(path, property, old, value, changes);
                path.RemoveAt(path.Count - 1);
            }
            foreach (var (property, _) in o)
            {
                if (n.ContainsKey(property))
                {
                    continue;
                }
                path.Add(DiffSegment.Prop(property));
                changes.Add(new SaveChange("remove", DiffPath.Format(path), null));
                path.RemoveAt(path.Count - 1);
            }
            return;
        }
        // Reached when the two sides are not both objects; at the document root the path is empty.
        if (!JsonNode.DeepEquals(b, c))
        {
            changes.Add(new SaveChange("set", DiffPath.Format(path), c!.DeepClone()));
        }
    }

    private static void DiffValue(List<DiffSegment> path, string property, JsonNode? b, JsonNode? c, List<SaveChange> changes)
    {
        if (b is JsonObject && c is JsonObject)
        {
            Diff(path, b, c, changes);
            return;
        }
        if (b is JsonArray ar && c is JsonArray arr)
        {
            var key = DiffKeys.KeyFor(property);
            // An empty list counts as keyed, so items added to an empty list become add changes.
            // One element without a scalar key value sends the whole list to the fallback below.
            if (key != null && AllKeyed(ar, key) && AllKeyed(arr, key))
            {
                DiffKeyedList(path, key, ar, arr, changes);
                return;
            }
            // Lists that cannot be matched by key are never diffed element by element; any
            // difference replaces the whole list.
            if (DiffKeys.IsSet(property) ? SameSet(ar, arr) : JsonNode.DeepEquals(ar, arr))
            {
                return;
            }
            changes.Add(new SaveChange("set", DiffPath.Format(path), c!.DeepClone()));
            return;
        }
        if (!JsonNode.DeepEquals(b, c))
        {
            changes.Add(new SaveChange("set", DiffPath.Format(path), c!.DeepClone()));
        }
    }

    private static bool AllKeyed(JsonArray array, string key)
    {
        return array.All(e => e is JsonObject o && o.TryGetPropertyValue(key, out var k) && k is JsonValue);
    }

    private static bool SameSet(JsonArray a, JsonArray b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }
        // Sorting the serialized elements compares them as a multiset: duplicates must occur
        // equally often, order is ignored, and objects differing only in property order count as
        // different.
        return a.Select(x => x?.ToJsonString()).OrderBy(x => x, StringComparer.Ordinal)
            .SequenceEqual(b.Select(x => x?.ToJsonString()).OrderBy(x => x, StringComparer.Ordinal));
    }

    /// <summary>
    /// Pairs each element with its key value and a 1-based occurrence per key value. Strings and
    /// other values are counted apart, so the string "7" and the number 7 are different keys. Keys
    /// "a", "b", "a" get occurrences 1, 1 and 2.
    /// </summary>
    private static List<(string Value, bool IsString, int Occurrence, JsonObject Element)> Keyed(JsonArray array, string key)
    {
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        var result = new List<(string, bool, int, JsonObject)>();
        foreach (var item in array.OfType<JsonObject>())
        {
            var k = item[key];
            var isString = k is JsonValue kv && kv.TryGetValue<string>(out _);
            var value = isString ? k!.GetValue<string>() : k!.ToJsonString();
            var id = (isString ? "s:" : "n:") + value;
            seen[id] = seen.TryGetValue(id, out var n) ? n + 1 : 1;
            result.Add((value, isString, seen[id], item));
        }
        return result;
    }

    private static string Id((string Value, bool IsString, int Occurrence, JsonObject Element) e)
    {
        return (e.IsString ? "s:" : "n:") + e.Value + "#" + e.Occurrence;
    }

    /// <summary>
    /// Elements are matched by key value and occurrence, not by position, so a reorder gives no
    /// change. Removing the first of two elements keyed "a" makes the old second one occurrence 1:
    /// it is compared with the old first, and "a"#2 is reported as removed. Added elements carry
    /// a selector with their key value and occurrence, so an extra "a"#2 is added beside "a".
    /// </summary>
    private static void DiffKeyedList(List<DiffSegment> path, string key, JsonArray b, JsonArray c, List<SaveChange> changes)
    {
        var oldList = Keyed(b, key);
        var newList = Keyed(c, key);
        var old = oldList.ToDictionary(Id, e => e, StringComparer.Ordinal);
        var fresh = new HashSet<string>(newList.Select(Id), StringComparer.Ordinal);

        foreach (var e in newList)
        {
            path.Add(DiffSegment.Select(key, e.Value, e.IsString, e.Occurrence));
            if (!old.TryGetValue(Id(e), out var o))
            {
                changes.Add(new SaveChange("add", DiffPath.Format(path), e.Element.DeepClone()));
                path.RemoveAt(path.Count - 1);
                continue;
            }
            Diff(path, o.Element, e.Element, changes);
            path.RemoveAt(path.Count - 1);
        }
        // Removes are emitted from the last element back, so removing one occurrence does not
        // renumber those still to be removed.
        foreach (var e in Enumerable.Reverse(oldList))
        {
            if (fresh.Contains(Id(e)))
            {
                continue;
            }
            path.Add(DiffSegment.Select(key, e.Value, e.IsString, e.Occurrence));
            changes.Add(new SaveChange("remove", DiffPath.Format(path), null));
            path.RemoveAt(path.Count - 1);
        }
    }

    #endregion

    #region Apply

    /// <summary>
    /// Writes a list of changes onto a document as far as they go. A change that cannot be applied is skipped and reported together with the reason.
    /// </summary>
    public static ApplyResult Apply(JsonNode target, IReadOnlyList<SaveChange> changes)
    {
        var applied = 0;
        var skipped = new List<string>();
        // Changes are applied in list order onto target itself, so each sees the effect of the
        // earlier ones, and a skipped change can leave later ones beneath it without a target.
        foreach (var change in changes)
        {
            string why;
            // Malformed paths and node errors only skip this change; any other exception type
            // leaves Apply.
            try
            {
                if (ApplyOne(target, change, out why))
                {
                    applied++;
                }
                else
                {
                    skipped.Add(change.Op + " " + change.Path + ": " + why);
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException || ex is ArgumentException)
            {
                skipped.Add(change.Op + " " + change.Path + ": " + ex.Message);
            }
        }
        return new ApplyResult(applied, skipped);
    }

    private static bool ApplyOne(JsonNode root, SaveChange change, out string why)
    {
        why = string.Empty;
        var segments = DiffPath.Parse(change.Path);
        // Format gives an empty path at the document root, which names nothing to change.
        if (segments.Count == 0)
        {
            why = "empty path";
            return false;
        }
        JsonNode? node = root;
        for (int i = 0; i < segments.Count - 1; i++)
        {
            node = Step(node, segments[i]);
            if (node == null)
            {
                why = "target no longer exists";
                return false;
            }
        }
        var last = segments[^1];
        switch (change.Op)
        {
            case "set":
                if (last.IsSelector || node is not JsonObject set)
                {
                    why = "cannot set here";
                    return false;
                }
                // Set creates a missing property; a null value writes JSON null rather than
                // removing it.
                set[last.Property!] = change.Value?.DeepClone();
                return true;
            case "add":
            {
                // For a selector the walked node is itself the list; otherwise the list is a
                // property of it.
                var list = last.IsSelector ? node as JsonArray : (node is JsonObject add && add[last.Property!] is JsonArray a ? a : null);
                if (list == null)
                {
                    why = "list no longer exists";
                    return false;
                }
                // A selector names the key value and occurrence; the add is skipped only when the
                // list already holds that occurrence.
                if (last.IsSelector && Find(list, last) != null)
                {
                    why = "an element with that key already exists";
                    return false;
                }
                if (!last.IsSelector && change.Value is JsonObject item)
                {
                    var keyName = DiffKeys.KeyFor(last.Property!);
                    // Without a selector, an add is skipped when any element already has this key
                    // value, whatever its occurrence. Keys are compared by JSON text, so "7" and 7
                    // differ.
                    if (keyName != null && item[keyName] != null && list.OfType<JsonObject>().Any(o => o[keyName] != null && o[keyName]!.ToJsonString() == item[keyName]!.ToJsonString()))
                    {
                        why = "an element with that key already exists";
                        return false;
                    }
                }
                // Added elements are appended, so their position in the current list is not kept.
                list.Add(change.Value?.DeepClone());
                return true;
            }
            case "remove":
                if (last.IsSelector)
                {
                    if (node is not JsonArray r)
                    {
                        why = "list no longer exists";
                        return false;
                    }
                    var found = Find(r, last);
                    if (found == null)
                    {
                        why = "element no longer exists";
                        return false;
                    }
                    r.Remove(found);
                    return true;
                }
                if (node is JsonObject ro && ro.ContainsKey(last.Property!))
                {
                    ro.Remove(last.Property!);
                    return true;
                }
                why = "property no longer exists";
                return false;
            default:
                why = "unknown operation";
                return false;
        }
    }

    private static JsonNode? Step(JsonNode? node, DiffSegment segment)
    {
        if (segment.IsSelector)
        {
            return node is JsonArray array ? Find(array, segment) : null;
        }
        // A property holding JSON null ends the walk like a missing one.
        return node is JsonObject o && o.TryGetPropertyValue(segment.Property!, out var v) ? v : null;
    }

    /// <summary>
    /// Counting only elements with the same key type and value makes occurrence n the n-th such
    /// element, as Keyed numbered it; elements lacking the key do not shift the count.
    /// </summary>
    private static JsonObject? Find(JsonArray array, DiffSegment selector)
    {
        int seen = 0;
        foreach (var item in array)
        {
            if (item is not JsonObject io || !io.TryGetPropertyValue(selector.KeyProperty!, out var k) || k == null)
            {
                continue;
            }
            var isString = k is JsonValue kv && kv.TryGetValue<string>(out _);
            var value = isString ? k.GetValue<string>() : k.ToJsonString();
            if (isString != selector.KeyIsString || value != selector.KeyValue)
            {
                continue;
            }
            if (++seen == selector.Occurrence)
            {
                return io;
            }
        }
        return null;
    }

    #endregion
}
