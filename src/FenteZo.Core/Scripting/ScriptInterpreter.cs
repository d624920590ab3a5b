/*
 * Runs parsed scripts against a shared game state and collects everything they produce in one
 * ScriptResult. Run lexes and parses the source text, caching the program in a static dictionary
 * keyed by that text, then executes statements in order. Each statement and loop iteration is
 * charged against the state's budget. Assignments and member calls are routed by the first segment
 * of their dotted chain to per-domain handler objects, which call back through the
 * IScriptInterpreterContext members. Named scripts and user functions run in fresh
 * sub-interpreters that share the GameState and inherit the call depth; their results are merged
 * into this one. Strings pass through markup replacement, inline audio-tag extraction and
 * {expression} interpolation.
 */
using System.Text.Json;
using FenteZo.Core.Models;
using FenteZo.Core.Parsing;
using FenteZo.Core.Scripting.Handlers;
using FenteZo.Core.Services;

namespace FenteZo.Core.Scripting;

/// <summary>Interprets a parsed FenteZo script against a GameState.</summary>
public class ScriptInterpreter : IScriptInterpreterContext
{
    /// <summary>
    /// These explicit interface members only forward to private fields and helpers, so the handler
    /// objects built in the constructor reach this interpreter's state through the interface and
    /// nothing else.
    /// </summary>
    GameState IScriptInterpreterContext.State => _state;
    ScriptResult IScriptInterpreterContext.Result => _result;
    object IScriptInterpreterContext.Evaluate(ScriptNode node) => Evaluate(node);
    List<object> IScriptInterpreterContext.EvalArgs(List<ScriptNode> argNodes) => EvalArgs(argNodes);
    object? IScriptInterpreterContext.ResolveLoopVar(string varName, string property) => ResolveLoopVar(varName, property);
    Item? IScriptInterpreterContext.ResolveItem(List<ScriptNode> argNodes) => ResolveItem(argNodes);
    Item? IScriptInterpreterContext.ResolveItemById(object val) => ResolveItemById(val);
    Location? IScriptInterpreterContext.ResolveLocation(object val) => ResolveLocation(val);
    NPC? IScriptInterpreterContext.ResolveNPC(List<ScriptNode> argNodes) => ResolveNPC(argNodes);
    void IScriptInterpreterContext.RemoveItemFromOwner(int itemId) => RemoveItemFromOwner(itemId);
    void IScriptInterpreterContext.DuplicateItem(Item source) => DuplicateItem(source);
    string IScriptInterpreterContext.CreateItem(List<ScriptNode> argNodes) => CreateItem(argNodes);
    string IScriptInterpreterContext.CreateNPC(List<ScriptNode> argNodes) => CreateNPC(argNodes);
    /// <summary>
    /// Set only by ResolveNPC, and only when a lookup succeeds, so it keeps the last NPC found even
    /// after later lookups fail.
    /// </summary>
    NPC? IScriptInterpreterContext.LastResolvedNpc => _lastResolvedNpc;
    /// <summary>
    /// The generator belongs to the game state, so every sub-interpreter and handler draws from one
    /// shared random sequence.
    /// </summary>
    Random IScriptInterpreterContext.Rng => _rng;
    Dictionary<string, object> IScriptInterpreterContext.LocalVars => _localVars;
    Dictionary<string, object> IScriptInterpreterContext.LoopContext => _loopContext;
    string IScriptInterpreterContext.CurrentScript { get => _currentScript; set => _currentScript = value; }
    /// <summary>
    /// Writable so a handler can stop the rest of the current block, just as an Exit statement
    /// does.
    /// </summary>
    bool IScriptInterpreterContext.ExitRequested { get => _exitRequested; set => _exitRequested = value; }
    string IScriptInterpreterContext.PlayerInput => _playerInput;
    Dictionary<string, string> IScriptInterpreterContext.PendingAnswers => _pendingAnswers;
    void IScriptInterpreterContext.AnnounceNpcMove(NPC npc, Location? oldLoc, Location? newLoc) => AnnounceNpcMove(npc, oldLoc, newLoc);
    string IScriptInterpreterContext.Str(object val, bool processed) => Str(val, processed);
    int IScriptInterpreterContext.ToInt(object val) => ToInt(val);
    int IScriptInterpreterContext.ToLocationId(object val) => ToLocationId(val);
    bool IScriptInterpreterContext.IsTruthy(object val) => IsTruthy(val);
    bool IScriptInterpreterContext.Eq(string a, string b) => Eq(a, b);
    void IScriptInterpreterContext.EmitDescribeList(List<string> entries, List<ScriptNode> args) => EmitDescribeList(entries, args);
    void IScriptInterpreterContext.ExecuteNamedCall(string scriptName) => ExecuteNamedCall(scriptName);
    void IScriptInterpreterContext.ChargeOutput(string text) => ChargeOutput(text);
    double IScriptInterpreterContext.ToDouble(object val) => ToDouble(val);
    string IScriptInterpreterContext.ResolveAudioAlias(List<ScriptNode> argNodes) => ResolveAudioAlias(argNodes);
    /// <summary>
    /// Audio handlers append commands here; inline AUDIO tags go to PendingAudio instead.
    /// </summary>
    void IScriptInterpreterContext.EmitAudio(AudioCommand command) => Emit(command);
    void IScriptInterpreterContext.TrackSoundPlay(string alias, double volume) => TrackSoundPlay(alias, volume);
    double IScriptInterpreterContext.RegisteredVolume(string alias) => RegisteredVolume(alias);
    /// <summary>
    /// The shared game state. Scripts change it directly, and sub-interpreters work on the same
    /// instance.
    /// </summary>
    private readonly GameState _state;
    /// <summary>
    /// One result per interpreter. Run, RunBlock and both Run overloads return this same object, so
    /// repeated runs on one instance keep adding to its output.
    /// </summary>
    private readonly ScriptResult _result = new();
    // Script programs are parsed repeatedly (event scripts, custom commands, repeated sections), so
    // the lex+parse pass is cached keyed by source text. Shared across interpreter instances.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, ScriptProgram> _parseCache = new();
    /// <summary>
    /// Maps each active loop variable to its current element. Lookups ignore case. ApplySort also
    /// writes here while computing sort keys, and the entry is removed when the foreach ends.
    /// </summary>
    private readonly Dictionary<string, object?> _loopContext = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The -SortKey value of each loop variable's current element. It is filled only in loops that
    /// sort.
    /// </summary>
    private readonly Dictionary<string, object?> _loopSortKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The final iteration order of each loop, kept so ResolveLoopVar can find the current
    /// element's position by reference.
    /// </summary>
    private readonly Dictionary<string, List<object?>> _loopOrder = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled by Let, by single-segment assignments and by function parameters. A sub-interpreter
    /// starts with an empty set.
    /// </summary>
    private readonly Dictionary<string, object> _localVars = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaced, not merged, when a run program defines functions. The FunctionDefinitions setter
    /// ignores null.
    /// </summary>
    private Dictionary<string, FunctionDefinition> _functionDefs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds null for adventure functions that failed to parse or were not found in their source,
    /// so they are not parsed again. ExecuteFunction hands the same dictionary to its
    /// sub-interpreters.
    /// </summary>
    private Dictionary<string, FunctionDefinition?> _adventureFuncCache = new(StringComparer.OrdinalIgnoreCase);
    private string _currentScript = string.Empty;
    /// <summary>Text prepended to reported errors ("library/handlers", "library/rules > evt_look").</summary>
    public string ScriptContext { get; set; } = string.Empty;

    /// <summary>When true, a script error stops only the script that raised it; the error is
    /// reported once, with the script name, in ScriptResult.Errors instead of being thrown.</summary>
    public bool ContinueOnError { get; set; }
    /// <summary>
    /// Stored trimmed and lowercased by the constructor; InputText compares against this form.
    /// </summary>
    private readonly string _playerInput;

    // Answers the player has typed at pending prompts.
    private Dictionary<string, string> _pendingAnswers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Extra scripts searched by ExecuteNamedCall after the location and adventure sources. Passed
    /// on to every sub-interpreter.
    /// </summary>
    public Dictionary<string, string>? NamedScripts { get; set; }
    /// <summary>
    /// Lets a parent seed a sub-interpreter with its own depth, so the MaxCallDepth limit counts
    /// across nested interpreters.
    /// </summary>
    internal int CallDepth { get => _callDepth; set => _callDepth = value; }
    /// <summary>
    /// Write-only. A null value is ignored and the current table is kept.
    /// </summary>
    public Dictionary<string, FunctionDefinition> FunctionDefinitions
    {
        set { if (value != null) _functionDefs = value; }
    }

    /// <summary>
    /// Write-only. The assigned dictionary is shared, not copied, so cache entries added by one
    /// interpreter are seen by the others.
    /// </summary>
    public Dictionary<string, FunctionDefinition> AdventureFuncCache
    {
        set => _adventureFuncCache = value;
    }

    /// <summary>
    /// ExecuteFunction uses this to bind parameters before the body runs.
    /// </summary>
    internal void SetLocalVar(string name, object value) => _localVars[name] = value;

    /// <summary>Run a single block of statements and return the result.</summary>
    internal ScriptResult RunBlock(List<ScriptNode> body)
    {
        // Unlike Run, this catches nothing and leaves the function table alone, so a
        // ScriptException goes straight to the caller.
        ExecuteBlock(body);
        return _result;
    }

    /// <summary>Charges one portion of script work against the budget.</summary>
    private void Charge() => _state.Budget?.Step(ScriptContext);

    /// <summary>Charge transient output produced during a script run (not state that persists).</summary>
    private void ChargeOutput(string? text)
    {
        // A null text is not charged. With no Budget on the state, nothing is counted.
        if (text != null)
            _state.Budget?.Output(text.Length, ScriptContext);
    }

    /// <summary>Check a script-built string against the length cap before it is returned.</summary>
    private string GuardString(string s)
    {
        // Returns the string unchanged; any limit is enforced by Budget.StringLength. With no
        // Budget there is no check.
        _state.Budget?.StringLength(s.Length, ScriptContext);
        return s;
    }

    /// <summary>Guard a value a concatenation produced (only strings can exceed the cap).</summary>
    private object GuardValue(object value)
    {
        // Numeric sums are not strings and are passed through unchecked.
        if (value is string s)
            GuardString(s);
        return value;
    }

    /// <summary>Creates an interpreter over the given game state and player input.</summary>
    public ScriptInterpreter(GameState state, string playerInput = "")
    {
        // Each handler gets this interpreter as its context, so handlers must be built before any
        // script runs.
        _state = state;
        _playerInput = playerInput.Trim().ToLowerInvariant();
        _globalHandler = new GlobalScriptHandler(this);
        _voiceHandler = new VoiceScriptHandler(this);
        _daemonHandler = new DaemonScriptHandler(this);
        _itemHandler = new ItemScriptHandler(this);
        _locationHandler = new LocationScriptHandler(this);
        _playerHandler = new PlayerScriptHandler(this);
        _npcHandler = new NpcScriptHandler(this);
        _uiHandler = new UiScriptHandler(this);
        _audioHandler = new AudioScriptHandler(this);
    }

    public void SetPendingAnswers(Dictionary<string, string> answers)
    {
        // Copied with a case-insensitive comparer, so later changes to the caller's dictionary are
        // not seen and answer keys match in any case.
        _pendingAnswers = new Dictionary<string, string>(answers, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Parse (cached) and run a script and return the result.</summary>
    public ScriptResult Run(string script)
    {
        // Set before the blank check, so CurrentScript reflects even an empty script.
        _currentScript = script;
        // Blank source returns the result unchanged, without parsing or touching the cache.
        if (string.IsNullOrWhiteSpace(script)) return _result;

        try
        {
            // On a miss the text is parsed and stored. Two misses on the same text at once may
            // each parse; the indexer keeps the last one.
            if (!_parseCache.TryGetValue(script, out var program))
            {
                // If parsing throws a ScriptException, it is handled by the same catch clauses as
                // runtime errors.
                program = new ScriptParser(new ScriptLexer(script).Tokenise()).Parse();
                _parseCache[script] = program;
            }
            // Only a program that defines functions replaces the table, so one without functions
            // keeps definitions passed in through FunctionDefinitions.
            if (program.Functions.Count > 0) _functionDefs = program.Functions;
            ExecuteBlock(program.Statements);
        }
        catch (ScriptException ex) when (ContinueOnError)
        {
            // Tested first. With ContinueOnError the error is recorded and the result returned
            // with whatever output came before the error.
            ReportScriptError(ex.Message);
        }
        catch (ScriptException ex) when (!string.IsNullOrEmpty(ScriptContext))
        {
            // Without ContinueOnError, the message gains the context prefix and is rethrown. With
            // an empty context it propagates unchanged. Nested interpreters each add their own
            // prefix on the way out.
            throw new ScriptException($"{ScriptContext}: {ex.Message}");
        }

        return _result;
    }

    /// <summary>Record a recovered script error and note it in the output stream, so a stray error
    /// shows something to the player (e.g. when it happens during a key-command redraw).</summary>
    private void ReportScriptError(string message)
    {
        // Without a context the error is attributed to "a script".
        var location = string.IsNullOrEmpty(ScriptContext) ? "a script" : ScriptContext;
        // Removes a prefix the message already has, so it is not doubled. With context
        // "library/rules" and message "library/rules: bad x", the message becomes "bad x" and the
        // error reads "library/rules: bad x".
        if (!string.IsNullOrEmpty(ScriptContext) && message.StartsWith(ScriptContext + ": "))
            message = message[(ScriptContext.Length + 2)..];
        var error = $"{location}: {message}";
        _result.Errors.Add(error);
        // The error goes both to Errors and to the visible output, so the player sees that part of
        // a script was skipped.
        _result.OutputLines.Add($"[Script error in {error} — the rest of that script was skipped. Open the script in the Script Editor and use Validate, or run Tools > Verify Adventure (F7).]");
    }

    /// <summary>Run pre-parsed statements.</summary>
    public ScriptResult Run(ScriptProgram program)
    {
        // This overload catches nothing, so errors propagate without the context prefix.
        if (program.Functions.Count > 0) _functionDefs = program.Functions;
        ExecuteBlock(program.Statements);
        return _result;
    }

    private void ExecuteBlock(List<ScriptNode> statements)
    {
        // The flags are checked before each statement and stay set after the block ends, so nested
        // blocks unwind outward. Exit stays set for the rest of this interpreter; the break flag
        // is cleared by the enclosing loop.
        foreach (var stmt in statements)
        {
            if (_exitRequested) break;
            if (_breakLoopRequested) break;
            ExecuteStatement(stmt);
        }
    }

    private void ExecuteStatement(ScriptNode node)
    {
        // Charged once for every statement, including each one inside nested blocks, so deep
        // nesting costs the same as flat code.
        Charge();
        switch (node)
        {
            case IfStmt ifStmt:
                // An empty else branch runs nothing.
                bool isTrue = IsTruthy(Evaluate(ifStmt.Condition));
                ExecuteBlock(isTrue ? ifStmt.ThenBranch : ifStmt.ElseBranch);
                break;
            case AssignStmt assign:
                ExecuteAssignment(assign);
                break;
            case CallStmt call:
                Evaluate(call.Call);
                break;
            case LetStmt let:
                // Let writes straight to the local table, skipping the assignment routing and the
                // "Game" rewrite.
                _localVars[let.VarName] = Evaluate(let.Value);
                break;
            case RepeatStmt rep:
                ExecuteRepeat(rep);
                break;
            case ForEachStmt fe:
                ExecuteForEach(fe);
                break;
            case NamedCallStmt named:
                ExecuteNamedCall(named.ScriptName);
                break;
            case ExitStmt:
                _exitRequested = true;
                break;
            case BreakLoopStmt:
                // Only ExecuteRepeat and ExecuteForEach clear this flag.
                _breakLoopRequested = true;
                break;
            case ReturnStmt ret:
                // A bare Return stores null. Setting the exit flag ends this interpreter's run,
                // which for a function body ends the call; ExecuteFunction then reads ReturnValue.
                _result.ReturnValue = ret.Value != null ? Evaluate(ret.Value) : null;
                _exitRequested = true;
                break;
            case FunctionCallExpr funcCall:
                // A function call used as a statement throws its return value away.
                ExecuteFunction(funcCall.FunctionName, funcCall.Arguments);
                break;
            case CompoundAssignStmt compound:
                ExecuteCompoundAssign(compound);
                break;
            default:
                throw new ScriptException($"Unknown statement type: {node.GetType().Name}");
        }
    }

    private void ExecuteAssignment(AssignStmt assign)
    {
        // A copy, because the parsed program is cached and reused; rewriting "Game" to "Global" in
        // place would change the shared syntax tree.
        var chain = assign.Target.Chain.ToList();
        if (chain.Count >= 1 && string.Equals(chain[0], "Game", StringComparison.OrdinalIgnoreCase))
            chain[0] = "Global";

        // The value is evaluated before the target's arguments, so the value's side effects happen
        // first.
        var value = Evaluate(assign.Value);
        var args = EvalArgs(assign.Target.Args);

        // Any single-segment target is a local variable, whatever its name: "Player = 3" sets a
        // local named Player. Longer chains dispatch on their first segment in lower case.
        switch (chain.Count == 1 ? "var" : chain[0].ToLowerInvariant())
        {
            case "var":
                AssignLocalVar(chain[0], value);
                break;
            case "player":
                _playerHandler.Assign(assign, chain, value, args);
                break;
            case "location":
                _locationHandler.Assign(assign, chain, value, args);
                break;
            case "item":
                _itemHandler.Assign(assign, chain, value, args);
                break;
            case "npc":
                _npcHandler.Assign(assign, chain, value, args);
                break;
            case "global":
                // The global handler gets only the evaluated arguments and the value, not the
                // chain.
                _globalHandler.Assign(args, value);
                break;
            default:
                throw new ScriptException($"Unknown assignment target: {string.Join(".", chain)}");
        }
    }

    /// <summary>Assign a local (interpreter-scoped) variable.</summary>
    private void AssignLocalVar(string name, object value) => _localVars[name] = value;

    // -----------------------------------------------------------------------
    // Expression evaluation
    // -----------------------------------------------------------------------

    private object? Evaluate(ScriptNode node)
    {
        // A LiteralExpr returns its stored object as is. ExecuteCompoundAssign depends on this to
        // feed a computed value back through assignment.
        return node switch
        {
            LiteralExpr lit => lit.Value,
            BinaryExpr bin => EvaluateBinary(bin),
            UnaryExpr un => EvaluateUnary(un),
            MemberCallExpr mem => EvaluateMember(mem),
            LoopVarExpr lv => ResolveLoopVar(lv.VarName, lv.Property),
            FunctionCallExpr funcCall => ExecuteFunction(funcCall.FunctionName, funcCall.Arguments),
            _ => throw new ScriptException($"Unknown expression node: {node.GetType().Name}")
        };
    }

    private object? EvaluateBinary(BinaryExpr bin)
    {
        // And goes to EvaluateAnd, which always evaluates both sides. Or short-circuits through C#
        // ||, so its right side is skipped when the left is truthy.
        if (bin.Op == TokenType.And) return EvaluateAnd(bin);
        if (bin.Op == TokenType.Or) return IsTruthy(Evaluate(bin.Left)) || IsTruthy(Evaluate(bin.Right));

        var left = Evaluate(bin.Left);
        var right = Evaluate(bin.Right);

        // Arithmetic always gives a float; Plus gives text when either side is not numeric.
        // Division or modulo by zero yields 0. Modulo is floored, so its sign follows the divisor:
        // -7 % 3 gives -7 - floor(-2.33)*3 = -7 - (-9) = 2.
        return bin.Op switch
        {
            TokenType.Equals => AreEqual(left, right),
            TokenType.NotEquals => !AreEqual(left, right),
            TokenType.Less => Compare(left, right) < 0,
            TokenType.LessEqual => Compare(left, right) <= 0,
            TokenType.Greater => Compare(left, right) > 0,
            TokenType.GreaterEqual => Compare(left, right) >= 0,
            TokenType.Plus => GuardValue(Add(left, right)),
            TokenType.Minus => ToFloat(left) - ToFloat(right),
            TokenType.Star => ToFloat(left) * ToFloat(right),
            TokenType.Slash => ToFloat(right) == 0 ? 0f : ToFloat(left) / ToFloat(right),
            TokenType.Percent => ToFloat(right) == 0 ? 0f : ToFloat(left) - MathF.Floor(ToFloat(left) / ToFloat(right)) * ToFloat(right),
            _ => throw new ScriptException($"Unknown binary operator {bin.Op}")
        };
    }

    /// <summary>
    /// And also concatenates: if either side is a string, both are joined as raw text, so "x" And 5
    /// gives "x5". Both sides are always evaluated, even when the left is false.
    /// </summary>
    private object? EvaluateAnd(BinaryExpr bin)
    {
        var left = Evaluate(bin.Left);
        var right = Evaluate(bin.Right);
        if (left is string || right is string)
            return GuardString(RawStr(left) + RawStr(right));
        return IsTruthy(left) && IsTruthy(right);
    }

    private object EvaluateUnary(UnaryExpr un)
    {
        // Unary minus always yields a float, whatever the operand type.
        var val = Evaluate(un.Operand);
        return un.Op switch
        {
            TokenType.Not => !IsTruthy(val),
            TokenType.Minus => -ToFloat(val),
            _ => throw new ScriptException($"Unknown unary operator {un.Op}")
        };
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins. A handler that returns false lets
    /// later checks try. A local variable shadows a built-in name only when it is read without a
    /// call.
    /// </summary>
    private object? EvaluateMember(MemberCallExpr mem)
    {
        // A copy for the same reason as in ExecuteAssignment: the cached syntax tree must not
        // change.
        var chain = mem.Chain.ToList();
        var args = mem.Args;
        if (chain.Count >= 1 && Eq(chain[0], "Game"))
            chain[0] = "Global";

        // Local variable reference (no call): Var.Name
        if (chain.Count == 1 && !mem.IsCall && _localVars.TryGetValue(chain[0], out var localVal))
            return localVal;

        // 2-segment loop-var reference without call: Vendor.Name, Vendor.SortKey
        if (chain.Count == 2 && !mem.IsCall && _loopContext.ContainsKey(chain[0]))
            return ResolveLoopVar(chain[0], chain[1]);

        // loopvar.Variable("key") or loopvar.Variable(expr)
        if (chain.Count == 2 && mem.IsCall && Eq(chain[1], "Variable") && args.Count >= 1 && _loopContext.TryGetValue(chain[0], out var loopObj))
        {
            // The key passes through Str with markup processing. An unknown key gives null.
            var key = Str(Evaluate(args[0]));
            // Any other kind of loop object gives null rather than an error.
            return loopObj switch
            {
                Item i => i.GetVariable(key)?.Value,
                NPC n => n.GetVariable(key)?.Value,
                Location l => l.GetVariable(key)?.Value,
                _ => null
            };
        }

        // random(a, b, c)
        if (chain.Count == 1 && Eq(chain[0], "random") && mem.IsCall)
        {
            // Every option is evaluated, side effects included, before one is picked uniformly.
            var options = EvalArgs(args);
            return options[_rng.Next(options.Count)];
        }

        // OutputText("...")
        if (chain.Count == 1 && Eq(chain[0], "OutputText") && mem.IsCall)
        {
            // With no argument an empty line is written. The text is charged, recorded in the
            // result and passed to the game state's Output.
            var text = args.Count > 0 ? Str(Evaluate(args[0])) : string.Empty;
            ChargeOutput(text);
            _result.OutputLines.Add(text);
            _state.Output(text);
            return null;
        }

        // Respond
        if (chain.Count == 1 && Eq(chain[0], "Respond") && mem.IsCall)
        {
            var evaluated = EvalArgs(args);
            var strs = evaluated.Select(v => Str(v)).ToList();
            // Returns null, doing nothing, when there are no arguments or no response provider.
            if (strs.Count == 0 || _state.ResponseProvider == null) return null;
            // With one argument the verb is the current input's action and the argument is the
            // text id. With two or more, the first two are verb and id and the rest are ignored:
            // Respond("take", "fail") asks for verb "take", id "fail".
            var (verb, textId) = strs.Count switch
            {
                < 2 => (_state.Turn.CurrentInput?.Action ?? string.Empty, strs[0]),
                _ => (strs[0], strs[1])
            };
            // A blank verb, such as one-argument Respond with no current input, writes nothing.
            if (string.IsNullOrEmpty(verb)) return null;
            var respResult = _state.ResponseProvider.Invoke(verb, textId);
            // Each line is charged here, then AddOutput merges the response into the result.
            foreach (var line in respResult.OutputLines) ChargeOutput(line);
            _result.AddOutput(respResult);
            // A game over raised by the response becomes this script's game over too.
            if (respResult.GameOver)
            {
                _result.GameOver = true;
                _result.GameOverMsg = respResult.GameOverMsg;
            }
            return null;
        }

        // Default event behaviours
        if (chain.Count == 1 && mem.IsCall && DefaultEventFunctions.Any(f => Eq(chain[0], f)))
        {
            // Arguments become strings; PerformDefaultEvent treats "quiet" among them as a mode.
            PerformDefaultEvent(chain[0], EvalArgs(args).Select(v => Str(v)).ToList());
            return null;
        }

        // InputText("word")
        if (chain.Count == 1 && Eq(chain[0], "InputText") && mem.IsCall)
        {
            // A substring test on the whole input line, so "lamp" also matches "take lamps".
            var check = Str(Evaluate(args[0])).ToLowerInvariant();
            return _playerInput.Contains(check);
        }

        // GameOver("msg")
        if (chain.Count == 1 && Eq(chain[0], "GameOver") && mem.IsCall)
        {
            // Sets the flags only; the statements after it still run.
            _result.GameOver = true;
            _result.GameOverMsg = args.Count > 0 ? Str(Evaluate(args[0])) : string.Empty;
            return null;
        }

        // Player.*
        if (chain.Count >= 1 && Eq(chain[0], "Player"))
        {
            // Each handler branch falls through when TryEvaluate returns false, so an unclaimed
            // chain reaches the later checks and finally the error.
            if (_playerHandler.TryEvaluate(mem, chain, args, out var playerRes))
                return playerRes;
        }

        // Location.*, LocationDescribeNPCs and LocationDescribeItems
        if (chain.Count >= 1 && (Eq(chain[0], "Location") || Eq(chain[0], "LocationDescribeNPCs") || Eq(chain[0], "LocationDescribeItems")))
        {
            if (_locationHandler.TryEvaluate(mem, chain, args, out var locRes))
                return locRes;
        }

        // Item.*
        if (chain.Count >= 1 && Eq(chain[0], "Item"))
        {
            if (_itemHandler.TryEvaluate(mem, chain, args, out var itemRes))
                return itemRes;
        }

        // NPC.*
        if (chain.Count >= 1 && Eq(chain[0], "NPC"))
        {
            if (_npcHandler.TryEvaluate(mem, chain, args, out var npcRes))
                return npcRes;
        }

        // Layout.* and Text.*
        if (chain.Count >= 1 && (Eq(chain[0], "Layout") || Eq(chain[0], "Text")))
        {
            if (_uiHandler.TryEvaluate(mem, chain, args, out var uiRes))
                return uiRes;
        }

        // Audio.*, Music.* and Sound.*
        if (chain.Count == 2 && (Eq(chain[0], "Audio") || Eq(chain[0], "Music") || Eq(chain[0], "Sound")))
        {
            // Audio names are claimed only as two-segment chains such as Sound.Play.
            if (_audioHandler.TryEvaluate(mem, chain, args, out var audioRes))
                return audioRes;
        }

        // Input.*
        if (chain.Count >= 1 && Eq(chain[0], "Input"))
        {
            // Input chains share the UI handler with Layout and Text.
            if (_uiHandler.TryEvaluate(mem, chain, args, out var inputRes))
                return inputRes;
        }

        // Hint, Image, Output, ShowImage, HideImage, Match, Topic, Journal
        if (chain.Count >= 1 && (Eq(chain[0], "Hint") || Eq(chain[0], "Image") || Eq(chain[0], "Output") || Eq(chain[0], "ShowImage") || Eq(chain[0], "HideImage") || Eq(chain[0], "Match") || Eq(chain[0], "Topic") || Eq(chain[0], "Journal")))
        {
            // These names are also claimed only if the UI handler accepts them; otherwise
            // evaluation continues.
            if (_uiHandler.TryEvaluate(mem, chain, args, out var guiRes))
                return guiRes;
        }

        // Global.*
        if (chain.Count >= 1 && Eq(chain[0], "Global"))
        {
            if (_globalHandler.TryEvaluate(mem, chain, args, out var globalRes))
                return globalRes;
        }

        // Daemon.* and Timer.*
        if (chain.Count >= 1 && (Eq(chain[0], "Daemon") || Eq(chain[0], "Timer")))
        {
            if (_daemonHandler.TryEvaluate(mem, chain, args, out var daemonRes))
                return daemonRes;
        }

        // chance(N) – dice roll
        if (chain.Count == 1 && Eq(chain[0], "chance") && mem.IsCall)
        {
            // Next(100) returns 0..99, so chance(30) is true for 30 of the 100 rolls. chance(0) is
            // never true and chance(100) always is.
            var nVal = Evaluate(args[0]);
            return _rng.Next(100) < ToInt(nVal);
        }

        // Randomise(n) - random number between 1 and n (inclusive), or 1 when n <= 0.
        // Accepts the American spelling Randomize as an alias.
        if (chain.Count == 1 && (Eq(chain[0], "Randomise") || Eq(chain[0], "Randomize")) && mem.IsCall)
        {
            // n <= 0 returns the int 1, while other results are floats. With n = 6, Next(6) gives
            // 0..5 and adding 1 gives 1..6.
            var n = ToInt(Evaluate(args[0]));
            if (n <= 0) return 1;
            return (float)(_rng.Next(n) + 1);
        }

        // DiceRoll("2d6+1") - standard dice notation way of providing random numbers
        if (chain.Count == 1 && Eq(chain[0], "DiceRoll") && mem.IsCall)
        {
            // The text is processed through Str before DiceRoller reads the notation; the roll
            // comes back as a float.
            var n = Str(Evaluate(args[0]));
            return (float)DiceRoller.Roll(n, _rng);
        }

        // min(a,b), max(a,b), abs(x), round(x), floor(x), clamp(x,lo,hi) -- pure math
        if (chain.Count == 1 && mem.IsCall && chain[0].ToLowerInvariant() is "min" or "max" or "abs" or "round" or "floor" or "clamp" or "ceil" or "sqrt")
        {
            // The second argument defaults to 0 when missing, so one-argument min or max compares
            // against 0. clamp reads a third argument.
            var a = ToFloat(Evaluate(args[0]));
            var b = args.Count > 1 ? ToFloat(Evaluate(args[1])) : 0f;
            // round uses Math.Round's default midpoint rule (to even), so round(2.5) gives 2 and
            // round(3.5) gives 4. A second argument gives the number of decimal places.
            return chain[0].ToLowerInvariant() switch
            {
                "min" => Math.Min(a, b),
                "max" => Math.Max(a, b),
                "abs" => Math.Abs(a),
                "round" => args.Count > 1 ? (float)Math.Round(a, ToInt(Evaluate(args[1]))) : (float)Math.Round(a),
                "floor" => (float)Math.Floor(a),
                "ceil" => (float)Math.Ceiling(a),
                "clamp" => Math.Clamp(a, b, ToFloat(Evaluate(args[2]))),
                "sqrt" => (float)Math.Sqrt(a),
                _ => a
            };
        }

        // String functions -- upper, lower, proper, length, trim, contains, endswith, startswith, replace, substring
        if (chain.Count == 1 && mem.IsCall && chain[0].ToLowerInvariant() is "upper" or "lower" or "proper" or "length" or "trim" or "contains" or "endswith" or "startswith" or "replace" or "substring")
        {
            // The first argument is processed text. length returns an int. The contains,
            // startswith and endswith tests ignore case, but replace is case-sensitive.
            // substring("abcdef", 2) gives "cdef", and substring("abcdef", 2, 3) gives "cde".
            var s = Str(Evaluate(args[0]));
            return chain[0].ToLowerInvariant() switch
            {
                "upper" => s.ToUpperInvariant(),
                "lower" => s.ToLowerInvariant(),
                "proper" => ProperCase(s),
                "length" => s.Length,
                "trim" => s.Trim(),
                "contains" => s.Contains(Str(Evaluate(args[1])), StringComparison.OrdinalIgnoreCase),
                "startswith" => s.StartsWith(Str(Evaluate(args[1])), StringComparison.OrdinalIgnoreCase),
                "endswith" => s.EndsWith(Str(Evaluate(args[1])), StringComparison.OrdinalIgnoreCase),
                "replace" => GuardString(s.Replace(Str(Evaluate(args[1])), Str(Evaluate(args[2])))),
                "substring" => s.Substring(ToInt(Evaluate(args[1])), args.Count > 2 ? ToInt(Evaluate(args[2])) : s.Length - ToInt(Evaluate(args[1]))),
                _ => s
            };
        }

        // String helpers -- str, num, int
        if (chain.Count == 1 && Eq(chain[0], "str") && mem.IsCall)
            return Str(Evaluate(args[0]));

        // An unparseable string becomes 0.
        if (chain.Count == 1 && Eq(chain[0], "num") && mem.IsCall)
            return ToFloat(Evaluate(args[0]));

        // The (int) cast truncates toward zero, so int(-2.7) gives -2. The result comes back as a
        // float.
        if (chain.Count == 1 && Eq(chain[0], "int") && mem.IsCall)
            return (float)ToInt(Evaluate(args[0]));

        // Syndetic(list[, word]) - renders a comma-separated value as joined text; see ApplySyndeticWord.
        if (chain.Count == 1 && Eq(chain[0], "Syndetic") && mem.IsCall)
        {
            // Splits only on comma-space exactly: "a, b, c" gives three parts, while "a,b" stays
            // one part. The connecting word defaults to "and".
            var syndeticParts = (args.Count >= 1 ? Str(Evaluate(args[0])) : string.Empty).Split(", ", StringSplitOptions.None);
            var syndeticWord = args.Count >= 2 ? Str(Evaluate(args[1])) : "and";
            return ApplySyndeticWord(syndeticParts.ToList(), syndeticWord);
        }

        // RunScript
        if (chain.Count == 1 && Eq(chain[0], "RunScript") && mem.IsCall)
        {
            // The name goes through Str, so it may be built from markup or interpolation.
            var scriptName = Str(Evaluate(args[0]));
            ExecuteNamedCall(scriptName);
            return null;
        }

        // Voice.*
        if (chain.Count >= 1 && Eq(chain[0], "Voice"))
        {
            if (_voiceHandler.TryEvaluate(mem, chain, args, out var voiceRes))
                return voiceRes;
        }

        // Bare symbol as unquoted argument (e.g. Respond(Quit) instead of Respond("Quit")).
        if (mem.IsBareArgSymbol && chain.Count == 1)
            return chain[0];

        // Reached when nothing claimed the chain and it is not a bare argument symbol.
        throw new ScriptException($"Unknown member or function: {string.Join(".", chain)} at runtime");
    }

    /// <summary>Output a collection of entries, either one per line or joined into one line.</summary>
    private void EmitDescribeList(List<string> entries, List<ScriptNode> args)
    {
        // An empty list prints nothing, not even the prefix.
        if (entries.Count == 0) return;
        string prefix = args.Count >= 1 ? Str(Evaluate(args[0])) : string.Empty;
        bool syndetic = args.Count >= 2 && IsTruthy(Evaluate(args[1]));
        // Without a third argument the word is null, so a joined list here has no "and" ("a, b,
        // c"), unlike Syndetic(), which defaults to "and".
        string? syndeticWord = args.Count >= 3 ? Str(Evaluate(args[2])) : null;
        if (syndetic)
        {
            // Joined mode prints the prefix and the list on one line. Otherwise the prefix, if
            // any, gets its own line, followed by one line per entry.
            var joined = ApplySyndeticWord(entries, syndeticWord);
            PrintLine($"{prefix}{joined}");
        }
        else
        {
            if (!string.IsNullOrEmpty(prefix)) PrintLine(prefix);
            foreach (var e in entries) PrintLine(e);
        }
    }

    // Joins [a, b, c] per the Syndetic conventions: ["a"] -> "a", ["a","b"] -> "a and b",
    // ["a","b","c"] -> "a, b and c". A blank word omits the connecting word: "a, b, c".
    private static string ApplySyndeticWord(List<string> parts, string? word)
    {
        if (parts.Count == 0) return string.Empty;
        if (parts.Count == 1) return parts[0];
        if (string.IsNullOrEmpty(word)) return string.Join(", ", parts); // Join with no word — "a, b, c"
        return string.Join(", ", parts.Take(parts.Count - 1)) + " " + word + " " + parts[^1];
    }

    private void ExecuteCompoundAssign(CompoundAssignStmt stmt)
    {
        // The target is read as an expression and written back through ExecuteAssignment, so its
        // arguments are evaluated twice, once on each side.
        var currentVal = Evaluate(stmt.Target);
        var rhsVal = Evaluate(stmt.Value);
        // Two numbers add as floats (score 10, += 5 gives 15); anything else is joined as text. An
        // operator not listed leaves the value unchanged.
        object result = stmt.Op switch
        {
            TokenType.PlusAssign => GuardValue(CompoundAdd(currentVal!, rhsVal!)),
            TokenType.MinusAssign => ToFloat(currentVal) - ToFloat(rhsVal),
            TokenType.StarAssign => ToFloat(currentVal) * ToFloat(rhsVal),
            TokenType.SlashAssign => ToFloat(rhsVal) == 0 ? 0f : ToFloat(currentVal) / ToFloat(rhsVal),
            _ => currentVal!
        };

        // Re-assign via the assignment machinery.
        var synthAssign = new AssignStmt(stmt.Target, new LiteralExpr(result));
        ExecuteAssignment(synthAssign);
    }

    /// <summary>
    /// Reading speed for inline audio delays: 1000 characters per minute is 60 ms per character, so
    /// a tag after 50 characters waits 3000 ms.
    /// </summary>
    private const int ReadingSpeedCharsPerMin = 1000;
    private const int MaxRepeatCount = 1000;
    private const int DefaultFadeMs = 1000;

    // For compound assignment: two numbers add as floats; anything else is concatenated as text.
    private static object? CompoundAdd(object left, object right) =>
        IsNumeric(left) && IsNumeric(right) ? ToFloat(left) + ToFloat(right) : RawStr(left) + RawStr(right);

    /// <summary>
    /// After the loop the break flag is cleared, so a break stops only the innermost loop. The exit
    /// flag stays set.
    /// </summary>
    private void ExecuteRepeat(RepeatStmt rep)
    {
        // The count is clamped to 0..1000 (MaxRepeatCount), so negative counts run
        // nothing.
        int count = Math.Clamp(ToInt(Evaluate(rep.Count)), 0, MaxRepeatCount);
        // Both flags are checked before each pass, so an exit or break inside the body ends the
        // loop after the current block.
        for (int i = 0; i < count && !_exitRequested && !_breakLoopRequested; i++)
        {
            // One step per pass, on top of the steps charged for the body's statements.
            Charge();
            ExecuteBlock(rep.Body);
        }
        _breakLoopRequested = false;
    }

    // Attaches a sort key (evaluated in the loop context) to each item for -SortKey.
    // Returns the items either in their original order or sorted by the key, and records that order.
    private List<(T Item, object? SortKey)> ApplySort<T>(List<T> items, ForEachStmt fe, string loopVar) where T : class
    {
        List<(T Item, object? SortKey)> withKeys;
        // Without a sort key the source order is kept and every key is null.
        if (fe.SortKey == null)
        {
            withKeys = items.Select(i => (i, (object?)null)).ToList();
        }
        else
        {
            // The lambda sets the loop variable to each element before evaluating the key, so an
            // expression such as Vendor.Name reads that element. Select is lazy; OrderBy runs it
            // once per element while buffering.
            var unsorted = items.Select(i =>
            {
                _loopContext[loopVar] = i;
                return (Item: i, SortKey: Evaluate(fe.SortKey));
            });

            // Sorting uses the script's Compare rules: numbers by value, anything else as
            // case-insensitive text.
            var comparer = Comparer<object?>.Create((a, b) => Compare(a, b));
            // OrderBy is stable, so elements with equal keys keep their source order.
            withKeys = (fe.Descending ? unsorted.OrderByDescending(p => p.SortKey, comparer) : unsorted.OrderBy(p => p.SortKey, comparer)).ToList();
        }

        // Records the final order so Index, IsFirst and IsLast can find the current element.
        _loopOrder[loopVar] = withKeys.Select(p => (object?)p.Item).ToList();
        return withKeys;
    }

    // Runs the loop body once per element, charging each iteration against the budget.
    private void RunForEachItems<T>(ForEachStmt fe, string loopVar, List<T> source) where T : class
    {
        // Ordering and keys are fixed before the first pass, so changes made by the body do not
        // reorder the loop.
        foreach (var (item, sortKey) in ApplySort(source, fe, loopVar))
        {
            if (_exitRequested || _breakLoopRequested) break;
            // Each pass charges one step, as ExecuteRepeat does.
            Charge();
            _loopContext[loopVar] = item;
            if (fe.SortKey != null) _loopSortKeys[loopVar] = sortKey;
            ExecuteBlock(fe.Body);
        }
    }

    private void ExecuteForEach(ForEachStmt fe)
    {
        // Names are lowercased for the switch. The loop dictionaries ignore case in any event.
        string collection = fe.Collection.ToLowerInvariant();
        string loopVar = fe.LoopVar.ToLowerInvariant();
        // With no current location, the location-based collections are empty and the body never
        // runs.
        var loc = _state.CurrentLocation;

        // Unlike RunForEachItems, this local function charges nothing per pass; only the body's
        // statements are charged.
        void Iterate<T>(List<T> source) where T : class
        {
            foreach (var (item, sortKey) in ApplySort(source, fe, loopVar))
            {
                if (_exitRequested || _breakLoopRequested) break;
                _loopContext[loopVar] = item;
                if (fe.SortKey != null) _loopSortKeys[loopVar] = sortKey;
                ExecuteBlock(fe.Body);
            }
        }

        // An unrecognised collection name runs nothing and raises no error.
        switch (collection)
        {
            case "items":
                // Ids with no matching item are dropped by OfType.
                Iterate(loc?.ItemIds.Select(id => _state.Adventure.GetItem(id)).OfType<Item>().ToList() ?? new List<Item>());
                break;
            case "carrieditems":
                Iterate(_state.Player.CarriedItemIds.Select(id => _state.Adventure.GetItem(id)).OfType<Item>().ToList());
                break;
            case "npcs":
                // Only enabled NPCs in the current location take part.
                Iterate(loc?.NpcIds.Select(id => _state.Adventure.GetNPC(id)).OfType<NPC>().Where(n => n.IsEnabled).ToList() ?? new List<NPC>());
                break;
            case "visibleitems":
                RunForEachItems(fe, loopVar, loc == null ? new List<Item>() : _state.GetVisibleItems(loc.Id).ToList());
                break;
            case "visiblenpcs":
                RunForEachItems(fe, loopVar, loc == null ? new List<NPC>() : _state.GetVisibleNpcs(loc.Id).ToList());
                break;
            case "stackeditems":
                // Matching visible items are grouped and only the first of each group is visited;
                // the loop variable's StackCount and StackName report the group size.
                RunForEachItems(fe, loopVar, loc == null ? new List<Item>() : ItemStacks.Group(_state.GetVisibleItems(loc.Id)).Select(g => g.Item1).ToList());
                break;
            case "carriedstacks":
                // Carried items are grouped the same way, one pass per stack.
                RunForEachItems(fe, loopVar, ItemStacks.Group(_state.Player.CarriedItemIds.Select(id => _state.Adventure.GetItem(id)).OfType<Item>()).Select(g => g.Item1).ToList());
                break;
            case "allitems":
                RunForEachItems(fe, loopVar, _state.Adventure.Items.ToList());
                break;
            case "allnpcs":
                RunForEachItems(fe, loopVar, _state.Adventure.NPCs.ToList());
                break;
            case "links":
                // Only enabled links are visited.
                Iterate(loc?.Links.Where(l => l.IsEnabled).ToList() ?? new List<Link>());
                break;
            case "locations":
                Iterate(_state.Adventure.Locations.ToList());
                break;
        }

        // Cleanup runs after any collection, so afterwards the variable no longer resolves and the
        // break flag is clear.
        _loopContext.Remove(loopVar);
        _loopSortKeys.Remove(loopVar);
        _loopOrder.Remove(loopVar);
        _breakLoopRequested = false;
    }

    // Resolves a property of a loop variable: its position (Index, IsFirst, IsLast), its sort key,
    // or a property of the item, NPC, location or link it holds.
    private object? ResolveLoopVar(string varName, string property)
    {
        // A name that is not an active loop variable gives null.
        if (!_loopContext.TryGetValue(varName, out var ctxObj)) return null;

        // The -SortKey value the collection was ordered by (null outside a -SortKey loop).
        if (Eq(property, "SortKey"))
            return _loopSortKeys.TryGetValue(varName, out var key) ? key : null;

        // Position is found by reference in the recorded order and is 1-based. With order [a, b,
        // c] and current c: Index 3, IsFirst false, IsLast true.
        if ((Eq(property, "Index") || Eq(property, "IsFirst") || Eq(property, "IsLast")) && _loopOrder.TryGetValue(varName, out var order))
        {
            int pos = order.FindIndex(o => ReferenceEquals(o, ctxObj));
            if (pos >= 0)
            {
                if (Eq(property, "Index")) return pos + 1;
                if (Eq(property, "IsFirst")) return pos == 0;
                return pos == order.Count - 1;
            }
        }

        // Each element type has its own property names. An unknown property falls back to the
        // name, or to the direction for a link. An element of any other type is returned as it is.
        return ctxObj switch
        {
            Item i => property.ToLowerInvariant() switch
            {
                "name" => (object)i.Name,
                "displayname" => i.Label,
                "weight" => i.Weight,
                "size" => i.Size,
                "ispickable" => i.IsPickable,
                "isvisible" => i.IsVisible,
                "isopen" => i.IsOpen,
                "iswearable" => i.IsWearable,
                "isworn" => i.IsWorn && _state.Player.HasItem(i.Id),
                "contentsvisible" => i.ContentsVisible,
                "iscarried" => _state.Player.HasItem(i.Id),
                "isinlocation" => _state.CurrentLocation?.ItemIds.Contains(i.Id) == true,
                "ishere" => ItemLocationId(i.Id) == _state.Player.CurrentLocationId,
                "locationid" => ItemLocationId(i.Id),
                "description" => i.GetDescription(),
                "shortdesc" => i.GetShortDescription(),
                "shortdescription" => i.GetShortDescription(),
                "short" => i.GetShortDescription(),
                "id" => i.Id,
                // How many items this listing stands for (1, or the stack count), and a display name
                // using the adventure's stack format.
                "stackcount" => StackCountOf(i),
                "stackname" => ItemStacks.Format(_state.Text, i, StackCountOf(i)),
                _ => i.Name
            },
            NPC n => property.ToLowerInvariant() switch
            {
                "name" => (object)n.Name,
                "displayname" => n.Label,
                "shortdescription" => n.GetShortDescription(),
                "shortdesc" => n.GetShortDescription(),
                "short" => n.GetShortDescription(),
                "description" => n.GetDescription(),
                "ishere" => n.CurrentLocationId == _state.Player.CurrentLocationId,
                "isalive" => n.IsAlive,
                "isenabled" => n.IsEnabled,
                "isvisible" => n.IsVisible,
                "id" => n.Id,
                "locationid" => n.CurrentLocationId,
                "currentlocationid" => n.CurrentLocationId,
                _ => n.Name
            },
            Location l => property.ToLowerInvariant() switch
            {
                "name" => (object)l.Name,
                "id" => l.Id,
                "visited" => _state.Player.HasVisited(l.Id),
                "itemcount" => l.ItemIds.Count,
                "visibleitemcount" => _state.GetVisibleItems(l.Id).Count,
                "npccount" => l.NpcIds.Count(id => _state.Adventure.GetNPC(id)?.IsEnabled == true),
                "visiblenpccount" => _state.GetVisibleNpcs(l.Id).Count,
                _ => l.Name
            },
            Link lk => property.ToLowerInvariant() switch
            {
                "direction" => (object)lk.Direction,
                "exitdescription" => lk.ExitDescription,
                "description" => lk.Description,
                "isenabled" => lk.IsEnabled,
                "isvisible" => lk.IsEnabled,
                _ => lk.Direction
            },
            _ => ctxObj
        };
    }

    // -----------------------------------------------------------------------
    // Named script call & function execution
    // -----------------------------------------------------------------------

    /// <summary>Runs a named script in a sub-interpreter, looked up in the current location's events,
    /// then the adventure, the named scripts and finally the library.</summary>
    private void ExecuteNamedCall(string scriptName)
    {
        // When the limit is reached, a message is written and the call is skipped; no exception is
        // raised.
        if (_callDepth >= MaxCallDepth)
        {
            _result.OutputLines.Add($"[Error: call depth exceeded in '{scriptName}']");
            return;
        }
        // Incremented before the lookup and decremented at the end, so the sub-interpreter starts
        // one level deeper.
        _callDepth++;

        // Lookup order: the current location's events shadow the adventure globals.
        string? src = null;
        string? sourceContext = null;
        // Events of the current location come first, so they shadow adventure-wide scripts of the
        // same name.
        _state.CurrentLocation?.Events.TryGetValue(scriptName, out src);
        // With a resolver, adventure procedures come from it; otherwise from the adventure's
        // global events, procedures and functions.
        var resolver = _state.ScriptResolver;
        // With a resolver, only its adventure procedures are searched at this stage. Without one,
        // global events, procedures and functions are tried in that order.
        if (src == null)
        {
            var procedure = resolver?.ResolveAdventureProcedure(scriptName);
            if (procedure != null) src = procedure.Text;
            else if (resolver == null)
            {
                _state.Adventure.GlobalEvents.TryGetValue(scriptName, out src);
                if (src == null) _state.Adventure.GlobalProcedures.TryGetValue(scriptName, out src);
                if (src == null) _state.Adventure.GlobalFunctions.TryGetValue(scriptName, out src);
            }
        }
        // NamedScripts come after the adventure sources and before the library.
        if (src == null)
            NamedScripts?.TryGetValue(scriptName, out src);
        // An author's own procedure/event/handler of any name shadows a library rule.
        if (src == null)
        {
            // Only a library script supplies its own context; every other source uses the chained
            // name.
            var libraryScript = resolver?.ResolveLibraryProcedure(scriptName);
            if (libraryScript != null)
            {
                src = libraryScript.Text;
                sourceContext = libraryScript.Context;
            }
        }

        if (src != null)
        {
            // The sub-interpreter shares the state, NamedScripts and error mode but starts with no
            // locals, loop variables or pending answers. Its context chains names, for example
            // "library/handlers > evt_look".
            var subInterp = new ScriptInterpreter(_state, _playerInput)
            {
                NamedScripts = NamedScripts,
                CallDepth = _callDepth,
                ContinueOnError = ContinueOnError,
                ScriptContext = sourceContext ?? (string.IsNullOrEmpty(ScriptContext) ? scriptName : $"{ScriptContext} > {scriptName}")
            };
            // The sub-interpreter's Run applies its own ContinueOnError and prefixing before its
            // result is merged here.
            var subResult = subInterp.Run(src);
            _result.AddResult(subResult);
        }
        else
        {
            // A missing script writes a warning line instead of raising an error.
            _result.OutputLines.Add($"[Warning: script '{scriptName}' not found]");
        }
        _callDepth--;
    }

    /// <summary>
    /// The limit shared by named calls and function calls.
    /// </summary>
    private const int MaxCallDepth = 16;
    private int _callDepth;
    private bool _exitRequested;
    private bool _breakLoopRequested;

    private object? ExecuteFunction(string funcName, List<ScriptNode> argExprs)
    {
        // When the depth limit is reached, an error line is written and null returned; the
        // arguments are not evaluated.
        if (_callDepth >= MaxCallDepth)
        {
            _result.OutputLines.Add($"[Error: max call depth exceeded in function '{funcName}']");
            return null;
        }

        // Definitions from the running program are searched first. Adventure GlobalFunctions are
        // parsed only on a miss.
        if (!_functionDefs.TryGetValue(funcName, out var fdef))
        {
            // Adventure-defined functions live in adventure.GlobalFunctions and are parsed lazily
            // here so adventures with few/no functions pay no upfront parse cost.
            if (_state?.Adventure?.GlobalFunctions?.TryGetValue(funcName, out var src) == true
                && !string.IsNullOrWhiteSpace(src))
            {
                // A cached failure returns null here and leads to the not-found message below.
                fdef = ParseAndCacheAdventureFunction(funcName, src);
            }
            if (fdef == null)
            {
                _result.OutputLines.Add($"[Error: function '{funcName}' not found]");
                return null;
            }
        }

        // The argument count must match exactly; there are no optional parameters.
        if (argExprs.Count != fdef.ParameterNames.Count)
        {
            _result.OutputLines.Add($"[Error: '{funcName}' expects {fdef.ParameterNames.Count} arg(s), got {argExprs.Count}]");
            return null;
        }

        // Arguments are evaluated in the caller's scope, before the depth increases.
        var argValues = argExprs.Select(Evaluate).ToList();

        _callDepth++;
        // The callee shares the function table, the adventure cache, NamedScripts, context and
        // error mode, but none of the caller's locals.
        var subInterp = new ScriptInterpreter(_state, _playerInput)
        {
            NamedScripts = NamedScripts,
            FunctionDefinitions = _functionDefs,
            ScriptContext = ScriptContext,
            AdventureFuncCache = _adventureFuncCache,
            CallDepth = _callDepth,
            ContinueOnError = ContinueOnError
        };
        for (int i = 0; i < fdef.ParameterNames.Count; i++)
            subInterp.SetLocalVar(fdef.ParameterNames[i], argValues[i]!);

        // RunBlock catches nothing, so a ScriptException in the body propagates to the caller's
        // own handling.
        var subResult = subInterp.RunBlock(fdef.Body);
        _result.AddResult(subResult);
        _callDepth--;

        // Null when the body ended without a Return.
        return subResult.ReturnValue;
    }

    /// <summary>Lazily parse an adventure-defined GlobalFunction; bad scripts parse to null and cached as failures.</summary>
    private FunctionDefinition? ParseAndCacheAdventureFunction(string name, string src)
    {
        // A cached null is returned as well, so a failed function is not parsed again.
        if (_adventureFuncCache.TryGetValue(name, out var cached)) return cached;

        try
        {
            var lexer = new ScriptLexer(src);
            var parser = new ScriptParser(lexer.Tokenise());
            var program = parser.Parse();
            // The source must define a function with exactly this name; top-level statements in it
            // are ignored.
            FunctionDefinition? result = program.Functions.TryGetValue(name, out var func) ? func : null;
            _adventureFuncCache[name] = result;
            return result;
        }
        catch
        {
            _adventureFuncCache[name] = null;
            return null;
        }
    }

    // -----------------------------------------------------------------------
    // Built-in state builders
    // -----------------------------------------------------------------------

    /// <summary>How many items a listing stands for: the whole stack of matching items if the
    /// player holds this one, or of matching visible items otherwise; at least 1.</summary>
    private int StackCountOf(Item item)
    {
        // A carried item counts matches among carried items; otherwise matches among visible items
        // at the current location that the player does not carry. Worn state must match too, so a
        // worn glove and a carried glove count separately.
        var matching = _state.Player.HasItem(item.Id)
            ? _state.Player.CarriedItemIds.Select(id => _state.Adventure.GetItem(id)).OfType<Item>()
            : _state.CurrentLocation != null ? _state.GetVisibleItems(_state.CurrentLocation.Id).Where(i => !_state.Player.HasItem(i.Id)) : Enumerable.Empty<Item>();

        int count = matching.Count(i => i.IsWorn == item.IsWorn && ItemStacks.SameStack(item, i));
        // The result is at least 1, so an item outside both sets still counts as one.
        return Math.Max(1, count);
    }

    /// <summary>
    /// Follows container ownership up to 8 levels to a location id. An item held by anything other
    /// than a location or container, or not found, gives -1.
    /// </summary>
    private int ItemLocationId(int itemId)
    {
        for (int depth = 0; depth < 8; depth++)
        {
            var owner = _state.FindItemOwner(itemId);
            if (owner == null) return -1;

            switch (owner.OwnerType)
            {
                case OwnerType.Location: return owner.OwnerId;
                case OwnerType.Container: itemId = owner.OwnerId; break;
                default: return -1;
            }
        }

        return -1;
    }

    /// <summary>Copy an item under a fresh runtime id and add it to whatever holds the original.</summary>
    private void DuplicateItem(Item source)
    {
        // The copy gets a new runtime id. Lists and variables are copied, but the contents list
        // holds the same item ids as the original.
        var clone = new Item
        {
            Id = _state.AllocateRuntimeItemId(),
            Name = source.Name,
            PluralName = source.PluralName,
            Aliases = new List<string>(source.Aliases),
            Description = source.Description,
            CurrentDescription = source.CurrentDescription,
            CurrentShortDescription = source.CurrentShortDescription,
            Weight = source.Weight,
            Size = source.Size,
            IsPickable = source.IsPickable,
            IsWearable = source.IsWearable,
            ContainerCapacity = source.ContainerCapacity,
            ContainedItemIds = new List<int>(source.ContainedItemIds),
            Variables = source.Variables.Select(v => new Variable { Name = v.Name, Value = v.Value }).ToList(),
            Events = new Dictionary<string, string>(source.Events),
        };
        _state.Adventure.Items.Add(clone);

        // The copy goes wherever the original is: a location or container. Any other owner, or
        // none, puts it in the player's inventory.
        var owner = _state.FindItemOwner(source.Id);
        if (owner?.OwnerType == OwnerType.Location)
            _state.Adventure.GetLocation(owner.OwnerId)?.ItemIds.Add(clone.Id);
        else if (owner?.OwnerType == OwnerType.Container)
            _state.Adventure.GetItem(owner.OwnerId)?.ContainedItemIds.Add(clone.Id);
        else
            _state.Player.CarriedItemIds.Add(clone.Id);
    }

    /// <summary>Resolve a name clash by numbering: "Left Boot", "Left Boot (2)", ...</summary>
    private string UniqueItemName(string requestedName)
    {
        // Numbering starts at 2. If "Boot (2)" is also taken, "Boot (3)" is tried, and so on.
        if (_state.Adventure.GetItemByName(requestedName) == null) return requestedName;

        int n = 2;
        string candidate;
        do { candidate = $"{requestedName} ({n++})"; } while (_state.Adventure.GetItemByName(candidate) != null);
        return candidate;
    }

    /// <summary>
    /// The same numbering scheme as UniqueItemName, checked against NPC names.
    /// </summary>
    private string UniqueNpcName(string requestedName)
    {
        if (_state.Adventure.GetNPCByName(requestedName) == null) return requestedName;

        int n = 2;
        string candidate;
        do { candidate = $"{requestedName} ({n++})"; } while (_state.Adventure.GetNPCByName(candidate) != null);
        return candidate;
    }

    /// <summary>Create a brand new item; returns the name it was given.</summary>
    private string CreateItem(List<ScriptNode> argNodes)
    {
        // Positional arguments: name, short description, long description, and whether it can be
        // picked up. Missing ones default to empty text or false.
        var args = EvalArgs(argNodes);
        string nameRaw = args.Count > 0 ? Str(args[0]) : string.Empty;
        string shortDesc = args.Count > 1 ? Str(args[1]) : string.Empty;
        string longDesc = args.Count > 2 ? Str(args[2]) : string.Empty;
        bool canPickup = args.Count > 3 && IsTruthy(args[3]);

        string name = UniqueItemName(nameRaw);
        var item = new Item
        {
            Id = _state.AllocateRuntimeItemId(),
            Name = name,
            Description = longDesc,
            ShortDescription = shortDesc,
            IsPickable = canPickup,
            SkipOrphanWarning = true,
        };
        // The new item is added to the adventure but placed nowhere; its name is returned so the
        // script can move it.
        _state.Adventure.Items.Add(item);
        return name;
    }

    /// <summary>Create a brand new NPC; returns the name it was given.</summary>
    private string CreateNPC(List<ScriptNode> argNodes)
    {
        // Positional arguments: name, short description, long description, location id. The
        // location defaults to 0.
        var args = EvalArgs(argNodes);
        string nameRaw = args.Count > 0 ? Str(args[0]) : string.Empty;
        string shortDesc = args.Count > 1 ? Str(args[1]) : string.Empty;
        string longDesc = args.Count > 2 ? Str(args[2]) : string.Empty;
        int locId = args.Count > 3 ? ToInt(args[3]) : 0;

        string name = UniqueNpcName(nameRaw);
        var npc = new NPC
        {
            Id = _state.AllocateRuntimeNpcId(),
            Name = name,
            Description = longDesc,
            ShortDescription = shortDesc,
            CurrentLocationId = locId,
        };
        _state.Adventure.NPCs.Add(npc);
        var loc = _state.Adventure.GetLocation(locId);
        // Added to the location's NPC list only if the location exists and does not already list
        // the NPC.
        if (loc != null && !loc.NpcIds.Contains(npc.Id)) loc.NpcIds.Add(npc.Id);
        return name;
    }

    // -----------------------------------------------------------------------
    // Resolution helpers
    // -----------------------------------------------------------------------

    private Item? ResolveItem(List<ScriptNode> argNodes)
    {
        if (argNodes.Count == 0) return null;
        // Ints, floats (truncated) and numeric strings are looked up by id; any other string by
        // name; any other value gives null.
        var val = Evaluate(argNodes[0]);
        return val switch
        {
            int id => _state.Adventure.GetItem(id),
            float f => _state.Adventure.GetItem((int)f),
            string s when int.TryParse(s, out var sid) => _state.Adventure.GetItem(sid),
            string s => _state.Adventure.GetItemByName(s),
            _ => null
        };
    }

    /// <summary>Resolve an NPC from Player.NPC(...) args: numeric constant/expression => GetNPCById, string => GetNPCByName.</summary>
    private NPC? ResolveNPC(List<ScriptNode> argNodes)
    {
        if (argNodes.Count == 0) return null;
        var val = Evaluate(argNodes[0]);
        NPC? npc = val switch
        {
            int id => _state.Adventure.GetNPC(id),
            float f => _state.Adventure.GetNPC((int)f),
            string s when int.TryParse(s, out var sid) => _state.Adventure.GetNPC(sid),
            string s => _state.Adventure.GetNPCByName(s),
            _ => null
        };
        // Only a successful lookup updates the last-resolved NPC.
        if (npc != null) _lastResolvedNpc = npc;
        return npc;
    }

    private Location? ResolveLocation(object val)
    {
        // A name lookup takes the first location whose name matches, ignoring case.
        return val switch
        {
            int id => _state.Adventure.GetLocation(id),
            float f => _state.Adventure.GetLocation((int)f),
            string s when int.TryParse(s, out var sid) => _state.Adventure.GetLocation(sid),
            string s => _state.Adventure.Locations.FirstOrDefault(l => l.Name.Equals(s, StringComparison.OrdinalIgnoreCase)),
            _ => null
        };
    }

    // Resolves an audio name reference to the alias to play with. A bare name ("sword")
    // or a file with an extension ("sword.wav") resolves to the alias the file is imported as -
    // Models.MediaFile.Alias - so references use the spelling the adventure was authored with.
    // No match returns the spelling itself.
    private string ResolveAudioAlias(List<ScriptNode> argNodes)
    {
        // No argument gives empty text.
        if (argNodes.Count == 0) return string.Empty;
        var val = Str(Evaluate(argNodes[0]));

        // Resolve to the registered alias, which is the same string runtime playback matches the
        // file on. Bare names and files with an extension both land here.
        var media = _state.Adventure.MediaFiles.FirstOrDefault(m => m.Alias.Equals(val, StringComparison.OrdinalIgnoreCase));
        if (media != null) return media.Alias;

        media = _state.Adventure.MediaFiles.FirstOrDefault(m => m.FileName.Equals(val, StringComparison.OrdinalIgnoreCase) || Path.GetFileNameWithoutExtension(m.FileName).Equals(val, StringComparison.OrdinalIgnoreCase));
        return media?.Alias ?? val;
    }

    private void Emit(AudioCommand cmd) => _result.AudioCommands.Add(cmd);

    /// <summary>
    /// A name not registered as media gets a base volume of 100.
    /// </summary>
    private double RegisteredVolume(string alias) =>
        _state.Adventure.MediaFiles.FirstOrDefault(m => m.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase))?.BaseVolume ?? 100;

    private void TrackSoundPlay(string alias, double vol)
    {
        // Any earlier entry for this alias is replaced, marked playing and not paused.
        _state.PlayingSounds[alias] = new PlayingSound
        {
            Alias = alias,
            IsPlaying = true,
            IsPaused = false,
            CurrentVolume = vol,
            RegisteredVolume = RegisteredVolume(alias)
        };
    }

    private Item? ResolveItemById(object val)
    {
        // The same id-or-name rules as ResolveItem, but applied to a value that is already
        // evaluated.
        return val switch
        {
            int i => _state.Adventure.GetItem(i),
            float f => _state.Adventure.GetItem((int)f),
            string s when int.TryParse(s, out int i) => _state.Adventure.GetItem(i),
            string s => _state.Adventure.GetItemByName(s),
            _ => null
        };
    }

    private void RemoveItemFromOwner(int itemId)
    {
        // The id is removed from every holder: player, locations, NPCs and containers. List.Remove
        // drops only the first occurrence in each list.
        _state.Player.CarriedItemIds.Remove(itemId);
        foreach (var loc in _state.Adventure.Locations) loc.ItemIds.Remove(itemId);
        foreach (var npc in _state.Adventure.NPCs) npc.CarriedItemIds.Remove(itemId);
        foreach (var item in _state.Adventure.Items) item.ContainedItemIds.Remove(itemId);
    }

    // -----------------------------------------------------------------------
    // Utilities
    // -----------------------------------------------------------------------

    private List<object?> EvalArgs(List<ScriptNode> argNodes) =>
        argNodes.Select(a => Evaluate(a)).ToList();

    /// <summary>True when an entry exists and carries a non-blank script.</summary>
    internal static bool ScriptExists(Dictionary<string, string>? events, string key) =>
        events != null && events.TryGetValue(key, out var s) && !string.IsNullOrWhiteSpace(s);

    /// <summary>
    /// Names that trigger PerformDefaultEvent from a one-segment call.
    /// </summary>
    private static readonly string[] DefaultEventFunctions = ["DefaultPickUp", "DefaultDrop", "DefaultWear", "DefaultRemove", "DefaultGive", "DefaultPutIn"];

    private void PerformDefaultEvent(string function, List<string> modes)
    {
        // "quiet" in any case, in any argument position, suppresses the success message.
        var quiet = modes.Any(m => m.Equals("quiet", StringComparison.OrdinalIgnoreCase));
        // The event's item comes first, then the parsed noun. With neither, nothing happens.
        var item = _state.Turn.EventItem ?? _state.Turn.CurrentInput?.NounItem;
        if (item == null) return;

        bool ok;
        string verb;
        // Give and PutIn also need a target NPC or container and stop silently without one. Any
        // name not matched below, meaning DefaultPickUp, runs a pick-up.
        if (function.Equals("DefaultGive", StringComparison.OrdinalIgnoreCase))
        {
            var npc = _state.Turn.EventNpc ?? _state.Turn.CurrentInput?.TargetNPC;
            if (npc == null) return;
            verb = "give";
            ok = ItemEventDefaults.Give(_state, item, npc);
        }
        else if (function.Equals("DefaultPutIn", StringComparison.OrdinalIgnoreCase))
        {
            var container = _state.Turn.EventContainer ?? _state.Turn.CurrentInput?.TargetItem;
            if (container == null) return;
            verb = "put";
            ok = ItemEventDefaults.PutIn(_state, item, container);
        }
        else if (function.Equals("DefaultDrop", StringComparison.OrdinalIgnoreCase))
        {
            verb = "drop";
            ok = ItemEventDefaults.Drop(_state, item);
        }
        else if (function.Equals("DefaultWear", StringComparison.OrdinalIgnoreCase))
        {
            verb = "wear";
            ok = ItemEventDefaults.Wear(_state, item);
        }
        else if (function.Equals("DefaultRemove", StringComparison.OrdinalIgnoreCase))
        {
            verb = "remove";
            ok = ItemEventDefaults.Remove(_state, item);
        }
        else
        {
            verb = "get";
            ok = ItemEventDefaults.PickUp(_state, item);
        }

        // Failure writes nothing, except for put-in, which may explain itself.
        if (!ok)
        {
            // A refused put-in reports why (full or failed), unless quiet or part of a bulk run.
            if (verb == "put" && !quiet && !_state.Turn.EventIsBulk && _state.ResponseProvider != null)
            {
                var container = _state.Turn.EventContainer ?? _state.Turn.CurrentInput?.TargetItem;
                // The text id is "full" when the container is full for this item and "failed"
                // otherwise.
                var result = _state.ResponseProvider.Invoke("put", container != null && ItemEventDefaults.IsFull(container, item) ? "full" : "failed");
                _result.OutputLines.AddRange(result.OutputLines);
            }
            return;
        }

        // The action succeeded: flag that the default ran, then print the success response
        // unless quiet or part of a bulk run.
        _state.Turn.EventDefaultRan = true;
        // Quiet, bulk runs and a missing response provider all skip the success message.
        if (quiet || _state.Turn.EventIsBulk || _state.ResponseProvider == null) return;
        _result.AddOutput(_state.ResponseProvider.Invoke(verb, "succeed"));
    }

    private void AnnounceNpcMove(NPC npc, Location? oldLoc, Location? newLoc)
    {
        // A move with no destination announces and runs nothing.
        if (newLoc == null) return;

        int playerLoc = _state.Player.CurrentLocationId;
        // The leave message is built only if the player is in the old location, and the enter
        // message only if the player is in the new one. Both NPC events run either way.
        string? leave = oldLoc != null && playerLoc == oldLoc.Id ? NpcMovementService.BuildLeaveMessage(npc, oldLoc, newLoc) : null;
        string? enter = playerLoc == newLoc.Id ? NpcMovementService.BuildEnterMessage(npc, oldLoc, newLoc) : null;
        RunNpcMoveEvent(npc, "OnLeave", leave);
        RunNpcMoveEvent(npc, "OnEnter", enter);
    }

    private void RunNpcMoveEvent(NPC npc, string eventName, string? message)
    {
        if (!string.IsNullOrEmpty(message))
        {
            ChargeOutput(message);
            _result.OutputLines.Add(message);
            _state.Output(message);
        }

        if (npc.Events.TryGetValue(eventName, out var script) && !string.IsNullOrWhiteSpace(script))
        {
            // The event script runs in a fresh sub-interpreter that shares only the state and
            // NamedScripts.
            var sub = new ScriptInterpreter(_state, _playerInput) { NamedScripts = NamedScripts };
            var result = sub.Run(script);
            _result.AddResult(result);
        }
    }

    /// <summary>
    /// Truthiness: null, false, 0 and empty strings are false. The strings "0" and "false" are
    /// non-empty and so count as true.
    /// </summary>
    private static bool IsTruthy(object? val) => val switch
    {
        null => false,
        bool b => b,
        int i => i != 0,
        float f => f != 0,
        string s => !string.IsNullOrEmpty(s),
        _ => true
    };

    /// <summary>
    /// Two numbers compare by float value (1 equals 1.0). A bool against anything compares
    /// truthiness, so true equals "yes". Everything else compares as text, ignoring case, so 5
    /// equals "5" and "Lamp" equals "lamp".
    /// </summary>
    private static bool AreEqual(object? a, object? b)
    {
        if (a == null && b == null) return true;
        if (a == null || b == null) return false;
        if (IsNumeric(a) && IsNumeric(b)) return ToFloat(a) == ToFloat(b);
        if (a is bool || b is bool) return IsTruthy(a) == IsTruthy(b);
        return a.ToString()!.Equals(b.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    private static int Compare(object? a, object? b)
    {
        // A number against numeric text compares as text, so 9 against "10" puts "10" first. A
        // null becomes a null string and sorts before any text.
        if (IsNumeric(a) && IsNumeric(b)) return ToFloat(a).CompareTo(ToFloat(b));
        return string.Compare(a?.ToString(), b?.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    private static object Add(object? a, object? b)
    {
        // Only ints, floats and doubles add as numbers; numeric strings are concatenated, so 1 +
        // "2" gives "12".
        if (IsNumeric(a) && IsNumeric(b))
            return ToFloat(a) + ToFloat(b);
        return RawStr(a) + RawStr(b);
    }

    private static bool IsNumeric(object? v) => v is int or float or double;

    /// <summary>
    /// Unparseable strings and any other types become 0; true becomes 1.
    /// </summary>
    private static float ToFloat(object? v) => v switch
    {
        int i => i,
        float f => f,
        double d => (float)d,
        bool b => b ? 1 : 0,
        string s => float.TryParse(s, out var f) ? f : 0,
        _ => 0
    };

    /// <summary>
    /// The cast truncates toward zero, so 2.9 gives 2 and -2.9 gives -2.
    /// </summary>
    private static int ToInt(object? v) => (int)ToFloat(v);

    /// <summary>ToInt that also resolves a variable name given as a quoted string — foo("myvar") passes a literal string, not a variable read.</summary>
    private int ToLocationId(object? v)
    {
        // Non-numeric text is tried as a local variable name. If none is found, ToInt turns the
        // text into 0.
        if (v is string s && !float.TryParse(s, out _)) // treat it as a variable name when it's not a number
        {
            if (_localVars.TryGetValue(s, out var lv))
                return ToInt(lv);
        }
        return ToInt(v);
    }

    private static double ToDouble(object? v) => ToFloat(v);
    /// <summary>Converts a value to a plain string without any markup processing.</summary>
    private static string RawStr(object? v) => v switch
    {
        null => string.Empty,
        bool b => b ? "true" : "false",
        float f when f == (int)f => ((int)f).ToString(),
        float f => f.ToString("G6"),
        _ => v.ToString() ?? string.Empty
    };

    /// <summary>Converts a value to a string with optional markup processing.</summary>
    private string Str(object? val, bool processed = true)
    {
        // Unprocessed mode skips both markup replacement and interpolation.
        var raw = RawStr(val);
        if (!processed) return raw;
        return ProcessString(raw);
    }

    /// <summary>Process an already raw string into a final string.</summary>
    private string ProcessString(string raw)
    {
        // Empty text is returned before any tag scanning.
        if (string.IsNullOrEmpty(raw)) return raw;

        // Fast-path: only run the audio scanner when the string may contain audio tags.
        // The scanner uses a compiled regex and allocates on every call when the pattern
        // matches, so skipping it for the vast majority of plain-text strings avoids
        // measurable per-call overhead in tight rendering loops.
        if (raw.Contains("<AUDIO", StringComparison.OrdinalIgnoreCase))
            raw = ExtractAudioTags(raw);

        // Only the exact upper- and lower-case spellings are replaced, so "<Br>" stays as it is;
        // <T> is matched in upper case only.
        var result = raw
            .Replace("<NL>", "\n").Replace("<nl>", "\n")
            .Replace("<BR>", "\n").Replace("<br>", "\n")
            .Replace("<CR>", "\n").Replace("<cr>", "\n")
            .Replace("<TAB>", "\t").Replace("<tab>", "\t").Replace("<T>", "\t")
            .Replace("<PARA>", "\n\n").Replace("<para>", "\n\n")
            .Replace("<HR>", "────────────────────────────────").Replace("<hr>", "────────────────────────────────")
            .Replace("<SP>", "\u00A0").Replace("<sp>", "\u00A0")
            .Replace("<Q>", "\"").Replace("<q>", "\"");

        // Interpolation runs after markup replacement, so markup inside an interpolated value is
        // left as it is.
        return InterpolateString(result);
    }

    /// <summary>
    /// Matches "&lt;AUDIO:...&gt;" tags with any content up to the first "&gt;", and the stop-all
    /// tag, ignoring case.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex _audioTagRx = new("<AUDIO:[^>]+>|<AUDIO_STOP_ALL>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>Scans a string for &lt;AUDIO&gt; tags, computes their delay, and returns the cleaned string.</summary>
    private string ExtractAudioTags(string raw)
    {
        // Counts only the text that remains around the tags, so earlier tags do not add to later
        // delays.
        int charsBefore = 0;
        var cleaned = new System.Text.StringBuilder();
        var lastEnd = 0;

        foreach (System.Text.RegularExpressions.Match m in _audioTagRx.Matches(raw))
        {
            cleaned.Append(raw, lastEnd, m.Index - lastEnd);
            int charsHere = charsBefore + (m.Index - lastEnd);
            // The delay grows with the text before the tag: "Hello<AUDIO:bell,play>" has 5
            // characters before it, giving 5 / 1000 * 60000 = 300 ms.
            int msDelay = (int)(charsHere / (double)ReadingSpeedCharsPerMin * 60000.0);

            var pending = ParseInlineAudioTag(m.Value, msDelay);
            // An invalid tag yields null and is dropped, but it is still removed from the text.
            if (pending != null) _result.PendingAudio.Add(pending);

            charsBefore = charsHere;
            lastEnd = m.Index + m.Length;
        }

        cleaned.Append(raw, lastEnd, raw.Length - lastEnd);
        return cleaned.ToString();
    }

    /// <summary>Parses a single &lt;AUDIO:...&gt; tag into a PendingAudio, or null if invalid.</summary>
    private PendingAudio? ParseInlineAudioTag(string tag, int delayMs)
    {
        // Removes the angle brackets. The text is then read as alias, action and up to two extra
        // fields.
        var inner = tag.TrimStart('<').TrimEnd('>');

        if (inner.Equals("AUDIO_STOP_ALL", StringComparison.OrdinalIgnoreCase))
            return new PendingAudio { Command = new AudioCommand { Type = AudioCommandType.StopAll }, DelayMs = delayMs };

        if (!inner.StartsWith("AUDIO:", StringComparison.OrdinalIgnoreCase))
            return null;

        // Skips the 6 characters of "AUDIO:" and splits the rest on commas; surrounding spaces are
        // trimmed from each field.
        var parts = inner.Substring(6).Split(',');
        if (parts.Length < 1) return null;

        var alias = parts[0].Trim();
        var action = parts.Length > 1 ? parts[1].Trim() : "";
        var p3 = parts.Length > 2 ? parts[2].Trim() : "";
        var p4 = parts.Length > 3 ? parts[3].Trim() : "";

        var cmd = new AudioCommand { Alias = alias };

        // Volume shorthand forms
        if (double.TryParse(action, out var vol))
        {
            if (p3.Equals("loop", StringComparison.OrdinalIgnoreCase))
            {
                cmd.Type = AudioCommandType.Play; cmd.Volume = vol; cmd.Loop = true;
            }
            else if (p3.EndsWith("r", StringComparison.OrdinalIgnoreCase) && int.TryParse(p3[..^1], out int r))
            {
                cmd.Type = AudioCommandType.Ramp; cmd.Volume = vol; cmd.FadeMs = r;
            }
            else
            {
                cmd.Type = _state.PlayingSounds.TryGetValue(alias, out var ps) && ps.IsPlaying
                    ? AudioCommandType.SetVolume : AudioCommandType.Play;
                cmd.Volume = vol;
            }
            return new PendingAudio { Command = cmd, DelayMs = delayMs };
        }

        switch (action.ToLowerInvariant())
        {
            case "play":
                cmd.Type = AudioCommandType.Play;
                // Without a valid third field, the alias's registered volume is used.
                cmd.Volume = string.IsNullOrEmpty(p3) ? RegisteredVolume(alias) : double.TryParse(p3, out var pv) ? pv : RegisteredVolume(alias);
                cmd.Loop = false;
                break;
            case "loop":
                cmd.Type = AudioCommandType.Play;
                cmd.Volume = string.IsNullOrEmpty(p3) ? RegisteredVolume(alias) : double.TryParse(p3, out var lv) ? lv : RegisteredVolume(alias);
                cmd.Loop = true;
                break;
            case "stop":
                cmd.Type = AudioCommandType.Stop;
                break;
            case "pause":
                cmd.Type = AudioCommandType.Pause;
                break;
            case "resume":
                cmd.Type = AudioCommandType.Resume;
                break;
            case "fadein":
                cmd.Type = AudioCommandType.FadeIn;
                // "fadein" uses the registered volume over 1000 ms. "fadein,500" sets only the
                // time. "fadein,80,500" sets volume 80 over 500 ms.
                if (string.IsNullOrEmpty(p3)) { cmd.Volume = RegisteredVolume(alias); cmd.FadeMs = DefaultFadeMs; }
                else if (string.IsNullOrEmpty(p4)) { cmd.Volume = RegisteredVolume(alias); cmd.FadeMs = int.TryParse(p3, out var fv) ? fv : DefaultFadeMs; }
                else { cmd.Volume = double.TryParse(p3, out var fv2) ? fv2 : RegisteredVolume(alias); cmd.FadeMs = int.TryParse(p4, out var fv3) ? fv3 : DefaultFadeMs; }
                break;
            case "fadeout":
                cmd.Type = AudioCommandType.FadeOut;
                // A missing or unparseable time falls back to 1000 ms.
                cmd.FadeMs = int.TryParse(p3, out var fo) ? fo : DefaultFadeMs;
                break;
            case "vol":
                // A non-numeric volume drops the tag. A fourth field such as "1500r" turns the
                // change into a ramp.
                if (!double.TryParse(p3, out double v)) return null;
                if (!string.IsNullOrEmpty(p4) && p4.EndsWith("r", StringComparison.OrdinalIgnoreCase) && int.TryParse(p4[..^1], out int rv))
                { cmd.Type = AudioCommandType.Ramp; cmd.Volume = v; cmd.FadeMs = rv; }
                else { cmd.Type = AudioCommandType.SetVolume; cmd.Volume = v; }
                break;
            case "reset":
                // Returns to the registered volume, immediately or as a ramp when given a time
                // such as "800r".
                var resetVol = RegisteredVolume(alias);
                if (!string.IsNullOrEmpty(p3) && p3.EndsWith("r", StringComparison.OrdinalIgnoreCase) && int.TryParse(p3[..^1], out int rs))
                { cmd.Type = AudioCommandType.Ramp; cmd.Volume = resetVol; cmd.FadeMs = rs; }
                else { cmd.Type = AudioCommandType.SetVolume; cmd.Volume = resetVol; }
                break;
            default:
                // An unknown action drops the tag.
                return null;
        }

        return new PendingAudio { Command = cmd, DelayMs = delayMs };
    }
    /// <summary>Strip &lt;s&gt;...&lt;/s&gt; silence-tagged content so it isn't read by TTS.</summary>
    public static string StripSilentForTTS(string? text) => string.IsNullOrEmpty(text) ? text! :
        System.Text.RegularExpressions.Regex.Replace(text, @"<s>.*?</s>", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);

    /// <summary>ProperCase: capitalise the first letter of the text and the first letter after each full stop.</summary>
    private static string ProperCase(string s)
    {
        // Capitalises the first letter and the first letter after each full stop, skipping
        // non-letters on the way: "hi. there" gives "Hi. There", and "3.5 apples" gives "3.5
        // Apples".
        if (string.IsNullOrEmpty(s)) return s;
        var sb = new System.Text.StringBuilder(s.Length);
        bool capitaliseNext = true;
        foreach (char c in s)
        {
            if (capitaliseNext && char.IsLetter(c)) { sb.Append(char.ToUpperInvariant(c)); capitaliseNext = false; }
            else sb.Append(c);
            if (c == '.') capitaliseNext = true;
        }
        return sb.ToString();
    }

    /// <summary>Replace {Expression} tokens in a string with evaluated values. Skips tokens without property/function access.</summary>
    private string InterpolateString(string s)
    {
        // Only braces holding a "." or a space-free "(" are evaluated: "{Player.Name}" is
        // replaced, while "{hello}" and "{f(a, b)}" stay literal. Braces do not nest; the first
        // "}" closes.
        if (!s.Contains('{')) return s;

        var sb = new System.Text.StringBuilder();
        int i = 0;
        while (i < s.Length)
        {
            int start = s.IndexOf('{', i);
            if (start < 0) { sb.Append(s[i..]); break; }

            sb.Append(s[i..start]);
            int end = s.IndexOf('}', start + 1);
            if (end < 0) { sb.Append(s[start..]); break; }

            var inner = s[(start + 1)..end];

            // Only process if it looks like an expression: contains '.' or '(' (not just arbitrary text)
            if (inner.Contains('.') || (inner.Contains('(') && !inner.Contains(' ')))
            {
                try
                {
                    var lexer = new ScriptLexer(inner);
                    var parser = new ScriptParser(lexer.Tokenise());
                    var node = parser.ParseExpressionPublic();
                    var val = Evaluate(node);
                    // The value is added raw, so its markup is not processed again.
                    sb.Append(Str(val, false));
                }
                catch (Exception ex) when (ex is not ScriptBudgetExceededException)
                {
                    sb.Append('{').Append(inner).Append('}');
                }
            }
            else
            {
                sb.Append('{').Append(inner).Append('}');
            }
            i = end + 1;
        }
        // The finished string is checked against the length cap.
        return GuardString(sb.ToString());
    }

    /// <summary>
    /// Every name comparison here ignores case.
    /// </summary>
    private static bool Eq(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);

    // -----------------------------------------------------------------------
    // Private members
    // -----------------------------------------------------------------------

    private NPC? _lastResolvedNpc;
    /// <summary>
    /// Read from the state on each use, never stored.
    /// </summary>
    private Random _rng => _state.Rng;

    /// <summary>Charge, record and emit one output line.</summary>
    private void PrintLine(string s)
    {
        // Charged, recorded in the result and passed to the game state's Output, as OutputText
        // does.
        ChargeOutput(s);
        _result.OutputLines.Add(s);
        _state.Output(s);
    }

    /// <summary>
    /// Built once in the constructor and kept for the life of this interpreter.
    /// </summary>
    private readonly GlobalScriptHandler _globalHandler;
    private readonly VoiceScriptHandler _voiceHandler;
    private readonly DaemonScriptHandler _daemonHandler;
    private readonly ItemScriptHandler _itemHandler;
    private readonly LocationScriptHandler _locationHandler;
    private readonly PlayerScriptHandler _playerHandler;
    private readonly NpcScriptHandler _npcHandler;
    private readonly UiScriptHandler _uiHandler;
    private readonly AudioScriptHandler _audioHandler;
}
