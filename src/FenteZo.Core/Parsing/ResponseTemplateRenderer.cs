using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;

using FenteZo.Core.Models;

namespace FenteZo.Core.Parsing;

/// <summary>
/// Renders a ResponseTemplate against the match and game state.
/// </summary>
public class ResponseTemplateRenderer
{
    private readonly MatchResult _match;
    private readonly GameState _state;
    private readonly Random _rng;
    private readonly IReadOnlyDictionary<string, string>? _args;

    public ResponseTemplateRenderer(
        MatchResult match,
        GameState state,
        Random rng,
        IReadOnlyDictionary<string, string>? args = null)
    {
        _match = match;
        _state = state;
        _rng = rng;
        _args = args;
    }

    /// <summary>
    /// Renders a template to a response string.
    /// </summary>
    public string Render(ResponseTemplate template)
    {
        // Segments are emitted strictly in order. Article removal looks at text already appended,
        // so the order is significant.
        var sb = new StringBuilder();
        foreach (var seg in template.Segments)
        {
            switch (seg.Part)
            {
                case TemplatePart.Literal:
                    sb.Append(seg.Value);
                    break;
                case TemplatePart.Substitution:
                    {
                        var value = ResolveSubstitution(seg);
                        // This has to run before the value is appended, since it trims the tail of
                        // what has been built so far.
                        DropRedundantArticle(sb, value);
                        sb.Append(value);
                        break;
                    }
                case TemplatePart.Conditional:
                    sb.Append(ResolveConditional(seg));
                    break;
            }
        }

        // Empty substitutions can leave stray spaces at either end, and Trim removes them.
        return sb.ToString().Trim();
    }

    /// <summary>
    /// An item's name may carry its article ("the bridge", "a black sword"),
    /// and a template writes the article too - so "a [ROLE.OBJ.NAME]" would read back
    /// "a a black sword". When a substitution is about to be appended and the
    /// literal text ends in an article, the duplicate goes.
    /// </summary>
    private static void DropRedundantArticle(StringBuilder sb, string value)
    {
        // An empty value leaves the template's article in place.
        if (string.IsNullOrWhiteSpace(value)) return;
        // Only the value's first word decides whether the template's article is redundant.
        string firstWord = value.TrimStart().Split(' ', 2)[0];
        // Two kinds of name own their article: "the bridge" brings its own, and a
        // possessive ("your satchel") takes none.
        bool ownsTheirArticle =
            firstWord.Equals("the", StringComparison.OrdinalIgnoreCase) ||
            firstWord.Equals("a", StringComparison.OrdinalIgnoreCase) ||
            firstWord.Equals("an", StringComparison.OrdinalIgnoreCase);
        bool isPossessive =
            firstWord.EndsWith("'s") || firstWord.EndsWith("’s") ||
            firstWord.Equals("your", StringComparison.OrdinalIgnoreCase) ||
            firstWord.Equals("my", StringComparison.OrdinalIgnoreCase) ||
            firstWord.Equals("his", StringComparison.OrdinalIgnoreCase) ||
            firstWord.Equals("her", StringComparison.OrdinalIgnoreCase) ||
            firstWord.Equals("our", StringComparison.OrdinalIgnoreCase) ||
            firstWord.Equals("their", StringComparison.OrdinalIgnoreCase) ||
            firstWord.Equals("its", StringComparison.OrdinalIgnoreCase);
        // A title such as "Mr." takes no article either: a word of more than one
        // letter ending in a dot.
        bool isTitle = firstWord.Length > 1 && firstWord.EndsWith(".");
        if (!ownsTheirArticle && !isPossessive && !isTitle) return;

        // At most one article is removed. The break stops "the a " from losing both.
        foreach (string article in new[] { "the ", "an ", "a " })
        {
            // The article must stand alone, at the very start or after a space. So "sofa " does
            // not lose its "a ".
            if (sb.Length >= article.Length &&
                sb.ToString(sb.Length - article.Length, article.Length)
                    .Equals(article, StringComparison.OrdinalIgnoreCase)
                && (sb.Length <= article.Length || sb[sb.Length - article.Length - 1] == ' '))
            {
                // The article's trailing space goes too. "take a " followed by "the bridge"
                // renders "take the bridge".
                sb.Length -= article.Length;
                break;
            }
        }
    }

    private string ResolveSubstitution(TemplateSegment seg)
    {
        // The role and the value are uppercased for matching. The ARG key is read from the
        // original Value.
        string? role = seg.RoleName?.ToUpperInvariant();
        string? property = seg.Property;
        string? value = seg.Value?.ToUpperInvariant();

        // [ROLE:token] - system list substitutions.
        if (value != null)
        {
            switch (value)
            {
                // System tokens take precedence. An unrecognised value that is not ARG falls
                // through to the role checks.
                case "INVENTORY:LIST":
                    return BuildInventoryList();
                case "HELP:TEXT":
                    return BuildHelpText();
                case "MATCHES:LIST":
                    return BuildMatchesList();
                case "AGAIN:ACTION":
                    return string.Empty;
                case "CONTENTS:LIST":
                    return BuildContentsList();
                default:
                    if (value.StartsWith("ARG:", StringComparison.Ordinal))
                    {
                        // Substring(4) skips "ARG:". A missing key, or no args at all, renders
                        // empty because the default pair's Value is null.
                        string key = seg.Value!.Substring(4).Trim();
                        return _args?.FirstOrDefault(kv => kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value ?? string.Empty;
                    }
                    break;
            }
        }

        // [COUNT] - the requested stack size, or the wanted count when none was given.
        if (role == "COUNT" && property == null)
            return (_match.StackCount ?? _state.Turn.StackWanted).ToString();

        // [HAVE] - the stack count the turn has on hand.
        if (role == "HAVE" && property == null)
            return _state.Turn.StackHave.ToString();

        // [PLAYER.*]
        if (role == "PLAYER")
        {
            switch (property?.ToUpperInvariant())
            {
                case "SCORE.TOTAL":
                    return _state.Player.ScoreTotal.ToString();
                case "NAME":
                    return _state.Player.Name ?? string.Empty;
                case "TURNCOUNT":
                    return _state.TurnCount.ToString();
                default:
                    return string.Empty;
            }
        }

        // [LOCATION.*] - the location the player is standing in.
        if (role == "LOCATION")
        {
            var here = _state.CurrentLocation;
            if (here == null) return string.Empty;
            switch (property?.ToUpperInvariant())
            {
                case "LONGDESC":
                    return here.GetLongDescription();
                case "SHORTDESC":
                    return here.GetShortDescription();
                case "NAME":
                    return here.Name;
                default:
                    // No property, or an unknown one, gives the short description once visited and
                    // the long one on a first visit.
                    return _state.Player.HasVisited(here.Id) ? here.GetShortDescription() : here.GetLongDescription();
            }
        }

        // [ROLE.*] - an item or NPC matched under that role.
        if (role != null)
        {
            // The item is tried before the NPC, so a role that resolves to both renders the item.
            // Both lookups apply only when a property is given.
            var item = ResolveItemByRole(role);
            if (item != null && property != null)
            {
                switch (property.ToUpperInvariant())
                {
                    case "SHORTDESC":
                        return item.GetShortDescription();
                    case "DESCRIPTION":
                        return item.GetDescription();
                    case "NAME":
                        return item.Label;
                    case "LASTSEENLOCATION":
                        // An unknown last-seen location renders empty.
                        return _state.Adventure.GetLocation(item.LastSeenLocationId)?.Name ?? string.Empty;
                    case "LASTSEENTURN":
                        return item.LastSeenTurn.ToString();
                    default:
                        return item.Label;
                }
            }
            var npc = ResolveNPCByRole(role);
            if (npc != null && property != null)
            {
                switch (property.ToUpperInvariant())
                {
                    case "NAME":
                        return npc.Label;
                    case "DESCRIPTION":
                        return npc.GetDescription();
                    case "LASTSEENLOCATION":
                        return _state.Adventure.GetLocation(npc.LastSeenLocationId)?.Name ?? string.Empty;
                    case "LASTSEENTURN":
                        return npc.LastSeenTurn.ToString();
                    default:
                        return npc.Label;
                }
            }

            // Bare [ROLE] - text the player typed or named, captured as a noun-phrase.
            if (role != null)
                return _match.Role(role);
        }

        return string.Empty;
    }

    private string ResolveConditional(TemplateSegment seg)
    {
        // A conditional without a role renders nothing.
        if (seg.ConditionRole == null) return string.Empty;

        // The check defaults to "exists". An unrecognised check is false, so the else branch
        // renders.
        bool condTrue = EvaluateCondition(seg.ConditionRole, seg.ConditionCheck ?? "exists");
        string branch = condTrue ? seg.ThenText : seg.ElseText;
        if (string.IsNullOrEmpty(branch)) return string.Empty;

        // The chosen branch is parsed and rendered by this same renderer, so nested substitutions
        // and conditionals work and are trimmed on their own.
        var inner = ResponseTemplateParser.Parse(branch);
        return Render(inner);
    }

    private bool EvaluateCondition(string role, string check)
    {
        string r = role.ToUpperInvariant();
        switch (check.ToLowerInvariant())
        {
            case "exists":
                // Captured text alone satisfies "exists". Otherwise an item or NPC must resolve
                // for the role.
                if (!string.IsNullOrEmpty(_match.Role(r))) return true;
                return ResolveItemByRole(r) != null || ResolveNPCByRole(r) != null;
            case "empty":
                return string.IsNullOrEmpty(_match.Role(r));
            default:
                return false;
        }
    }

    private string BuildInventoryList()
    {
        if (_state.Player.CarriedItemIds.Count == 0)
        {
            // An empty carried list short-circuits to the localised "nothing".
            return _state.Text.System("nothing", "nothing");
        }

        string worn = _state.Text.System("worn", "(worn)");
        var carried = _state.Player.CarriedItemIds
            .Select(id => _state.Adventure.GetItem(id))
            .Where(i => i != null && !string.IsNullOrEmpty(i!.Name))
            .Select(i => i!)
            .ToList();
        var parts = ItemStacks.Group(carried)
            .Select(g =>
            {
                string line = ItemStacks.Format(_state.Text, g.Item1, g.Item2);
                // The worn marker follows each stack's Item1.
                return g.Item1.IsWorn ? line + " " + worn : line;
            })
            .ToList();
        return JoinList(parts);
    }

    /// <summary>
    /// The contents of the item the player named, or else of the last item mentioned,
    /// as counted stacks, or "nothing" when it holds nothing. The same grouping the
    /// inventory readout uses.
    /// </summary>
    private string BuildContentsList()
    {
        // The NOUN match wins over the last mentioned item. With neither, the result is "nothing".
        var container = ResolveItemByRole("NOUN") ?? _state.LastMentionedItem;
        var parts = container == null
            ? new List<string>()
            : ItemStacks.Group(container.ContainedItemIds
                    .Select(id => _state.Adventure.GetItem(id))
                    .Where(i => i != null && !string.IsNullOrEmpty(i!.Name))
                    .Select(i => i!))
                .Select(g => ItemStacks.Format(_state.Text, g.Item1, g.Item2))
                .ToList();
        return parts.Count > 0 ? JoinList(parts) : _state.Text.System("nothing", "nothing");
    }

    /// <summary>
    /// The items the command matched - or the last bulk set when a quantity or a stack
    /// decided it - grouped into stacks, or "nothing" when there are none.
    /// </summary>
    private string BuildMatchesList()
    {
        // A QUANTITY role or a stack decision lists the turn's last bulk set rather than the
        // matched items.
        bool byCount = _match.Roles.ContainsKey("QUANTITY") || _state.Turn.LastBulkIsStack;
        var items = byCount ? _state.Turn.LastBulkItems : _match.MatchedItems;
        if (items.Count == 0)
            return _state.Text.System("nothing", "nothing");

        // Single items take the localised article, or stand bare if it is empty. Stacks of more
        // than one use ItemStacks.Format.
        string article = _state.Text.System("article", "the");
        var parts = ItemStacks.Group(items)
            .Select(g => g.Item2 > 1
                ? ItemStacks.Format(_state.Text, g.Item1, g.Item2)
                : string.IsNullOrEmpty(article) ? g.Item1.Label : $"{article} {g.Item1.Label}")
            .ToList();
        return JoinList(parts);
    }

    private string BuildHelpText()
    {
        var location = _state.CurrentLocation;
        // Only enabled links are listed. Without a current location there is no exits sentence.
        var directions = location?.Links
            .Where(l => l.IsEnabled)
            .Select(l => _state.Text.Direction(l.Direction))
            .ToList() ?? new List<string>();

        var sentences = new List<string>
        {
            _state.Text.System("helptext", "You can try: look, inventory, examine [thing], take [item], drop [item], use [item], talk to [person], go [direction], wait, help.")
        };
        if (directions.Count > 0)
        {
            // The literal is the fallback. "list" lets a localised text place the exits itself.
            sentences.Add(_state.Text.System("exits",
                $"Exits: {string.Join(", ", directions)}.",
                new Dictionary<string, string> { ["list"] = string.Join(", ", directions) }));
        }

        return string.Join(" ", sentences);
    }

    private string JoinList(List<string> items) =>
        _state.Text.JoinList(items, "listand", "and");

    private Item? ResolveItemByRole(string role)
    {
        // A template that matched an NPC owns TARGET as that person; don't double-resolve.
        if (role == "TARGET" && _match.MatchedNPC != null) return null;
        // A dual item template owns TARGET as the second item.
        if (role == "TARGET" && (_match.TargetItem != null || _match.MatchedItems.Count > 1))
            return _match.TargetItem ?? _match.MatchedItems[1];
        // These roles take the first matched item, or null when nothing matched.
        if (role == "ITEM" || role == "TARGET" || role == "NOUN")
            return _match.MatchedItems.FirstOrDefault();

        // Other role (QUANTITY, etc.) - look up by name.
        string? name = _match.Role(role);
        return string.IsNullOrEmpty(name) ? null : _state.Adventure.GetItemByName(name!);
    }

    private NPC? ResolveNPCByRole(string role)
    {
        // TARGET maps to the matched NPC, in line with ResolveItemByRole yielding it to the NPC.
        if (role == "NPC" || role == "TARGET" || role == "NPCTARGET")
            return _match.MatchedNPC;

        string? name = _match.Role(role);
        return string.IsNullOrEmpty(name) ? null : _state.Adventure.GetNPCByName(name!);
    }
}
