using FenteZo.Core.Models;
using System.Collections.Generic;
using System.Linq;

namespace FenteZo.Core.Scripting
{
    /// <summary>
    /// Result of a script execution
    /// </summary>
    public class ScriptResult : GameOutput
    {
        /// <summary>
        /// Gets or sets whether or not the game is over
        /// </summary>
        public bool GameOver { get; set; } = false;

        /// <summary>
        /// Game over message
        /// </summary>
        public string GameOverMsg { get; set; }

        /// <summary>
        /// Gets or sets whether exit was requested
        /// </summary>
        public bool ExitRequested { get; set; } = false;

        /// <summary>
        /// Gets or sets whether continue was requested
        /// </summary>
        public bool ContinueRequested { get; set; } = false;

        /// <summary>
        /// Return value
        /// </summary>
        public object ReturnValue { get; set; }

        /// <summary>
        /// Audio wait commands
        /// </summary>
        public List<AudioWaitCommand> AudioWaitCommands { get; } = new List<AudioWaitCommand>();

        /// <summary>
        /// Current errors
        /// </summary>
        public List<string> Errors { get; } = new List<string>();

        /// <summary>
        /// Creates a script result from some text
        /// </summary>
        /// <param name="line">Line to create a script result from</param>
        /// <returns>Created script result</returns>
        public static ScriptResult FromText(string line)
        {
            return new ScriptResult() { OutputLines = { line } };
        }

        /// <summary>
        /// Adds output to the result
        /// </summary>
        /// <param name="other">Other game output to add</param>
        public override void AddOutput(GameOutput other)
        {
            base.AddOutput(other);

            // Check for script result
            var scriptResult = other as ScriptResult;
            // Any GameOutput can be merged, but only a ScriptResult carries audio wait commands.
            // Errors and flags are merged only through AddResult.
            if(scriptResult != null)
            {
                AudioWaitCommands.AddRange(scriptResult.AudioWaitCommands);
            }
        }

        /// <summary>
        /// Adds a script result to the current result
        /// </summary>
        /// <param name="other">Other script result add</param>
        public void AddResult(ScriptResult other)
        {
            // This goes through AddOutput so the audio wait commands are merged too. ReturnValue
            // is never taken from the other result.
            AddOutput(other);
            // Merged flags only ever turn on. A false flag in the other result never clears one
            // already set here.
            if(other.GameOver)
            {
                GameOver = true;
                // The last merged result that ended the game supplies the message, replacing any
                // earlier one, even with null.
                GameOverMsg = other.GameOverMsg;
            }

            if(other.ExitRequested)
            {
                ExitRequested = true;
            }

            if(other.ContinueRequested)
            {
                ContinueRequested = true;
            }

            Errors.AddRange(other.Errors);
        }
    }
}
