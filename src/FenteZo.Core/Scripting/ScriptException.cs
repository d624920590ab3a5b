using System.Text.RegularExpressions;

namespace FenteZo.Core.Scripting;

/// <summary>
/// An error in a script, raised by the lexer, the parser or a script handler. The line, where
/// known, is carried in the message as "line N".
/// </summary>
public class ScriptException : Exception
{
    private static readonly Regex LineRx = new(@"\bline (\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public ScriptException(string message) : base(message)
    {
    }

    /// <summary>The first "line N" in a message, or 0 when it names no line.</summary>
    public static int ExtractLine(string message)
    {
        Match m = LineRx.Match(message ?? string.Empty);
        return m.Success && int.TryParse(m.Groups[1].Value, out int line) ? line : 0;
    }
}
