using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace FenteZo.Core.Services;

/// <summary>
/// Resolves prerecorded voice clips. A profile pack may ship a manifest that maps a normalized
/// (voice, text) pair to an audio file inside the pack folder. This service loads that manifest and
/// answers "is there a clip for this line, and where is it on disk".
///
/// Matching normalization strips markup, trims, collapses whitespace runs to a single space and
/// lowercases invariantly.
///
/// Manifest entries may carry the optional <c>IsDynamic</c> / <c>MaxSlotChars</c> fields. Dynamic
/// entries become templates whose runtime-filled parts are matched as capture groups; the text of
/// non-dynamic entries is recorded so that lines with runtime-filled parts can be assessed.
/// </summary>
public class VoiceClipResolver
{
    /// <summary>
    /// Keys have the form "normalised text|lowercased voice". For example, "Hello,  World" spoken
    /// by "Narrator" becomes "hello, world|narrator".
    /// </summary>
    private readonly Dictionary<string, string> _lookup = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Dynamic templates (manifest entries with <c>IsDynamic: true</c>) to match lines
    /// against. Empty when the manifest has no dynamic entries.
    /// </summary>
    private readonly List<DynamicTemplate> _templates = [];

    /// <summary>
    /// Recorded text values (every non-dynamic entry's <c>CleanText</c>, normalized, with its voice),
    /// so a part whose text is recorded is not counted as unknown.
    /// </summary>
    private readonly HashSet<string> _knownText = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Matches an author's literal [dynamic] placeholder or a braced expression containing a dot
    /// or an opening parenthesis — the bits that are filled at runtime.
    /// </summary>
    private static readonly Regex SlotPattern = new Regex(@"\[dynamic\]|\{[^}]*[.(][^}]*\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// True when a manifest has been loaded.
    /// </summary>
    public bool IsLoaded => _packRootPath != null && _lookup.Count > 0;

    /// <summary>
    /// Amount of (voice, text) entries loaded.
    /// </summary>
    public int ClipCount => _lookup.Count;

    private string? _packRootPath;

    /// <summary>
    /// Default per-slot cap for dynamic bits when a manifest entry has no per-entry value.
    /// </summary>
    public const int DefaultMaxSlotChars = 20;

    /// <summary>
    /// Loads the clip manifest for a profile pack.
    /// </summary>
    /// <param name="manifestJson">The raw manifest.json content.</param>
    /// <param name="packRootPath">Absolute folder path of the profile pack (entries are relative to it).</param>
    public void LoadManifest(string manifestJson, string packRootPath)
    {
        // All state is reset before parsing. A manifest that fails to parse or lacks Entries
        // therefore leaves nothing loaded, and IsLoaded stays false.
        _packRootPath = packRootPath;
        _lookup.Clear();
        _templates.Clear();
        _knownText.Clear();

        using var doc = System.Text.Json.JsonDocument.Parse(manifestJson);
        if (!doc.RootElement.TryGetProperty("Entries", out var entries))
            return;

        // Entries must be a JSON array, because EnumerateArray throws for any other value kind.
        foreach (var clip in entries.EnumerateArray())
        {
            var text = clip.TryGetProperty("CleanText", out var cleanTextEl) ? cleanTextEl.GetString() : null;
            var voice = clip.TryGetProperty("Voice", out var voiceEl) ? voiceEl.GetString() : null;
            var filePath = clip.TryGetProperty("AudioFilePath", out var pathEl) ? pathEl.GetString() : null;

            // This runs before the audio-path check, so dynamic templates and recorded text do not
            // need an AudioFilePath of their own.
            RegisterTemplateOrKnownText(clip, text, voice);

            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(voice) || string.IsNullOrEmpty(filePath))
                continue;

            // Manifests may carry the entry filename bare; resolve against the clips/ folder.
            if (!filePath.Contains('/') && !filePath.Contains('\\'))
                filePath = "clips/" + filePath;

            var key = NormaliseForMatch(text) + "|" + voice.ToLowerInvariant();
            // When two entries share the same normalised text and voice, the first one in the
            // manifest wins.
            _lookup.TryAdd(key, filePath);
        }
    }

    /// <summary>
    /// Registers one manifest entry's dynamic-aware fields: a dynamic entry becomes a matching
    /// template (its placeholders become capture groups); a non-dynamic entry's
    /// text joins the recorded values.
    /// </summary>
    private void RegisterTemplateOrKnownText(System.Text.Json.JsonElement clip, string? text, string? voice)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(voice))
            return;

        var voiceKey = voice.ToLowerInvariant();
        var normalised = NormaliseForMatch(text);

        // Only the JSON literal true counts as dynamic. A string "true" or a number does not.
        var isDynamic = clip.TryGetProperty("IsDynamic", out var dynEl) && dynEl.ValueKind == System.Text.Json.JsonValueKind.True;
        if (!isDynamic)
        {
            _knownText.Add(normalised + "|" + voiceKey);
            return;
        }

        // A dynamic entry must contain at least one placeholder to be usable as a template.
        if (SlotPattern.Matches(normalised).Count == 0)
            return;

        // MaxSlotChars must be an integral JSON number within Int32 range, because GetInt32 throws
        // otherwise.
        var maxChars = clip.TryGetProperty("MaxSlotChars", out var capEl) && capEl.ValueKind == System.Text.Json.JsonValueKind.Number
            ? capEl.GetInt32()
            : DefaultMaxSlotChars;

        // Each fixed run between placeholders is Regex-escaped so metacharacters in the author's
        // own text match literally, while each placeholder becomes a capture group.
        var parts = SlotPattern.Split(normalised);
        // For example, "you found {item.name} here" splits into "you found " and " here". This
        // gives a pattern equivalent to ^you found (.+?) here$ with LiteralChars 10 + 5 = 15. The
        // anchors force the whole part to match.
        var regexText = "^" + string.Join("(.+?)", parts.Select(System.Text.RegularExpressions.Regex.Escape)) + "$";

        _templates.Add(new DynamicTemplate(
            voiceKey,
            new System.Text.RegularExpressions.Regex(
                regexText,
                RegexOptions.Singleline | RegexOptions.CultureInvariant,
                System.TimeSpan.FromMilliseconds(50)),
            maxChars,
            parts.Sum(p => p.Length)));
    }

    /// <summary>
    /// True when a part of the line matches a dynamic template with a filled bit longer than the
    /// template's per-slot cap, when matching timed out, or when a template matched while another
    /// part of the line is neither a clip, a template match nor recorded text.
    /// </summary>
    public bool ExceedsDynamicLimits(string text, string voiceKey)
        => Assess(text, voiceKey).Exceeds;

    /// <summary>
    /// True when the line is a recognised dynamic line: no limit is exceeded, at least one template
    /// with fixed text matched, no part is unknown and no template without fixed text matched.
    /// </summary>
    public bool IsRecognisedDynamicLine(string text, string voiceKey)
    {
        var assessment = Assess(text, voiceKey);
        return !assessment.Exceeds && assessment.SpecificMatched && !assessment.Unknown && !assessment.BareOnly;
    }

    /// <summary>
    /// Shared walk for the two dynamic queries. Each sentence part without its own clip is matched
    /// against the voice's templates, picking the one with the most fixed text; every filled bit
    /// (group) must not exceed the template's per-slot cap. A part without a template match
    /// whose text is not recorded counts as unknown.
    /// </summary>
    private DynamicAssessment Assess(string text, string voiceKey)
    {
        // With no templates, or no parts after splitting, every flag is false: nothing exceeds and
        // nothing is recognised.
        if (_templates.Count == 0)
            return default;

        var fragments = SpeechSentenceSplitter.Split(text);
        if (fragments.Count == 0)
            return default;

        var vk = voiceKey.ToLowerInvariant();
        var templateMatched = false;
        var unknown = false;
        var specificMatched = false;
        var bareOnly = false;

        foreach (var fragment in fragments)
        {
            // A part with its own verbatim clip counts neither as matched nor as unknown.
            if (FindClip(fragment, voiceKey) != null)
                continue; // verbatim text clip already covers this part

            var part = NormaliseForMatch(fragment);
            var resolved = false;

            // Several templates can match the same part: evaluate them all and pick the most
            // specific (largest fixed remainder).
            DynamicTemplate? best = null;
            System.Text.RegularExpressions.Match? bestMatch = null;
            // Template voices were lowercased at load, so the caller's voice key is compared in
            // lowercase.
            foreach (var template in _templates.Where(t => t.Voice == vk))
            {
                System.Text.RegularExpressions.Match match;
                try
                {
                    match = template.Pattern.Match(part);
                }
                catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
                {
                    // A timeout ends the walk immediately and returns Exceeds as true. Parts after
                    // this one are never assessed.
                    return new DynamicAssessment(true, templateMatched, unknown, specificMatched, bareOnly);
                }

                if (!match.Success)
                    continue;

                // The comparison is strictly greater, so on equal fixed length the template
                // registered first (manifest order) is kept.
                if (best == null || template.LiteralChars > best.LiteralChars)
                {
                    best = template;
                    bestMatch = match;
                }
            }

            if (best != null && bestMatch != null)
            {
                templateMatched = true;
                if (best.LiteralChars > 0)
                    specificMatched = true;
                else
                    bareOnly = true;

                // Group 0 is the whole match, so the filled bits start at group 1. Only the chosen
                // template's groups are checked against its cap.
                for (int g = 1; g < bestMatch.Groups.Count; g++)
                {
                    if (bestMatch.Groups[g].Length > best.MaxChars)
                        return new DynamicAssessment(true, templateMatched, unknown, specificMatched, bareOnly);
                }

                resolved = true;
            }

            if (!resolved)
            {
                if (!_knownText.Contains(part + "|" + vk))
                    unknown = true;   // the fragment's text is not recorded at all
            }
        }

        // Exceeds is true only when both a template matched and some part was unknown. An unknown
        // part alone, without any template match, is not reported as exceeding.
        return new DynamicAssessment(templateMatched && unknown, templateMatched, unknown, specificMatched, bareOnly);
    }

    /// <summary>
    /// A dynamic-aware manifest entry: the voice it was recorded for, its match
    /// pattern (placeholders as capture groups), the per-slot cap, and the fixed text's length.
    /// More fixed text is the more specific template and wins when several match one line.
    /// </summary>
    private sealed record DynamicTemplate(string Voice, System.Text.RegularExpressions.Regex Pattern, int MaxChars, int LiteralChars);

    /// <summary>
    /// Which template paths fired for a line.
    /// </summary>
    private readonly record struct DynamicAssessment(bool Exceeds, bool TemplateMatched, bool Unknown, bool SpecificMatched, bool BareOnly);

    /// <summary>
    /// Finds the clip file for a (text, voice) pair.
    /// </summary>
    /// <param name="text">The spoken text to match.</param>
    /// <param name="voiceKey">The voice key of the character.</param>
    /// <returns>Absolute path of the audio file, or null if no clip exists for the line.</returns>
    public string? FindClip(string text, string voiceKey)
    {
        if (_packRootPath == null)
            return null;

        var key = NormaliseForMatch(text) + "|" + voiceKey.ToLowerInvariant();
        if (!_lookup.TryGetValue(key, out var relativePath))
            return null;

        // An empty pack path resolves against the current directory.
        var root = Path.GetFullPath(string.IsNullOrEmpty(_packRootPath) ? "." : _packRootPath);
        var full = Path.GetFullPath(Path.Combine(root, relativePath));
        // The trailing separator keeps a sibling folder such as "/packs/ab" from passing the
        // prefix test for "/packs/a".
        var rootPrefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        var comparison = System.OperatingSystem.IsWindows() || System.OperatingSystem.IsMacOS()
            ? System.StringComparison.OrdinalIgnoreCase
            : System.StringComparison.Ordinal;
        // Paths that resolve outside the pack root, for example through "../", yield no clip. Case
        // is ignored on Windows and macOS only.
        if (!full.StartsWith(rootPrefix, comparison))
            return null;

        // A manifest hit whose file is absent on disk yields null, the same as having no entry.
        return File.Exists(full) ? full : null;
    }

    /// <summary>
    /// Splits a line into its sentence parts for partial-clip resolution — only when a split
    /// yields two or more parts and at least one of them has its own clip. Null otherwise.
    /// </summary>
    public List<string>? SplitForPartialClips(string text, string voiceKey)
    {
        if (_packRootPath == null)
            return null;

        var parts = SpeechSentenceSplitter.Split(text);
        // A single-part line returns null even when that part has a clip, because FindClip on the
        // whole line already covers it.
        if (parts.Count < 2 || !parts.Any(p => FindClip(p, voiceKey) != null))
            return null;

        return parts;
    }

    /// <summary>
    /// Normalization for matching: markup stripped (style blocks wholesale, voice tags wholesale,
    /// bold/italic tags removed, line, paragraph, rule, tab and space tags replaced by a space)
    /// before trim/collapse/lowercase.
    /// </summary>
    public static string NormaliseForMatch(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        // Style blocks are removed together with their content. The lazy match removes each block
        // separately instead of spanning from the first to the last.
        text = Regex.Replace(text, @"<[Ss]>[\s\S]*?</[Ss]>", " ");
        text = Regex.Replace(text, @"<[Vv][Oo][Ii][Cc][Ee]:[^>]*>", "");
        text = Regex.Replace(text, @"</[Vv][Oo][Ii][Cc][Ee]>", "");
        // Bold and italic tags are removed with no space, so "<b>wor</b>d" normalises to "word".
        text = Regex.Replace(text, @"</?[BbIi]>", "");
        // These tags become a space, so "a<nl>b" normalises to "a b" rather than "ab".
        text = Regex.Replace(text, @"<[Nn][Ll]>|<[Pp][Aa][Rr][Aa]>|<[Hh][Rr]>|<[Tt][Aa][Bb]>|<[Ss][Pp]>", " ");
        // Collapsing runs after the tag removal, so spaces left behind by the replacements merge.
        // For example, "  Hi,<nl>  There " becomes "hi, there".
        return Regex.Replace(text.Trim(), @"\s+", " ").ToLowerInvariant();
    }
}
