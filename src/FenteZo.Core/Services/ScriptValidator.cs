/*
 * Checks FenteZo script text in stages and collects each problem found as a ValidationIssue in one
 * ValidationResult. IsValid is false only when an Error is present. Validate lexes the text with
 * the chosen LanguageProfile, parses it, and then runs a semantic pass over statements and
 * expressions. That pass uses a case-insensitive table of variables and their inferred types, and
 * branch and loop bodies get copies of the table, so names introduced inside them leave the outer
 * table unchanged. The semantic pass shares the script's function table and an in-function flag
 * through instance fields, so one instance should not run two validations at the same time. When
 * adventure data is given, item names, NPC names and global functions count as known references.
 */
namespace FenteZo.Core.Services;

using FenteZo.Core.Models;
using FenteZo.Core.Scripting;

/// <summary>
/// Consolidated result of a script validation run.
/// </summary>
public class ValidationResult
{
    /// <summary>True when no issue has severity "Error" (warnings still allow true).</summary>
    public bool IsValid { get; init; }

    /// <summary>Number of issues with severity "Error".</summary>
    public int ErrorCount => Issues.Count(i => i.Severity == ValidationSeverity.Error);

    /// <summary>Number of issues with severity "Warning".</summary>
    public int WarningCount => Issues.Count(i => i.Severity == ValidationSeverity.Warning);

    /// <summary>All validation issues found.</summary>
    public List<ValidationIssue> Issues { get; init; } = new();
}

/// <summary>
/// Semantic validator for FenteZo scripts. Performs parse checking, variable usage validation,
/// function call validation, and reference checking against project data.
/// </summary>
public class ScriptValidator
{
    /// <summary>
    /// Optional. When null, item, NPC and global function lookups are skipped, and such names fall
    /// through to the "not known" warning or the "not found" warning.
    /// </summary>
    private readonly Adventure? _adventure;
    /// <summary>
    /// Language profile handed to the lexer in Validate. It is never null after construction,
    /// because the constructor substitutes LanguageProfile.Default().
    /// </summary>
    private readonly LanguageProfile _profile;

    /// <summary>
    /// True only while ValidateFunctionDefinition checks a function body. The ReturnStmt case reads
    /// it to warn about return used at top level.
    /// </summary>
    private bool _inFunctionBody;

    /// <summary>
    /// Iteration variable names that CheckMember accepts as roots without any table lookup, and
    /// that SemanticCheck seeds into the top-level table as Unknown. Comparison ignores case.
    /// </summary>
    private readonly HashSet<string> _loopVars = new(StringComparer.OrdinalIgnoreCase)
    {
        "item", "npc", "location"
    };

    /// <summary>
    /// Initializes a new instance with optional project data for reference checking.
    /// </summary>
    /// <param name="adventure">Adventure used to validate item and NPC references (may be null).</param>
    /// <param name="profile">Language surface to check against. Null means the default profile.</param>
    public ScriptValidator(Adventure? adventure = null, LanguageProfile? profile = null)
    {
        _adventure = adventure;
        _profile = profile ?? LanguageProfile.Default();
    }

    /// <summary>
    /// Validates a FenteZo script across all verification layers.
    /// </summary>
    /// <param name="script">The raw script text.</param>
    /// <returns>A <see cref="ValidationResult"/> describing any issues found.</returns>
    public ValidationResult Validate(string script)
    {
        var issues = new List<ValidationIssue>();

        // Null, empty or whitespace-only text has nothing to check, so it is reported as valid
        // with an empty issue list.
        if (string.IsNullOrWhiteSpace(script))
        {
            return new ValidationResult { IsValid = true, Issues = issues };
        }

        // Layer 1 — Parse
        List<Token> tokens;
        // Lexing comes first, and a lexer exception ends validation at once because there are no
        // tokens to parse.
        try
        {
            var lexer = new ScriptLexer(script, _profile);
            tokens = lexer.Tokenise();
        }
        catch (ScriptException ex)
        {
            // Catch lexer errors (e.g. unterminated string) and report them gracefully
            issues.Add(new ValidationIssue
            {
                Severity = ValidationSeverity.Error,
                Message = ex.Message,
                Line = ScriptException.ExtractLine(ex.Message),
                Token = ""
            });
            // Returning here skips parsing and the semantic layers, so a lexer failure yields
            // exactly one issue.
            return new ValidationResult { IsValid = false, Issues = issues };
        }

        ScriptProgram program;
        // The parser can either collect recoverable errors in ParseErrors or throw. Collected
        // errors are added and the returned program is still checked semantically, while a thrown
        // exception ends validation.
        try
        {
            var parser = new ScriptParser(tokens);
            program = parser.Parse();

            // Surface every error the parser collected.
            foreach (var parseError in parser.ParseErrors)
            {
                // Parse errors arrive as plain strings, so ExtractLine pulls each line number back
                // out of the message text.
                issues.Add(new ValidationIssue
                {
                    Severity = ValidationSeverity.Error,
                    Message  = parseError,
                    Line     = ScriptException.ExtractLine(parseError),
                    Token    = ""
                });
            }
        }
        catch (ScriptException ex)
        {
            issues.Add(new ValidationIssue
            {
                Severity = ValidationSeverity.Error,
                Message = ex.Message,
                Line = ScriptException.ExtractLine(ex.Message),
                Token = ""
            });
            return new ValidationResult { IsValid = false, Issues = issues };
        }

        // Layers 2–4 — Semantic checking
        try
        {
            SemanticCheck(program, issues);
        }
        catch (Exception ex)
        {
            issues.Add(new ValidationIssue
            {
                Severity = ValidationSeverity.Error,
                Message = $"Semantic check error: {ex.Message}",
                Line = 0,
                Token = ""
            });
        }

        // Warnings alone leave IsValid true. For example, two warnings and no errors give IsValid
        // = true and WarningCount = 2.
        return new ValidationResult
        {
            IsValid = issues.All(i => i.Severity != ValidationSeverity.Error),
            Issues = issues
        };
    }

    /// <summary>
    /// Runs semantic analysis on the parsed program: variable definitions, function calls,
    /// and domain-specific checks against project data.
    /// </summary>
    private void SemanticCheck(ScriptProgram program, List<ValidationIssue> issues)
    {
        // Stored in a field so that CheckMember and ValidateFunctionCall can see every function
        // the parsed program declares, including one declared after the call that uses it.
        _scriptFunctions = program.Functions;

        // Top-level variable table. Keys ignore case, so "Score" and "score" are the same
        // variable.
        var definedVars = new Dictionary<string, TypedVariable>(StringComparer.OrdinalIgnoreCase);

        // Layer 2a — Variable Usage: pre-hoist let variables
        HoistLetVariables(program.Statements, definedVars);

        // Seed all loop variables (foreach iteration variables) so they never trip "not defined"
        foreach (var lv in _loopVars)
        {
            // A loop name is added only if no hoisted let already uses it, so a top-level let
            // named "item" keeps its own entry.
            if (!definedVars.ContainsKey(lv))
                definedVars[lv] = new TypedVariable(lv, VariableType.Unknown);
        }

        // Function definitions
        foreach (var (_, funcDef) in program.Functions)
        {
            // Each function body is checked with its own table before the top-level statements
            // run, so top-level let variables are not in a function body's table.
            ValidateFunctionDefinition(funcDef, issues);
        }

        // Check all top-level statements
        CheckBlock(program.Statements, definedVars, issues);
    }

    /// <summary>
    /// Validates a function definition block with scoped variables and parameter initialisation.
    /// </summary>
    private void ValidateFunctionDefinition(FunctionDefinition funcDef, List<ValidationIssue> issues)
    {
        // Starts empty, so a function body sees only its parameters, its own let variables, and
        // the names CheckMember accepts without a table.
        var funcVars = new Dictionary<string, TypedVariable>(StringComparer.OrdinalIgnoreCase);

        // Initialise parameters as defined variables
        foreach (var paramName in funcDef.ParameterNames)
        {
            // Parameters have no declared type, so they enter as Unknown and never trigger a type
            // error on their own.
            funcVars[paramName] = new TypedVariable(paramName, VariableType.Unknown);
        }

        // Hoist let variables within the function body
        HoistLetVariables(funcDef.Body, funcVars);

        // The flag brackets CheckBlock so that return statements in the body are not warned about.
        // It is cleared afterwards for the top-level pass.
        _inFunctionBody = true;
        CheckBlock(funcDef.Body, funcVars, issues);
        _inFunctionBody = false;
    }

    /// <summary>
    /// Pre-scans statement nodes for <see cref="LetStmt"/> variables recursively,
    /// including inside if/repeat/foreach blocks.
    /// </summary>
    private static void HoistLetVariables(IEnumerable<ScriptNode> nodes, Dictionary<string, TypedVariable> definedVars)
    {
        // Registers let names before checking starts, so a variable used earlier in the text than
        // its let is not reported as unknown.
        foreach (var node in nodes)
        {
            switch (node)
            {
                // The first let of a name wins and is stored as Unknown. CheckNode later replaces
                // the entry with the inferred type when it reaches that let.
                case LetStmt ls when !definedVars.ContainsKey(ls.VarName):
                    definedVars[ls.VarName] = new TypedVariable(ls.VarName, VariableType.Unknown);
                    break;
                // Lets inside branches are hoisted into the same table, so a name that is let only
                // inside an if is also known after the if, with type Unknown.
                case IfStmt ifs:
                    HoistLetVariables(ifs.ThenBranch, definedVars);
                    HoistLetVariables(ifs.ElseBranch, definedVars);
                    break;
                case RepeatStmt rs:
                    HoistLetVariables(rs.Body, definedVars);
                    break;
                // Only the body is scanned here. The foreach loop variable itself is added later,
                // by CheckNode, to a copy of the table.
                case ForEachStmt fes:
                    HoistLetVariables(fes.Body, definedVars);
                    break;
            }
        }
    }

    // ─── Statement / Expression Checking ───────────────────────────────────

    private void CheckBlock(List<ScriptNode> stmts, Dictionary<string, TypedVariable> definedVars,
        List<ValidationIssue> issues)
    {
        foreach (var node in stmts)
        {
            CheckNode(node, definedVars, issues);
        }
    }

    /// <summary>
    /// Handles one statement node. Kinds not listed fall through unchecked, and every case appends
    /// to issues instead of throwing, so checking continues with the next statement.
    /// </summary>
    private void CheckNode(ScriptNode node, Dictionary<string, TypedVariable> definedVars,
        List<ValidationIssue> issues)
    {
        switch (node)
        {
            case LetStmt ls:
                // The type is inferred before the let is recorded, so `let x = x + 1` reads the
                // earlier entry for x. A hoisted Unknown x makes x + 1 infer as Number.
                var letType = InferExprType(ls.Value, definedVars);
                CheckExpr(ls.Value, definedVars, issues);
                // Overwrites the hoisted Unknown entry in this table, so later statements see the
                // inferred type. If the value infers as String, a later `x -= 1` is an error.
                definedVars[ls.VarName] = new TypedVariable(ls.VarName, letType);
                break;

            case AssignStmt assign:
                // A plain assignment checks the names used by the target and the value, but it
                // compares no types and does not change the recorded type of the target.
                CheckMember(assign.Target, definedVars, issues);
                CheckExpr(assign.Value, definedVars, issues);
                break;

            case CompoundAssignStmt compound:
            {
                // Both types are read before any issue is added. An Unknown on either side never
                // produces an error in this case.
                var targetType = InferMemberType(compound.Target, definedVars);
                var valueType = InferExprType(compound.Value, definedVars);
                CheckMember(compound.Target, definedVars, issues);
                CheckExpr(compound.Value, definedVars, issues);

                // With += only a Boolean target is rejected, so a String or Number target passes.
                if (compound.Op == TokenType.PlusAssign)
                {
                    // += on Boolean is error
                    if (targetType == VariableType.Boolean)
                    {
                        issues.Add(new ValidationIssue
                        {
                            Severity = ValidationSeverity.Error,
                            Message = "Cannot use += on a Boolean variable.",
                            Line = 0,
                            Token = compound.Target.Chain.FirstOrDefault() ?? ""
                        });
                    }
                }
                else
                {
                    // Arithmetic assignment
                    if (targetType == VariableType.String)
                    {
                        // Any compound operator other than += reaches this branch. For example, `s
                        // -= 1` with s recorded as String yields this error.
                        issues.Add(new ValidationIssue
                        {
                            Severity = ValidationSeverity.Error,
                            Message = "Cannot use arithmetic assignment on a String variable.",
                            Line = 0,
                            Token = compound.Target.Chain.FirstOrDefault() ?? ""
                        });
                    }
                    if (targetType == VariableType.Boolean)
                    {
                        issues.Add(new ValidationIssue
                        {
                            Severity = ValidationSeverity.Error,
                            Message = "Cannot use arithmetic assignment on a Boolean variable.",
                            Line = 0,
                            Token = compound.Target.Chain.FirstOrDefault() ?? ""
                        });
                    }
                    // The value check is separate from the target checks, so `s -= "x"` with s a
                    // String reports two errors.
                    if (valueType == VariableType.String)
                    {
                        issues.Add(new ValidationIssue
                        {
                            Severity = ValidationSeverity.Error,
                            Message = "Cannot use a String value in arithmetic assignment.",
                            Line = 0,
                            Token = ""
                        });
                    }
                }
                break;
            }

            case IfStmt ifStmt:
                CheckExpr(ifStmt.Condition, definedVars, issues);
                // Each branch gets its own copy of the table, so a let inside one branch does not
                // change the types seen by the other branch or by later statements.
                CheckBlock(ifStmt.ThenBranch, new Dictionary<string, TypedVariable>(definedVars, StringComparer.OrdinalIgnoreCase), issues);
                CheckBlock(ifStmt.ElseBranch, new Dictionary<string, TypedVariable>(definedVars, StringComparer.OrdinalIgnoreCase), issues);
                break;

            case RepeatStmt repeatStmt:
                CheckExpr(repeatStmt.Count, definedVars, issues);
                // The count is checked in the enclosing scope, and the body in a copy.
                CheckBlock(repeatStmt.Body, new Dictionary<string, TypedVariable>(definedVars, StringComparer.OrdinalIgnoreCase), issues);
                break;

            case ForEachStmt forEach:
                var exprVars = new Dictionary<string, TypedVariable>(definedVars, StringComparer.OrdinalIgnoreCase);
                // The loop variable goes only into the copy, as Unknown, so it shadows an outer
                // variable of the same name just within the body.
                exprVars[forEach.LoopVar] = new TypedVariable(forEach.LoopVar, VariableType.Unknown);
                CheckBlock(forEach.Body, exprVars, issues);
                break;

            // The stray-identifier error fires even when the name is a defined variable. The test
            // looks only at chain length, the call flag and the system function list, and any
            // other call goes on to CheckMember.
            case CallStmt callStmt:
                // A bare identifier with nothing after it ("guest";) parses to a member call
                // and does nothing at all. Almost always that's a stray note; the fix is a "#"
                // or OutputText("...").
                if (callStmt.Call.Chain.Count == 1 && !callStmt.Call.IsCall
                    && !string.IsNullOrEmpty(callStmt.Call.Chain[0])
                    && !SystemFunctions.Contains(callStmt.Call.Chain[0]))
                    issues.Add(new ValidationIssue
                    {
                        Severity = ValidationSeverity.Error,
                        Message = $"'{callStmt.Call.Chain[0]}' on its own line does nothing and will fail at runtime. " +
                                  $"If this is a note, start the line with # (or use OutputText(\"...\") to show text to the player).",
                        Line = 0,
                        Token = callStmt.Call.Chain[0]
                    });
                else
                    CheckMember(callStmt.Call, definedVars, issues);
                break;

            // Exit and named call statements carry nothing this validator inspects.
            case ExitStmt:
            case NamedCallStmt:
            {
                // Nothing to check here.
                break;
            }

            case ReturnStmt returnStmt:
                // Reads the flag set by ValidateFunctionDefinition. This is only a Warning, so
                // IsValid stays true, and the returned value is checked either way.
                if (!_inFunctionBody)
                    issues.Add(new ValidationIssue
                    {
                        Severity = ValidationSeverity.Warning,
                        Message = "'return' used outside a function — did you mean 'exit'?",
                        Line = 0,
                        Token = "return"
                    });
                if (returnStmt.Value != null)
                    CheckExpr(returnStmt.Value, definedVars, issues);
                break;

            // A function call standing as a statement is validated the same way as one inside an
            // expression.
            case FunctionCallExpr funcCall:
                ValidateFunctionCall(funcCall, definedVars, issues);
                break;

            // Other statement types — nothing to check
        }
    }

    /// <summary>
    /// Validates a <see cref="FunctionCallExpr"/>: function existence, argument count, and arguments.
    /// </summary>
    private void ValidateFunctionCall(FunctionCallExpr fce, Dictionary<string, TypedVariable> definedVars,
        List<ValidationIssue> issues)
    {
        // Check that the function exists
        if (!_scriptFunctions.TryGetValue(fce.FunctionName, out var funcDef))
        {
            // Check global adventure functions
            if (_adventure?.GlobalFunctions != null && _adventure.GlobalFunctions.ContainsKey(fce.FunctionName))
            {
                // Script functions are looked up first, so one defined in the script shadows a
                // global of the same name. A global entry is source text that is lexed and parsed
                // again on every call to it.
                var globalCode = _adventure.GlobalFunctions[fce.FunctionName];
                // A blank global entry skips the count comparison but still has its arguments
                // checked below.
                if (!string.IsNullOrWhiteSpace(globalCode))
                {
                    try
                    {
                        var gLexer = new ScriptLexer(globalCode);
                        var gTokens = gLexer.Tokenise();
                        var gParser = new ScriptParser(gTokens);
                        var gProg = gParser.Parse();
                        if (gProg.Functions.TryGetValue(fce.FunctionName, out var gFunc))
                        {
                            // The count is compared only when the global text defines a function
                            // with the called name. For example, a global f(a, b) called with one
                            // argument yields "expects 2 argument(s), got 1."
                            if (fce.Arguments.Count != gFunc.ParameterNames.Count)
                                issues.Add(new ValidationIssue
                                {
                                    Severity = ValidationSeverity.Error,
                                    Message = $"Function '{fce.FunctionName}' expects {gFunc.ParameterNames.Count} argument(s), " +
                                              $"got {fce.Arguments.Count}.",
                                    Line = 0,
                                    Token = fce.FunctionName
                                });
                        }
                    }
                    catch
                    {
                        // Parse error in global function — silently ignore
                    }
                }
                // Check arguments
                foreach (var a in fce.Arguments)
                {
                    // Arguments are checked against the caller's table, so any variable passed in
                    // must be known where the call appears.
                    CheckExpr(a, definedVars, issues);
                }
                return;
            }
            // Reached only when neither this script nor the adventure's globals have the name.
            // This is a Warning, so it does not make the script invalid.
            issues.Add(new ValidationIssue
            {
                Severity = ValidationSeverity.Warning,
                Message = $"Function '{fce.FunctionName}' not found in this script.",
                Line = 0,
                Token = fce.FunctionName
            });
            return;
        }

        // Check argument count
        if (fce.Arguments.Count != funcDef.ParameterNames.Count)
        {
            // A count mismatch is an Error, but the arguments are still checked afterwards, so one
            // call can add several issues.
            issues.Add(new ValidationIssue
            {
                Severity = ValidationSeverity.Error,
                Message = $"Function '{fce.FunctionName}' expects {funcDef.ParameterNames.Count} argument(s), " +
                          $"got {fce.Arguments.Count}.",
                Line = 0,
                Token = fce.FunctionName
            });
        }

        // Check arguments
        foreach (var a in fce.Arguments)
        {
            CheckExpr(a, definedVars, issues);
        }
    }

    /// <summary>
    /// Walks an expression tree, detecting type mismatches and checking member and function calls.
    /// </summary>
    private void CheckExpr(ScriptNode node, Dictionary<string, TypedVariable> definedVars,
        List<ValidationIssue> issues)
    {
        switch (node)
        {
            case LiteralExpr:
                // Nothing to check
                break;

            case BinaryExpr binExpr:
            {
                // Recurse into both operands first
                CheckExpr(binExpr.Left, definedVars, issues);
                CheckExpr(binExpr.Right, definedVars, issues);

                // Types are inferred after the recursion, using the same table. InferExprType
                // returns Unknown for function calls, so a call result never triggers a type issue
                // here.
                var leftType = InferExprType(binExpr.Left, definedVars);
                var rightType = InferExprType(binExpr.Right, definedVars);

                switch (binExpr.Op)
                {
                    // Warns only when both sides are known, differ, and one of them is String.
                    // "Score: " + 5 (String and Number) warns, while "a" + x with x Unknown does
                    // not.
                    case TokenType.Plus:
                        // Mixed types with + → warning (auto-conversion)
                        if (leftType != rightType
                            && leftType != VariableType.Unknown
                            && rightType != VariableType.Unknown
                            && (leftType == VariableType.String || rightType == VariableType.String))
                        {
                            issues.Add(new ValidationIssue
                            {
                                Severity = ValidationSeverity.Warning,
                                Message = "Mixed types with +: number will be auto-converted to string.",
                                Line = 0,
                                Token = ""
                            });
                        }
                        break;

                    case TokenType.Minus:
                    case TokenType.Star:
                    case TokenType.Slash:
                    case TokenType.Percent:
                        // Each String operand is reported separately, so "a" - "b" adds two
                        // errors. Number and Unknown operands pass.
                        if (leftType == VariableType.String)
                            issues.Add(new ValidationIssue
                            {
                                Severity = ValidationSeverity.Error,
                                Message = "Cannot use arithmetic on a String value.",
                                Line = 0,
                                Token = ""
                            });
                        if (rightType == VariableType.String)
                            issues.Add(new ValidationIssue
                            {
                                Severity = ValidationSeverity.Error,
                                Message = "Cannot use arithmetic on a String value.",
                                Line = 0,
                                Token = ""
                            });
                        break;
                }
                break;
            }

            // Only the operand's names and calls are checked. No type rule applies to unary
            // operators.
            case UnaryExpr unaryExpr:
                CheckExpr(unaryExpr.Operand, definedVars, issues);
                break;

            case MemberCallExpr member:
                CheckMember(member, definedVars, issues);
                break;

            case FunctionCallExpr funcCall:
                ValidateFunctionCall(funcCall, definedVars, issues);
                break;

            // LoopVarExpr and others — nothing to validate
        }
    }

    /// <summary>
    /// Validates a <see cref="MemberCallExpr"/> chain: known system objects, defined variables,
    /// system functions, and reference checking against project data.
    /// </summary>
    private void CheckMember(MemberCallExpr mem, Dictionary<string, TypedVariable> definedVars,
        List<ValidationIssue> issues)
    {
        // An empty chain has no root to look up.
        if (mem.Chain.Count == 0)
            return;

        var root = mem.Chain[0];

        // Check known system objects
        if (SystemObjects.Contains(root))
        {
            // Matching ignores case, so "player" lands here too, and a lone object name with no
            // member passes. With loop variable npc defined, `npc.Name` skips the member check,
            // but `NPC.Name` is still checked because its first letter is upper case.
            if (mem.Chain.Count >= 2)
            {
                // definedVars may contain a lowercase loop variable named e.g. "npc" — don't confuse it with the system object NPC
                if (!definedVars.ContainsKey(root) || !char.IsLower(root[0]))
                {
                    // The member check is skipped when a script function shares the object's name.
                    // Otherwise ScriptMemberCatalog decides, and an unknown member is only a
                    // Warning.
                    if (!_scriptFunctions.ContainsKey(root)
                        && ScriptMemberCatalog.IsUnknownMember(root, mem.Chain[1]))
                    {
                        issues.Add(new ValidationIssue
                        {
                            Severity = ValidationSeverity.Warning,
                            Message = $"{root} has no member '{mem.Chain[1]}'.",
                            Line = 0,
                            Token = mem.Chain[1]
                        });
                    }
                }
            }
            // Every chain rooted at a system object returns here, so it never reaches the variable
            // or project lookups below.
            return;
        }

        // Bare system functions (OutputText(...)) parse as single-link MemberCallExpr.
        // Don't false-warn on them.
        if (mem.Chain.Count == 1 && SystemFunctions.Contains(root))
            return;

        // Check loop variables (foreach iteration variables)
        if (_loopVars.Contains(root))
            return;

        // Check defined variables
        if (definedVars.ContainsKey(root))
            return;

        // Check project references (items/NPCs)
        if (_adventure != null && _adventure.GetItemByName(root) != null)
            return;

        // Items are tried before NPCs, both by name, and only when an adventure was supplied.
        if (_adventure != null && _adventure.GetNPCByName(root) != null)
            return;

        // Bare argument symbols produced by the parser are literal language constructs — never semantic errors.
        if (mem.IsBareArgSymbol)
            return;

        // Check deprecated function names
        if (mem.Chain.Count == 1)
        {
            // Only single-link roots are compared with these two names, ignoring case.
            if (root.Equals("LocationDescribeNPCs", StringComparison.OrdinalIgnoreCase) ||
                root.Equals("LocationDescribeItems", StringComparison.OrdinalIgnoreCase))
            {
                // Cuts off the first eight characters (the length of "Location"), so
                // "LocationDescribeNPCs" becomes "Location.DescribeNPCs". The rest keeps the
                // casing the script used.
                var correct = "Location." + root.Substring("Location".Length);
                issues.Add(new ValidationIssue
                {
                    Severity = ValidationSeverity.Error,
                    Message = $"{root}(...) is no longer valid — use {correct}(...) instead.",
                    Line = 0,
                    Token = root
                });
                return;
            }
        }

        // Fallback for any root that no earlier check accepted. It is a Warning, so the script can
        // still be valid.
        issues.Add(new ValidationIssue
        {
            Severity = ValidationSeverity.Warning,
            Message = $"'{root}' is not a known variable or system object.",
            Line = 0,
            Token = root
        });
    }

    // ─── Type Inference ────────────────────────────────────────────────────

    /// <summary>
    /// Infers the runtime type of an expression node.
    /// </summary>
    private VariableType InferExprType(ScriptNode node, Dictionary<string, TypedVariable> vars)
    {
        // Any node kind not listed, such as a function call, infers as Unknown, which the checks
        // above treat as compatible with everything.
        return node switch
        {
            LiteralExpr lit => TypedVariable.InferFromLiteral(lit.Value),
            BinaryExpr bin => InferBinaryType(bin, vars),
            UnaryExpr un => InferExprType(un.Operand, vars),
            MemberCallExpr call => InferMemberType(call, vars),
            _ => VariableType.Unknown
        };
    }

    private VariableType InferBinaryType(BinaryExpr bin, Dictionary<string, TypedVariable> vars)
    {
        var leftType = InferExprType(bin.Left, vars);
        var rightType = InferExprType(bin.Right, vars);

        // + gives String if either side is String and Number otherwise, so two Unknowns give
        // Number. And gives String when either side is String and Boolean otherwise. Or and
        // comparisons give Boolean, and any other operator gives Unknown.
        return bin.Op switch
        {
            TokenType.Plus => (leftType == VariableType.String || rightType == VariableType.String) ? VariableType.String : VariableType.Number,
            TokenType.Minus or TokenType.Star or TokenType.Slash or TokenType.Percent => VariableType.Number,
            TokenType.Equals or TokenType.NotEquals or TokenType.Less or TokenType.LessEqual or TokenType.Greater or TokenType.GreaterEqual => VariableType.Boolean,
            TokenType.And => (leftType == VariableType.String || rightType == VariableType.String) ? VariableType.String : VariableType.Boolean,
            TokenType.Or => VariableType.Boolean,
            _ => VariableType.Unknown
        };
    }

    /// <summary>
    /// A variable entry wins over system names. With no variable match, a single link asks
    /// SystemPropertyTypes.Get, and a longer chain uses only its first two links; `Player.X.Y` is
    /// typed as Player.X.
    /// </summary>
    private VariableType InferMemberType(MemberCallExpr mem, Dictionary<string, TypedVariable> vars)
    {
        if (mem.Chain.Count == 0)
            return VariableType.Unknown;

        var root = mem.Chain[0];

        // Check if it's a known variable
        if (vars.TryGetValue(root, out var varInfo))
            return varInfo.Type;

        // Look up member return type via catalog
        if (mem.Chain.Count == 1)
        {
            return SystemPropertyTypes.Get(root);
        }

        if (mem.Chain.Count >= 2)
        {
            return SystemPropertyTypes.GetMember(mem.Chain[0], mem.Chain[1]);
        }

        return VariableType.Unknown;
    }

    /// <summary>
    /// Functions declared in the script being validated. Captured per Validate() call.
    /// </summary>
    private Dictionary<string, FunctionDefinition> _scriptFunctions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Known FenteZo system-level object names.
    /// </summary>
    private static readonly HashSet<string> SystemObjects = new(StringComparer.OrdinalIgnoreCase)
    {
        "Player", "Location", "Item", "NPC", "Global", "Game", "Audio", "Music", "Sound", "Image",
        "Match", "Output", "Daemon", "Layout", "Text", "Input", "Voice", "Timer", "Hint", "Topic", "Journal"
    };

    /// <summary>
    /// Known FenteZo system-level single-link function names (not prefixed by an object name).
    /// </summary>
    private static readonly HashSet<string> SystemFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "OutputText", "InputText", "Respond", "GameOver", "RunScript", "DefaultPickUp", "DefaultDrop",
        "DefaultWear", "DefaultRemove", "DefaultGive", "DefaultPutIn", "random", "chance", "Randomise",
        "Randomize", "DiceRoll", "ShowImage", "HideImage", "min", "max", "abs", "round", "floor",
        "ceil", "upper", "lower", "proper", "length", "contains", "startswith", "endswith", "trim",
        "replace", "substring", "str", "num", "int", "clamp", "sqrt", "Syndetic"
    };
}
