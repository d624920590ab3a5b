/*
 * Serves script members for both daemons and timers from one handler: TryEvaluate picks
 * DaemonTable when the chain starts with Daemon and TimerTable otherwise. Each member evaluates
 * its first argument to a name and looks the object up in the adventure. An unknown name makes
 * actions do nothing and makes queries return false or 0. Counts and values come back as float.
 */
using System.Collections.Generic;
using FenteZo.Core.Models;

namespace FenteZo.Core.Scripting.Handlers
{
    internal class DaemonScriptHandler
    {
        private readonly IScriptInterpreterContext _ctx;

        internal DaemonScriptHandler(IScriptInterpreterContext ctx) { _ctx = ctx; }
        /// <summary>
        /// Evaluates the first script argument and converts it to the lookup name; D finds daemons
        /// and T finds timers.
        /// </summary>
        private static Daemon D(MemberCall c) => c.Ctx.State.Adventure.GetDaemon(c.Ctx.Str(c.Ctx.Evaluate(c.Args[0]), true));
        private static AdventureTimer T(MemberCall c) => c.Ctx.State.Adventure.GetTimer(c.Ctx.Str(c.Ctx.Evaluate(c.Args[0]), true));

        /// <summary>
        /// Compares with the context's Eq, so the test follows its matching rules; any other first
        /// chain element goes to TimerTable.
        /// </summary>
        internal bool TryEvaluate(MemberCallExpr mem, List<string> chain, List<ScriptNode> args, out object result)
            => (_ctx.Eq(chain[0], "Daemon") ? DaemonTable : TimerTable).TryRead(_ctx, this, mem, chain, args, out result);

        internal static readonly MemberTable DaemonTable =
            new MemberTable("Daemon", "Daemon",
                ScriptMember.Call("Start", "Daemon.Start(\"name\")", "Starts it, counting from now", c =>
                {
                    var d = D(c);
                    // Starting records the current game turn as StartTurn and zeroes TurnCount, so
                    // a restarted daemon counts from zero again.
                    if (d != null) { d.IsEnabled = true; d.StartTurn = c.Ctx.State.TurnCount; d.TurnCount = 0; }
                    return null;
                }),
                ScriptMember.Call("Stop", "Daemon.Stop(\"name\")", "Stops it", c =>
                {
                    var d = D(c); if (d != null) d.IsEnabled = false; return null;
                }),
                ScriptMember.Call("IsRunning", "Daemon.IsRunning(\"name\")", "True if it is running",
                    c => (object)(D(c)?.IsEnabled ?? false)),
                ScriptMember.Call("TurnCount", "Daemon.TurnCount(\"name\")", "Turns it has run",
                    c => (object)(float)(D(c)?.TurnCount ?? 0)),
                ScriptMember.Call("StopAfter", "Daemon.StopAfter(\"name\", n)", "Stops it after n turns", c =>
                {
                    // The second argument is the turn limit.
                    var d = D(c); if (d != null) d.StopAfterTurns = c.Ctx.ToInt(c.Ctx.Evaluate(c.Args[1]));
                    return null;
                }, 2));

        internal static readonly MemberTable TimerTable =
            new MemberTable("Timer", "Timer",
                ScriptMember.Call("Value", "Timer.Value(\"name\")", "Its current value",
                    c => (object)(float)(T(c)?.GetCurrentValue() ?? 0)),
                ScriptMember.Call("IsRunning", "Timer.IsRunning(\"name\")", "True if it is running",
                    c => (object)(T(c)?.IsRunning ?? false)),
                ScriptMember.Call("Start", "Timer.Start(\"name\")", "Starts it", c =>
                {
                    // ElapsedTurns is left alone, so a stopped timer that is started again
                    // continues from its count.
                    var t = T(c); if (t != null) t.IsRunning = true; return null;
                }),
                ScriptMember.Call("Stop", "Timer.Stop(\"name\")", "Stops it", c =>
                {
                    var t = T(c); if (t != null) t.IsRunning = false; return null;
                }),
                ScriptMember.Call("Reset", "Timer.Reset(\"name\")", "Sets it back to the start", c =>
                {
                    // Only ElapsedTurns is cleared; a running timer keeps running.
                    var t = T(c); if (t != null) t.ElapsedTurns = 0; return null;
                }));
    }
}
