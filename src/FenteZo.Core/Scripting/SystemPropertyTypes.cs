/*
 * Gives the static type of each known system property path or global helper name, so that type
 * evaluation of member chains knows whether a path yields a string, number or boolean. Keys are
 * "Object.Member" for object members and bare names for helpers, matched ignoring case. Get
 * answers Unknown for any path not listed. GetMember joins an object and a member with a dot
 * before the same lookup.
 */
using System;
using System.Collections.Generic;

namespace FenteZo.Core.Scripting
{
    /// <summary>
    /// Static descriptor table: every known FenteZo system property/function path
    /// mapped to its <see cref="VariableType"/>. Drives the resolution of member-access
    /// chains during type evaluation.
    /// </summary>
    public static class SystemPropertyTypes
    {
        /// <summary>
        /// Indexer syntax lets a later key overwrite an earlier one instead of throwing. Because
        /// case is ignored, "Randomise" and "randomise" are the same key; both carry Number, so the
        /// result is unchanged. Unknown entries mark listed paths that have no plain value, such as
        /// Location.Furniture and the Voice statements.
        /// </summary>
        private static readonly Dictionary<string, VariableType> _types = new(StringComparer.OrdinalIgnoreCase)
        {
            // ---- Player ----
            ["Player.Name"]        = VariableType.String,
            ["Player.Score"]       = VariableType.Number,
            ["Player.LocationId"]  = VariableType.Number,
            ["Player.TurnCount"]   = VariableType.Number,
            ["Player.CarryWeight"] = VariableType.Number,
            ["Player.CarrySize"]   = VariableType.Number,
            ["Player.HasItem"]     = VariableType.Boolean,
            ["Player.HasVisited"]  = VariableType.Boolean,
            ["Player.ItemCount"]   = VariableType.Number,
            ["Player.TakeAll"]     = VariableType.Number,
            ["Player.DropAll"]     = VariableType.Number,

            // ---- Location ----
            ["Location.Id"]               = VariableType.Number,
            ["Location.Name"]             = VariableType.String,
            ["Location.ItemCount"]        = VariableType.Number,
            ["Location.Visited"]          = VariableType.Boolean,
            ["Location.HasItem"]          = VariableType.Boolean,
            ["Location.HasNPC"]           = VariableType.Boolean,
            ["Location.HasExit"]          = VariableType.Boolean,
            ["Location.VisitCount"]       = VariableType.Number,
            ["Location.PreviousID"]       = VariableType.Number,
            ["Location.ExitsCount"]       = VariableType.Number,
            ["Location.NPCCount"]         = VariableType.Number,
            ["Location.LongDescription"]  = VariableType.String,
            ["Location.ShortDescription"] = VariableType.String,
            ["Location.FurnitureCount"]   = VariableType.Number,
            ["Location.Furniture"]        = VariableType.Unknown, // returns item record

            // ---- Item ----
            ["Item.Name"]               = VariableType.String,
            ["Item.DisplayName"]        = VariableType.String,
            ["Item.Weight"]             = VariableType.Number,
            ["Item.Size"]               = VariableType.Number,
            ["Item.IsPickable"]         = VariableType.Boolean,
            ["Item.IsWearable"]         = VariableType.Boolean,
            ["Item.IsWorn"]             = VariableType.Boolean,
            ["Item.IsCarried"]          = VariableType.Boolean,
            ["Item.IsInLocation"]       = VariableType.Boolean,
            ["Item.Exists"]             = VariableType.Boolean,
            ["Item.LastSeenLocation"]   = VariableType.String,
            ["Item.LastSeenLocationId"] = VariableType.Number,
            ["Item.LastSeenTurn"]       = VariableType.Number,
            ["Item.HasBeenSeen"]        = VariableType.Boolean,

            // ---- NPC ----
            ["NPC.Name"]               = VariableType.String,
            ["NPC.DisplayName"]        = VariableType.String,
            ["NPC.IsHere"]             = VariableType.Boolean,
            ["NPC.IsAlive"]            = VariableType.Boolean,
            ["NPC.IsEnabled"]          = VariableType.Boolean,
            ["NPC.LocationId"]         = VariableType.Number,
            ["NPC.Locations"]          = VariableType.String,
            ["NPC.Whereabouts"]        = VariableType.String,
            ["NPC.LastSeenLocation"]   = VariableType.String,
            ["NPC.LastSeenLocationId"] = VariableType.Number,
            ["NPC.LastSeenTurn"]       = VariableType.Number,
            ["NPC.HasBeenMet"]         = VariableType.Boolean,

            // ---- Global helpers ----
            ["min"]                    = VariableType.Number,
            ["max"]                    = VariableType.Number,
            ["abs"]                    = VariableType.Number,
            ["round"]                  = VariableType.Number,
            ["floor"]                  = VariableType.Number,
            ["ceil"]                   = VariableType.Number,
            ["clamp"]                  = VariableType.Number,
            ["sqrt"]                   = VariableType.Number,
            ["random"]                 = VariableType.Number,
            ["randomise"]              = VariableType.Number,
            ["randomize"]              = VariableType.Number,
            ["upper"]                  = VariableType.String,
            ["lower"]                  = VariableType.String,
            ["trim"]                   = VariableType.String,
            ["replace"]                = VariableType.String,
            ["substring"]              = VariableType.String,
            ["str"]                    = VariableType.String,
            ["length"]                 = VariableType.Number,
            ["num"]                    = VariableType.Number,
            ["int"]                    = VariableType.Number,
            ["contains"]               = VariableType.Boolean,
            ["startswith"]             = VariableType.Boolean,
            ["endswith"]               = VariableType.Boolean,
            ["chance"]                 = VariableType.Boolean,
            ["Randomise"]              = VariableType.Number,
            ["Randomize"]              = VariableType.Number,
            ["InputText"]              = VariableType.Boolean,

            // ---- Input ----
            ["Input.Action"]           = VariableType.String,
            ["Input.Verb"]             = VariableType.String,
            ["Input.Noun"]             = VariableType.String,
            ["Input.Target"]           = VariableType.String,
            ["Input.Adjective"]        = VariableType.String,
            ["Input.Raw"]              = VariableType.String,
            ["Input.IsAmbiguous"]      = VariableType.Boolean,
            ["Input.HasAdjective"]     = VariableType.Boolean,
            ["Input.NounItem"]         = VariableType.Boolean,
            ["Input.TargetItem"]       = VariableType.Boolean,
            ["Input.TargetNPC"]        = VariableType.Boolean,

            // ---- Voice (no value, statement-only) ----
            ["Voice.Set"]              = VariableType.Unknown,
            ["Voice.Reset"]            = VariableType.Unknown,
            ["Voice.Pause"]            = VariableType.Unknown,
            ["Voice.Resume"]           = VariableType.Unknown,
            ["Voice.IsEnabled"]        = VariableType.Boolean,
        };

        /// <summary>Look up the static type of a known system path. <see cref="VariableType.Unknown"/> when unrecognised.</summary>
        public static VariableType Get(string key)
        {
            // Unlisted paths give Unknown rather than failing, so callers cannot tell an unlisted
            // path from one listed as Unknown. A null key makes TryGetValue throw
            // ArgumentNullException.
            return _types.TryGetValue(key, out var t) ? t : VariableType.Unknown;
        }

        /// <summary>Convenience: look up by categoric object + member name.</summary>
        public static VariableType GetMember(string obj, string member)
        {
            // GetMember("player", "score") looks up "player.score" and gets Number; a null object
            // gives ".score" and so Unknown. Global helpers have no dot and are reached through
            // Get alone.
            return Get(obj + "." + member);
        }
    }
}
