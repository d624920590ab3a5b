/*
 * Builds a case-insensitive dictionary of ActionDefinition objects, keyed by verb, from line-based
 * "head - rhs" text. A head that is a bare verb adds a compiled pattern. A head whose qualifier
 * ends in ".script" starts a multi-line outcome script. Any other qualifier adds a response
 * template. ParseFileAsync and LoadDefaults only obtain the source text and hand it to Parse, and
 * MergeOnDefaults lays an adventure's parsed definitions over the default ones.
 */
using System.Text;

namespace FenteZo.Core.Parsing;

public class PatternFileParser
{
    private static readonly HashSet<string> OutcomeKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "succeed",
        "failed",
        "ambiguous",
        "already",
        "cant",
        "nonoun",
        "notarget",
        "nonpc",
        "noitem",
        "notcontainer",
        "locked",
        "empty",
        "blocked",
        "npc",
    };

    /// <summary>
    /// Verbs absent from this map still get a definition, but with ActionType.Custom; "go" and
    /// "walk" both resolve to ActionType.Go.
    /// </summary>
    private static readonly Dictionary<string, ActionType> ActionTypeMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["get"] = ActionType.Get,
        ["drop"] = ActionType.Drop,
        ["put"] = ActionType.Put,
        ["use"] = ActionType.Use,
        ["useon"] = ActionType.UseOn,
        ["give"] = ActionType.Give,
        ["break"] = ActionType.Break,
        ["eat"] = ActionType.Eat,
        ["drink"] = ActionType.Drink,
        ["wear"] = ActionType.Wear,
        ["remove"] = ActionType.Remove,
        ["climb"] = ActionType.Climb,
        ["look"] = ActionType.Look,
        ["examine"] = ActionType.Examine,
        ["read"] = ActionType.Read,
        ["listen"] = ActionType.Listen,
        ["talk"] = ActionType.Talk,
        ["ask"] = ActionType.Ask,
        ["topics"] = ActionType.Topics,
        ["open"] = ActionType.Open,
        ["close"] = ActionType.Close,
        ["push"] = ActionType.Push,
        ["pull"] = ActionType.Pull,
        ["go"] = ActionType.Go,
        ["walk"] = ActionType.Go,
        ["north"] = ActionType.North,
        ["south"] = ActionType.South,
        ["east"] = ActionType.East,
        ["west"] = ActionType.West,
        ["northeast"] = ActionType.NorthEast,
        ["northwest"] = ActionType.NorthWest,
        ["southeast"] = ActionType.SouthEast,
        ["southwest"] = ActionType.SouthWest,
        ["up"] = ActionType.Up,
        ["down"] = ActionType.Down,
        ["enter"] = ActionType.Enter,
        ["leave"] = ActionType.Leave,
        ["inventory"] = ActionType.Inventory,
        ["wait"] = ActionType.Wait,
        ["help"] = ActionType.Help,
        ["hint"] = ActionType.Hint,
        ["recap"] = ActionType.Recap,
        ["quickrecap"] = ActionType.QuickRecap,
        ["lastentry"] = ActionType.LastEntry,
        ["show"] = ActionType.Show,
        ["again"] = ActionType.Again,
        ["save"] = ActionType.Save,
        ["quit"] = ActionType.Quit,
        ["quityes"] = ActionType.QuitConfirmYes,
        ["quitno"] = ActionType.QuitConfirmNo,
    };

    public static Dictionary<string, ActionDefinition> Parse(string source)
    {
        Dictionary<string, ActionDefinition> actions = new(StringComparer.OrdinalIgnoreCase);
        // Splitting only on '\n' leaves a trailing '\r' on CRLF input, which the Trim below
        // removes for head and rhs.
        string[] lines = source.Split('\n');
        // lineNumber is kept apart from i so error messages show 1-based source lines; the script
        // loop advances both together.
        int lineNumber = 0;
        int i = 0;

        while (i < lines.Length)
        {
            lineNumber++;
            string line = lines[i].Trim();
            i++;

            // Skip comments and blank lines
            if (string.IsNullOrEmpty(line) || line.StartsWith('#'))
            {
                continue;
            }

            // Must contain " - " separator
            int sepIndex = line.IndexOf(" - ", StringComparison.Ordinal);
            // Lines without a space-dash-space separator are dropped silently, so "get-coin" is
            // ignored while "get - coin" is parsed.
            if (sepIndex < 0)
            {
                continue;
            }

            // For "get succeed.script - say hi", head is "get succeed.script" and rhs is "say hi";
            // the +3 skips the separator itself.
            string head = line[..sepIndex].Trim();
            string rhs = line[(sepIndex + 3)..].Trim();

            // Parse head into verb and optional qualifier
            string[] headParts = head.Split(' ', 2);
            // Split(' ', 2) keeps everything after the first space as the qualifier, so "look at
            // box - x" yields verb "look" and qualifier "at box".
            string verb = headParts[0].ToLowerInvariant();
            string qualifier = headParts.Length > 1 ? headParts[1].Trim().ToLowerInvariant() : string.Empty;

            // Get or create ActionDefinition for this verb
            if (!actions.TryGetValue(verb, out ActionDefinition? action))
            {
                // The first line seen for a verb creates its definition, and later lines with that
                // verb accumulate into the same object.
                action = new ActionDefinition
                {
                    Name = verb,
                    ActionType = ActionTypeMap.TryGetValue(verb, out ActionType mappedType) ? mappedType : ActionType.Custom,
                };
                actions[verb] = action;
            }

            if (string.IsNullOrEmpty(qualifier))
            {
                // Base line: learn pattern
                try
                {
                    CompiledPattern compiled = PatternCompiler.Compile(rhs);
                    action.AddPattern(compiled);
                }
                catch (Exception ex)
                {
                    // A pattern that fails to compile is reported with its line number and
                    // skipped, and parsing carries on with the next line.
                    Console.WriteLine(
                        $"[PatternFileParser] Line {lineNumber}: " +
                        $"Pattern error in '{rhs}': {ex.Message}");
                }
            }
            else if (qualifier.EndsWith(".script", StringComparison.OrdinalIgnoreCase))
            {
                // Script qualifier: {verb} {outcome}.script
                string outcomeKey = qualifier[..^7]; // Strip ".script"
                // The [..^7] slice drops the seven characters of ".script", so "succeed.script"
                // becomes outcome key "succeed".
                StringBuilder sb = new();

                // Include first line if non-empty
                if (!string.IsNullOrEmpty(rhs))
                {
                    sb.AppendLine(rhs);
                }

                // Consume subsequent lines until a blank line, comment or new definition
                while (i < lines.Length)
                {
                    string rawLine = lines[i];
                    string trimmed = rawLine.Trim();

                    // The stopping line is not consumed, so the outer loop still parses it.
                    // Continuation lines are appended untrimmed, which keeps their indentation.
                    if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith('#') || IsDefinitionLine(trimmed))
                    {
                        break;
                    }

                    sb.AppendLine(rawLine);
                    lineNumber++;
                    i++;
                }

                // Trim trailing whitespace from the script body
                string scriptBody = sb.ToString().TrimEnd();
                if (!string.IsNullOrWhiteSpace(scriptBody))
                {
                    // A script with no non-whitespace text is not registered at all.
                    action.AddOutcomeScript(outcomeKey, scriptBody);
                }
            }
            else
            {
                // Response qualifier
                ResponseTemplate template = ResponseTemplateParser.Parse(rhs);
                // The whole qualifier is the response key, so "get failed - You can't." stores a
                // template under "failed".
                action.AddResponse(qualifier, template);
            }
        }

        return actions;
    }

    /// <summary>
    /// Decides whether a line ends a script body: the head must be a letter-led alphanumeric verb
    /// plus at most one qualifier word, which may contain dots. "say hello - x" therefore ends a
    /// script, but "look at box - x" does not and stays inside the body.
    /// </summary>
    private static bool IsDefinitionLine(string trimmed)
    {
        int sepIdx = trimmed.IndexOf(" - ", StringComparison.Ordinal);
        if (sepIdx < 0)
        {
            return false;
        }

        // Head must be [Verb] or [Verb Qualifier] (word chars only, optional dot-separated qualifier)
        string head = trimmed[..sepIdx].Trim();
        return System.Text.RegularExpressions.Regex.IsMatch(head, @"^[A-Za-z][A-Za-z0-9]*(\s+[A-Za-z][A-Za-z0-9.]*)?$");
    }

    public static async Task<Dictionary<string, ActionDefinition>> ParseFileAsync(string filePath)
    {
        string source = await File.ReadAllTextAsync(filePath);
        return Parse(source);
    }

    /// <summary>
    /// Looks first for Resources/default.patterns under the application base directory, then for an
    /// embedded resource, and returns an empty dictionary if neither exists.
    /// </summary>
    public static Dictionary<string, ActionDefinition> LoadDefaults()
    {
        // Try to load from Resources folder next to assembly
        string defaultsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "default.patterns");
        if (File.Exists(defaultsPath))
        {
            string source = File.ReadAllText(defaultsPath);
            return Parse(source);
        }

        // Try embedded resource as fallback
        System.Reflection.Assembly assembly = typeof(PatternFileParser).Assembly;
        // If several resource names end with "default.patterns", the first one listed is used.
        string? resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("default.patterns"));

        if (resourceName != null)
        {
            using Stream? stream = assembly.GetManifestResourceStream(resourceName);
            using StreamReader reader = new(stream!);
            string source = reader.ReadToEnd();
            return Parse(source);
        }

        return new Dictionary<string, ActionDefinition>();
    }

    /// <summary>
    /// The copy constructor copies only the references, so each "existing" below is the same
    /// ActionDefinition object the defaults dictionary holds, and the overlay changes it there as
    /// well.
    /// </summary>
    public static Dictionary<string, ActionDefinition> MergeOnDefaults(Dictionary<string, ActionDefinition> defaults, Dictionary<string, ActionDefinition> adventure)
    {
        // Clone defaults as the base
        Dictionary<string, ActionDefinition> merged = new(defaults, StringComparer.OrdinalIgnoreCase);

        // Adventure overrides win
        foreach (KeyValuePair<string, ActionDefinition> kvp in adventure)
        {
            if (!merged.TryGetValue(kvp.Key, out ActionDefinition? existing))
            {
                // Verbs found only in the adventure are added exactly as parsed.
                merged[kvp.Key] = kvp.Value;
                continue;
            }

            // Overlay adventure verb: adventure patterns replace defaults if non-empty
            if (kvp.Value.Patterns.Count > 0)
            {
                // Patterns are replaced as a whole and only when the adventure defines any, so an
                // adventure that adds responses without patterns keeps the default patterns.
                existing.Patterns.Clear();
                existing.Patterns.AddRange(kvp.Value.Patterns);
            }

            // Adventure responses win
            foreach (KeyValuePair<string, List<ResponseTemplate>> respKvp in kvp.Value.Responses)
            {
                // Each response key takes the adventure's entire template list, while keys defined
                // only in the defaults remain.
                existing.Responses[respKvp.Key] = respKvp.Value;
            }

            // Adventure outcome scripts win
            foreach (KeyValuePair<string, string> scriptKvp in kvp.Value.OutcomeScripts)
            {
                existing.AddOutcomeScript(scriptKvp.Key, scriptKvp.Value);
            }
        }

        return merged;
    }
}
