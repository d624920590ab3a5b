using System;

namespace FenteZo.Core.Scripting
{
    /// <summary>
    /// The work a script run is allowed to do, counted rather than guessed at: steps and characters of produced text are counted the same way on every machine,
    /// and a wall clock serves only as a safety net.
    /// </summary>
    public sealed record ScriptLimits
    {
        /// <summary>The game server's budget for one player turn.</summary>
        public static readonly ScriptLimits Server = new ScriptLimits
        {
            MaxStepsPerTurn = 200000,
            MaxMillisPerTurn = 2000,
            MaxOutputCharsPerTurn = 100000,
            MaxStringLength = 100000,
            MaxUndoChars = 5L * 1024 * 1024
        };

        /// <summary>The game device's budget for one turn.</summary>
        public static readonly ScriptLimits Device = new ScriptLimits
        {
            MaxStepsPerTurn = 200000,
            MaxMillisPerTurn = 3000,
            MaxOutputCharsPerTurn = 100000,
            MaxStringLength = 100000,
            MaxUndoChars = 10L * 1024 * 1024
        };

        /// <summary>The authoring tool's own runs, with much higher caps and no undo budget.</summary>
        public static readonly ScriptLimits Designer = new ScriptLimits
        {
            MaxStepsPerTurn = 2000000,
            MaxMillisPerTurn = 20000,
            MaxOutputCharsPerTurn = 1000000,
            MaxStringLength = 1000000,
            MaxUndoChars = 0
        };

        /// <summary>The same limits with every budget but undo doubled, for game start.</summary>
        public ScriptLimits ForGameStart() => this with
        {
            MaxStepsPerTurn = MaxStepsPerTurn * 2,
            MaxMillisPerTurn = MaxMillisPerTurn * 2,
            MaxOutputCharsPerTurn = MaxOutputCharsPerTurn * 2,
            MaxStringLength = MaxStringLength * 2
        };

        /// <summary>Statements allowed per turn, across every script it runs.</summary>
        public int MaxStepsPerTurn { get; init; }
        /// <summary>Wall clock for one turn, checked every 1000 statements.</summary>
        public int MaxMillisPerTurn { get; init; }
        /// <summary>Visible output a turn may produce, so a loop around a print cannot grind on.</summary>
        public int MaxOutputCharsPerTurn { get; init; }
        /// <summary>The longest a string may get, so a doubling loop fails instead of growing without end.</summary>
        public int MaxStringLength { get; init; }
        /// <summary>Characters kept per turn for undo.</summary>
        public long MaxUndoChars { get; init; }
    }

    /// <summary>Thrown when a script run exceeds its turn's budget, so one runaway script cannot take the turn with it.</summary>
    public sealed class ScriptBudgetExceededException : Exception
    {
        /// <summary>
        /// Which budget ran out; Cancelled when the run was stopped from outside.
        /// </summary>
        public BudgetLimit Limit { get; }
        public string Context { get; }
        public long Used { get; }
        public long Allowed { get; }

        public ScriptBudgetExceededException(BudgetLimit limit, string context, long used, long allowed)
            : base(Describe(limit, context, used, allowed))
        {
            Limit = limit;
            Context = context;
            Used = used;
            Allowed = allowed;
        }

        /// <summary>
        /// The numbers use N0 in the current culture, so separators vary, e.g. "200,001" under
        /// en-US.
        /// </summary>
        static string Describe(BudgetLimit limit, string context, long used, long allowed)
        {
            // A null or empty context reads as "A script".
            string where = string.IsNullOrEmpty(context) ? "A script" : context;
            switch (limit)
            {
                case BudgetLimit.Steps:
                    return $"{where}: stopped after {used:N0} steps (limit {allowed:N0}). This usually means a loop or a chain of scripts that does far too much work.";
                case BudgetLimit.Time:
                    return $"{where}: stopped after {used:N0} ms (limit {allowed:N0} ms) of script time in one turn.";
                case BudgetLimit.Output:
                    return $"{where}: stopped after producing {used:N0} characters of output in one turn (limit {allowed:N0}).";
                case BudgetLimit.StringLength:
                    return $"{where}: stopped building a string of {used:N0} characters (limit {allowed:N0}).";
                default:
                    // Covers Cancelled and any other value.
                    return $"{where}: stopped because the request was cancelled.";
            }
        }
    }

    /// <summary>
    /// One turn's count of steps and output, checked against a ScriptLimits. Steps always tick and always limit; there is no unlimited mode.
    /// </summary>
    public sealed class TurnBudget
    {
        readonly ScriptLimits _limits;
        readonly Func<long> _nowMs;
        readonly long _startMs;
        readonly System.Threading.CancellationToken _cancel;
        long _steps;
        long _outputChars;

        public const int ClockCheckInterval = 1000;

        public TurnBudget(ScriptLimits limits, System.Threading.CancellationToken cancel = default, Func<long> nowMs = null)
        {
            _limits = limits;
            _cancel = cancel;
            // Any millisecond source works. The default, Environment.TickCount64, is not affected
            // by changes to the system date.
            _nowMs = nowMs ?? (() => Environment.TickCount64);
            // Time is counted from construction, not from the first step.
            _startMs = _nowMs();
        }

        public ScriptLimits Limits => _limits;
        public long StepsUsed => _steps;
        public long OutputCharsUsed => _outputChars;
        public long ElapsedMs => _nowMs() - _startMs;

        /// <summary>Called once per statement the interpreter runs. Checks cancellation and the clock every ClockCheckInterval steps.</summary>
        public void Step(string context)
        {
            // Pre-increment, so the step that goes over throws. With a limit of 200,000, step
            // 200,001 throws and reports 200,001 used.
            long steps = ++_steps;
            if (steps > _limits.MaxStepsPerTurn) throw new ScriptBudgetExceededException(BudgetLimit.Steps, context, _steps, _limits.MaxStepsPerTurn);
            // The clock and cancellation are read only at steps 1000, 2000 and so on. An overrun
            // can therefore go unnoticed for up to 999 steps, and the step limit is checked first.
            if (steps % ClockCheckInterval == 0)
            {
                // Allowed is 0 because cancellation has no budget to report.
                if (_cancel.IsCancellationRequested) throw new ScriptBudgetExceededException(BudgetLimit.Cancelled, context, _steps, 0);
                long ms = ElapsedMs;
                if (ms > _limits.MaxMillisPerTurn) throw new ScriptBudgetExceededException(BudgetLimit.Time, context, ms, _limits.MaxMillisPerTurn);
            }
        }

        public void Output(int chars, string context)
        {
            // The total is raised before the check, so the exception reports the amount including
            // the chars that went over. Reaching exactly the limit is allowed.
            _outputChars += chars;
            if (_outputChars > _limits.MaxOutputCharsPerTurn) throw new ScriptBudgetExceededException(BudgetLimit.Output, context, _outputChars, _limits.MaxOutputCharsPerTurn);
        }

        public void StringLength(int length, string context)
        {
            // Checks a single length without accumulating anything; a length equal to the limit is
            // allowed.
            if (length > _limits.MaxStringLength) throw new ScriptBudgetExceededException(BudgetLimit.StringLength, context, length, _limits.MaxStringLength);
        }
    }
}
