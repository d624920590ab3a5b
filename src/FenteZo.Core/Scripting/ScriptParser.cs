using System;
using System.Collections.Generic;

namespace FenteZo.Core.Scripting
{
    /// <summary>
    /// Recursive-descent parser producing a <see cref="ScriptProgram"/> AST from tokens.
    ///
    /// Grammar:
    ///   Program      := ('function' "Name" ParamList NEWLINE Statement* 'endfunction')*
    ///                  (Statement)*
    ///   Statement    := IfStmt | LetStmt | CallStmt | ExitStmt | ReturnStmt | RepeatStmt | ForEachStmt | BreakLoopStmt
    ///   IfStmt       := 'If' Expr 'then'? NEWLINE Statement* ('Else' Statement)? 'endif'
    ///   LetStmt      := ('let' | 'set') Identifier ('=' | 'to') Expr
    ///   RepeatStmt   := 'repeat' Expr 'times'? NEWLINE Statement* ('endrepeat' | 'next')
    ///   ForEachStmt  := 'foreach' Identifier 'in' (Identifier | Location.Prop) (sort by Expr ['descending'|'ascending']) NEWLINE Statement* ('endforeach' | 'next')
    ///   BreakLoopStmt := 'break'
    ///   ReturnStmt   := 'return' Expression?
    ///   CallStmt     := MemberExpr ('=' Expression)?   // bare member expr = call, with = = set
    ///   Expression   := orExpr
    ///   orExpr       := andExpr ('or' andExpr)*
    ///   andExpr      := notExpr ('and' notExpr)*
    ///   notExpr      := 'not' notExpr | comparison
    ///   comparison   := additive (('='|'!='|'<'|'<='|'>'|'>=') additive)?
    ///   additive     := multiplicative (('+' | '-')  multiplicative)*
    ///   multiplicative := unary (('*' | '/' | '%') unary)*
    ///   unary        := ('-' unary) | primary
    ///   primary      := Number | String | Boolean | '(' orExpr ')' | MemberExpr
    ///   MemberExpr   := Identifier ('.' Identifier ('(' ArgList ')')?)* | Identifier '(' ArgList ')'
    ///   ArgList      := Expr (',' Expr)*
    /// </summary>
    public class ScriptParser
    {
        private readonly List<Token> _tokens;
        private int _pos;

        /// <summary>
        /// Depth of single-line <c>if … then X</c> statements currently being parsed.
        /// Their <c>endif</c> lives on the same source line as a later statement, so
        /// newline handling must not swallow/require it (see ExpectNewLineOrEOF).
        /// </summary>
        private int _oneLineDepth;
        // Multi-line ifs still open around the statement being parsed.
        private int _ifBlockDepth;

        /// <summary>Non-fatal syntax errors collected while parsing (empty when parsing succeeded).</summary>
        public IReadOnlyList<string> ParseErrors => _parseErrors;
        private readonly List<string> _parseErrors = new();

        public ScriptParser(List<Token> tokens)
        {
            _tokens = tokens;
        }

        /// <summary>Parse the token stream into a ScriptProgram.</summary>
        public ScriptProgram Parse()
        {
            var program = new ScriptProgram();

            while (!IsAtEnd())
            {
                SkipNewLines();
                if (IsAtEnd())
                    break;

                // Function definition: 'function' followed by '(' (function("Name", params...)) or '.'
                if (Check(TokenType.Function) && IsFunctionDefinition())
                {
                    // A ScriptException from anywhere in the definition is recorded and the cursor
                    // resynchronised, so the next definition or statement still parses.
                    try
                    {
                        var func = ParseFunctionDefinition();
                        // Null means the form after 'function' was not recognised and has already
                        // been reported. A later definition with the same name replaces the
                        // earlier one.
                        if (func != null)
                            program.Functions[func.Name] = func;
                    }
                    catch (ScriptException ex)
                    {
                        _parseErrors.Add(ex.Message);
                        Synchronize();
                    }
                    continue;
                }

                // Stray block-close keyword at top level — skip it, don't run it.
                if (IsBlockClose())
                {
                    // Skipped without an error; inside blocks the same tokens act as terminators.
                    Advance();
                    continue;
                }

                try
                {
                    var stmt = ParseStatement();
                    if (stmt != null)
                        program.Statements.Add(stmt);
                }
                catch (ScriptException ex)
                {
                    _parseErrors.Add(ex.Message);
                    Synchronize();
                }
            }

            return program;
        }

        /// <summary>
        /// Skip ahead to the next statement boundary (newline or block terminator) after a
        /// parse error so one bad line does not cascade into many errors.
        /// </summary>
        private void Synchronize()
        {
            // Stops on a block close without consuming it, so the enclosing if, loop or function
            // still sees its terminator. Only one newline is consumed.
            while (!IsAtEnd() && !Check(TokenType.NewLine) && !IsBlockClose())
                Advance();
            if (Check(TokenType.NewLine))
                Advance();
        }

        /// <summary>
        /// Check whether we're at a function definition: "function" + "(" followed by a string.
        /// Distinguishes from function calls which start with "function" too but do NOT have
        /// a "(" string "Name" ... pattern at statement level.
        /// </summary>
        private bool IsFunctionDefinition()
        {
            // Looks ahead from _pos without moving it. Example: `function.Greet(a, b)` at the end
            // of a line is a definition, while `function.Greet(a + 1)` fails on '+' and is parsed
            // as a call statement instead.
            int i = _pos;

            if (i >= _tokens.Count || _tokens[i].Type != TokenType.Function)
                return false;

            i++; // skip 'function'

            if (i >= _tokens.Count)
                return false;

            // function.Name(
            if (_tokens[i].Type == TokenType.Dot)
            {
                i++;
                if (i >= _tokens.Count || _tokens[i].Type != TokenType.Identifier)
                {
                    return false;
                }
                i++;
            }
            // function("Name", …) — legacy form: '(' + string literal name
            else if (_tokens[i].Type == TokenType.LParen)
            {
                i++;
                if (i >= _tokens.Count || _tokens[i].Type != TokenType.String)
                {
                    return false;
                }
                i++;
                // In the legacy form the comma after the name is optional, matching
                // ParseFunctionDefinition.
                if (i < _tokens.Count && _tokens[i].Type == TokenType.Comma)
                {
                    i++;
                }
            }
            else
            {
                return false;
            }

            // Expect '(' start of params
            if (i >= _tokens.Count || _tokens[i].Type != TokenType.LParen)
            {
                return false;
            }
            i++;

            // Skip parameter identifiers and commas
            while (i < _tokens.Count && _tokens[i].Type != TokenType.RParen)
            {
                // must be identifier or comma
                var tt = _tokens[i].Type;
                if (tt != TokenType.Identifier && tt != TokenType.Comma)
                {
                    return false; // not a function definition
                }
                i++;
            }

            if (i >= _tokens.Count || _tokens[i].Type != TokenType.RParen)
            {
                return false;
            }

            i++; // skip ')'

            // After ')' we need a newline or EOF to confirm it's a definition
            if (i < _tokens.Count)
            {
                var tt = _tokens[i].Type;
                return tt == TokenType.NewLine || tt == TokenType.EOF;
            }

            return true;
        }

        /// <summary>
        /// Parse: function.Name(param1, param2, ...) NEWLINE body endfunction
        /// or:     function("Name", param1, param2, ...) NEWLINE body endfunction (legacy)
        /// </summary>
        private FunctionDefinition? ParseFunctionDefinition()
        {
            Advance(); // skip 'function'

            string name;
            List<string> parameters;
            List<ScriptNode> body;

            if (Check(TokenType.Dot))
            {
                // function.Name(p1, p2)
                Advance(); // skip '.'
                name = Consume(TokenType.Identifier, "Expected function name after 'function.'").Lexeme;

                Consume(TokenType.LParen, "Expected '(' after function name");

                parameters = new List<string>();
                // IsFunctionDefinition has already checked that only identifiers and commas come
                // before ')', so each pass consumes at least one token. Commas are optional, so
                // `(a b)` gives two parameters.
                while (!Check(TokenType.RParen) && !IsAtEnd())
                {
                    parameters.Add(Consume(TokenType.Identifier, "Expected parameter name").Lexeme);
                    ConsumeOptional(TokenType.Comma);
                }
                Consume(TokenType.RParen, "Expected ')' after function parameters");
            }
            else if (Check(TokenType.LParen))
            {
                // Legacy form: function("Name", p1, p2)
                Advance(); // skip '('
                // A string token with no literal gives an empty name.
                name = (string)(Consume(TokenType.String, "Expected string function name").Literal ?? "");
                ConsumeOptional(TokenType.Comma);
                parameters = new List<string>();
                while (!Check(TokenType.RParen) && !IsAtEnd())
                {
                    parameters.Add(Consume(TokenType.Identifier, "Expected parameter name").Lexeme);
                    ConsumeOptional(TokenType.Comma);
                }
                Consume(TokenType.RParen, "Expected ')' after function parameters");
                ExpectNewLineOrEOF();
                body = ParseFunctionBody();
                return new FunctionDefinition(name, parameters, body);
            }
            else
            {
                _parseErrors.Add($"Expected '.' or '(' after 'function' at line {Current().Line}");
                return null;
            }

            ExpectNewLineOrEOF();

            body = ParseFunctionBody();
            return new FunctionDefinition(name, parameters, body);
        }

        private List<ScriptNode> ParseFunctionBody()
        {
            var body = new List<ScriptNode>();
            SkipNewLines();

            while (!IsAtEnd() && !Check(TokenType.EndFunction))
            {
                SkipNewLines();
                if (IsAtEnd() || Check(TokenType.EndFunction))
                    break;

                var stmt = ParseStatement();
                if (stmt != null)
                    body.Add(stmt);
            }

            Consume(TokenType.EndFunction, "Expected 'endfunction'");
            ExpectNewLineOrEOF();
            return body;
        }

        private ScriptNode? ParseStatement()
        {
            int before = _pos;
            var stmt = ParseStatementCore();
            // Callers must stop on their own terminators before calling here. A block close that
            // reaches this point yields null without moving, and this guard then reports it and
            // skips it. A null after progress, such as a blank line or a let that failed and
            // resynchronised, adds no error.
            if (_pos == before && !IsAtEnd())
            {
                // Nothing recognised and the cursor did not advance — a stray token.
                // Don't let the parse loop re-try the same token forever: record the error and skip it.
                _parseErrors.Add($"Unexpected '{Current().Lexeme}' at line {Current().Line}");
                Advance();
                stmt = null;
            }
            return stmt;
        }

        private ScriptNode? ParseStatementCore()
        {
            // Stop at block/program terminators so callers don't have to manage them
            if (IsBlockClose() || IsAtEnd())
                return null;

            SkipNewLines();

            if (IsBlockClose() || IsAtEnd())
                return null;

            if (Check(TokenType.If))
                return ParseIfStatement();

            if (Check(TokenType.NewLine))
            {
                Advance();
                return null;
            }

            if (Check(TokenType.Let) || Check(TokenType.Set))
                return ParseLetStatement();

            if (Check(TokenType.Repeat))
                return ParseRepeatStatement();

            if (Check(TokenType.ForEach))
                return ParseForEachStatement();

            if (Check(TokenType.Call))
                return ParseCallStatement();

            if (Check(TokenType.Exit))
            {
                Advance();
                ExpectNewLineOrEOF();
                return new ExitStmt();
            }

            if (Check(TokenType.BreakLoop))
            {
                Advance();
                ExpectNewLineOrEOF();
                return new BreakLoopStmt();
            }

            if (Check(TokenType.Return))
            {
                Advance();
                ScriptNode? retValue = null;
                // The value is optional: a `return` followed by end of line or a block close
                // returns nothing.
                if (!IsAtEndOfLine() && !IsBlockClose() && !IsAtEnd())
                    retValue = ParseExpression();
                ExpectNewLineOrEOF();
                return new ReturnStmt(retValue);
            }

            // Function call as a standalone statement: function("Name", ...)
            if (Check(TokenType.Function))
            {
                // Definitions are recognised only by Parse() at top level; anywhere else this form
                // is parsed as a call.
                var funcCall = ParseFunctionCallExpr();
                ExpectNewLineOrEOF();
                return funcCall;
            }

            // Bare expression/call: Identifier(args) or Identifier.member(args)
            var expr = ParseMemberExpr();

            // Check for compound assignment: += -= *= /= add subtract multiply divide
            if (CheckAny(TokenType.PlusAssign, TokenType.MinusAssign,
                         TokenType.StarAssign, TokenType.SlashAssign,
                         TokenType.Add, TokenType.Subtract,
                         TokenType.Multiply, TokenType.Divide))
            {
                var opToken = Advance();
                // Word forms map to the symbolic ones, so `Gold add 5` is stored like `Gold += 5`.
                // The default arm is not reached from here, because CheckAny admits only the eight
                // mapped tokens.
                var op = MapCompoundOp(opToken.Type);
                var rhs = ParseExpression();
                ExpectNewLineOrEOF();
                return new CompoundAssignStmt(expr, op, rhs);
            }

            // '=' at statement level is an assignment
            if (Check(TokenType.Equals))
            {
                Advance(); // skip '=' once
                // ParseMemberExpr stops before '=', so `Hp = 5` arrives here as an assignment.
                // Inside the right side the same token compares, so `Flag = Hp = 5` stores the
                // result of the comparison.
                var value = ParseExpression();
                ExpectNewLineOrEOF();
                return new AssignStmt(expr, value);
            }

            // Bare expression used as statement = call
            ExpectNewLineOrEOF();
            return new CallStmt(expr);
        }

        /// <summary>
        /// True when the current 'if' statement closes on its own (single-line form:
        /// `if expr then Stmt else Stmt endif` on one source line). Such an 'endif'
        /// follows the condition on the SAME line, so the newline that multi-line
        /// 'if … then' forms require must not be demanded.
        /// </summary>
        private bool EndIfOnThisLine()
        {
            for (int i = _pos; i < _tokens.Count; i++)
            {
                var t = _tokens[i].Type;
                if (t == TokenType.NewLine || t == TokenType.EOF) return false;
                if (t == TokenType.EndIf) return true;
            }
            return false;
        }

        private IfStmt ParseIfStatement()
        {
            Consume(TokenType.If, "Expected 'if'");
            var condition = ParseExpression();

            // 'then' is optional
            ConsumeOptional(TokenType.Then);

            // Single-line form: `if expr then Stmt else Stmt endif`
            if (!IsAtEndOfLine() && !IsBlockClose())
            {
                // Scans only up to the first newline, so any endif on this line counts, including
                // one that belongs to an if nested inside this one.
                if (EndIfOnThisLine())
                {
                    // `if c then A endif B` — 'B' shares the source line, so the
                    // endif-required-newline check must not fire.
                    _oneLineDepth++;
                    // Single-line if: collect branch statements until else/endif on same line
                    var thenBody = new List<ScriptNode>();
                    var elseBody = new List<ScriptNode>();

                    while (!IsAtEnd() && !IsAtEndOfLine() && !Check(TokenType.Else)
                           && !Check(TokenType.ElseIf) && !Check(TokenType.EndIf))
                    {
                        var stmt = ParseStatement();
                        if (stmt != null)
                            thenBody.Add(stmt);
                    }

                    if (Check(TokenType.Else))
                    {
                        Advance();
                        while (!IsAtEnd() && !IsAtEndOfLine() && !Check(TokenType.EndIf))
                        {
                            var stmt = ParseStatement();
                            if (stmt != null)
                                elseBody.Add(stmt);
                        }
                    }

                    // Decremented before the trailing end-of-line check. The outermost single-line
                    // if must still end its line after its endif, while a nested one may be
                    // followed by more of its parent's line.
                    _oneLineDepth--;
                    if (Check(TokenType.EndIf))
                        Advance();
                    ExpectNewLineOrEOF();

                    return new IfStmt(condition, thenBody, elseBody);
                }
                else
                {
                    // Not closed on this line: `if c then stmt [else stmt]` takes one
                    // statement per branch and an optional trailing endif. Inside an open
                    // multi-line if, an else or endif on a later line closes that block instead.
                    var body = ParseStatement();
                    var thenList = body != null ? new List<ScriptNode> { body } : new List<ScriptNode>();
                    var elseList = new List<ScriptNode>();
                    if ((_ifBlockDepth == 0 || _tokens[_pos - 1].Type != TokenType.NewLine) && Check(TokenType.Else))
                    {
                        Advance();
                        var elseStmt = ParseStatement();
                        if (elseStmt != null)
                            elseList.Add(elseStmt);
                    }
                    if ((_ifBlockDepth == 0 || _tokens[_pos - 1].Type != TokenType.NewLine) && Check(TokenType.EndIf))
                        Advance();
                    return new IfStmt(condition, thenList, elseList);
                }
            }

            // Multi-line block: skip newline
            SkipNewLines();
            _ifBlockDepth++;

            // Parse true statements
            var thenStmts = new List<ScriptNode>();
            while (!IsAtEnd() && !Check(TokenType.Else) && !Check(TokenType.ElseIf) && !Check(TokenType.EndIf))
            {
                SkipNewLines();
                if (IsAtEnd() || Check(TokenType.Else) || Check(TokenType.ElseIf) || Check(TokenType.EndIf))
                    break;

                var stmt = ParseStatement();
                if (stmt != null)
                    thenStmts.Add(stmt);
            }

            // Parse optional else/elseif chain
            var elseStmtsList = new List<ScriptNode>();

            if (Check(TokenType.ElseIf))
            {
                // Each elseif becomes an IfStmt nested in the else list. Example: `if a … elseif b
                // … else … endif` gives IfStmt(a, then, [IfStmt(b, body, [else statements])]).
                elseStmtsList = ParseElseChain();
                // Don't consume endif: the recursive chain already consumed it in its
                // innermost branch.
                _ifBlockDepth--;
                return new IfStmt(condition, thenStmts, elseStmtsList);
            }

            if (Check(TokenType.Else))
            {
                Advance();

                // Check for single-line else (next statement on same line)
                bool singleLineElse = !IsAtEndOfLine() && !IsBlockClose();
                SkipNewLines();

                if (singleLineElse)
                {
                    var stmt = ParseStatement();
                    if (stmt != null)
                        elseStmtsList.Add(stmt);
                    // Consume the endif immediately for single-line form
                    if (Check(TokenType.EndIf))
                        Advance();
                    _ifBlockDepth--;
                    return new IfStmt(condition, thenStmts, elseStmtsList);
                }

                SkipNewLines();
                while (!IsAtEnd() && !Check(TokenType.EndIf))
                {
                    SkipNewLines();
                    if (IsAtEnd() || Check(TokenType.EndIf))
                        break;

                    var stmt = ParseStatement();
                    if (stmt != null)
                        elseStmtsList.Add(stmt);
                }
            }

            Consume(TokenType.EndIf, "Expected 'endif'");
            ExpectNewLineOrEOF();
            _ifBlockDepth--;

            return new IfStmt(condition, thenStmts, elseStmtsList);
        }

        private List<ScriptNode> ParseElseChain()
        {
            var chain = new List<ScriptNode>();

            if (Check(TokenType.ElseIf))
            {
                Advance();
                var elseCond = ParseExpression();
                ConsumeOptional(TokenType.Then);

                bool singleLineThen = !IsAtEndOfLine() && !IsBlockClose();
                var elseBody = new List<ScriptNode>();
                var elseElseBody = new List<ScriptNode>();

                if (singleLineThen)
                {
                    var stmt = ParseStatement();
                    if (stmt != null)
                        elseBody.Add(stmt);
                    if (Check(TokenType.Else) || Check(TokenType.ElseIf))
                        elseElseBody = ParseElseChain(); // the recursive chain consumes the endif
                    else if (Check(TokenType.EndIf))
                        Advance();
                }
                else
                {
                    SkipNewLines();
                    while (!IsAtEnd() && !Check(TokenType.Else) && !Check(TokenType.ElseIf) && !Check(TokenType.EndIf))
                    {
                        SkipNewLines();
                        if (IsAtEnd() || Check(TokenType.Else) || Check(TokenType.ElseIf) || Check(TokenType.EndIf))
                            break;

                        var stmt = ParseStatement();
                        if (stmt != null)
                            elseBody.Add(stmt);
                    }

                    if (Check(TokenType.Else) || Check(TokenType.ElseIf))
                    {
                        // The recursive call handles both an else and a further elseif, and
                        // consumes the final endif.
                        elseElseBody = ParseElseChain();
                        // No endif here — the recursive chain consumed it in its innermost branch
                    }
                    else
                    {
                        Consume(TokenType.EndIf, "Expected 'endif' or 'elseif'");
                        ExpectNewLineOrEOF();
                    }
                }

                chain.Add(new IfStmt(elseCond, elseBody, elseElseBody));
            }
            else if (Check(TokenType.Else))
            {
                Advance();
                SkipNewLines();

                while (!IsAtEnd() && !Check(TokenType.EndIf))
                {
                    SkipNewLines();
                    if (IsAtEnd() || Check(TokenType.EndIf))
                        break;

                    var stmt = ParseStatement();
                    if (stmt != null)
                        chain.Add(stmt);
                }
                Consume(TokenType.EndIf, "Expected 'endif'");
                ExpectNewLineOrEOF();
            }

            return chain;
        }

        // ---- Helpers ---------------------------------------------------

        private bool IsAtEndOfLine()
        {
            if (IsAtEnd()) return true;
            var t = Current().Type;
            return t == TokenType.NewLine || t == TokenType.EOF;
        }

        private bool IsBlockClose()
        {
            return Check(TokenType.Else) || Check(TokenType.ElseIf)
                || Check(TokenType.EndIf) || Check(TokenType.EndRepeat)
                || Check(TokenType.EndForEach) || Check(TokenType.EndFunction)
                || Check(TokenType.Next);
        }

        private ScriptNode ParseExpression() => ParseOrExpr();

        /// <summary>Public wrapper around ParseExpression for the interpreter's expression evaluator.</summary>
        public ScriptNode? ParseExpressionPublic() => ParseExpression();

        // ---- Expression parsing (precedence climbing) -------------------

        private ScriptNode ParseOrExpr()
        {
            var left = ParseAndExpr();

            while (Check(TokenType.Or))
            {
                Advance();
                var right = ParseAndExpr();
                left = new BinaryExpr(left, TokenType.Or, right);
            }

            return left;
        }

        private ScriptNode ParseAndExpr()
        {
            var left = ParseNotExpr();

            while (Check(TokenType.And))
            {
                Advance();
                var right = ParseNotExpr();
                left = new BinaryExpr(left, TokenType.And, right);
            }

            return left;
        }

        private ScriptNode ParseNotExpr()
        {
            if (Check(TokenType.Not))
            {
                Advance();
                var operand = ParseNotExpr();
                return new UnaryExpr(TokenType.Not, operand);
            }

            return ParseComparison();
        }

        private ScriptNode ParseComparison()
        {
            var left = ParseAddition();

            // At most one comparison per level: in `a < b < c` only `a < b` is built here, and `<
            // c` is left for the caller. Equals here means equality, unlike at statement level.
            if (CheckAny(TokenType.Equals, TokenType.NotEquals, TokenType.Less,
                         TokenType.LessEqual, TokenType.Greater, TokenType.GreaterEqual))
            {
                var op = Advance().Type;
                var right = ParseAddition();
                return new BinaryExpr(left, op, right);
            }

            return left;
        }

        private ScriptNode ParseAddition()
        {
            var left = ParseMultiplication();

            while (CheckAny(TokenType.Plus, TokenType.Minus))
            {
                var op = Advance().Type;
                var right = ParseMultiplication();
                left = new BinaryExpr(left, op, right);
            }

            return left;
        }

        private ScriptNode ParseMultiplication()
        {
            var left = ParseUnary();

            while (true)
            {
                if (CheckAny(TokenType.Star, TokenType.Slash))
                {
                    var op = Advance().Type;
                    var right = ParseUnary();
                    left = new BinaryExpr(left, op, right);
                }
                else if (Check(TokenType.Percent))
                {
                    // '%' may be a literal percent suffix (Hp = Hp / 20 %). Only treat
                    // '%' as modulo when an operand actually starts right after it —
                    // otherwise skip it.
                    if (!PercentStartsOperand())
                    {
                        // Example: in `Hp / 20 %` the '%' is followed by end of line, so it is
                        // dropped and the result is `Hp / 20`; in `Hp % 3` it is modulo.
                        Advance();
                        continue;
                    }

                    var op = Advance().Type;
                    var right = ParseUnary();
                    left = new BinaryExpr(left, op, right);
                }
                else
                {
                    break;
                }
            }

            return left;
        }

        /// <summary>True when the token right after the current '%' could start an operand.</summary>
        private bool PercentStartsOperand()
        {
            if (_pos + 1 >= _tokens.Count)
                return false;

            var next = _tokens[_pos + 1].Type;
            // Must stay in step with the tokens ParseUnary and ParsePrimary accept. A starter
            // missing here makes a '%' before it be dropped rather than parsed as modulo.
            return next == TokenType.Number || next == TokenType.String
                || next == TokenType.Identifier || next == TokenType.True || next == TokenType.False
                || next == TokenType.Function || next == TokenType.Minus || next == TokenType.LParen;
        }

        private ScriptNode ParseUnary()
        {
            if (Check(TokenType.Minus))
            {
                Advance();
                var operand = ParseUnary();
                return new UnaryExpr(TokenType.Minus, operand);
            }

            return ParsePrimary();
        }

        private ScriptNode ParsePrimary()
        {
            // Number literal
            if (Check(TokenType.Number))
            {
                var t = Advance();
                return new LiteralExpr(t.Literal!);
            }

            // String literal
            if (Check(TokenType.String))
            {
                var t = Advance();
                return new LiteralExpr(t.Literal!);
            }

            // Boolean literal: true / false
            if (Check(TokenType.True))
            {
                Advance();
                return new LiteralExpr(true);
            }

            if (Check(TokenType.False))
            {
                Advance();
                return new LiteralExpr(false);
            }

            // Parenthesised expression
            if (Check(TokenType.LParen))
            {
                Advance(); // skip '('
                var expr = ParseExpression();
                Consume(TokenType.RParen, "Expected ')'");
                return expr;
            }

            // Function call as expression: function("Name", arg1, ...)
            if (Check(TokenType.Function))
            {
                return ParseFunctionCallExpr();
            }

            // Member expression: identifier possibly qualified with .member
            if (Check(TokenType.Identifier))
            {
                return ParseMemberExpr();
            }

            // An unexpected token yields a literal 0 so the tree stays complete; EOF is reported
            // but not skipped.
            _parseErrors.Add($"Unexpected token '{Current().Lexeme}' at line {Current().Line}");
            if (!IsAtEnd())
                Advance(); // Skip bad token to avoid infinite loop
            return new LiteralExpr(0);
        }

        /// <summary>
        /// Parses: Identifier ('.' Identifier ('(' ArgList ')')? | '(' ArgList ')')*
        /// Builds qualified names.
        /// </summary>
        private MemberCallExpr ParseMemberExpr()
        {
            // Examples: `Get('A').Method()` gives names [Get, Method], rawArgNodes ['A'], args []
            // and hasArgs true. `Get('A').Data.Type` gives names [Get, Data, Type], args ['A'] and
            // hasArgs false.
            var qualifiedNames = new List<string>();
            var args = new List<ScriptNode>();
            // Holds only the arguments of a call made directly on the first identifier, and stays
            // empty otherwise.
            var rawArgNodes = new List<ScriptNode>();
            bool hasArgs = false;

            // First identifier (already guaranteed by caller)
            qualifiedNames.Add(Consume(TokenType.Identifier, "Expected identifier").Lexeme);

            // Handle '(' immediately after first identifier: Identifier(args)
            if (Check(TokenType.LParen))
            {
                hasArgs = true;
                Advance();
                rawArgNodes = ParseArgList();
                // Here args and rawArgNodes are the same list; a later call segment replaces args
                // but not rawArgNodes.
                args = rawArgNodes;
                Consume(TokenType.RParen, "Expected ')' after arguments");
            }

            // Loop on '.' for member chains — Consume Identifier even if '(' follows
            while (Check(TokenType.Dot))
            {
                Advance();
                var name = Consume(TokenType.Identifier, "Expected identifier after '.'").Lexeme;
                qualifiedNames.Add(name);

                if (Check(TokenType.LParen))
                {
                    hasArgs = true;
                    Advance();
                    args = ParseArgList();   // later overrides
                    Consume(TokenType.RParen, "Expected ')' after arguments");
                    if (Check(TokenType.Dot))
                        hasArgs = false;   // method chain: Get('A').Method()
                    // else: property access after call: Get('A').Data.Type
                }
                else
                {
                    // No '(' = property access.
                    hasArgs = false;
                }
            }

            return new MemberCallExpr(qualifiedNames, args, hasArgs, rawArgNodes, false);
        }

        private FunctionCallExpr ParseFunctionCallExpr()
        {
            Advance(); // skip 'function'

            string name;
            List<ScriptNode> args = new List<ScriptNode>();

            if (Check(TokenType.Dot))
            {
                Advance(); // skip '.'
                name = Consume(TokenType.Identifier, "Expected function name after 'function.'").Lexeme;
                Consume(TokenType.LParen, "Expected '(' after function name");
                args = ParseArgList();
                Consume(TokenType.RParen, "Expected ')' after function arguments");
            }
            else if (Check(TokenType.LParen))
            {
                Advance(); // skip '('
                name = (string)(Consume(TokenType.String, "Expected string function name in function(\"Name\", ...)").Literal ?? "");
                // Only the dot form goes through ParseArgList, where a bare identifier argument
                // becomes a symbol. The legacy form parses each argument as a full expression, so
                // the same identifier becomes a member expression.
                while (Check(TokenType.Comma))
                {
                    Advance();
                    args.Add(ParseExpression());
                }
                Consume(TokenType.RParen, "Expected ')' after function arguments");
            }
            else
            {
                _parseErrors.Add($"Expected '.' or '(' after 'function' at line {Current().Line}");
                // An unrecognised form yields a call with an empty name, and the cursor stays on
                // the unexpected token.
                return new FunctionCallExpr(string.Empty, args);
            }

            return new FunctionCallExpr(name, args);
        }

        // ---- helpers ------------------------------------------------------

        private static TokenType MapCompoundOp(TokenType t)
        {
            return t switch
            {
                TokenType.PlusAssign => TokenType.PlusAssign,
                TokenType.MinusAssign => TokenType.MinusAssign,
                TokenType.StarAssign => TokenType.StarAssign,
                TokenType.SlashAssign => TokenType.SlashAssign,
                TokenType.Add => TokenType.PlusAssign,
                TokenType.Subtract => TokenType.MinusAssign,
                TokenType.Multiply => TokenType.StarAssign,
                TokenType.Divide => TokenType.SlashAssign,
                _ => TokenType.PlusAssign
            };
        }

        private List<ScriptNode> ParseArgList()
        {
            var args = new List<ScriptNode>();

            if (Check(TokenType.RParen))
                return args; // empty arg list

            args.Add(ParseArgOrSymbol());

            while (Check(TokenType.Comma))
            {
                Advance();
                args.Add(ParseArgOrSymbol());
            }

            return args;
        }

        /// <summary>
        /// Parse an argument or standalone symbol.
        /// If the token sequence is ONLY an identifier (no parens, no dot-chain),
        /// treat it as a symbol.
        /// Otherwise parse a full expression.
        /// </summary>
        private ScriptNode ParseArgOrSymbol()
        {
            // An identifier directly followed by ')' or ',' is a symbol argument.
            if (Check(TokenType.Identifier))
            {
                // No bounds check is needed: the current token is a non-EOF identifier and the
                // list ends with EOF, so a next token exists.
                var next = _tokens[_pos + 1];
                // Example: in `Give(Sword, 2)`, Sword becomes a symbol and 2 a literal, while
                // `Give(Sword.Name)` or `Give(Sword + 1)` go through ParseExpression. Symbol nodes
                // carry null raw arguments.
                if (next.Type == TokenType.RParen || next.Type == TokenType.Comma)
                {
                    // Pure symbol argument — wrap as special member expr with IsSymbol flag
                    var symbol = Advance().Lexeme;
                    return new MemberCallExpr(new List<string> { symbol }, new List<ScriptNode>(), false, null!, isBareArgSymbol: true);
                }
            }

            return ParseExpression();
        }

        private bool Check(TokenType type)
        {
            // At EOF every check is false, including Check(TokenType.EOF); use IsAtEnd() to test
            // for the end.
            if (IsAtEnd()) return false;
            return Current().Type == type;
        }

        private bool CheckAny(params TokenType[] types)
        {
            foreach (var t in types)
            {
                if (Check(t))
                    return true;
            }
            return false;
        }

        private Token Advance()
        {
            var t = Current();
            // The cursor never moves past EOF, so repeated calls at the end keep returning EOF,
            // and any loop that skips tokens always stops there.
            if (t.Type != TokenType.EOF)
                _pos++;
            return t;
        }

        private Token Current()
        {
            if (_pos >= _tokens.Count)
                return _tokens[_tokens.Count - 1]; // EOF
            return _tokens[_pos];
        }

        private bool IsAtEnd()
        {
            return Current().Type == TokenType.EOF;
        }

        private Token Consume(TokenType type, string error)
        {
            // A mismatch does not throw and does not move the cursor. The error is recorded and a
            // placeholder of the expected type, with an empty lexeme and no literal, is returned,
            // so the offending token is still there for the next step or for recovery.
            if (!Check(type))
            {
                _parseErrors.Add($"{error} — got '{Current().Lexeme}' at line {Current().Line}");
                return new Token(type, string.Empty, null, Current().Line);
            }
            return Advance();
        }

        private void ConsumeOptional(TokenType type)
        {
            if (Check(type))
                Advance();
        }

        /// <summary>
        /// Stricter than ExpectNewLineOrEOF and used after repeat and foreach headers. It accepts
        /// neither a block close nor a single-line if, and on error skips everything up to the
        /// newline, block closes included.
        /// </summary>
        private void ExpectNewLine()
        {
            if (IsAtEnd())
                return;
            if (Check(TokenType.NewLine))
            {
                Advance();
                return;
            }
            _parseErrors.Add($"Expected end of line at line {Current().Line}");
            while (!IsAtEnd() && !Check(TokenType.NewLine))
                Advance();
            if (Check(TokenType.NewLine))
                Advance();
        }

        private void ExpectNewLineOrEOF()
        {
            if (IsAtEnd())
                return;
            if (Check(TokenType.NewLine))
            {
                Advance();
                return;
            }
            if (IsBlockClose())
                return; // block terminator right after a simple statement is fine
            // A single-line 'if c then X else Y endif' has its own 'endif' on this
            // same line — that is a legal, self-terminating statement, not an error.
            if (_oneLineDepth > 0)
                return;
            _parseErrors.Add($"Expected end of line at line {Current().Line}");
            // Recovery stops before a block close so the enclosing block can still consume it.
            while (!IsAtEnd() && !Check(TokenType.NewLine) && !IsBlockClose())
                Advance();
            if (Check(TokenType.NewLine))
                Advance();
        }

        private void SkipNewLines()
        {
            while (Check(TokenType.NewLine))
                Advance();
        }

        // ---- Statement parsers ------------------------------------------

        /// <summary>
        /// Parse a let/set statement: ('let' | 'set') Identifier ('=' | 'to') Expr
        /// </summary>
        private LetStmt ParseLetStatement()
        {
            // Skips 'let' or 'set'. Both keywords and both '=' and 'to' mean the same, so `set Hp
            // to 5` and `let Hp = 5` give the same LetStmt.
            Advance();

            string varName = Consume(TokenType.Identifier, "Expected variable name after 'let'/'set'").Lexeme;

            if (!Check(TokenType.Equals) && !Check(TokenType.To))
            {
                _parseErrors.Add($"Expected '=' or 'to' after variable name at line {Current().Line}");
                Synchronize();
                // Null is returned after resynchronising, and callers treat it as no statement.
                // ParseStatement adds no second error, because the keyword was already consumed.
                return null!;
            }

            Advance();

            var valueExpr = ParseExpression();
            ExpectNewLineOrEOF();

            return new LetStmt(varName, valueExpr);
        }

        /// <summary>
        /// Parse repeat: 'repeat' Expression 'times'? NEWLINE Statement* ('endrepeat' | 'next')
        /// </summary>
        private RepeatStmt ParseRepeatStatement()
        {
            Consume(TokenType.Repeat, "Expected 'repeat'");
            var countExpr = ParseExpression();
            ConsumeOptional(TokenType.Times);
            ExpectNewLine();
            SkipNewLines();

            var body = new List<ScriptNode>();
            // 'next' also closes foreach; the innermost open loop takes the first one it meets.
            while (!IsAtEnd() && !Check(TokenType.EndRepeat) && !Check(TokenType.Next))
            {
                SkipNewLines();
                if (IsAtEnd() || Check(TokenType.EndRepeat) || Check(TokenType.Next))
                    break;

                var stmt = ParseStatement();
                if (stmt != null)
                    body.Add(stmt);
            }

            // Without a terminator, the loop is returned with whatever was parsed and nothing more
            // is consumed.
            if (!Check(TokenType.EndRepeat) && !Check(TokenType.Next))
            {
                _parseErrors.Add($"Expected 'endrepeat' or 'next' at line {Current().Line}");
                return new RepeatStmt(countExpr, body);
            }

            Advance();
            ExpectNewLineOrEOF();

            return new RepeatStmt(countExpr, body);
        }

        /// <summary>
        /// Parse foreach: 'foreach' Identifier 'in' (Identifier | Location ('.' ...))
        ///   ('sort' 'by' Expression ['descending'|'ascending'])?
        ///   NEWLINE Statement* ('endforeach' | 'next')
        /// </summary>
        private ForEachStmt ParseForEachStatement()
        {
            Consume(TokenType.ForEach, "Expected 'foreach'");

            string loopVar = Consume(TokenType.Identifier, "Expected loop variable name").Lexeme;

            Consume(TokenType.In, "Expected 'in' after loop variable");

            string collection = Consume(TokenType.Identifier, "Expected collection name (Items, NPCs, Locations, CarriedItems)").Lexeme;

            // Location.Items / Location.NPCs / Location.VisibleItems / Location.VisibleNPCs / Player.Items
            if (Check(TokenType.Dot) && (collection.Equals("Location", StringComparison.OrdinalIgnoreCase) || collection.Equals("Player", StringComparison.OrdinalIgnoreCase)))
            {
                bool fromPlayer = collection.Equals("Player", StringComparison.OrdinalIgnoreCase);
                Advance(); // skip '.'
                var sub = Consume(TokenType.Identifier, "Expected collection name after '.'").Lexeme;
                var subLower = sub.ToLowerInvariant();
                if (fromPlayer && subLower == "items")
                {
                    collection = "CarriedItems";
                }
                else if (!fromPlayer && (subLower == "items" || subLower == "visibleitems" || subLower == "npcs" || subLower == "visiblenpcs"))
                {
                    collection = sub;
                }
                else
                {
                    // After an unknown sub-name the collection stays "Location" or "Player"; the
                    // error is recorded and parsing goes on.
                    _parseErrors.Add($"Unknown collection '{(fromPlayer ? "Player" : "Location")}.{sub}' at line {Current().Line}");
                }
            }

            // Optional: sort by Expr [descending|ascending]
            ScriptNode? sortBy = null;
            // Ascending is the default; 'ascending' is accepted but changes nothing.
            bool sortDescending = false;

            if (Check(TokenType.Sort))
            {
                Advance(); // skip 'sort'
                Consume(TokenType.By, "Expected 'by' after 'sort'");
                // The key is a full expression and stops before 'descending' or 'ascending', since
                // neither token continues an expression.
                sortBy = ParseExpression();

                if (Check(TokenType.Descending))
                {
                    Advance();
                    sortDescending = true;
                }
                else if (Check(TokenType.Ascending))
                {
                    Advance();
                }
            }

            ExpectNewLine();
            SkipNewLines();

            var body = new List<ScriptNode>();
            while (!IsAtEnd() && !Check(TokenType.EndForEach) && !Check(TokenType.Next))
            {
                SkipNewLines();
                if (IsAtEnd() || Check(TokenType.EndForEach) || Check(TokenType.Next))
                    break;

                var stmt = ParseStatement();
                if (stmt != null)
                    body.Add(stmt);
            }

            if (!Check(TokenType.EndForEach) && !Check(TokenType.Next))
            {
                _parseErrors.Add($"Expected 'endforeach' or 'next' at line {Current().Line}");
                return new ForEachStmt(loopVar, collection, body, sortBy, sortDescending);
            }

            Advance();
            ExpectNewLineOrEOF();

            return new ForEachStmt(loopVar, collection, body, sortBy, sortDescending);
        }

        /// <summary>Parse call statement: call [identifier|string-path]</summary>
        private NamedCallStmt ParseCallStatement()
        {
            Consume(TokenType.Call, "Expected 'call'");

            string scriptName;
            // A string literal allows names that are not identifiers, such as a path; a string
            // token with no literal gives an empty name.
            if (Current().Type != TokenType.String)
            {
                scriptName = Consume(TokenType.Identifier, "Expected script name").Lexeme;
            }
            else
            {
                scriptName = Advance().Literal as string ?? string.Empty;
            }

            ExpectNewLineOrEOF();
            return new NamedCallStmt(scriptName);
        }
    }
}
