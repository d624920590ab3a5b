/*
 * Parses the script-library text into a ScriptLibrary plus a list of diagnostics, and writes a
 * library back out as text. Parse normalises line endings and walks the lines once. Comment lines
 * wait in a pending list until a block header claims them, or, before the first block, until the
 * header comment does. Header 'key: value' lines count only before the first block. Each block
 * header goes through ParseBlockHeader. ReadBody then copies lines up to the end marker and
 * returns that marker's index, so the main loop resumes after it, and ScanString keeps an end
 * marker inside a multi-line string from closing the body.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace FenteZo.Core.Scripting
{
    /// <summary>
    /// Reads and writes the standalone script-library form: a short 'name: value' header, then any number of 'script NAME' / 'endscript' blocks. '#' and '//'
    /// open comments; a comment directly above a block belongs to it, a comment at the top becomes the file's own description.
    /// Parsing is forgiving (a broken block ends where the valid text does) but it never throws: everything it could not understand is a diagnostic.
    /// Paragraphs are never joined, wrapped or re-indented.
    /// </summary>
    public static class ScriptLibraryParser
    {
        /// <summary>
        /// Library is null only when the size check fails; every other problem leaves a library and
        /// adds diagnostics. A sourceName ending in '.gnl' makes function blocks an error.
        /// </summary>
        public static ScriptLibraryParseResult Parse(string text, string sourceName = "")
        {
            List<LibraryDiagnostic> diags = new List<LibraryDiagnostic>();
            if (text == null) text = string.Empty;
            // Dropping a leading byte-order mark lets the first header key still match KeyValueRx.
            if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
            // The limit is in UTF-8 bytes, not characters, so 100,000 three-byte characters
            // (300,000 bytes) exceed the 262,144-byte cap.
            if (Encoding.UTF8.GetByteCount(text) > 256 * 1024)
            {
                diags.Add(new LibraryDiagnostic(LibraryDiagnosticSeverity.Error, 0, "Library is larger than 256 KB."));
                return new ScriptLibraryParseResult { Library = null, Diagnostics = diags };
            }

            bool isGnl = sourceName != null && sourceName.EndsWith(".gnl", StringComparison.OrdinalIgnoreCase);
            ScriptLibrary lib = new ScriptLibrary { SourceName = sourceName };
            // CRLF is replaced before lone CR, so 'a\r\nb' splits into two lines rather than
            // three; the extra empty line would otherwise flush a pending comment.
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            List<string> pending = new List<string>();
            // Scripts and functions keep separate name sets, so a script and a function may share
            // a name, while 'Foo' and 'foo' of the same kind clash.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> funcNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only a non-empty 'library:' value sets this, and a later empty 'library:' clears it
            // again.
            bool sawLibraryKey = false;

            for (int i = 0; i < lines.Length; i++)
            {
                int lineNo = i + 1;
                string line = lines[i];
                string t = line.Trim();

                // A blank line ends a comment run: before any block it joins the header comment,
                // after one it is dropped with an Info note on the line above.
                if (t.Length == 0)
                {
                    if (lib.Scripts.Count == 0 && pending.Count > 0) lib.HeaderComment = JoinComment(lib.HeaderComment, pending);
                    else if (pending.Count > 0) diags.Add(new LibraryDiagnostic(LibraryDiagnosticSeverity.Info, lineNo - 1, "A comment not attached to a script was dropped."));
                    pending.Clear();
                    continue;
                }

                if (IsComment(t))
                {
                    pending.Add(line.TrimStart().TrimEnd());
                    continue;
                }

                // FirstWord stops at '(', so 'function F(a)' still yields 'function'.
                string head = FirstWord(t);
                bool isFunc = head.Equals("function", StringComparison.OrdinalIgnoreCase);
                bool isScriptOrProcedure = head.Equals("script", StringComparison.OrdinalIgnoreCase) || head.Equals("procedure", StringComparison.OrdinalIgnoreCase);
                if (isFunc && isGnl)
                {
                    diags.Add(new LibraryDiagnostic(LibraryDiagnosticSeverity.Error, lineNo, "A .gnl script library holds scripts only. Put functions in a .gnf library and import it into the adventure."));
                    pending.Clear();
                    // The function block is consumed through its end marker and thrown away, so
                    // its body lines are not reported as stray text.
                    i = ReadBody(lines, i + 1, true, null, diags);
                }
                else if (isFunc || isScriptOrProcedure)
                {
                    // The pending comment is taken even if the header then fails, and is lost with
                    // the discarded block.
                    LibraryScript block = new LibraryScript { LeadingComment = string.Join("\n", pending) };
                    pending.Clear();
                    if (!ParseBlockHeader(t, lineNo, isFunc, block, diags))
                    {
                        // A header that fails still has its body skipped, for the same reason as
                        // the .gnl case above.
                        i = ReadBody(lines, i + 1, isFunc, null, diags);
                        continue;
                    }
                    block.StartLine = lineNo + 1;
                    HashSet<string> taken = isFunc ? funcNames : names;
                    // A duplicate is still added to Scripts; the clash is only reported.
                    if (!taken.Add(block.Name)) diags.Add(new LibraryDiagnostic(LibraryDiagnosticSeverity.Error, lineNo, $"Duplicate {(isFunc ? "function" : "script")} name '{block.Name}'."));
                    int end = ReadBody(lines, i + 1, isFunc, block, diags);
                    // An end index equal to lines.Length means the file ran out, and the block
                    // keeps every remaining line as its body.
                    if (end >= lines.Length) diags.Add(new LibraryDiagnostic(LibraryDiagnosticSeverity.Error, lineNo, $"'{block.Name}' has no {(isFunc ? "endfunction" : "endscript")}."));
                    lib.Scripts.Add(block);
                    // i lands on the end marker and the loop's increment moves past it; at
                    // lines.Length the loop simply stops.
                    i = end;
                }
                else
                {
                    Match kv = KeyValueRx.Match(t);
                    // Key-value lines after the first block fall through to the error below. A
                    // comment pending above a header key moves into the header comment.
                    if (kv.Success && lib.Scripts.Count == 0)
                    {
                        ApplyHeader(lib, kv.Groups[1].Value, kv.Groups[2].Value.Trim(), lineNo, diags, ref sawLibraryKey);
                        if (pending.Count > 0)
                        {
                            lib.HeaderComment = JoinComment(lib.HeaderComment, pending);
                            pending.Clear();
                        }
                        continue;
                    }
                    diags.Add(new LibraryDiagnostic(LibraryDiagnosticSeverity.Error, lineNo, "Unexpected text outside a script block."));
                }
            }

            if (!sawLibraryKey) diags.Add(new LibraryDiagnostic(LibraryDiagnosticSeverity.Error, 0, "Header is missing the required 'library:' name."));
            return new ScriptLibraryParseResult { Library = lib, Diagnostics = diags };
        }

        /// <summary>A fresh, valid library with no scripts, for the New command.</summary>
        public static ScriptLibrary CreateTemplate(string name)
        {
            // FormatVersion 1 and Version '1.0' are set so the template writes a complete header;
            // a blank name falls back to 'New Library'.
            return new ScriptLibrary { Name = string.IsNullOrWhiteSpace(name) ? "New Library" : name.Trim(), FormatVersion = 1, Version = "1.0" };
        }

        /// <summary>Renders a library back to text: header, then each script's comment, header, body and end. Bodies are written exactly as stored.</summary>
        public static string ToText(ScriptLibrary lib)
        {
            StringBuilder sb = new StringBuilder();
            // A blank line separates the header comment from the keys.
            if (!string.IsNullOrWhiteSpace(lib.HeaderComment)) sb.Append(lib.HeaderComment.TrimEnd()).Append('\n').Append('\n');
            sb.Append("library: ").Append(lib.Name).Append('\n');
            // Optional keys are written only when non-empty, requires only when positive, and
            // format always.
            if (lib.Language.Length > 0) sb.Append("language: ").Append(lib.Language).Append('\n');
            sb.Append("format: ").Append(lib.FormatVersion).Append('\n');
            if (lib.Version.Length > 0) sb.Append("version: ").Append(lib.Version).Append('\n');
            if (lib.Author.Length > 0) sb.Append("author: ").Append(lib.Author).Append('\n');
            if (lib.Description.Length > 0) sb.Append("description: ").Append(lib.Description).Append('\n');
            if (lib.Requires > 0) sb.Append("requires: ").Append(lib.Requires).Append('\n');
            foreach (LibraryScript s in lib.Scripts)
            {
                // This blank line flushes any pending comment on reparse, so the comment written
                // just below attaches to the next block rather than being dropped.
                sb.Append('\n');
                if (!string.IsNullOrWhiteSpace(s.LeadingComment)) sb.Append(s.LeadingComment.TrimEnd()).Append('\n');
                // Parameters are joined with ', '; the parser trims entries, so they read back
                // unchanged.
                if (s.IsFunction) sb.Append("function ").Append(s.Name).Append('(').Append(string.Join(", ", s.Parameters)).Append(")\n");
                else sb.Append(s.Kind == LibraryScriptKind.Procedure ? "procedure " : "script ").Append(s.Name).Append('\n');
                // Trailing line breaks are trimmed and exactly one is added; an empty body puts
                // the end marker directly under the header.
                if (s.Text.Length > 0) sb.Append(s.Text.TrimEnd('\n', '\r')).Append('\n');
                sb.Append(s.IsFunction ? "endfunction" : "endscript").Append('\n');
            }
            return sb.ToString();
        }

        // ---- internals ----

        static readonly Regex NameRx = new Regex("^[A-Za-z][A-Za-z0-9_]*$", RegexOptions.Compiled);
        /// <summary>
        /// Key starts with a letter or underscore and the value is everything after the first
        /// colon: 'library: My Lib' gives 'library' and 'My Lib'.
        /// </summary>
        static readonly Regex KeyValueRx = new Regex("^([A-Za-z_][A-Za-z0-9_]*)\\s*:\\s*(.*)$", RegexOptions.Compiled);
        /// <summary>
        /// Any non-space name is captured so a bad one can be rejected by NameRx with the naming
        /// message.
        /// </summary>
        static readonly Regex ScriptHeaderRx = new Regex("^(script|procedure)\\s+(\\S+)\\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The parameter list cannot contain ')', and nothing may follow the closing parenthesis.
        /// </summary>
        static readonly Regex FunctionHeaderRx = new Regex("^function\\s+([A-Za-z][A-Za-z0-9_]*)\\s*\\(([^)]*)\\)\\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Used only to warn about keys that ApplyHeader does not recognise.
        /// </summary>
        static readonly HashSet<string> KnownKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "library", "language", "format", "version", "author", "description", "requires" };

        /// <summary>
        /// Fills Kind, Name and, for functions, Parameters; on failure it adds one diagnostic and
        /// returns false, and the caller discards the block.
        /// </summary>
        static bool ParseBlockHeader(string t, int lineNo, bool isFunc, LibraryScript block, List<LibraryDiagnostic> diags)
        {
            if (isFunc)
            {
                Match m = FunctionHeaderRx.Match(t);
                if (!m.Success)
                {
                    diags.Add(new LibraryDiagnostic(LibraryDiagnosticSeverity.Error, lineNo, "Expected 'function Name(param, ...)'."));
                    return false;
                }
                block.Kind = LibraryScriptKind.Function;
                block.Name = m.Groups[1].Value;
                // Empty entries are removed and the rest trimmed, so 'a, ,b' gives a and b, while
                // 'a b' fails as one invalid name.
                foreach (string p in m.Groups[2].Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    // The first bad parameter stops the header.
                    if (!NameRx.IsMatch(p)) { diags.Add(new LibraryDiagnostic(LibraryDiagnosticSeverity.Error, lineNo, $"Invalid parameter name '{p}'.")); return false; }
                    block.Parameters.Add(p);
                }
                return true;
            }
            Match m2 = ScriptHeaderRx.Match(t);
            // 'script 1abc' matches the regex but fails NameRx; 'script a b' fails the regex
            // because only whitespace may follow the name.
            if (!m2.Success || !NameRx.IsMatch(m2.Groups[2].Value))
            {
                diags.Add(new LibraryDiagnostic(LibraryDiagnosticSeverity.Error, lineNo, "Script names use letters, digits and underscore, starting with a letter."));
                return false;
            }
            block.Kind = m2.Groups[1].Value.Equals("procedure", StringComparison.OrdinalIgnoreCase) ? LibraryScriptKind.Procedure : LibraryScriptKind.Script;
            block.Name = m2.Groups[2].Value;
            return true;
        }

        /// <summary>Collects body lines until the matching end marker. Returns the index of that marker (or lines.Length when there is none). The body is copied
        /// verbatim; the only thing inspected is whether the end marker sits outside a string, so a multi-line string holding it is not mistaken for one.</summary>
        static int ReadBody(string[] lines, int start, bool isFunc, LibraryScript block, List<LibraryDiagnostic> diags)
        {
            List<string> body = new List<string>();
            // Carried from line to line, so an end marker is recognised only when the line starts
            // outside a string.
            bool inString = false;
            for (int i = start; i < lines.Length; i++)
            {
                string raw = lines[i];
                if (!inString)
                {
                    string t = raw.Trim();
                    string head = FirstWord(t);
                    bool isEnd = head.Equals("endscript", StringComparison.OrdinalIgnoreCase);
                    bool isFnEnd = head.Equals("endfunction", StringComparison.OrdinalIgnoreCase);
                    // Either end marker closes the body; the wrong one still closes it but is
                    // reported on its 1-based line.
                    if (isEnd || isFnEnd)
                    {
                        if (isFnEnd != isFunc) diags.Add(new LibraryDiagnostic(LibraryDiagnosticSeverity.Error, i + 1, $"Expected {(isFunc ? "endfunction" : "endscript")}."));
                        if (block != null) block.Text = string.Join("\n", body);
                        // The marker line itself is not part of the body.
                        return i;
                    }
                }
                // Body lines are scanned for quotes only to update inString; they are stored
                // unchanged.
                inString = ScanString(raw, inString);
                body.Add(raw);
            }
            // With no end marker, every line to the end of the file becomes the body.
            if (block != null) block.Text = string.Join("\n", body);
            return lines.Length;
        }

        /// <summary>Tracks string literals just far enough to know whether the next line starts inside a string.</summary>
        static bool ScanString(string line, bool inString)
        {
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inString)
                {
                    // A backslash skips the next character, so '\"' does not close the string; a
                    // trailing backslash leaves the string open.
                    if (c == '\\') i++;
                    else if (c == '"') inString = false;
                }
                else
                {
                    // Outside a string, '#' or '//' starts a comment, so a quote in a comment
                    // opens nothing.
                    if (c == '"') inString = true;
                    else if (c == '#' || (c == '/' && i + 1 < line.Length && line[i + 1] == '/')) break;
                }
            }
            return inString;
        }

        static void ApplyHeader(ScriptLibrary lib, string key, string value, int lineNo, List<LibraryDiagnostic> diags, ref bool sawLibraryKey)
        {
            // Keys match case-insensitively; the value arrives already trimmed.
            switch (key.ToLowerInvariant())
            {
                case "library":
                    lib.Name = value;
                    // A later empty 'library:' line clears a flag an earlier one set.
                    sawLibraryKey = value.Length > 0;
                    if (!sawLibraryKey) diags.Add(new LibraryDiagnostic(LibraryDiagnosticSeverity.Error, lineNo, "'library:' needs a name."));
                    break;
                case "language":
                    lib.Language = value;
                    break;
                case "version":
                    lib.Version = value;
                    break;
                case "author":
                    lib.Author = value;
                    break;
                case "description":
                    lib.Description = value;
                    break;
                case "format":
                    // A non-number leaves FormatVersion unchanged.
                    if (!int.TryParse(value, out int fmt))
                    {
                        diags.Add(new LibraryDiagnostic(LibraryDiagnosticSeverity.Error, lineNo, "'format:' must be a whole number."));
                        break;
                    }
                    lib.FormatVersion = fmt;
                    // A format above 1 is still stored; only the error is added.
                    if (fmt > 1) diags.Add(new LibraryDiagnostic(LibraryDiagnosticSeverity.Error, lineNo, $"This library needs a newer FenteZo."));
                    break;
                case "requires":
                    if (!int.TryParse(value, out int req))
                    {
                        diags.Add(new LibraryDiagnostic(LibraryDiagnosticSeverity.Error, lineNo, "'requires:' must be a whole number."));
                        break;
                    }
                    lib.Requires = req;
                    break;
            }
            // Every key the switch handles is in KnownKeys, so an unknown key is warned about and
            // otherwise ignored.
            if (!KnownKeys.Contains(key)) diags.Add(new LibraryDiagnostic(LibraryDiagnosticSeverity.Warning, lineNo, $"Unknown header key '{key}'."));
        }

        static bool IsComment(string t)
        {
            // t is already trimmed, so indented comments count too.
            return t.StartsWith('#') || t.StartsWith("//");
        }

        /// <summary>The first whitespace-delimited word, stopping at '(' too so a function header with no space ('function Name(a)') still reads as 'function'.</summary>
        static string FirstWord(string t)
        {
            // Example: 'function(x)' gives 'function', and 'endscript  # done' gives 'endscript'.
            int i = 0;
            while (i < t.Length && !char.IsWhiteSpace(t[i]) && t[i] != '(') i++;
            return t.Substring(0, i);
        }

        static string JoinComment(string existing, List<string> add)
        {
            // Runs are joined with a single line break, so a blank line between two runs is not
            // kept: '# a' plus '# b' gives '# a\n# b'.
            return existing.Length == 0 ? string.Join("\n", add) : existing + "\n" + string.Join("\n", add);
        }
    }
}
