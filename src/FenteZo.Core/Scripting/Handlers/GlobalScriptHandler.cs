/*
 * Gives scripts adventure-wide members under the Global name through a static member table. Each
 * table entry gets a call object that carries the interpreter context and the argument nodes.
 * TryEvaluate hands a member chain to that table, while Assign writes a global variable directly.
 * Ask works with the interpreter's re-run cycle: it returns an answer already collected for the
 * same question, or it records a pending question with the current script and stops the run, so
 * the script can start again from the top once the player replies.
 */
using System.Collections.Generic;

namespace FenteZo.Core.Scripting.Handlers
{
    /// <summary>
    /// Handler for the Global script object
    /// </summary>
    class GlobalScriptHandler
    {
        private readonly IScriptInterpreterContext _ctx;

        internal GlobalScriptHandler(IScriptInterpreterContext ctx)
        {
            _ctx = ctx;
        }

        internal bool TryEvaluate(MemberCallExpr mem, List<string> chain, List<ScriptNode> args, out object result)
        {
            // The lookup happens in the shared Table; this handler and its context are passed in
            // so that entries can reach game state.
            return Table.TryRead(_ctx, this, mem, chain, args, out result);
        }

        // === Variable assignment ===
        internal void Assign(List<object> args, object value)
        {
            // args[0] is the variable name, so at least one argument must be present; the value is
            // stored as given.
            _ctx.State.Adventure.SetGlobalVariable(_ctx.Str(args[0]), value);
        }

        // === The member table ===
        internal static readonly MemberTable Table = new MemberTable("Global", "Global", new[]
        {
            ScriptMember.Call("Variable", "Global.Variable(\"name\")",
                "A variable shared by the whole adventure",
                (c) => c.Ctx.State.Adventure.GetGlobalVariable(c.Ctx.Str(c.Ctx.Evaluate(c.Args[0])))?.Value,
                0, true),

            ScriptMember.Call("NoTurn", "Game.NoTurn()",
                "This command costs no turn",
                (c) => { c.Ctx.State.Turn.TurnIsFree = true; return null; }),

            ScriptMember.Call("RunCommand", "Game.RunCommand(\"look\")",
                "Runs a read-only command and shows its output",
                (c) =>
                {
                    // A missing argument gives an empty command string rather than an error.
                    string cmd = c.Args.Count > 0 ? c.Ctx.Str(c.Ctx.Evaluate(c.Args[0])) : "";
                    // With no command runner set on the state, a warning line is shown instead of
                    // the command running.
                    if (c.Ctx.State.CommandRunner == null)
                    {
                        c.Ctx.Result.OutputLines.Add("[Warning: Game.RunCommand is not available here]");
                    }
                    else
                    {
                        c.Ctx.Result.AddResult(c.Ctx.State.CommandRunner(cmd));
                    }
                    return null;
                }),

            ScriptMember.Call("Ask", "Game.Ask(\"question\")",
                "Asks the player. The script runs again from the top once answered",
                (c) =>
                {
                    string question = c.Args.Count > 0 ? c.Ctx.Str(c.Ctx.Evaluate(c.Args[0])) : "";
                    // Answers are keyed by the exact question text, so on a re-run the same Ask
                    // returns the stored reply and the script carries on past it.
                    if (c.Ctx.PendingAnswers.TryGetValue(question, out string answer))
                    {
                        return answer;
                    }

                    // No answer yet: remember and stop
                    c.Ctx.State.PendingQuestion = new Models.PendingQuestion
                    {
                        Question = question,
                        PendingScript = c.Ctx.CurrentScript,
                        CollectedAnswers = new Dictionary<string, string>(c.Ctx.PendingAnswers)
                    };
                    // The copied answers keep replies from earlier re-runs for scripts that ask
                    // several questions; the empty return only fills the expression until the exit
                    // takes effect.
                    c.Ctx.ExitRequested = true;
                    return "";
                })
        });
    }
}
