/*
 * Loads script libraries from text or a stream and holds one default library. TryLoad returns the
 * parsed library only when the parser reports no errors, and hands back the diagnostics either
 * way. The default is built once, on first use of Default, from the embedded resource whose name
 * ends with the default suffix. If no such resource exists or it fails to parse, a template
 * library is used instead.
 */
using System.Reflection;
using FenteZo.Core.Scripting;

namespace FenteZo.Core.Services;

public static class ScriptLibraryService
{
    const string DefaultResourceSuffix = "Resources.Scripts.default.gnl";

    static readonly Lazy<ScriptLibrary> _default = new(LoadDefault);

    public static ScriptLibrary Default => _default.Value;

    public static ScriptLibrary? TryLoad(string text, string sourceName, out List<LibraryDiagnostic> diagnostics)
    {
        var parsed = ScriptLibraryParser.Parse(text, sourceName);
        diagnostics = parsed.Diagnostics;
        return parsed.HasErrors ? null : parsed.Library;
    }

    public static ScriptLibrary? TryLoad(Stream stream, string sourceName, out List<LibraryDiagnostic> diagnostics)
    {
        // Disposing the reader also closes the caller's stream.
        using var reader = new StreamReader(stream);
        return TryLoad(reader.ReadToEnd(), sourceName, out diagnostics);
    }

    static ScriptLibrary LoadDefault()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(DefaultResourceSuffix, StringComparison.OrdinalIgnoreCase));
        if (resource is not null)
        {
            using var stream = assembly.GetManifestResourceStream(resource);
            // Diagnostics are dropped here; a resource that fails to parse falls through to the
            // template.
            if (stream is not null && TryLoad(stream, "default.gnl", out _) is { } library)
            {
                return library;
            }
        }
        return ScriptLibraryParser.CreateTemplate("Engine default");
    }
}
