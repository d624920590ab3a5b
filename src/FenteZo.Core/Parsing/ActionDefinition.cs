namespace FenteZo.Core.Parsing;

public class ActionDefinition
{
    public string Name { get; init; } = string.Empty;
    public ActionType ActionType { get; set; } = ActionType.Custom;
    public List<CompiledPattern> Patterns { get; } = new();
    public Dictionary<string, List<ResponseTemplate>> Responses { get; } = new();
    public Dictionary<string, string> OutcomeScripts { get; set; } = new();
    public string? ScriptTrigger { get; set; }
    /// <summary>
    /// The index of the last response picked for each outcome, so that PickResponse can avoid
    /// repeating it.
    /// </summary>
    public Dictionary<string, int> LastResponseIndex { get; } = new();

    public void AddPattern(CompiledPattern p) => Patterns.Add(p);

    public void AddOutcomeScript(string outcome, string scriptText)
    {
        // Scripts for the same outcome build up in the order added, joined by a newline.
        if (OutcomeScripts.TryGetValue(outcome, out var existing))
            OutcomeScripts[outcome] = existing + "\n" + scriptText;
        else
            OutcomeScripts[outcome] = scriptText;
    }

    /// <summary>Appends a response to the outcome's list of responses.</summary>
    public void AddResponse(string outcome, ResponseTemplate t)
    {
        if (!Responses.ContainsKey(outcome))
            Responses[outcome] = new();
        Responses[outcome].Add(t);
    }

    /// <summary>
    /// Picks one of the outcome's responses. With more than one listed, one is picked at random
    /// each time, never the same one twice running.
    /// </summary>
    public ResponseTemplate? PickResponse(string outcome, Random rng)
    {
        if (!Responses.TryGetValue(outcome, out var list) || list.Count == 0)
            return null;
        // A single response is returned every time, and its index is not recorded.
        if (list.Count == 1)
            return list[0];

        int last;
        if (!LastResponseIndex.TryGetValue(outcome, out last))
            last = -1;
        int choice;
        do
        {
            // Draws again until the pick differs from the last one. With two responses they always
            // alternate, and on the first pick for an outcome any choice is accepted.
            choice = rng.Next(list.Count);
        } while (choice == last && list.Count > 1);

        LastResponseIndex[outcome] = choice;
        return list[choice];
    }
}
