using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FenteZo.Core.Parsing;

namespace FenteZo.Core.Services;

/// <summary>
/// What the game offers the model: only objects and directions that make sense right now, so the
/// model can't hallucinate commands the engine can't run.
/// </summary>
public class LLMContext
{
    public string PlayerInput { get; set; } = string.Empty;
    public List<string> AvailableDirections { get; set; } = new();
    public List<string> ItemsInRoom { get; set; } = new();
    public List<string> ItemsCarried { get; set; } = new();
    public List<string> NPCsPresent { get; set; } = new();
    public List<string> ValidCommands { get; set; } = new();
}

public class LLMResult
{
    public string? InterpretedCommand { get; set; }
    public float Confidence { get; set; }
    /// <summary>
    /// Confidence must be at least 0.6. MockLLMService's 0.9 passes, while a default LLMResult (0)
    /// never does.
    /// </summary>
    public bool IsConfident => Confidence >= 0.6f;
}

/// <summary>Neutral fallback: always returns low confidence so the parse error shows.</summary>
public sealed class NoLLMService : ILLMService
{
    public static readonly NoLLMService Instance = new();

    public Task<LLMResult> InterpretAsync(LLMContext context) =>
        Task.FromResult(new LLMResult());
}

/// <summary>
/// Keyword-only test implementation. Recognises direction/take/drop/examine/look/talk by simple
/// word matching and returns 0.0 confidence for anything it can't handle.
/// </summary>
public class MockLLMService : ILLMService
{
    /// <summary>Contiguous word sequence, not a substring: "item" must not fire on "itemize".</summary>
    private static bool Has(string[] words, string phrase)
    {
        string[] needle = PatternMatcher.Normalise(phrase);
        // An empty phrase never matches. A phrase with more words than the input cannot match
        // either.
        if (needle.Length == 0 || needle.Length > words.Length) return false;
        for (int start = 0; start <= words.Length - needle.Length; start++)
        {
            int i = 0;
            while (i < needle.Length && words[start + i] == needle[i]) i++;
            if (i == needle.Length) return true;
        }
        return false;
    }

    private static bool HasAny(string[] words, params string[] phrases) => phrases.Any(p => Has(words, p));

    public Task<LLMResult> InterpretAsync(LLMContext context)
    {
        string[] words = PatternMatcher.Normalise(context.PlayerInput);

        // The first rule that matches wins, so the order is behaviour. A direction named anywhere
        // beats every verb, e.g. "take the north lamp" gives "go north" when north is open.
        foreach (string dir in context.AvailableDirections)
            if (Has(words, dir)) return Confident("go " + dir);

        // Both the verb and an item in the room must appear. A verb alone falls through to the
        // later rules.
        foreach (string verb in new[] { "take", "pick", "grab", "get", "collect" })
            if (Has(words, verb))
                foreach (string item in context.ItemsInRoom)
                    if (Has(words, item)) return Confident("take " + item);

        if (HasAny(words, "drop", "put down", "leave"))
            foreach (string item in context.ItemsCarried)
                if (Has(words, item)) return Confident("drop " + item);

        // This must stay ahead of the bare "look" test below, or "look at lamp" would become
        // "look".
        foreach (string verb in new[] { "examine", "look at", "inspect", "study", "check" })
            if (Has(words, verb))
                foreach (string item in context.ItemsInRoom.Concat(context.ItemsCarried))
                    if (Has(words, item)) return Confident("examine " + item);

        // This is reached with "look at X" when X is neither in the room nor carried, so that
        // input becomes a plain "look".
        if (HasAny(words, "look", "where am i", "surroundings")) return Confident("look");
        if (HasAny(words, "inventory", "carrying", "what do i have")) return Confident("inventory");

        if (HasAny(words, "talk", "speak", "chat"))
            foreach (string npc in context.NPCsPresent)
                if (Has(words, npc)) return Confident("talk to " + npc);

        return Task.FromResult(new LLMResult { InterpretedCommand = null, Confidence = 0.0f });
    }

    private static Task<LLMResult> Confident(string cmd) =>
        Task.FromResult(new LLMResult { InterpretedCommand = cmd, Confidence = 0.9f });
}
