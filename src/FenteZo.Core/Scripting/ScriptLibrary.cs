namespace FenteZo.Core.Scripting;

/// <summary>
/// A script library (.gnl/.gnf text, read and written by <see cref="ScriptLibraryParser"/>): its
/// header and its script, procedure and function blocks in file order.
/// </summary>
public class ScriptLibrary
{
    /// <summary>The 'library:' header name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The file name the library was read from.</summary>
    public string SourceName { get; set; } = string.Empty;

    public string Language { get; set; } = string.Empty;
    public int FormatVersion { get; set; } = 1;
    public string Version { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    /// <summary>The 'requires:' engine level; 0 when not set.</summary>
    public int Requires { get; set; }

    /// <summary>The comment at the top of the file, markers kept.</summary>
    public string HeaderComment { get; set; } = string.Empty;

    public List<LibraryScript> Scripts { get; set; } = new();

    /// <summary>The scripts and procedures, without the functions.</summary>
    public IEnumerable<LibraryScript> Procedures => Scripts.Where(s => !s.IsFunction);

    /// <summary>The first script or procedure of that name, ignoring case; null when none.</summary>
    public LibraryScript? FindProcedure(string name) =>
        Procedures.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The first function of that name, ignoring case; null when none.</summary>
    public LibraryScript? FindFunction(string name) =>
        Scripts.FirstOrDefault(s => s.IsFunction && s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
}
