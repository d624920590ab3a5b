namespace FenteZo.Core.Scripting;

/// <summary>One 'script', 'procedure' or 'function' block of a <see cref="ScriptLibrary"/>.</summary>
public class LibraryScript
{
    public string Name { get; set; } = string.Empty;
    public LibraryScriptKind Kind { get; set; }
    public bool IsFunction => Kind == LibraryScriptKind.Function;

    /// <summary>A function's parameter names; empty for scripts and procedures.</summary>
    public List<string> Parameters { get; set; } = new();

    /// <summary>The body, exactly as written between the header and end lines.</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>The comment lines directly above the block, markers kept.</summary>
    public string LeadingComment { get; set; } = string.Empty;

    /// <summary>1-based line of the first body line within the library text.</summary>
    public int StartLine { get; set; }

    /// <summary>
    /// The entry as an adventure global script: a function as its definition
    /// (<c>function.Name(a, b)</c> … <c>endfunction</c>), a script or procedure as its body.
    /// </summary>
    public string ToGlobalSource() => IsFunction
        ? $"function.{Name}({string.Join(", ", Parameters)})\n{Text.TrimEnd()}\nendfunction"
        : Text;
}
