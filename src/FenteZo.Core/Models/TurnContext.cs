using System.Collections.Generic;
using FenteZo.Core.Parsing;

namespace FenteZo.Core.Models;

/// <summary>
/// Values the parser, the action handlers, the scripts and the engine share within one turn.
/// Held in GameState.Turn and never saved.
/// </summary>
public class TurnContext
{
    /// <summary>The input being handled, as scripts read it through Input.*.</summary>
    public InputContext CurrentInput { get; set; }

    /// <summary>The match of the pattern that ran last; scripts read its groups through Match.*.</summary>
    public MatchResult LastPatternMatch { get; set; }

    /// <summary>Set by a script so the turn costs nothing.</summary>
    public bool TurnIsFree { get; set; }

    /// <summary>A location a script asked to go to once the current action is done.</summary>
    public int? PendingGoTo { get; set; }

    /// <summary>The object, container and bulk flag of the event script now running.</summary>
    public Item EventItem { get; set; }
    public NPC EventNpc { get; set; }
    public Item EventContainer { get; set; }
    public bool EventIsBulk { get; set; }

    /// <summary>True once the running event script has called the built-in default.</summary>
    public bool EventDefaultRan { get; set; }

    /// <summary>The items a bulk or stack action dealt with, and whether it was a stack.</summary>
    public List<Item> LastBulkItems { get; set; } = new List<Item>();
    public bool LastBulkIsStack { get; set; }

    /// <summary>For "take 7 coins" with 4 here: 7 wanted, 4 there.</summary>
    public int StackWanted { get; set; }
    public int StackHave { get; set; }
}
