using System.Text.Json;
using System.Text.Json.Serialization;
using FenteZo.Core.Models;

namespace FenteZo.Core.Services
{
    /// <summary>
    /// One node of the state tree.
    /// </summary>
    public class StateNode
    {
        public string Label { get; set; } = string.Empty;

        public string? Value { get; set; }

        /// <summary>
        /// Whether the node is shown expanded without being opened.
        /// </summary>
        public bool ExpandedByDefault { get; set; }

        public List<StateNode> Children { get; set; } = new();
    }

    /// <summary>
    /// A grouped, human-readable snapshot of <see cref="GameState"/>.
    ///
    /// This is a DEBUGGING surface: what is present, what is carried and what is running comes first,
    /// followed by one generic serialisation of everything else.
    /// </summary>
    public static class StateInspector
    {
        /// <summary>The top-level group names, exposed for callers which open a particular group directly.</summary>
        public const string ActiveNow = "Active Now";
        /// <summary>
        /// These strings are the labels of the top-level nodes Build creates, so renaming one
        /// changes what callers that open a group by name will find.
        /// </summary>
        public const string GlobalVariables = "Global Variables";
        public const string PlayerGroup = "Player";
        public const string Locations = "Locations";
        public const string Items = "Items";
        public const string Npcs = "NPCs";
        public const string Daemons = "Daemons";
        public const string Timers = "Timers";

        /// <summary>
        /// "(none)" marks a missing value or an empty Active Now list. "(empty)" marks a zero
        /// count, an empty string, or an empty object or array.
        /// </summary>
        private const string None = "(none)";
        private const string Empty = "(empty)";

        // Property names stay as declared and enums are written as their names.
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = null, Converters = { new JsonStringEnumConverter() } };

        // Bulky fields sort toward the end rather than being filtered out: nothing is hidden, the order is
        // what a debugger wants.
        private static readonly HashSet<string> ListedLast = new(StringComparer.OrdinalIgnoreCase)
        {
            "Events", "Scripts", "Patterns", "Topics", "ExtensionData"
        };

        // Collections whose entries are variables, read as name and value rather than expanded field by field.
        private static readonly HashSet<string> VariableLists =
            new(StringComparer.OrdinalIgnoreCase) { "Variables", "GlobalVariables" };

        // The player's fields which answer "what do I hold", surfacing before the raw runtime bookkeeping.
        private static readonly string[] PlayerListedFirst = { "Variables", "CarriedItemIds" };

        /// <summary>Build the tree for one game.</summary>
        public static StateNode Build(GameState state)
        {
            // ID-to-name tables are built once per call, from the adventure as it is now.
            var adventure = state.Adventure;
            var names = new Names(adventure);

            var root = new StateNode { Label = "Game" };

            // What a listener is most often here for, so it comes first.
            root.Children.Add(BuildActive(state));

            // Children are added in a fixed order, with Active Now always first.
            root.Children.Add(BuildVariables(GlobalVariables, adventure.GlobalVariables));
            root.Children.Add(FromObject(PlayerGroup, state.Player, names, PlayerListedFirst));
            root.Children.Add(Group(Locations, adventure.Locations, l => $"{l.Name} ({l.Id})", names));
            root.Children.Add(Group(Items, adventure.Items, i => $"{i.Name} ({i.Id})", names));
            root.Children.Add(Group(Npcs, adventure.NPCs, n => $"{n.Name} ({n.Id})", names));
            root.Children.Add(Group(Daemons, adventure.Daemons, d => d.Name, names));

            // Group adds exactly one child per timer, in list order. That is what lets Children[i]
            // below pair with Timers[i].
            var timers = Group(Timers, adventure.Timers, t => t.Name, names);
            for (var i = 0; i < adventure.Timers.Count; i++)
            {
                var timer = adventure.Timers[i];
                // The timer's current value leads its entry.
                timers.Children[i].Children.Insert(0, new StateNode { Label = "Current Value", Value = timer.GetCurrentValue().ToString() });
            }
            root.Children.Add(timers);

            return root;
        }

        private static StateNode BuildActive(GameState state)
        {
            var adventure = state.Adventure;
            // There may be no current location, which shows as "(none)".
            var location = state.CurrentLocation;

            return new StateNode
            {
                Label = ActiveNow,
                Value = "what the player can see; hidden things are in the groups below",
                ExpandedByDefault = true,
                Children =
                {
                    new StateNode { Label = "Turn", Value = state.TurnCount.ToString() },
                    new StateNode { Label = "Location", Value = location != null ? $"{location.Name} ({location.Id})" : None },
                    ActiveList("Items Here", state.GetVisibleItems(state.Player.CurrentLocationId)
                        .Select(i => new StateNode { Label = i.Name, Value = $"ID {i.Id}" })),
                    ActiveList("NPCs Here", state.GetVisibleNpcs(state.Player.CurrentLocationId)
                        .Select(n => new StateNode { Label = n.Name, Value = n.IsAlive ? $"ID {n.Id}" : $"ID {n.Id}, dead" })),
                    ActiveList("Carrying", state.Player.CarriedItemIds.Select(id => new StateNode
                    {
                        Label = adventure.GetItem(id)?.Name ?? "(unknown item)",
                        Value = $"ID {id}"
                    })),
                    ActiveList("Daemons Running", adventure.Daemons.Where(d => d.IsEnabled)
                        .Select(d => new StateNode { Label = d.Name, Value = $"run {d.TurnCount} turns" })),
                    ActiveList("Timers Running", adventure.Timers.Where(t => t.IsRunning)
                        .Select(t => new StateNode { Label = t.Name, Value = $"value {t.GetCurrentValue()}" })),
                    ActiveList("Sounds Playing", state.PlayingSounds.Values
                        .Select(s => new StateNode { Label = s.Alias, Value = SoundText(s) })),
                    // A pending question turns the next input into an ANSWER rather than a command, so a
                    // player who seems stuck is often simply facing a question they did not hear asked.
                    new StateNode { Label = "Waiting For An Answer", Value = state.PendingQuestion?.Question ?? None },
                }
            };
        }

        // An empty list says "(none)"; otherwise its value is the number of entries.
        private static StateNode ActiveList(string label, System.Collections.Generic.IEnumerable<StateNode> entries)
        {
            // ToList runs the query passed in exactly once, here.
            var list = new StateNode { Label = label, Children = entries.ToList(), ExpandedByDefault = true };
            // Three entries show "3" and none shows "(none)".
            list.Value = list.Children.Count == 0 ? None : list.Children.Count.ToString();
            return list;
        }

        private static string SoundText(Models.PlayingSound sound)
        {
            var playback = sound.IsPaused ? "paused" : "playing";
            if (sound.IsLooping) playback += ", looping";
            // Volume is printed with no decimals, so 42.6 gives "43", as in "paused, looping,
            // volume 43".
            return $"{playback}, volume {sound.CurrentVolume:0}";
        }

        /// <summary>
        /// Values here are typed rather than JSON. Booleans are matched before ToString so they
        /// read "true"/"false", not "True"/"False". An empty string shows "(empty)", separate from
        /// null "(none)".
        /// </summary>
        private static StateNode BuildVariables(string label, System.Collections.Generic.List<Variable> variables)
        {
            var node = new StateNode { Label = label, Value = Count(variables.Count) };
            foreach (var variable in variables)
            {
                node.Children.Add(new StateNode
                {
                    Label = variable.Name,
                    Value = variable.Value switch
                    {
                        null => None,
                        true => "true",
                        false => "false",
                        string s => s.Length == 0 ? Empty : s,
                        _ => variable.Value.ToString()
                    }
                });
            }
            return node;
        }

        private static StateNode Group<T>(string label, System.Collections.Generic.List<T> entries,
            Func<T, string> entryLabel, Names names)
        {
            var node = new StateNode { Label = label, Value = Count(entries.Count) };
            foreach (var entry in entries)
            {
                // Entries are serialised whole, with no fields promoted to the front.
                node.Children.Add(FromObject(entryLabel(entry), entry!, names, System.Array.Empty<string>()));
            }
            return node;
        }

        private static string Count(int count) => count == 0 ? Empty : count.ToString();

        private static StateNode FromObject(string label, object model, Names names,
            string[] listedFirst)
        {
            var node = new StateNode { Label = label };
            // Serialised as the runtime type. The unchanged property names are what the lookups of
            // "Name", "Value", "Variables" and the ID suffixes depend on.
            AddFields(node, JsonSerializer.SerializeToElement(model, model.GetType(), JsonOptions), names, listedFirst);
            return node;
        }

        private static void AddFields(StateNode node, JsonElement element, Names names, string[] listedFirst)
        {
            // Fields the caller lists come first, in that order; anything else falls in AFTER them, and
            // a field known to be bulky bookkeeping goes last. Within each of those three groups the
            // declaration order is kept.
            foreach (var property in element.EnumerateObject().OrderBy(p =>
            {
                var first = Array.FindIndex(listedFirst, f => f.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
                // Listed fields sort below zero in list order, bulky ones at 1 and the rest at 0.
                // OrderBy is stable. Example: Variables -2, CarriedItemIds -1, Name 0, Events 1.
                return first >= 0 ? first - listedFirst.Length : ListedLast.Contains(p.Name) ? 1 : 0;
            }))
            {
                node.Children.Add(FromField(property.Name, property.Value, names));
            }
        }

        private static StateNode FromField(string name, JsonElement value, Names names)
        {
            var node = new StateNode { Label = name };
            switch (value.ValueKind)
            {
                case JsonValueKind.Object:
                    AddFields(node, value, names, System.Array.Empty<string>());
                    // An object with no fields still shows "(empty)" rather than nothing.
                    if (node.Children.Count == 0) node.Value = Empty;
                    break;

                case JsonValueKind.Array:
                    // The field name is passed on because variable-list detection and ID naming
                    // both go by it.
                    FillArray(node, name, value, names);
                    break;

                default:
                    // A scalar ID gains the name of what it refers to. Field "LocationId" with 3
                    // gives "3 (Cellar)" when location 3 is named Cellar.
                    node.Value = names.WithName(name, Scalar(value));
                    break;
            }
            return node;
        }

        private static void FillArray(StateNode node, string name, JsonElement array, Names names)
        {
            var entries = array.EnumerateArray().ToList();
            if (entries.Count == 0)
            {
                node.Value = Empty;
                return;
            }

            // A collection of variables lists each by name, with its value.
            if (VariableLists.Contains(name))
            {
                node.Value = entries.Count.ToString();
                foreach (var variable in entries)
                {
                    // An entry without a non-empty string Name is labelled "?".
                    node.Children.Add(new StateNode { Label = Text(variable, "Name") ?? "?", Value = VariableValue(variable) });
                }
                return;
            }

            // A primitive collection is one line; only non-primitive entries earn children.
            if (entries.All(e => e.ValueKind != JsonValueKind.Object && e.ValueKind != JsonValueKind.Array))
            {
                // Each element is looked up by the array's field name, which is why TableFor
                // accepts the "Ids" suffixes. [4, 7] under ItemIds can read "4 (Lamp), 7 (Key)".
                node.Value = string.Join(", ", entries.Select(e => names.WithName(name, Scalar(e))));
                return;
            }

            // Once any entry is an object or array, every entry becomes a child, and primitives
            // among them are labelled by position.
            node.Value = entries.Count.ToString();
            for (var i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                // Most entries carry their own name: an exit, a move, a script, a word of a pattern.
                var entryLabel = entry.ValueKind == JsonValueKind.Object
                    ? Text(entry, "Name") ?? Text(entry, "Pattern") ?? Text(entry, "Direction") ?? $"[{i + 1}]"
                    : $"[{i + 1}]";
                // The label is passed as the field name, so primitive entries labelled "[n]" get
                // no ID naming.
                node.Children.Add(FromField(entryLabel, entry, names));
            }
        }

        // A variables entry is NAME AND VALUE - the value is the part which matters here.
        private static string VariableValue(JsonElement variable)
        {
            // A non-object entry, or one without Value, shows "(none)".
            return variable.ValueKind == JsonValueKind.Object && variable.TryGetProperty("Value", out var value)
                ? Scalar(value)
                : None;
        }

        private static string? Text(JsonElement element, string property)
        {
            // Null is returned for a missing, non-string or empty property, so the callers' ??
            // chains fall through to the next choice.
            if (!element.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String) return null;
            var text = value.GetString();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        private static string Scalar(JsonElement value) => value.ValueKind switch
        {
            JsonValueKind.Null => None,
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.String => value.GetString() is { Length: > 0 } s ? s : Empty,
            _ => value.GetRawText()   // numbers read the way they are written
        };

        /// <summary>
        /// Turns a raw identifier into something a listener can act on: the locations, items and NPCs
        /// own IDs, so a bare integer is followed by the name it stands for.
        ///
        /// Driven by the field's name pattern rather than a fixed list of field names.
        /// </summary>
        private sealed class Names
        {
            private readonly Dictionary<int, string> _locations = new();
            private readonly Dictionary<int, string> _items = new();
            private readonly Dictionary<int, string> _npcs = new();

            public Names(Adventure adventure)
            {
                // With duplicate IDs, the last entry's name wins.
                foreach (var location in adventure.Locations) _locations[location.Id] = location.Name;
                foreach (var item in adventure.Items) _items[item.Id] = item.Name;
                foreach (var npc in adventure.NPCs) _npcs[npc.Id] = npc.Name;
            }

            public string WithName(string field, string value)
            {
                var table = TableFor(field);
                // The value must parse as an integer and be a known ID. Otherwise it is returned
                // unchanged.
                return table != null && int.TryParse(value, out var id) && table.TryGetValue(id, out var name)
                    ? $"{value} ({name})"
                    : value;
            }

            // Keyed off the field's name: LocationId, LocationIds, PatrolRoute, ItemIds and so on.
            // A field which matches no table is left as the value it is.
            private Dictionary<int, string>? TableFor(string field)
            {
                // Suffix matching covers names such as CurrentLocationId. Location names are
                // tested before item and NPC names.
                if (field.EndsWith("LocationId", StringComparison.OrdinalIgnoreCase) ||
                    field.EndsWith("LocationIds", StringComparison.OrdinalIgnoreCase) ||
                    field.Equals("PatrolRoute", StringComparison.OrdinalIgnoreCase))
                {
                    return _locations;
                }
                if (field.EndsWith("ItemId", StringComparison.OrdinalIgnoreCase) ||
                    field.EndsWith("ItemIds", StringComparison.OrdinalIgnoreCase))
                {
                    return _items;
                }
                if (field.EndsWith("NpcId", StringComparison.OrdinalIgnoreCase) ||
                    field.EndsWith("NpcIds", StringComparison.OrdinalIgnoreCase))
                {
                    return _npcs;
                }
                return null;
            }
        }
    }
}
