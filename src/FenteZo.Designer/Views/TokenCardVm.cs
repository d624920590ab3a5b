using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FenteZo.Core.Parsing;

using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;

namespace FenteZo.Designer.Views;

/// <summary>Single token in the visual sentence editor.</summary>
internal class TokenCardVm
{
    public CardKind Kind { get; set; }

    /// <summary>Role name for VERB / OPTIONAL tokens.</summary>
    public string RoleName { get; set; }

    /// <summary>VERB: alternate verbs. OPTIONAL: alternative words, written in braces. LITERAL: the word.</summary>
    public ObservableCollection<string> Words { get; } = new();

    /// <summary>Entity type for the ENTITY chip: ITEM / NPC / DIRECTION.</summary>
    public string EntityType { get; set; } = "ITEM";

    /// <summary>Role name for the ENTITY chip, e.g. NOUN / TARGET / DIRECTION.</summary>
    public string EntityRole { get; set; } = "NOUN";

    /// <summary>Serialize this token back to pattern text.</summary>
    public string ToPatternText() => Kind switch
    {
        CardKind.Verb => Words.Count == 0 ? string.Empty : (RoleName ?? "VERB") + "=[" + string.Join("|", Words) + "]",
        CardKind.Optional => Words.Count switch
        {
            0 => string.Empty,
            1 => "{" + Words[0] + "}",
            _ => "{" + string.Join("|", Words) + "}",
        },
        CardKind.Entity => EntityRole + "=[" + EntityType + "]",
        CardKind.Literal => Words.Count > 0 ? Words[0] : string.Empty,
        _ => string.Empty,
    };

    public static TokenCardVm FromToken(PatternToken tok)
    {
        var vm = new TokenCardVm();
        // Token kinds not listed here yield a card with Kind left at its default value and no
        // words.
        switch (tok.Kind)
        {
            case PatternTokenKind.Required:
                vm.Kind = CardKind.Verb;
                vm.RoleName = tok.RoleName ?? "VERB";
                // A verb with no variants serializes to an empty string.
                foreach (string v in tok.Variants) vm.Words.Add(v);
                break;

            // ToPatternText writes only the braced words for an optional card, not RoleName.
            case PatternTokenKind.Optional:
                vm.Kind = CardKind.Optional;
                vm.RoleName = tok.RoleName;
                foreach (string v in tok.Variants) vm.Words.Add(v);
                // An optional token with no variants would serialize to an empty string and drop
                // out of the pattern, so it gets a placeholder word that keeps it visible and
                // editable.
                if (vm.Words.Count == 0) vm.Words.Add("word");
                break;

            case PatternTokenKind.DynamicItem:
                vm.Kind = CardKind.Entity;
                vm.EntityType = "ITEM";
                // Placeholders without a role name fall back to a per-type default: NOUN, TARGET
                // or DIRECTION.
                vm.EntityRole = tok.RoleName ?? "NOUN";
                break;

            case PatternTokenKind.DynamicNPC:
                vm.Kind = CardKind.Entity;
                vm.EntityType = "NPC";
                vm.EntityRole = tok.RoleName ?? "TARGET";
                break;

            case PatternTokenKind.DynamicDir:
                vm.Kind = CardKind.Entity;
                vm.EntityType = "DIRECTION";
                vm.EntityRole = tok.RoleName ?? "DIRECTION";
                break;

            case PatternTokenKind.Literal:
                vm.Kind = CardKind.Literal;
                // ToPatternText writes back only the first word. Any further variants stay on the
                // card but are not serialized.
                foreach (string v in tok.Variants) vm.Words.Add(v);
                break;
        }
        return vm;
    }
}
