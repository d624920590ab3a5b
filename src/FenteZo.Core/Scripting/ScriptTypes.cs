/*
 * Defines the shared types for the scripting engine: audio requests, a dice-notation roller, an
 * output collector that script runs fill and merge, the JSON-serialised keyword profile, and the
 * syntax-tree node classes. LanguageProfile turns its keyword properties and alias lists into a
 * cached, case-insensitive table that maps each accepted token to a canonical keyword; that table
 * has to be reset with InvalidateLookup after the profile is edited. The node classes only hold
 * data: each constructor stores its arguments, and none of them checks its input. GameOutput
 * subclasses gather lines, audio, images and voice commands, and AddOutput appends one run's
 * results onto another.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using FenteZo.Core.Models;

namespace FenteZo.Core.Scripting;

/// <summary>
/// One audio request with playback settings; unless set otherwise, it plays at volume 100, with no
/// loop, no fade and a duration of zero.
/// </summary>
public class AudioCommand
{
    public AudioCommandType Type { get; set; }
    public string Alias { get; set; } = string.Empty;
    public double Volume { get; set; } = 100;
    public bool Loop { get; set; } = false;
    public int FadeMs { get; set; } = 0;
    public int DurationMs { get; set; } = 0;
}

/// <summary>
/// An audio command held back for DelayMs milliseconds instead of being added to AudioCommands
/// straight away.
/// </summary>
public class PendingAudio
{
    public int DelayMs { get; set; }
    public AudioCommand Command { get; set; } = new AudioCommand();
}

// Standard dice notation, parsed case-insensitively: 2d6, d20, 3d8+4, 2d6+1d4-2 and a bare
// constant for flat bonuses. Each XdS term rolls X dice (X defaults to 1) across 1..S.
public static class DiceRoller
{
    /// <summary>
    /// Group 1 is the optional sign, groups 2 and 3 are the die count and side count of an XdS
    /// term, and group 4 is a bare constant; spaces are allowed between the sign and the term.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Term =
        new System.Text.RegularExpressions.Regex(@"([+-]?)\s*(?:(\d*)[dD](\d+)|(\d+))",
            System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Adds up every matched term in left-to-right order, for example "2d6+1d4-2" gives two rolls
    /// of 1..6, plus one roll of 1..4, minus 2. Text that matches no term is skipped, so an empty
    /// string gives 0.
    /// </summary>
    public static int Roll(string notation, Random rng)
    {
        int total = 0;
        foreach (System.Text.RegularExpressions.Match m in Term.Matches(notation))
        {
            // A term with no sign counts as positive, so "3d8 4" is read as 3d8 plus 4.
            int sign = m.Groups[1].Value == "-" ? -1 : 1;
            // Group 3 matches only for a dice term, so this tells "d20" apart from a flat number
            // such as "4".
            if (m.Groups[3].Success)
            {
                // An empty count defaults to one die, so "d20" rolls once; int.Parse throws
                // OverflowException when a digit run is larger than int can hold.
                int count = m.Groups[2].Value.Length == 0 ? 1 : int.Parse(m.Groups[2].Value);
                int sides = int.Parse(m.Groups[3].Value);
                for (int i = 0; i < count; i++)
                {
                    // The upper bound of Random.Next is exclusive, so adding one gives results
                    // from 1 through sides; every die is rolled separately.
                    total += sign * rng.Next(1, sides + 1);
                }
            }
            else
            {
                // A flat constant is added or subtracted as it is, without any roll.
                total += sign * int.Parse(m.Groups[4].Value);
            }
        }

        return total;
    }
}

// Shared output destinations for script execution.
public abstract class GameOutput
{
    /// <summary>
    /// The collections are get-only and created once per instance, so callers add to these same
    /// lists rather than replacing them.
    /// </summary>
    public List<string> OutputLines { get; } = new List<string>();
    public List<AudioCommand> AudioCommands { get; } = new List<AudioCommand>();
    public List<PendingAudio> PendingAudio { get; } = new List<PendingAudio>();
    public List<ImageShow> ImagesToShow { get; } = new List<ImageShow>();
    public List<VoiceCommand> VoiceCommands { get; } = new List<VoiceCommand>();
    public bool HideImage { get; set; } = false;

    protected GameOutput()
    {
    }

    /// <summary>
    /// Appends each of the other output's lists after this one's entries, keeping their order, and
    /// leaves the other object unchanged.
    /// </summary>
    public virtual void AddOutput(GameOutput other)
    {
        OutputLines.AddRange(other.OutputLines);
        AudioCommands.AddRange(other.AudioCommands);
        PendingAudio.AddRange(other.PendingAudio);
        ImagesToShow.AddRange(other.ImagesToShow);
        VoiceCommands.AddRange(other.VoiceCommands);

        // HideImage only ever turns on during a merge; a child with false never clears a true that
        // is already set.
        if (other.HideImage)
        {
            HideImage = true;
        }
    }
}

// ============================================================
// Custom alias round-trip helper. An array-shaped CustomAliases
// value is skipped and read as an empty dictionary; the standard
// JSON object format is read as-is. Write always uses the
// standard object format.
// ============================================================

internal sealed class CustomAliasesConverter : JsonConverter<Dictionary<string, List<string>>>
{
    /// <summary>
    /// Reads the dictionary either as a JSON object or, for an array in that position, as an empty
    /// dictionary.
    /// </summary>
    public override Dictionary<string, List<string>> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // When the value is an array, it is skipped in full, so the reader sits on the array's
        // closing token, as the serializer expects after Read returns.
        if (reader.TokenType == JsonTokenType.StartArray)
        {
            // Empty array (or any array form) — skip and return empty dict.
            // Drain the whole array, nested values included.
            reader.Skip();
            return new Dictionary<string, List<string>>();
        }

        // Objects are read with the normal dictionary deserialisation; a null result is replaced
        // with an empty dictionary, so the property is never null after reading.
        return JsonSerializer.Deserialize<Dictionary<string, List<string>>>(ref reader, options)
               ?? new Dictionary<string, List<string>>();
    }

    public override void Write(Utf8JsonWriter writer, Dictionary<string, List<string>> value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value, options);
    }
}

/// <summary>
/// Holds the keyword spelling and alias settings for one script dialect, plus helpers that write
/// assignment and if lines in that dialect.
/// </summary>
public class LanguageProfile
{
    // Unknown properties round-trip through this bag instead of being silently
    // dropped on load/serialize. Known KwX members stay strongly typed.
    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtensionData { get; set; }

    /// <summary>
    /// Chooses the text GenerateAssignment writes; any value other than SetTo or Direct falls back
    /// to the "let" form.
    /// </summary>
    public AssignmentStyle AssignmentStyle { get; set; }
    public BlockStyle BlockStyle { get; set; }

    // Keyword canonical form (lowercase) — alias list
    public string KwIf { get; set; } = "if";
    public string KwThen { get; set; } = "then";
    public string KwElse { get; set; } = "else";
    public string KwEndIf { get; set; } = "endif";
    public string KwElseIf { get; set; } = "elseif";
    public string KwRepeat { get; set; } = "repeat";
    public string KwTimes { get; set; } = "times";
    public string KwEndRepeat { get; set; } = "endrepeat";
    public string KwForEach { get; set; } = "foreach";
    public string KwIn { get; set; } = "in";
    public string KwEndForEach { get; set; } = "endforeach";
    public string KwCall { get; set; } = "call";
    public string KwExit { get; set; } = "exit";
    public string KwBreakLoop { get; set; } = "breakloop";
    public string KwLet { get; set; } = "let";
    public string KwSet { get; set; } = "set";
    public string KwTo { get; set; } = "to";
    public string KwAnd { get; set; } = "and";
    public string KwOr { get; set; } = "or";
    public string KwNot { get; set; } = "not";
    public string KwTrue { get; set; } = "true";
    public string KwFalse { get; set; } = "false";
    public string KwComment { get; set; } = "#";

    /// <summary>
    /// Extra alias spellings keyed by canonical keyword; KeywordLookup reads only keys that it
    /// registers, so an entry under any other key has no effect.
    /// </summary>
    [JsonConverter(typeof(CustomAliasesConverter))]
    public Dictionary<string, List<string>> CustomAliases { get; set; } = new Dictionary<string, List<string>>
    {
        ["if"] = new List<string> { "when", "check" },
        ["then"] = new List<string> { "do" },
        ["else"] = new List<string> { "otherwise" },
        ["elseif"] = new List<string> { "elsif", "elif" },
        ["endif"] = new List<string> { "end if", "fi" },
        ["repeat"] = new List<string> { "loop" },
        ["endrepeat"] = new List<string> { "end repeat", "end loop", "endloop" },
        ["foreach"] = new List<string> { "for each", "for every" },
        ["endforeach"] = new List<string> { "end foreach", "end for", "endfor" },
        ["call"] = new List<string> { "run", "gosub" },
        ["exit"] = new List<string> { "stop", "break" },
        ["breakloop"] = new List<string> { "stoploop", "exitloop" },
        ["let"] = new List<string> { "define", "var" },
        ["set"] = new List<string>(),
        ["to"] = new List<string> { "as" },
        ["and"] = new List<string> { "&&", "also" },
        ["or"] = new List<string> { "||" },
        ["not"] = new List<string> { "!", "no" },
        ["true"] = new List<string> { "yes", "on" },
        ["false"] = new List<string> { "no", "off" },
    };

    /// <summary>
    /// Cached reverse table; it is built on first read and stays until InvalidateLookup sets it to
    /// null.
    /// </summary>
    [JsonIgnore]
    private Dictionary<string, string> _lookup;

    // Reverse lookup: alias token → canonical keyword
    [JsonIgnore]
    public Dictionary<string, string> KeywordLookup
    {
        // Later changes to the Kw properties or to CustomAliases do not show up here until
        // InvalidateLookup is called.
        get
        {
            if (_lookup != null)
            {
                return _lookup;
            }

            _lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Maps the configured primary spelling, the canonical word itself, the built-in
            // aliases and then the custom aliases to the canonical keyword. The canonical word
            // always stays usable, even when the primary spelling is changed.
            void Register(string canonical, string primary, List<string> aliases = null)
            {
                _lookup[primary] = canonical;
                _lookup[canonical] = canonical;
                if (aliases != null)
                {
                    foreach (string a in aliases)
                    {
                        _lookup[a] = canonical;
                    }
                }
                // Custom aliases are added after the built-in ones, so when a token appears in
                // both, the custom mapping is the one kept.
                if (CustomAliases.TryGetValue(canonical, out List<string> customs))
                {
                    foreach (string c in customs)
                    {
                        _lookup[c] = canonical;
                    }
                }
            }

            // The order of these calls matters because later entries overwrite earlier ones. With
            // SetToStyle, the let call maps "set" to "let", and the following set call maps "set"
            // back to "set".
            Register("if", KwIf);
            Register("then", KwThen);
            Register("else", KwElse);
            Register("elseif", KwElseIf, new List<string> { "elsif", "elif" });
            Register("endif", KwEndIf, new List<string> { "end if", "fi" });
            Register("repeat", KwRepeat, new List<string> { "loop" });
            Register("times", KwTimes);
            Register("endrepeat", KwEndRepeat, new List<string> { "end repeat", "end loop", "endloop" });
            Register("foreach", KwForEach, new List<string> { "for each", "for every" });
            Register("in", KwIn);
            Register("endforeach", KwEndForEach, new List<string> { "end foreach", "end for", "endfor" });
            Register("call", KwCall, new List<string> { "run", "gosub" });
            Register("exit", KwExit, new List<string> { "stop", "break" });
            Register("breakloop", KwBreakLoop, new List<string> { "stoploop", "exitloop" });
            // These keywords cannot be renamed: their primary spelling is fixed to the canonical
            // word, and only entries in CustomAliases can add other spellings.
            Register("sort", "sort");
            Register("by", "by");
            Register("ascending", "ascending");
            Register("descending", "descending");
            Register("function", "function");
            Register("endfunction", "endfunction");
            Register("return", "return");
            Register("let", KwLet, new List<string> { "define", "var" });
            Register("set", KwSet);
            Register("to", KwTo, new List<string> { "as" });
            Register("and", KwAnd, new List<string> { "&&", "also" });
            Register("or", KwOr, new List<string> { "||" });
            Register("not", KwNot, new List<string> { "!", "no" });
            Register("true", KwTrue, new List<string> { "yes", "on" });
            // "no" is listed under both not and false; since this call runs later, the table maps
            // "no" to "false".
            Register("false", KwFalse, new List<string> { "no", "off" });
            Register("add", "add");
            Register("subtract", "subtract", new List<string> { "take" });
            Register("multiply", "multiply");
            Register("divide", "divide");
            return _lookup;
        }
    }

    /// <summary>
    /// Must be called after any change to the Kw properties or CustomAliases so that the next read
    /// of KeywordLookup rebuilds the table.
    /// </summary>
    public void InvalidateLookup() => _lookup = null;

    /// <summary>
    /// Builds a warning for every known member name that is also a keyword token. For example,
    /// "Stop" matches the alias "stop" without regard to case and is reported as mapping to "exit".
    /// </summary>
    public List<string> ValidateAliases()
    {
        var warnings = new List<string>();
        var lookup = KeywordLookup;
        // Set order decides the order of the warnings; because the set ignores case, each name is
        // checked only once.
        foreach (string name in KnownMemberNames)
        {
            if (lookup.ContainsKey(name))
            {
                string mapsTo = lookup[name];
                warnings.Add($"Alias '{name}' maps to keyword '{mapsTo}'. " +
                    $"This is safe — the engine handles member position " +
                    $"correctly — but may be confusing in scripts. " +
                    $"Consider renaming the alias if clarity is important.");
            }
        }
        return warnings;
    }

    // Anything that is also a member of a known object (Player.Name / Player.Score, item.Id, …)
    // or a fixed symbol. The engine resolves a member by position, so the keyword alias never
    // swallows it — but the warning is still useful to surface in the editor.
    public static readonly HashSet<string> KnownMemberNames = new HashSet<string>(
        ScriptMemberCatalog.All.SelectMany(m => new[] { m.Name }.Concat(m.Aliases))
            .SelectMany(n => n.Split('.')),
        StringComparer.OrdinalIgnoreCase)
    {
        "Name", "Score", "LocationId", "TurnCount", "ItemCount", "CarryWeight", "CarrySize",
        "HasItem", "HasAll", "HasAny", "HasVisited", "GiveItem", "TakeItem", "DropItem", "TakeAll", "DropAll",
        "Move", "GoTo", "Variable", "Count", "HintsUsed", "StackCount", "StackName",
        "Id", "Description", "LongDescription", "ShortDescription", "VisitCount", "PreviousID",
        "PreviousId", "PreviousLocationId", "ExitsCount", "NPCCount", "VisibleItemCount",
        "VisibleNPCCount", "Visited", "AddItem", "RemoveItem", "HasNPC", "HasExit", "ExitEnabled",
        "Describe", "DescribeExits", "Interacted",
        "DisplayName", "Weight", "Size", "IsPickable", "IsWearable", "IsWorn",
        "IsVisible", "IsOpen", "IsCarried", "IsInLocation", "ContentsVisible", "Contents",
        "LocationId", "Give", "Drop", "MoveTo", "Destroy", "Variable", "HasItem", "AddItem", "RemoveItem", "Count",
        "IsEnabled", "IsAlive", "IsHere", "IsStatic", "FollowsPlayer", "GiveItem", "TakeItem", "ItemDrop", "Say",
        "Variable", "Whereabouts", "LastSeenLocation", "LastSeenLocationId", "LastSeenTurn",
        "HasBeenMet", "HasBeenSeen",
        "Play", "PlayMusic", "Stop", "StopMusic", "StopAll", "IsPlaying", "Fade", "Volume",
        "Show", "Hide", "Start", "Stop", "IsRunning", "StopAfter",
        "Action", "Verb", "Noun", "Target", "Adjective", "Raw",
        "IsAmbiguous", "NounItem", "TargetItem", "TargetNPC", "HasAdjective", "Continue",
        "Redirect", "Override", "Ask", "NoTurn", "RunCommand",
        "VisibleItemsText", "VisibleNPCsText", "ExitsText", "CarriedItemsText", "ContentsText",
        "Index", "IsFirst", "IsLast", "Group", "HasGroup",
        // Formatting symbols exposed as property names (Text.Para, Text.Quote, …).
        "Text", "NewLine", "NL", "Tab", "Para", "Line", "HR", "Space",
        "Quote", "Q", "Bold", "Italic", "Italics", "Upper", "Lower",
        "Colour", "Color", "Font", "DoubleQuote"
    };

    /// <summary>
    /// Uses the property defaults: the let-style assignment style, the default block style, and
    /// keywords spelled the same as their canonical names.
    /// </summary>
    public static LanguageProfile Default() => new LanguageProfile();

    /// <summary>
    /// Changes the primary spelling of the let keyword to "set"; see the registration order in
    /// KeywordLookup for how "set" is then resolved.
    /// </summary>
    public static LanguageProfile SetToStyle() => new LanguageProfile
    {
        AssignmentStyle = AssignmentStyle.SetTo,
        KwLet = "set",
        KwTo = "to"
    };

    public static LanguageProfile DirectStyle() => new LanguageProfile
    {
        AssignmentStyle = AssignmentStyle.Direct
    };

    /// <summary>
    /// Writes fixed words rather than the Kw properties. For example, SetTo with "x" and "1" gives
    /// "set x to 1", while the fallback gives "let x = 1".
    /// </summary>
    public string GenerateAssignment(string varName, string valueExpr)
    {
        return AssignmentStyle switch
        {
            AssignmentStyle.SetTo => $"set {varName} to {valueExpr}",
            AssignmentStyle.Direct => $"{varName} = {valueExpr}",
            _ => $"let {varName} = {valueExpr}"
        };
    }

    /// <summary>
    /// Brace style ignores KwIf and always writes "if (cond) {". Otherwise the configured words are
    /// used, so "x &gt; 1" becomes "if x &gt; 1 then".
    /// </summary>
    public string GenerateIf(string condition)
    {
        if (BlockStyle == BlockStyle.Braces)
        {
            return $"if ({condition}) {{";
        }
        return $"{KwIf} {condition} {KwThen}";
    }

    /// <summary>
    /// Closes the block opened by GenerateIf in the same style: either a closing brace or the
    /// configured endif word.
    /// </summary>
    public string GenerateEndIf() => BlockStyle == BlockStyle.Braces ? "}" : KwEndIf;
}

public abstract class ScriptNode { protected ScriptNode() { } }

public class LiteralExpr : ScriptNode
{
    public object Value { get; }
    public LiteralExpr(object value) { Value = value; }
}

/// <summary>
/// A dotted member access or call, such as Player.HasItem(x), stored as its name segments along
/// with its argument lists.
/// </summary>
public class MemberCallExpr : ScriptNode
{
    // Member chain — last element is the member, preceding ones are accessed dotted.
    public List<string> Chain { get; }
    public List<ScriptNode> Args { get; }
    // Outer-chain args list; falls back to Args when none is given.
    public List<ScriptNode> OuterArgs { get; }
    public bool IsCall { get; }
    // True when the chain is exactly `["Arg"]` with args `(N)` — the
    // bare arg-symbol syntax `Arg(N)`.
    public bool IsBareArgSymbol { get; }

    public MemberCallExpr(List<string> chain, List<ScriptNode> args, bool isCall,
        List<ScriptNode> outerArgs = null, bool isBareArgSymbol = false)
    {
        Chain = chain;
        Args = args;
        IsCall = isCall;
        // Without outer args, OuterArgs refers to the same list as Args, not a copy, so changes to
        // one show in the other.
        OuterArgs = outerArgs ?? args;
        IsBareArgSymbol = isBareArgSymbol;
    }
}

public class BinaryExpr : ScriptNode
{
    public ScriptNode Left { get; }
    public TokenType Op { get; }
    public ScriptNode Right { get; }
    public BinaryExpr(ScriptNode left, TokenType op, ScriptNode right) { Left = left; Op = op; Right = right; }
}

public class UnaryExpr : ScriptNode
{
    public TokenType Op { get; }
    public ScriptNode Operand { get; }
    public UnaryExpr(TokenType op, ScriptNode operand) { Op = op; Operand = operand; }
}

public class AssignStmt : ScriptNode
{
    public MemberCallExpr Target { get; }
    public ScriptNode Value { get; }
    public AssignStmt(MemberCallExpr target, ScriptNode value) { Target = target; Value = value; }
}

public class CallStmt : ScriptNode
{
    public MemberCallExpr Call { get; }
    public CallStmt(MemberCallExpr call) { Call = call; }
}

public class IfStmt : ScriptNode
{
    public ScriptNode Condition { get; }
    public List<ScriptNode> ThenBranch { get; }
    public List<ScriptNode> ElseBranch { get; }
    public IfStmt(ScriptNode condition, List<ScriptNode> thenBranch, List<ScriptNode> elseBranch)
    { Condition = condition; ThenBranch = thenBranch; ElseBranch = elseBranch; }
}

/// <summary>
/// A parsed script: its top-level statements in order, and its function definitions by name.
/// </summary>
public class ScriptProgram
{
    public List<ScriptNode> Statements { get; } = new List<ScriptNode>();
    /// <summary>
    /// Function names are compared without regard to case, so "Foo" and "foo" use a single slot and
    /// the later assignment replaces the earlier one.
    /// </summary>
    public Dictionary<string, FunctionDefinition> Functions { get; } =
        new Dictionary<string, FunctionDefinition>(StringComparer.OrdinalIgnoreCase);
}

public class LetStmt : ScriptNode
{
    public string VarName { get; }
    public ScriptNode Value { get; }

    public LetStmt(string varName, ScriptNode value)
    { VarName = varName; Value = value; }
}

public class RepeatStmt : ScriptNode
{
    public ScriptNode Count { get; }
    public List<ScriptNode> Body { get; }

    public RepeatStmt(ScriptNode count, List<ScriptNode> body)
    { Count = count; Body = body; }
}

/// <summary>
/// Collection is stored as a name, not an expression; SortKey stays null when no sort key is given,
/// and Descending is false unless set.
/// </summary>
public class ForEachStmt : ScriptNode
{
    public string LoopVar { get; }
    public string Collection { get; }
    public List<ScriptNode> Body { get; }
    public ScriptNode SortKey { get; }
    public bool Descending { get; }

    public ForEachStmt(string loopVar, string collection, List<ScriptNode> body,
        ScriptNode sortKey = null, bool descending = false)
    {
        LoopVar = loopVar;
        Collection = collection;
        Body = body;
        SortKey = sortKey;
        Descending = descending;
    }
}

public class NamedCallStmt : ScriptNode
{
    public string ScriptName { get; }
    public NamedCallStmt(string name) { ScriptName = name; }
}

public class ExitStmt : ScriptNode { public ExitStmt() { } }
public class BreakLoopStmt : ScriptNode { public BreakLoopStmt() { } }

public class FunctionDefinition : ScriptNode
{
    public string Name { get; }
    public List<string> ParameterNames { get; }
    public List<ScriptNode> Body { get; }

    public FunctionDefinition(string name, List<string> paramNames, List<ScriptNode> body)
    { Name = name; ParameterNames = paramNames; Body = body; }
}

public class ReturnStmt : ScriptNode
{
    public ScriptNode Value { get; }
    /// <summary>
    /// A null Value stands for a bare return that gives no value.
    /// </summary>
    public ReturnStmt(ScriptNode value = null) { Value = value; }
}

public class FunctionCallExpr : ScriptNode
{
    public string FunctionName { get; }
    public List<ScriptNode> Arguments { get; }

    public FunctionCallExpr(string name, List<ScriptNode> args)
    { FunctionName = name; Arguments = args; }
}

public class LoopVarExpr : ScriptNode
{
    public string VarName { get; }
    public string Property { get; }

    /// <summary>
    /// An empty Property means the loop variable itself is referred to, not one of its members.
    /// </summary>
    public LoopVarExpr(string varName, string property = "")
    { VarName = varName; Property = property; }
}

/// <summary>
/// Holds the operator token next to the target and the value, so a single node type covers every
/// compound operator.
/// </summary>
public class CompoundAssignStmt : ScriptNode
{
    public MemberCallExpr Target { get; }
    public TokenType Op { get; }
    public ScriptNode Value { get; }

    public CompoundAssignStmt(MemberCallExpr target, TokenType op, ScriptNode value)
    { Target = target; Op = op; Value = value; }
}
