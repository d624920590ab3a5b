/*
 * Renumbers location ids by grid position, rewrites every id reference held in the adventure's
 * data, and reports location numbers found in script text without editing it. BuildMapping turns
 * each location's grid cell into a 1-based position. Apply takes that map, scans scripts first and
 * then rewrites links, the start location, NPC and item fields, and finally the location ids
 * themselves. Scanning walks the object graph by reflection and runs each string through regex
 * patterns, recording a path and the surrounding line for each hit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using FenteZo.Core.Models;

namespace FenteZo.Core.Services;

/// <summary>
/// Deterministically renumbers location IDs into a grid-ordered sequence (1…N, row-major top-down, snapped
/// to cellW×cellH cells), remaps every adventure-data reference, and finds script references for review.
/// </summary>
public static class LocationRenumberer
{
    public static Dictionary<int, int> BuildMapping(Adventure adv, double cellW, double cellH, double offset)
    {
        // Locations are sorted by rounded row, then rounded column, with raw Y, raw X and Id as
        // tie-breakers. For example, with offset 0 and cellH 100, GridY 140 rounds to row 1 and
        // GridY 160 rounds to row 2. Math.Round rounds halves to even, so 50 gives row 0 and 150
        // gives row 2.
        var ordered = adv.Locations
            .OrderBy(l => (int)Math.Round((l.GridY - offset) / cellH))
            .ThenBy(l => (int)Math.Round((l.GridX - offset) / cellW))
            .ThenBy(l => l.GridY).ThenBy(l => l.GridX).ThenBy(l => l.Id)
            .ToList();
        var map = new Dictionary<int, int>();
        // Sorted position i becomes id i+1. If two locations share an old Id, the later one's
        // position overwrites the earlier one.
        for (var i = 0; i < ordered.Count; i++) map[ordered[i].Id] = i + 1;
        return map;
    }

    /// <summary>Remaps all data references per the mapping (locations, links, NPC/item pointers, start location). Scripts are only scanned, never changed.</summary>
    public static RenumberResult Apply(Adventure adv, Dictionary<int, int> map)
    {
        // Ids of zero or below, and ids missing from the map, pass through unchanged.
        int Remap(int id) => id > 0 && map.TryGetValue(id, out var n) ? n : id;
        // The scan runs before any rewrite, so reported paths such as "[#5 Hall]" still carry the
        // old ids.
        var result = new RenumberResult { Mapping = map, ScriptReferences = ScanScripts(adv, map) };

        foreach (var loc in adv.Locations)
            foreach (var link in loc.Links)
                foreach (var d in link.Destinations) d.LocationId = Remap(d.LocationId);

        adv.StartLocationId = Remap(adv.StartLocationId);
        foreach (var npc in adv.NPCs)
        {
            npc.CurrentLocationId = Remap(npc.CurrentLocationId);
            npc.LastSeenLocationId = Remap(npc.LastSeenLocationId);
            for (var i = 0; i < npc.MovementLocationIds.Count; i++) npc.MovementLocationIds[i] = Remap(npc.MovementLocationIds[i]);
            for (var i = 0; i < npc.PatrolRoute.Count; i++) npc.PatrolRoute[i] = Remap(npc.PatrolRoute[i]);
            // The weights are copied before the dictionary is cleared, because writing to it while
            // enumerating would throw. If two old keys remap to the same id, the later value wins.
            var weights = npc.LocationWeights.ToList();
            npc.LocationWeights.Clear();
            foreach (var kv in weights) npc.LocationWeights[Remap(kv.Key)] = kv.Value;
        }
        foreach (var item in adv.Items) item.LastSeenLocationId = Remap(item.LastSeenLocationId);

        foreach (var loc in adv.Locations) loc.Id = Remap(loc.Id);

        return result;
    }

    // -------- script scanning --------

    // "LocationId == 5", "LocationId != 12"
    private static readonly Regex LocIdCompare = new(@"LocationId\s*(?:==|<>|!=|<=|>=|=|<|>)\s*(\d+)|(\d+)\s*(?:==|<>|!=|=)\s*[\w\.\(\)""]*LocationId", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // Move(5), GoTo(5)
    private static readonly Regex LocCall = new(@"\b(?:Move|GoTo|MoveTo|AddLocation|RemoveLocation|HasVisited|Location)\s*\(\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // .Locations = "9,22"
    private static readonly Regex LocList = new(@"\.Locations\s*=\s*""([\d,\s]+)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex AnyNumber = new(@"\d+", RegexOptions.Compiled);

    public static List<ScriptLocationReference> ScanScripts(Adventure adv, Dictionary<int, int> map)
    {
        var found = new List<ScriptLocationReference>();
        // The reference-equality set stops cycles and repeat visits even when a type overrides
        // Equals.
        Walk(adv, "Adventure", 0, new HashSet<object>(ReferenceEqualityComparer.Instance), found, map);
        return found;
    }

    private static void Walk(object node, string path, int depth, HashSet<object> seen, List<ScriptLocationReference> found, Dictionary<int, int> map)
    {
        // Recursion stops below twelve levels of nesting, so anything deeper is never scanned.
        if (node == null || depth > 12) return;
        var type = node.GetType();
        if (type.IsPrimitive || type.IsEnum || node is string) return;
        // Only types whose namespace starts with FenteZo, and collections, are walked. Other
        // objects are skipped.
        if (type.Namespace?.StartsWith("FenteZo") != true && node is not IEnumerable) return;
        // Value types are not tracked, since each boxing makes a distinct object.
        if (!type.IsValueType && !seen.Add(node)) return;

        switch (node)
        {
            case IDictionary dict:
                foreach (DictionaryEntry e in dict)
                {
                    var p = $"{path}[{e.Key}]";
                    if (e.Value is string s) CheckString(s, p, "", found, map);
                    else Walk(e.Value, p, depth + 1, seen, found, map);
                }
                break;
            case IEnumerable seq:
                var i = 0;
                foreach (var item in seq)
                {
                    // Named model objects get readable path segments; everything else gets its
                    // index.
                    var p = item switch
                    {
                        Location l => $"{path}[#{l.Id} {l.Name}]",
                        NPC n => $"{path}[{n.Name}]",
                        Item it => $"{path}[{it.Name}]",
                        Daemon d => $"{path}[{d.Name}]",
                        _ => $"{path}[{i}]"
                    };
                    if (item is string s) CheckString(s, p, "", found, map);
                    else Walk(item, p, depth + 1, seen, found, map);
                    i++;
                }
                break;
            default:
                foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    // Indexers, write-only properties and JsonIgnore properties are skipped, and a
                    // getter that throws just skips that property.
                    if (prop.GetIndexParameters().Length > 0 || !prop.CanRead || prop.GetCustomAttribute<JsonIgnoreAttribute>() != null) continue;
                    object value;
                    try { value = prop.GetValue(node); } catch { continue; }
                    var p = path + "." + prop.Name;
                    if (value is string s) CheckString(s, p, prop.Name, found, map);
                    else Walk(value, p, depth + 1, seen, found, map);
                }
                break;
        }
    }

    private static void CheckString(string text, string path, string propName, List<ScriptLocationReference> found, Dictionary<int, int> map)
    {
        // Text with no digit cannot match any pattern, so it returns early.
        if (text.Length == 0 || !text.Any(char.IsDigit)) return;

        void Add(Match m, string numText)
        {
            if (!int.TryParse(numText, out var id)) return;
            int? mapped = map.TryGetValue(id, out var n) ? n : null;
            // Ids missing from the map are still reported, with a null NewId. The same number
            // can be reported more than once when several patterns match it.
            if (mapped == id) return; // unchanged anyway
            found.Add(new ScriptLocationReference(path, LineAround(text, m.Index), id, mapped));
        }

        // Group 1 holds the number after "LocationId" and group 2 the number before it, as in "5 =
        // Player.LocationId".
        foreach (Match m in LocIdCompare.Matches(text))
            Add(m, m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
        foreach (Match m in LocCall.Matches(text))
            Add(m, m.Groups[1].Value);
        // Each number in a quoted list is reported with the whole list match's position, so all of
        // them share one context line.
        foreach (Match m in LocList.Matches(text))
            foreach (Match n in AnyNumber.Matches(m.Groups[1].Value))
                Add(m, n.Value);

        // Destination scripts are expressions referencing LocationId only — bare numbers there are risky but still worth showing
        if (propName == "DestinationScript")
            foreach (Match m in AnyNumber.Matches(text))
                Add(m, m.Value);
    }

    private static string LineAround(string text, int index)
    {
        // Searching backward from index-1 keeps a newline at the match position out of the result.
        // For example, in "a\nb5" with index 3, the search finds position 1, so the line starts at
        // 2 and is "b5". The Math.Max call guards index 0.
        var from = text.LastIndexOf('\n', Math.Max(0, index - 1)) + 1;
        var to = text.IndexOf('\n', index); if (to < 0) to = text.Length;
        var line = text[from..to].Trim();
        // Lines longer than 120 characters are cut and end with an ellipsis.
        return line.Length <= 120 ? line : line[..120] + "…";
    }
}
