using System;
using System.Collections.Generic;
using System.Linq;
using FenteZo.Core.Models;

namespace FenteZo.Core.Services;

/// <summary>
/// Outside-world NPC movement. Direction lookups use StringComparer.OrdinalIgnoreCase
/// (direction vocabulary is fixed English ASCII).
/// </summary>
public static class NpcMovementService
{
    /// <summary>
    /// After an NPC exits North it is recorded as arriving from the South.
    /// </summary>
    private static readonly Dictionary<string, string> Inverses = new(StringComparer.OrdinalIgnoreCase)
    {
        ["North"] = "South", ["South"] = "North", ["East"] = "West", ["West"] = "East",
        ["Northeast"] = "Southwest", ["Southwest"] = "Northeast",
        ["Northwest"] = "Southeast", ["Southeast"] = "Northwest",
        ["Up"] = "Down", ["Down"] = "Up", ["In"] = "Out", ["Out"] = "In"
    };

    /// <summary>
    /// Up, Down, In and Out have no perpendiculars, so after a vertical or in/out move the other
    /// exits get the default weight.
    /// </summary>
    private static readonly Dictionary<string, string[]> Perpendiculars = new(StringComparer.OrdinalIgnoreCase)
    {
        ["North"] = new[] { "East", "West" }, ["South"] = new[] { "East", "West" },
        ["East"] = new[] { "North", "South" }, ["West"] = new[] { "North", "South" },
        ["Northeast"] = new[] { "Northwest", "Southeast" }, ["Northwest"] = new[] { "Northeast", "Southwest" },
        ["Southeast"] = new[] { "Northeast", "Southwest" }, ["Southwest"] = new[] { "Northwest", "Southeast" },
        ["Up"] = Array.Empty<string>(), ["Down"] = Array.Empty<string>(), ["In"] = Array.Empty<string>(), ["Out"] = Array.Empty<string>()
    };

    private static readonly string[] DiagonalDirections = { "Northeast", "Northwest", "Southeast", "Southwest" };

    /// <summary>Moves one NPC one hop, immediately updating CurrentLocationId. No time/unload checks here.</summary>
    public static bool MoveNpc(NPC npc, Adventure adventure, Random rng)
    {
        if (npc.MovementMode != NpcMovementMode.RandomFromList) return false;
        if (!npc.IsEnabled || !npc.IsAlive) return false;
        if (npc.MovementLocationIds.Count == 0) return false;

        var current = adventure.GetLocation(npc.CurrentLocationId);
        if (current == null) return false;

        // An exit counts only if it is enabled and at least one destination is on the roam list.
        // Ids of 0 or less are ignored.
        var exits = current.Links.Where(link => link.IsEnabled && link.Destinations.Any(d => d.LocationId > 0 && npc.MovementLocationIds.Contains(d.LocationId))).ToList();
        if (exits.Count == 0) return false;

        // This path consumes no random number, which changes the later sequence of a seeded
        // Random.
        if (exits.Count == 1)
        {
            // Only one way out; nothing to weigh
            TakeExit(npc, exits[0]);
            return true;
        }

        var arrival = npc.LastArrivalDirection;

        var weighted = exits.Select(exit => (Exit: exit, Weight: GetWeight(exit.Direction, arrival))).ToList();
        var total = weighted.Sum(w => w.Weight);
        // Weights are at least 5 and there are at least two exits, so total is positive. Weights
        // [5, 40] give a total of 45: picks 0–4 take the first exit and 5–44 the second.
        var pick = rng.Next(total);
        var sum = 0;
        foreach (var w in weighted)
        {
            sum += w.Weight;
            if (pick >= sum)
                continue;

            TakeExit(npc, w.Exit);
            return true;
        }

        // Unreachable with Random.Next semantics, but harmless
        TakeExit(npc, exits[0]);
        return true;
    }

    /// <summary>Weighted random over all adventure locations (default weight 1). -1 if no location has a positive weight.</summary>
    public static int GetWeightedRandomLocation(NPC npc, Adventure adventure, Random rng)
    {
        var pool = new List<int>();
        foreach (var location in adventure.Locations)
        {
            // Locations with no configured weight get 1. Weights keyed to ids that are not
            // locations are never read.
            var weight = npc.LocationWeights.TryGetValue(location.Id, out var configured) ? configured : 1;
            if (weight <= 0)
                continue;

            // The pool holds one entry per weight unit, so memory grows with the sum of the
            // weights. Weights {3:4} over locations 1, 2 and 3 give [1,2,3,3,3,3].
            for (var i = 0; i < weight; i++)
                pool.Add(location.Id);
        }

        return pool.Count == 0 ? -1 : pool[rng.Next(pool.Count)];
    }

    /// <summary>Next PatrolRoute entry, wrapping around. -1 if the route is empty. Advances PatrolIndex.</summary>
    public static int GetNextPatrolLocation(NPC npc)
    {
        if (npc.PatrolRoute.Count == 0)
            return -1;

        // In C#, % keeps the sign of the dividend. PatrolIndex -1 with 3 entries gives -1, which
        // is then corrected to 2.
        var index = npc.PatrolIndex % npc.PatrolRoute.Count;
        if (index < 0)
            index += npc.PatrolRoute.Count;

        var locationId = npc.PatrolRoute[index];
        // The stored index always stays within 0..Count-1.
        npc.PatrolIndex = (index + 1) % npc.PatrolRoute.Count;
        return locationId;
    }

    /// <summary>Build leave announcement; null if template empty. Available as {NpcName}, {LocationName} (destination) and {DirectionName}.</summary>
    public static string BuildLeaveMessage(NPC npc, Location from, Location to) => BuildAnnouncement(npc.LeaveMessage, npc, from, to);
    public static string BuildEnterMessage(NPC npc, Location from, Location to) => BuildAnnouncement(npc.EnterMessage, npc, from, to);

    private static string BuildAnnouncement(string template, NPC npc, Location from, Location to)
    {
        if (string.IsNullOrEmpty(template))
            return null;

        // {LocationName} is always the destination name, in both leave and enter messages.
        return template
            .Replace("{NpcName}", npc.Label)
            .Replace("{LocationName}", to.Name)
            .Replace("{DirectionName}", from != null ? GetDirectionName(from, to) : "away");
    }

    /// <summary>Name of the exit that leads from `from` to `to`, or "away" if there is none.</summary>
    public static string GetDirectionName(Location from, Location to)
    {
        // The first link with any destination to `to` is used, whether or not it is enabled.
        var link = from.Links.FirstOrDefault(l => l.Destinations.Any(d => d.LocationId == to.Id));
        return link?.Direction ?? "away";
    }

    private static void TakeExit(NPC npc, Link exit)
    {
        // Prefer a destination that is itself on the roam list; fall back to any real destination slot
        var destination = exit.Destinations.FirstOrDefault(d => d.LocationId > 0 && npc.MovementLocationIds.Contains(d.LocationId))
                          ?? exit.Destinations.FirstOrDefault(d => d.LocationId > 0);
        if (destination == null)
            return;

        npc.CurrentLocationId = destination.LocationId;
        // A direction missing from Inverses clears the arrival direction, so the next move weighs
        // every exit 10.
        npc.LastArrivalDirection = Inverses.TryGetValue(exit.Direction, out var back) ? back : null;
    }

    /// <summary>Higher weight = more likely to exit through this direction. Arrival direction never overrules the map; it only biases which exit is preferred.</summary>
    private static int GetWeight(string exitDirection, string arrivalDirection)
    {
        // 5 means going back the way it came, 40 means going straight on, 20 means turning, and 10
        // covers anything else. After moving North (arrival South), the exits South, North and
        // East get 5, 40 and 20.
        if (arrivalDirection == null)
            return 10;
        if (string.Equals(exitDirection, arrivalDirection, StringComparison.OrdinalIgnoreCase))
            return 5;
        if (Inverses.TryGetValue(arrivalDirection, out var inverse) && string.Equals(exitDirection, inverse, StringComparison.OrdinalIgnoreCase))
            return 40;
        if (Perpendiculars.TryGetValue(arrivalDirection, out var perpendicular) && Array.Exists(perpendicular, dir => string.Equals(dir, exitDirection, StringComparison.OrdinalIgnoreCase)))
            return 20;
        if (DiagonalDirections.Contains(exitDirection, StringComparer.OrdinalIgnoreCase))
            return 10;

        return 10;
    }
}
