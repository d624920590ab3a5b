/*
 * Runs scripts through each stage of the scripting pipeline. The lexer turns text into tokens, the
 * parser builds functions from those tokens, and the interpreter runs the script against a game
 * state and collects its OutputLines, which most tests compare with exact expected lines. The
 * library tests parse a small text library, check its names, kinds and parameters, then write it
 * back to text and parse it again to see that it matches. The remaining tests cover the validator,
 * the resolver that lets `call` reach library procedures, errors and warnings written into the
 * output, early exits from loops and scripts, and item moves on the fixture adventure.
 */
using FenteZo.Core.Models;
using FenteZo.Core.Scripting;
using FenteZo.Core.Services;

namespace FenteZo.Core.Tests;

public class ScriptTests
{
    /// <summary>
    /// Builds a new GameState with an empty Adventure and Player, so no test sees another test's
    /// variables or objects; tests that need rooms and items load the fixture adventure instead.
    /// </summary>
    private static GameState State() => new() { Adventure = new Adventure(), Player = new Player() };

    /// <summary>
    /// Holds both a procedure and a function. Parsed under a .gnf name the function is accepted,
    /// and under .gnl it is refused. The "# Greets the player." comment is expected to stay
    /// attached to Greet when the library is written back.
    /// </summary>
    private const string Library = """
        # Helpers for tests.
        library: Test Helpers
        format: 1

        # Greets the player.
        procedure Greet
            OutputText("Hello")
        endscript

        function Twice(n)
            return n * 2
        endfunction
        """;

    [Fact]
    public void ScriptWithLetIfRepeatAndFunctionRunsToExpectedOutput()
    {
        // Twice(1) gives 2 and the loop runs three times, so total goes 0, 2, 4, 6; only then is
        // the if true, and its branch prints "total 6".
        const string script = """
            function.Twice(n)
                return n * 2
            endfunction
            let total = 0
            repeat 3 times
                let total = total + function.Twice(1)
            endrepeat
            if total = 6 then
                OutputText("total " + total)
            endif
            """;
        // The same script is checked at each stage: the lexer must yield a Repeat token, the
        // parser exactly one function, and the interpreter the single output line.
        var tokens = new ScriptLexer(script).Tokenise();
        Assert.Contains(tokens, t => t.Type == TokenType.Repeat);
        Assert.Single(new ScriptParser(tokens).Parse().Functions);
        Assert.Equal(new[] { "total 6" }, new ScriptInterpreter(State()).Run(script).OutputLines);
    }

    [Fact]
    public void BasicStyleScriptTurnedCanonicalRunsToExpectedOutput()
    {
        // Dim, Do ... Times / Loop, Print and End If are Basic-style forms that the
        // Basic-to-Canonical profile rewrites before the interpreter sees them; the escaped quotes
        // inside the Print string must come through unchanged.
        const string basic = """
            Dim total = 0
            Do 3 Times
                Dim total = total + 2
            Loop
            If total = 6 And Not False Then
                Print("total " + total + ", \"Not now\"")
            End If
            """;
        string canonical = StyleProfileFactory.GetProfile("Basic", "Canonical").ToCanonical(basic);
        Assert.Equal(new[] { "total 6, \"Not now\"" }, new ScriptInterpreter(State()).Run(canonical).OutputLines);
    }

    [Fact]
    public void ValidatorReportsSyntaxErrorWithItsLine()
    {
        // The third line, "let = 2", has no variable name; exactly one error is expected, and its
        // line is counted from 1 at "let a = 1".
        var result = new ScriptValidator().Validate("let a = 1\nif a = 1 then\n  let = 2\nendif");
        Assert.False(result.IsValid);
        var issue = Assert.Single(result.Issues, i => i.Severity == ValidationSeverity.Error);
        Assert.Equal(3, issue.Line);
    }

    [Fact]
    public void LibraryParsesAndWritesBackTheSame()
    {
        var parsed = ScriptLibraryParser.Parse(Library, "helpers.gnf");
        Assert.False(parsed.HasErrors, string.Join("\n", parsed.Diagnostics));
        var lib = parsed.Library!;
        Assert.Equal("Test Helpers", lib.Name);
        // The lower-case "greet" finds the procedure declared as "Greet", so procedure lookup
        // ignores case.
        Assert.Equal(LibraryScriptKind.Procedure, lib.FindProcedure("greet")!.Kind);
        Assert.Equal(new[] { "n" }, lib.FindFunction("Twice")!.Parameters);
        string text = ScriptLibraryParser.ToText(lib);
        // Writing, parsing and writing again must give the same text, so ToText is stable on its
        // own output.
        Assert.Equal(text, ScriptLibraryParser.ToText(ScriptLibraryParser.Parse(text, "helpers.gnf").Library!));
        Assert.Contains("# Greets the player.\nprocedure Greet\n", text);
    }

    [Fact]
    public void BrokenHeaderGivesDiagnosticAndTryLoadRefuses()
    {
        string text = Library.Replace("procedure Greet", "procedure 9Greet");
        Assert.Null(ScriptLibraryService.TryLoad(text, "helpers.gnf", out var diagnostics));
        var error = Assert.Single(diagnostics, d => d.Severity == LibraryDiagnosticSeverity.Error);
        Assert.Equal(6, error.Line);
    }

    [Fact]
    public void GnlLibraryRefusesFunctions()
    {
        // Under a .gnl name the function is an error whose message points to .gnf, yet a Library
        // is still returned without Twice, so errors here do not mean a null Library.
        var parsed = ScriptLibraryParser.Parse(Library, "helpers.gnl");
        Assert.Contains(parsed.Errors, d => d.Message.Contains(".gnf"));
        Assert.Null(parsed.Library!.FindFunction("Twice"));
    }

    [Fact]
    public void MissingEndMarkerIsAnError()
    {
        var parsed = ScriptLibraryParser.Parse("library: x\nscript A\n  OutputText(\"a\")\n", "x.gnl");
        Assert.Contains(parsed.Errors, d => d.Line == 2 && d.Message.Contains("endscript"));
    }

    [Fact]
    public void EngineDefaultLibraryIsValidAndRoundTrips()
    {
        // The engine's default library, written out and parsed again, must give no diagnostics and
        // must keep a non-empty name.
        var text = ScriptLibraryParser.ToText(ScriptLibraryService.Default);
        var parsed = ScriptLibraryParser.Parse(text, "Default.gnl");
        Assert.False(parsed.HasErrors, string.Join("\n", parsed.Diagnostics));
        Assert.False(string.IsNullOrEmpty(parsed.Library!.Name));
    }

    [Fact]
    public void CallReachesLibraryProcedureThroughResolver()
    {
        var lib = ScriptLibraryParser.Parse(Library, "helpers.gnf").Library!;
        var state = State();
        // The resolver built from the adventure and the parsed library is what lets "call Greet"
        // find the library procedure.
        state.ScriptResolver = new ScriptResolver(state.Adventure, lib, null!);
        Assert.Equal(new[] { "Hello" }, new ScriptInterpreter(state).Run("call Greet").OutputLines);
    }

    [Fact]
    public void UnknownCallWarnsInOutput()
    {
        // With no resolver set, an unknown call does not throw; the interpreter writes a warning
        // line into the output instead.
        var result = new ScriptInterpreter(State()).Run("call Nowhere");
        Assert.Equal(new[] { "[Warning: script 'Nowhere' not found]" }, result.OutputLines);
    }

    [Fact]
    public void WrongArgumentCountIsReported()
    {
        // F takes one parameter but is called with two, and the mismatch comes back as an output
        // line rather than an exception.
        var result = new ScriptInterpreter(State()).Run("function.F(a)\n  return a\nendfunction\nfunction.F(1, 2)");
        Assert.Contains("[Error: 'F' expects 1 arg(s), got 2]", result.OutputLines);
    }

    [Fact]
    public void UnterminatedStringThrowsWithLineAndContinueOnErrorReportsIt()
    {
        var ex = Assert.Throws<ScriptException>(() => new ScriptLexer("let a = 1\nOutputText(\"open").Tokenise());
        Assert.Equal(2, ScriptException.ExtractLine(ex.Message));
        var result = new ScriptInterpreter(State()) { ContinueOnError = true, ScriptContext = "rules" }
            .Run("OutputText(\"open");
        Assert.StartsWith("[Script error in rules:", Assert.Single(result.OutputLines));
    }

    [Fact]
    public void ExitStopsTheScriptButBreakLoopOnlyTheLoop()
    {
        // breakloop leaves the repeat on its first pass, so "x" prints once rather than five
        // times; exit then ends the whole script, so "never" is not printed.
        const string script = """
            repeat 5 times
                OutputText("x")
                breakloop
            endrepeat
            OutputText("after")
            exit
            OutputText("never")
            """;
        Assert.Equal(new[] { "x", "after" }, new ScriptInterpreter(State()).Run(script).OutputLines);
    }

    [Fact]
    public void OneLineIfsLeaveTheEnclosingBlocksElseAndEndifAlone()
    {
        // Traced with a = 2: the one-line inner if (a = 3) prints nothing, and the else after it
        // belongs to the outer if, which is true, so "outer else" is skipped. The second block
        // takes its one-line elseif and prints "two". The last pair prints "two again" and skips
        // its else.
        const string script = """
            let a = 2
            if a = 2 then
                if a = 3 then OutputText("inner")
            else
                OutputText("outer else")
            endif
            if a = 1 then
                OutputText("one")
            elseif a = 2 then OutputText("two")
            else
                OutputText("other")
            endif
            if a = 2 then OutputText("two again")
            else OutputText("never")
            """;
        Assert.Equal(new[] { "two", "two again" }, new ScriptInterpreter(State()).Run(script).OutputLines);
        // Parsing runs on a worker task with a 10-second limit, so a parser that keeps looping on
        // the stray "5" fails the test instead of hanging the whole run.
        var parse = Task.Run(() => new ScriptParser(new ScriptLexer("if 1 = 1 then 5 endif").Tokenise()).Parse());
        Assert.True(parse.Wait(TimeSpan.FromSeconds(10)), "a stray token in a one-line if must not loop");
    }

    [Fact]
    public void ItemMovesKeepTheItemWhenTheTargetIsUnknownAndNamesGoToTheChosenLocation()
    {
        var adventure = Fixtures.LoadAdventure();
        var state = new GameState { Adventure = adventure, Player = new Player { CurrentLocationId = 1 } };
        // "Nobody" is not a known target and 99 is not a location, so the lamp and the box stay
        // where they were. The coat is given to the player and then dropped at location 1, where
        // the player stands. Only location 3 is renamed, so location 1 stays "Hallway".
        new ScriptInterpreter(state).Run("""
            Item("lamp").Give("Nobody")
            Item("box").MoveTo(99)
            Item("coat").Give(Player)
            Item("coat").Drop()
            Location(3).Name = "Orchard"
            """);
        Assert.Equal(new[] { 1, 3 }, adventure.GetLocation(1)!.ItemIds.Order());
        Assert.Contains(2, adventure.GetLocation(2)!.ItemIds);
        Assert.Empty(state.Player.CarriedItemIds);
        Assert.Equal(("Hallway", "Orchard"), (adventure.GetLocation(1)!.Name, adventure.GetLocation(3)!.Name));
    }

    [Fact]
    public void CompoundAssignmentChecksItsTargetAndValue()
    {
        // Ghost was never declared, so an issue names it. The right-hand side of a compound
        // assignment is still checked, so F(1, 2) also raises an argument-count error.
        var result = new ScriptValidator().Validate("function.F(x)\n  return x\nendfunction\nlet a = 1\nGhost += 1\na += function.F(1, 2)");
        Assert.Contains(result.Issues, i => i.Message.Contains("'Ghost'"));
        Assert.Contains(result.Issues, i => i.Severity == ValidationSeverity.Error && i.Message.Contains("expects 1 argument"));
    }
}
