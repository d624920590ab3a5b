using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FenteZo.Core.Services;

/// <summary>
/// A FenteZo Input file: the player's words, one per line, in the order they were typed.
///
/// # FenteZo Input: &lt;adventure name&gt;   ← line 1, also the file type
/// # seed: 12345                            ← directives, before any command
/// look
/// open the envelope
/// # a note                                 ← comments after the first command are kept, not played
/// light the candle
/// </summary>
public class GniFile
{
    public const string Extension = ".gni";
    public const string FirstLinePrefix = "# FenteZo Input:";

    public string AdventureName { get; set; } = string.Empty;

    /// <summary>"seed: 123" style directives. They are not commands.</summary>
    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Commands and notes, in file order; replayed top to bottom.</summary>
    public List<string> Lines { get; } = new();

    /// <summary>
    /// Leading whitespace is ignored, so "  # x" counts as a comment and is never replayed.
    /// </summary>
    public static bool IsComment(string line) => line.TrimStart().StartsWith('#');

    /// <summary>The lines that are not comments.</summary>
    public int CommandCount => Lines.Count(l => !IsComment(l));

    /// <summary>
    /// This is null when the header is missing or is not an integer. The invariant culture makes
    /// "12345" parse the same on every machine.
    /// </summary>
    public int? Seed =>
        Headers.TryGetValue("seed", out string? s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)
            ? n
            : null;

    public string Version => Headers.GetValueOrDefault("version") ?? string.Empty;
    public string Language => Headers.GetValueOrDefault("language") ?? string.Empty;

    public static bool TryParse(string text, out GniFile file, out string error)
    {
        file = new GniFile();
        error = string.Empty;

        // CRLF and lone CR are both normalised to LF, so files from any platform split the same
        // way.
        string[] rows = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // A byte-order mark is stripped from the first line only.
        string first = rows.Length > 0 ? rows[0].TrimStart('\uFEFF').TrimEnd() : string.Empty;
        if (!first.StartsWith(FirstLinePrefix, StringComparison.OrdinalIgnoreCase))
        {
            error = $"First line must be \"{FirstLinePrefix} <adventure name>\".";
            return false;
        }
        // The name is everything after the prefix, trimmed. It may be empty.
        file.AdventureName = first[FirstLinePrefix.Length..].Trim();

        for (int i = 1; i < rows.Length; i++)
        {
            string row = rows[i].TrimEnd();
            // Blank lines are dropped, so they do not survive a parse and ToText round trip.
            if (row.Length == 0) continue;
            if (row.StartsWith('#'))
            {
                // "seed: 123" before any command is a directive; anything else is kept as a note.
                string note = row.TrimStart('#').Trim();
                int colon = note.IndexOf(':');
                // A directive is accepted only before anything has been added to Lines, including
                // a note. Its key must be non-empty with no spaces: "# seed: 5" is a header, "# my
                // note: x" is kept.
                if (file.Lines.Count == 0 && colon > 0 && !note[..colon].Contains(' '))
                    file.Headers[note[..colon].Trim()] = note[(colon + 1)..].Trim();
                else
                    file.Lines.Add(row.Trim()); // headers after the first command are notes
            }
            else file.Lines.Add(row.Trim());
        }
        return true;
    }

    public GniFile Clone()
    {
        var result = new GniFile { AdventureName = AdventureName };
        foreach ((string k, string v) in Headers)
            result.Headers[k] = v;
        result.Lines.AddRange(Lines);
        return result;
    }

    public string ToText()
    {
        var sb = new StringBuilder();
        // Headers are written before any line, which is the only place TryParse will read them
        // back as headers.
        sb.Append(FirstLinePrefix).Append(' ').AppendLine(AdventureName);
        foreach ((string name, string value) in Headers)
            sb.Append("# ").Append(name).Append(": ").AppendLine(value);
        foreach (string line in Lines)
            sb.AppendLine(line);
        return sb.ToString();
    }
}

/// <summary>
/// Records what the player typed, for replaying a test afterwards.
/// </summary>
public class InputRecorder
{
    private readonly GniFile _file = new();
    public IReadOnlyList<string> Lines => _file.Lines;
    public int Count => _file.CommandCount;

    /// <summary>Clear the slate and set up a fresh recording of this adventure with its seed.</summary>
    public void Start(string adventureName, string version, string language, int seed)
    {
        _file.AdventureName = adventureName;
        _file.Lines.Clear();
        _file.Headers.Clear();
        // The seed is always written. Version and language are written only when non-empty.
        _file.Headers["seed"] = seed.ToString(CultureInfo.InvariantCulture);
        if (!string.IsNullOrEmpty(version)) _file.Headers["version"] = version;
        if (!string.IsNullOrEmpty(language)) _file.Headers["language"] = language;
    }

    public void Append(string line)
    {
        // Blank input is never recorded, and nothing is recorded while IsRecording is false.
        if (!IsRecording || string.IsNullOrWhiteSpace(line)) return;
        _file.Lines.Add(line.Trim());
    }

    /// <summary>
    /// Unlike Start, this keeps the adventure name and headers, seed included.
    /// </summary>
    public void Clear() => _file.Lines.Clear();

    public void Load(GniFile file)
    {
        _file.AdventureName = file.AdventureName;
        _file.Headers.Clear();
        foreach ((string k, string v) in file.Headers)
            _file.Headers[k] = v;
        _file.Lines.Clear();
        _file.Lines.AddRange(file.Lines);
    }

    public bool IsRecording { get; set; } = true;

    /// <summary>A copy, for embedding in a save.</summary>
    public GniFile Snapshot() => _file.Clone();

    public string ToText() => _file.ToText();
}

/// <summary>
/// Plays recorded lines back as input.
/// </summary>
public class InputReplayer
{
    private readonly List<string> _lines;

    public InputReplayer(GniFile file, bool breakOnFailure)
    {
        // Comments are not commands and are skipped.
        _lines = file.Lines.Where(l => !GniFile.IsComment(l)).ToList();
        BreakOnFailure = breakOnFailure;
    }

    public bool BreakOnFailure { get; set; }

    /// <summary>Position of the next line <see cref="Next"/> will return, 0-based.</summary>
    public int Position { get; private set; }

    public int Count => _lines.Count;
    public bool IsFinished => Position >= _lines.Count;
    public int? StoppedAtLine { get; private set; }

    /// <summary>
    /// Position advances after the read, and null is returned once every command has been played.
    /// </summary>
    public string? Next() => IsFinished ? null : _lines[Position++];

    public bool Report(bool isFailure, bool isGameOver)
    {
        if (BreakOnFailure && isFailure)
        {
            // Next has already advanced Position, so the failed line is Position - 1. It is a
            // 0-based index among commands only, with comments excluded.
            StoppedAtLine = Position - 1;
            return true;
        }
        // Without a break on failure, replay stops only at game over.
        return isGameOver;
    }
}
