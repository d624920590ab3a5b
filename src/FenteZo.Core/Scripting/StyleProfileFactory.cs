/*
 * Builds and caches StyleProfile objects. Each pairs a keyword style, which maps canonical script
 * keywords and method names to another spelling, with a format code map. GetProfile(name) builds a
 * combined built-in profile. GetProfile(keywordStyle, formatCodeStyle) builds the keywords alone,
 * attaches the codes from GetFormatCodes and then builds the reverse maps. Both overloads share
 * one cache keyed by a name or by "keywords|format", so a profile is built once per key until
 * InvalidateCache removes it. Custom styles come from JSON files in the user's application data
 * folder; a missing or unreadable file falls back to English or to an empty map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace FenteZo.Core.Scripting
{
    public static class StyleProfileFactory
    {
        /// <summary>
        /// Holds both single names and composite "keywords|format" keys; the comparer ignores case,
        /// so "Basic" and "basic" share one entry.
        /// </summary>
        private static readonly Dictionary<string, StyleProfile> _cache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns a cached profile for the given name. Keywords and format codes are combined.
        /// </summary>
        public static StyleProfile GetProfile(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                name = "English";

            // The key is the name as given, so "csharp" and "c#" are cached separately even though
            // they build the same profile.
            if (_cache.TryGetValue(name, out var cached))
                return cached;

            // Names outside the list build English but are still cached under the name given.
            StyleProfile profile = name.ToLowerInvariant() switch
            {
                "english"          => BuildEnglish(),
                "csharp" or "c#"   => BuildCSharp(),
                "basic"            => BuildBasic(),
                "custom"           => LoadCustom(),
                _                  => BuildEnglish()
            };

            // A cached custom profile keeps what the file held when first loaded; edits to the
            // file show only after InvalidateCache.
            _cache[name] = profile;
            return profile;
        }

        /// <summary>
        /// Returns a cached profile built from separate keyword and format code style names.
        /// </summary>
        public static StyleProfile GetProfile(string keywordStyle, string formatCodeStyle)
        {
            // Blank styles default, so ("", "") is cached as "English|Canonical".
            if (string.IsNullOrWhiteSpace(keywordStyle))    keywordStyle = "English";
            if (string.IsNullOrWhiteSpace(formatCodeStyle)) formatCodeStyle = "Canonical";

            // For example, ("Basic", "HTML") gives "Basic|HTML", and ("basic", "html") finds the
            // same entry because the cache ignores case.
            string cacheKey = keywordStyle + "|" + formatCodeStyle;
            if (_cache.TryGetValue(cacheKey, out var cached))
                return cached;

            var profile = BuildKeywordsOnly(keywordStyle);
            // Replaces whatever format codes the keyword builder produced, including the empty map
            // that LoadCustomKeywords sets.
            profile.FormatCodes = GetFormatCodes(formatCodeStyle);
            // Runs after FormatCodes is assigned, so it works on the finished profile.
            profile.BuildReverseMaps();
            _cache[cacheKey] = profile;
            return profile;
        }

        /// <summary>Returns just the format code map for the named format code style.</summary>
        public static Dictionary<string, string> GetFormatCodes(string style)
        {
            // A null style makes the switch input null and lands on the default, as do "canonical"
            // and any unknown name. That empty map is case-sensitive, unlike the built-in maps.
            return style?.ToLowerInvariant() switch
            {
                "html"               => BuildHtmlFormatCodes(),
                "programming"        => BuildProgrammingFormatCodes(),
                "userdefined" or "user defined" or "custom" => LoadCustomFormatCodes(),
                _                    => new Dictionary<string, string>()  // Canonical = no outbound contribution
            };
        }

        public static void InvalidateCache(string name = null)
        {
            // Removes one key, ignoring case; a split profile needs its composite key, such as
            // "Basic|HTML". Null clears every entry.
            if (name != null) _cache.Remove(name);
            else _cache.Clear();
        }

        // ------------------------------------------------------------------
        // Keywords-only builders (used by the split profile factory)
        // ------------------------------------------------------------------
        private static StyleProfile BuildKeywordsOnly(string keywordStyle)
        {
            // Called only after GetProfile has defaulted a blank style, so keywordStyle is not
            // null here; unknown styles fall to English.
            return keywordStyle.ToLowerInvariant() switch
            {
                "csharp" or "c#" => BuildCSharpKeywordsOnly(),
                "basic"          => BuildBasicKeywordsOnly(),
                "custom"         => LoadCustomKeywords(),
                _                => BuildEnglishKeywordsOnly()
            };
        }

        /// <summary>
        /// Carries only a name; the keyword and alias maps are left as StyleProfile initialises
        /// them.
        /// </summary>
        private static StyleProfile BuildEnglishKeywordsOnly()
        {
            // English keywords == canonical. No inbound transform needed. FormatCodes set separately.
            return new StyleProfile { Name = "English" };
        }

        private static StyleProfile BuildCSharpKeywordsOnly()
        {
            // Keys are canonical keywords and values are their C# spelling; elseif, elsif and elif
            // all map to "else if".
            return new StyleProfile
            {
                Name = "CSharp",
                Keywords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "if",          "if"      },
                    { "endif",       "endif"   },
                    { "else",        "else"    },
                    { "elseif",      "else if" },
                    { "elsif",       "else if" },
                    { "elif",        "else if" },
                    { "endrepeat",   "endrepeat"  },
                    { "next",        "next"     },
                    { "foreach",     "foreach"  },
                    { "repeat",      "repeat"  },
                    { "let",         "var"    },
                    { "and",         "&&"     },
                    { "or",          "||"     },
                    { "not",         "!"      },
                    { "true",        "true"   },
                    { "false",       "false"  },
                    { "exit",        "return" },
                    { "call",        "call"   }
                },
                MethodAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "OutputText", "Print"      },
                    { "GameOver",   "EndGame"    },
                    { "Randomise",  "Random"     },
                    { "chance",     "Chance"     }
                }
            };
        }

        private static StyleProfile BuildBasicKeywordsOnly()
        {
            // Has the same keys as the C# builder plus then, mapped to Basic spellings; several
            // canonical words become two-word forms such as "End If" and "For Each".
            return new StyleProfile
            {
                Name = "Basic",
                Keywords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "if",          "If"       },
                    { "then",        "Then"     },
                    { "endif",       "End If"   },
                    { "else",        "Else"     },
                    { "elseif",      "ElseIf"   },
                    { "elsif",       "ElseIf"   },
                    { "elif",        "ElseIf"   },
                    { "endrepeat",   "Loop"     },
                    { "next",        "Next"     },
                    { "foreach",     "For Each" },
                    { "repeat",      "Do"       },
                    { "let",         "Dim"      },
                    { "and",         "And"      },
                    { "or",          "Or"       },
                    { "not",         "Not"      },
                    { "true",        "True"     },
                    { "false",       "False"    },
                    { "exit",        "Exit"     },
                    { "call",        "Call"     }
                },
                MethodAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "OutputText", "Print"     },
                    { "GameOver",   "EndGame"   },
                    { "Randomise",  "Randomize" },
                    { "chance",     "Chance"    }
                }
            };
        }

        /// <summary>
        /// Reads keywords from CustomStyle.json. No file, a JSON null, or any read or parse
        /// exception gives plain English keywords.
        /// </summary>
        private static StyleProfile LoadCustomKeywords()
        {
            string path = CustomStylePath();
            if (!File.Exists(path))
                return BuildEnglishKeywordsOnly();
            try
            {
                var json = File.ReadAllText(path);
                var profile = JsonSerializer.Deserialize<StyleProfile>(json)
                              ?? BuildEnglishKeywordsOnly();
                // Ignore any stored FormatCodes — those are now owned by Format Code Styles.
                profile.FormatCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                return profile;
            }
            catch
            {
                return BuildEnglishKeywordsOnly();
            }
        }

        // ------------------------------------------------------------------
        // Built-in profile builders
        // ------------------------------------------------------------------
        private static StyleProfile BuildEnglish()
        {
            var profile = new StyleProfile { Name = "English" };
            profile.BuildReverseMaps();
            return profile;
        }

        private static StyleProfile BuildCSharp()
        {
            // The C# profile carries the programming format codes.
            var profile = BuildCSharpKeywordsOnly();
            profile.FormatCodes = BuildProgrammingFormatCodes();
            profile.BuildReverseMaps();
            return profile;
        }

        private static StyleProfile BuildBasic()
        {
            // Unlike BuildCSharp, this attaches no format codes.
            var profile = BuildBasicKeywordsOnly();
            profile.BuildReverseMaps();
            return profile;
        }

        // ------------------------------------------------------------------
        // Custom profile – load from %APPDATA%/FenteZo/CustomStyle.json
        // ------------------------------------------------------------------
        private static StyleProfile LoadCustom()
        {
            // Reads the same file as LoadCustomKeywords, but keeps any FormatCodes stored in it
            // and falls back to a full English profile.
            string path = CustomStylePath();
            if (!File.Exists(path))
                return BuildEnglish();
            try
            {
                var json    = File.ReadAllText(path);
                var profile = JsonSerializer.Deserialize<StyleProfile>(json) ?? BuildEnglish();
                profile.BuildReverseMaps();
                return profile;
            }
            catch
            {
                return BuildEnglish();
            }
        }

        /// <summary>
        /// Maps canonical tags to HTML markup; lookups ignore case, so "&lt;nl&gt;" matches
        /// "&lt;NL&gt;".
        /// </summary>
        internal static Dictionary<string, string> BuildHtmlFormatCodes() => new(StringComparer.OrdinalIgnoreCase)
        {
            { "<NL>",   "<br>"   },
            { "<PARA>", "<p>"    },
            { "<TAB>",  "&emsp;" },
            { "<HR>",   "<hr>"   },
            { "<SP>",   "&nbsp;" },
            { "<Q>",    "&quot;" },
            { "<B>",    "<b>"    },
            { "</B>",   "</b>"   },
            { "<I>",    "<i>"    },
            { "</I>",   "</i>"   }
        };

        /// <summary>
        /// Values are escape text, not control characters: "&lt;NL&gt;" becomes the two characters
        /// backslash and n.
        /// </summary>
        internal static Dictionary<string, string> BuildProgrammingFormatCodes() => new(StringComparer.OrdinalIgnoreCase)
        {
            { "<NL>",   "\\n"   },
            { "<PARA>", "\\n\\n" },
            { "<TAB>",  "\\t"   },
            { "<HR>",   "---"   },
            { "<SP>",   "\\s"   },
            { "<Q>",    "\\\""  },
            { "<B>",    "**"    },
            { "</B>",   "**"    },
            { "<I>",    "*"     },
            { "</I>",   "*"     }
        };

        /// <summary>
        /// Reads a flat JSON object of tag to replacement; a missing file or null or malformed
        /// content gives an empty map. The returned dictionary uses the default comparer, so its
        /// keys match case-sensitively, unlike the built-in maps.
        /// </summary>
        private static Dictionary<string, string> LoadCustomFormatCodes()
        {
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "FenteZo", "CustomFormatCodes.json");

            if (!File.Exists(path))
                return new Dictionary<string, string>();

            try
            {
                string json = File.ReadAllText(path);
                return JsonSerializer.Deserialize<Dictionary<string, string>>(
                    json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                ) ?? new Dictionary<string, string>();
            }
            catch
            {
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Shared by both custom keyword loaders.
        /// </summary>
        private static string CustomStylePath() =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "FenteZo", "CustomStyle.json");
    }
}
