/*
 * Decides from an adventure's scripts whether entering a room would leave it undescribed. The
 * global OnLocationEnter script must print something but never describe the room, and no other
 * entry script may describe it. Each script is tokenised and scanned for printing calls,
 * description members read from Location, or a "look" command. Calls, function references,
 * RunScript and [SCRIPT:...] tags in strings are followed recursively through the ScriptResolver.
 * Anything it cannot read or resolve sets Unknown, and IsMissing then answers false, so it reports
 * true only when the scan found no sign of a description.
 */
using System.Text.RegularExpressions;
using FenteZo.Core.Models;
using FenteZo.Core.Scripting;

namespace FenteZo.Core.Services;

/// <summary>
/// Decides whether rooms will get no description when entered, following script calls into the
/// functions and procedures those scripts run.
/// </summary>
public static class RoomDescriptionCheck
{
    /// <summary>
    /// Following calls past this depth counts as Unknown instead of walking further.
    /// </summary>
    const int MaxDepth = 16;

    /// <summary>
    /// Names that count as describing the room only when they follow Location or Location(...) and
    /// a dot.
    /// </summary>
    static readonly HashSet<string> DescriptionMembers = new(StringComparer.OrdinalIgnoreCase)
    {
        "LongDescription", "Description", "Desc", "LongDesc", "ShortDescription", "ShortDesc", "Short",
        "CurrentLongDescription", "Describe"
    };

    /// <summary>
    /// Names that count as printing after any dot; "Describe" is in both sets, so Location.Describe
    /// describes while any other .Describe only prints.
    /// </summary>
    static readonly HashSet<string> PrintingMembers = new(StringComparer.OrdinalIgnoreCase)
    {
        "LookItems", "LookNPCs", "LookExits", "DescribeItems", "DescribeNPCs", "DescribeExits",
        "Describe", "Say"
    };

    static readonly Regex ScriptTag = new(@"\[SCRIPT:([^\]]+)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Shared by one whole walk, including every followed script; flags are only ever set, never
    /// cleared.
    /// </summary>
    sealed class Findings
    {
        public bool Describes;
        public bool Prints;
        public bool Unknown;
    }

    /// <summary>
    /// Without an OnLocationEnter script there is nothing to judge, so the answer is false.
    /// </summary>
    public static bool IsMissing(Adventure adventure, ScriptLibrary library, LanguageProfile? profile = null)
    {
        var resolver = new ScriptResolver(adventure, library, ScriptLibraryService.Default);
        if (!adventure.GlobalEvents.TryGetValue("OnLocationEnter", out var onLocationEnter))
        {
            return false;
        }
        var entered = Scan(onLocationEnter, resolver, profile);
        // The entry script must print something, and must neither describe the room nor contain
        // anything unreadable.
        if (entered.Describes || entered.Unknown || !entered.Prints)
        {
            return false;
        }

        // OnGameStart, OnLocationEnterFinal and every location's OnEnter may describe the room on
        // their own, so any of them describing or being unreadable makes the answer false.
        var roots = new List<string>();
        if (adventure.GlobalEvents.TryGetValue("OnGameStart", out var start))
        {
            roots.Add(start);
        }
        if (adventure.GlobalEvents.TryGetValue("OnLocationEnterFinal", out var final))
        {
            roots.Add(final);
        }
        foreach (var location in adventure.Locations)
        {
            if (location.Events.TryGetValue("OnEnter", out var onEnter))
            {
                roots.Add(onEnter);
            }
        }
        return roots.Select(s => Scan(s, resolver, profile)).All(f => !f.Describes && !f.Unknown);
    }

    static Findings Scan(string script, ScriptResolver resolver, LanguageProfile? profile)
    {
        var found = new Findings();
        // Each root gets a fresh visited set, so a procedure reached from two roots is walked once
        // for each.
        Walk(script, resolver, profile, new HashSet<string>(StringComparer.OrdinalIgnoreCase), 0, found);
        return found;
    }

    static void Walk(string script, ScriptResolver resolver, LanguageProfile? profile, HashSet<string> visited, int depth, Findings found)
    {
        if (string.IsNullOrWhiteSpace(script))
        {
            return;
        }
        List<Token> t;
        try
        {
            t = new ScriptLexer(script, profile).Tokenise().ToList();
        }
        catch (ScriptException)
        {
            // Script that cannot be tokenised is treated as unreadable, not as silent.
            found.Unknown = true;
            return;
        }
        // Is and Word check bounds, so looking past either end simply fails; Text prefers a string
        // literal's value over its raw lexeme and does no bounds check.
        bool Is(int i, TokenType type) => i >= 0 && i < t.Count && t[i].Type == type;
        bool Word(int i, string word) => i >= 0 && i < t.Count && t[i].Lexeme.Equals(word, StringComparison.OrdinalIgnoreCase);
        string Text(int i) => t[i].Literal as string ?? t[i].Lexeme;

        void Follow(string name, bool function)
        {
            // An unresolved procedure is Unknown, but an unresolved function is ignored.
            var resolved = function ? resolver.ResolveFunction(name) : resolver.ResolveProcedure(name);
            if (resolved is null)
            {
                if (!function)
                {
                    found.Unknown = true;
                }
                return;
            }
            // The kind prefix tracks a function and a procedure of the same name separately; a
            // repeat visit is skipped, which also ends call cycles.
            if (!visited.Add((function ? "f:" : "p:") + name))
            {
                return;
            }
            if (depth >= MaxDepth)
            {
                found.Unknown = true;
                return;
            }
            Walk(resolved.Text, resolver, profile, visited, depth + 1, found);
        }

        for (var i = 0; i < t.Count; i++)
        {
            if (t[i].Type == TokenType.Call)
            {
                // A call whose target is not a plain name or string cannot be followed, so it is
                // Unknown.
                if (Is(i + 1, TokenType.String) || Is(i + 1, TokenType.Identifier))
                {
                    Follow(Text(i + 1), false);
                }
                else
                {
                    found.Unknown = true;
                }
                continue;
            }
            if (t[i].Type == TokenType.Function)
            {
                // Follows Function.Name and Function("Name"); any other form is passed over.
                if (Is(i + 1, TokenType.Dot) && i + 2 < t.Count)
                {
                    Follow(t[i + 2].Lexeme, true);
                }
                else if (Is(i + 1, TokenType.LParen) && Is(i + 2, TokenType.String))
                {
                    Follow(Text(i + 2), true);
                }
                continue;
            }
            if (t[i].Type == TokenType.String)
            {
                var s = Text(i);
                var tags = ScriptTag.Matches(s);
                foreach (Match m in tags)
                {
                    Follow(m.Groups[1].Value.Trim(), false);
                }
                // A string with "[SCRIPT:" but no complete tag, such as "[SCRIPT:]" or one missing
                // its ']', is Unknown.
                if (tags.Count == 0 && s.Contains("[SCRIPT:", StringComparison.OrdinalIgnoreCase))
                {
                    found.Unknown = true;
                }
                continue;
            }
            if (Is(i - 1, TokenType.Dot))
            {
                if (PrintingMembers.Contains(t[i].Lexeme))
                {
                    found.Prints = true;
                }
                if (Word(i, "RunCommand"))
                {
                    // Only .RunCommand("literal") is read; any other argument form is Unknown.
                    if (!Is(i + 1, TokenType.LParen) || !Is(i + 2, TokenType.String) || !Is(i + 3, TokenType.RParen))
                    {
                        found.Unknown = true;
                    }
                    else
                    {
                        found.Prints = true;
                        var c = Text(i + 2).Trim();
                        // The command is trimmed and compared case-insensitively, so .RunCommand("
                        // LOOK ") counts as describing.
                        if (c.Equals("l", StringComparison.OrdinalIgnoreCase) || c.Equals("look", StringComparison.OrdinalIgnoreCase))
                        {
                            found.Describes = true;
                        }
                    }
                }
                continue;
            }
            // Bare OutputText or Respond counts as printing; after a dot these names are handled
            // by the member branch above instead.
            if (Word(i, "OutputText") || Word(i, "Respond"))
            {
                found.Prints = true;
                continue;
            }
            if (Word(i, "RunScript") && Is(i + 1, TokenType.LParen))
            {
                if (Is(i + 2, TokenType.String) && Is(i + 3, TokenType.RParen))
                {
                    Follow(Text(i + 2), false);
                }
                else
                {
                    found.Unknown = true;
                }
                continue;
            }
            // Skips a balanced argument list before checking for ".Member": in
            // Location(Player.Location).LongDescription the loop stops on the Dot before
            // LongDescription. With unbalanced parentheses it stops at the last token and nothing
            // matches.
            if (Word(i, "Location"))
            {
                var j = i + 1;
                if (Is(j, TokenType.LParen))
                {
                    var depthP = 0;
                    do
                    {
                        if (Is(j, TokenType.LParen))
                        {
                            depthP++;
                        }
                        else if (Is(j, TokenType.RParen))
                        {
                            depthP--;
                        }
                        j++;
                    } while (depthP > 0 && j < t.Count);
                }
                if (Is(j, TokenType.Dot) && j + 1 < t.Count && DescriptionMembers.Contains(t[j + 1].Lexeme))
                {
                    found.Describes = true;
                    found.Prints = true;
                }
            }
        }
    }
}
