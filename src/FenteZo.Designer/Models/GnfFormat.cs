/*
 * Models a script library of named functions and scripts, and converts it to and from text. Parse
 * picks the format by content: text whose first character after any BOM, space, tab or line break
 * is '{' is read as JSON. Anything else goes to ScriptLibraryParser, whose entries are split into
 * Functions or Scripts by IsFunction, with their leading comments reduced to plain descriptions.
 * ToText reverses this through ScriptLibraryParser.ToText, so Save always writes native text even
 * when the library came from JSON. Parse errors go into the out list instead of being thrown, but
 * file-reading exceptions from Load and Save are not caught.
 */
namespace FenteZo.Designer.Models;

using System.Collections.Generic;
using System.Linq;
using FenteZo.Core.Scripting;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

public class GnfFunction
{
    public string       Version     { get; set; } = "1.0";
    public string       Description { get; set; } = "";
    public List<string> Parameters  { get; set; } = [];
    public string       Body        { get; set; } = "";
}

public class GnfScript
{
    public string Version     { get; set; } = "1.0";
    public string Description { get; set; } = "";
    public string Body        { get; set; } = "";
}

public class GnfLibrary
{
    public string                        LibraryName  { get; set; } = "";
    public string                        Author       { get; set; } = "";
    public string                        Version      { get; set; } = "1.0";
    public string                        Description  { get; set; } = "";
    public string                        Created      { get; set; } = "";
    public string                        LastModified { get; set; } = "";
    public Dictionary<string, GnfFunction> Functions  { get; set; } = [];
    public Dictionary<string, GnfScript>   Scripts    { get; set; } = [];

    /// <summary>
    /// Full declaration source for a function, in the language the blocks are authored in,
    /// e.g. <c>function.Sum(a, b)\n    return a + b\nendfunction</c>.
    /// </summary>
    public string GetFunctionSource(string name)
    {
        if (!Functions.TryGetValue(name, out var fn))
            return "";
        // Example: name Sum with parameters [a, b] and body "    return a + b\n\n" gives
        // "function.Sum(a, b)\n    return a + b\nendfunction". The body keeps its own indentation,
        // and only trailing whitespace is trimmed. An unknown name returns "".
        return $"function.{name}({string.Join(", ", fn.Parameters)})\n{fn.Body.TrimEnd()}\nendfunction";
    }

    public static GnfLibrary Load(string path, out List<string> errors)
        => Parse(File.ReadAllText(path), Path.GetFileName(path), out errors);

    /// <summary>
    /// Reads both library formats: the native <c>.gnl</c> text (auto-detected by content,
    /// so .json libraries keep loading) and the legacy JSON envelope.
    /// </summary>
    public static GnfLibrary Parse(string text, string sourceName, out List<string> errors)
    {
        errors = [];

        if (text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n').StartsWith("{"))
        {
            try
            {
                // Property names match regardless of case. A JSON literal null yields an empty
                // library with no error.
                return JsonSerializer.Deserialize<GnfLibrary>(text, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                       ?? new GnfLibrary();
            }
            catch (JsonException ex)
            {
                // Only JsonException is caught here; the caller still gets a usable empty library
                // plus one message.
                errors.Add("Not a valid library file: " + ex.Message);
                return new GnfLibrary();
            }
        }

        var parsed = ScriptLibraryParser.Parse(text, sourceName);
        // Errors are collected even when a library is also produced, so the caller can receive
        // both data and messages.
        errors.AddRange(parsed.Errors.Select(e => e.ToString()));

        var lib = new GnfLibrary();
        if (parsed.Library == null)
            return lib;

        var src = parsed.Library;
        lib.LibraryName = src.Name;
        lib.Author      = src.Author;
        // An empty version becomes "1.0"; every entry below also copies this library version, so
        // per-entry versions never survive a trip through the native text.
        lib.Version     = src.Version.Length > 0 ? src.Version : "1.0";
        lib.Description = src.Description;

        foreach (var script in src.Scripts)
        {
            // Example: "  # Adds two numbers\n#\n// sums" becomes "Adds two numbers\nsums". The
            // bare "#" line is dropped, so blank lines inside a description are lost. Leading '#'
            // or '/' characters that belong to the text itself are removed too.
            string description = StripCommentMarkers(script.LeadingComment);
            if (script.IsFunction)
            {
                // The indexer overwrites, so a later entry with the same name replaces an earlier
                // one. A function and a script can still share a name, because they live in
                // separate dictionaries.
                lib.Functions[script.Name] = new GnfFunction
                {
                    Version     = lib.Version,
                    Description = description,
                    Parameters  = new List<string>(script.Parameters),
                    Body        = script.Text,
                };
            }
            else
            {
                lib.Scripts[script.Name] = new GnfScript
                {
                    Version     = lib.Version,
                    Description = description,
                    Body        = script.Text,
                };
            }
        }

        return lib;
    }

    /// <summary>The library rendered as native <c>.gnl</c> text, ready to save or edit.</summary>
    public string ToText()
    {
        // Only the name, author, version and description are copied, so Created and LastModified
        // are not passed on.
        var library = new ScriptLibrary
        {
            Name        = LibraryName,
            Author      = Author,
            Version     = Version,
            Description = Description,
        };

        // All functions are added before any scripts; entries carry no per-entry Version.
        foreach (var (name, fn) in Functions)
            library.Scripts.Add(new LibraryScript
            {
                Name          = name,
                Kind          = LibraryScriptKind.Function,
                Parameters    = new List<string>(fn.Parameters),
                Text          = fn.Body,
                LeadingComment = AddCommentMarkers(fn.Description),
            });

        foreach (var (name, script) in Scripts)
            library.Scripts.Add(new LibraryScript
            {
                Name          = name,
                Kind          = LibraryScriptKind.Script,
                Text          = script.Body,
                LeadingComment = AddCommentMarkers(script.Description),
            });

        return ScriptLibraryParser.ToText(library);
    }

    public void Save(string path) => File.WriteAllText(path, ToText());

    /// <summary>Descriptions are stored comment-free; the file format wraps them in # lines.</summary>
    private static string StripCommentMarkers(string comment)
        => string.Join("\n", comment.Split('\n')
                                    .Select(l => l.TrimStart().TrimStart('#', '/').Trim())
                                    .Where(l => l.Length > 0));

    /// <summary>
    /// Blank or whitespace text gives "". Otherwise carriage returns are dropped and each line is
    /// prefixed, so "Adds two\nnumbers" becomes "# Adds two\n# numbers", which StripCommentMarkers
    /// turns back into the same two lines.
    /// </summary>
    private static string AddCommentMarkers(string text)
        => string.IsNullOrWhiteSpace(text)
            ? ""
            : string.Join("\n", text.Replace("\r", "").Split('\n').Select(l => "# " + l));
}
