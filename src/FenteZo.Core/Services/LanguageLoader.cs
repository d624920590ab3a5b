using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using FenteZo.Core.Parsing;

namespace FenteZo.Core.Services
{
	/// <summary>
	/// Loader for language files
	/// </summary>
	public static class LanguageLoader
	{
		private static readonly string[] PatternFiles = { "default.patterns", "directions.patterns", "responses.patterns" };

		/// <summary>
		/// Only two or three letters with an optional letter suffix pass, so a tag can hold no dot
		/// or path separator and the external path stays inside Resources/Languages.
		/// </summary>
		private static readonly Regex ValidLanguageTag = new Regex(@"^[A-Za-z]{2,3}(-[A-Za-z]{2,8})?$");

		private const string BaseLanguage = "en-GB";
		private const string VoiceCommandsFile = "voicecommands.txt";
		private const string VoiceVocabularyFile = "voice.txt";

		/// <summary>
		/// Loads all pattern action definitions for the provided language.
		/// The patterns of the base language (en-GB) are always loaded, the pattern files of the selected language extend/replace them.
		/// The built-in defaults are used when no pattern file was found.
		/// </summary>
		/// <param name="language">Game language</param>
		/// <returns>Dictionary with key typed command and value the action definition</returns>
		public static Dictionary<string, ActionDefinition> Load(string language = BaseLanguage)
		{
			Dictionary<string, ActionDefinition> patterns = new Dictionary<string, ActionDefinition>(StringComparer.OrdinalIgnoreCase);
			// The chain runs from the base language to the most specific one, so later files
			// replace entries of earlier ones.
			foreach(string fallbackLanguage in BuildFallbackChain(language))
			{
				foreach(string patternFile in PatternFiles)
				{
					string content = ReadResourceFile(fallbackLanguage, patternFile);
					if(!string.IsNullOrWhiteSpace(content))
					{
						Dictionary<string, ActionDefinition> languagePatterns = PatternFileParser.Parse(content);
						MergeInto(patterns, languagePatterns);
					}
				}
			}

			// The built-in defaults are used only when no file of any language in the chain gave a
			// pattern.
			if(patterns.Count == 0)
			{
				MergeInto(patterns, PatternFileParser.LoadDefaults());
			}

			return patterns;
		}

		/// <summary>
		/// Loads the voice command phrases of a language.
		/// The phrases of the base language (en-GB), the generic language ("en") and the selected language are combined.
		/// </summary>
		/// <param name="language">Game language</param>
		/// <returns>Dictionary with key the command name and value all phrases of the command, including the command name itself</returns>
		public static Dictionary<string, HashSet<string>> LoadVoiceCommands(string language = BaseLanguage)
		{
			Dictionary<string, HashSet<string>> commands = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
			foreach(string fallbackLanguage in BuildFallbackChain(language))
			{
				string content = ReadResourceFile(fallbackLanguage, VoiceCommandsFile);
				if(string.IsNullOrWhiteSpace(content))
				{
					continue;
				}

				ParseVoiceCommands(content, commands);
			}

			return commands;
		}

		/// <summary>
		/// Loads the voice vocabulary of a language to improve the speech recognition.
		/// The vocabulary of the base language (en-GB), the generic language ("en") and the selected language are combined.
		/// </summary>
		/// <param name="language">Game language</param>
		/// <returns>Dictionary with key the action name and value the words, words before the first action header are ignored</returns>
		public static Dictionary<string, List<string>> LoadVoiceVocabulary(string language = BaseLanguage)
		{
			Dictionary<string, List<string>> vocabulary = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
			foreach(string fallbackLanguage in BuildFallbackChain(language))
			{
				string content = ReadResourceFile(fallbackLanguage, VoiceVocabularyFile);
				if(string.IsNullOrWhiteSpace(content))
				{
					continue;
				}

				// Reset for every file, so lines before the first header of a file are dropped
				// instead of being added to the last action of the previous file.
				List<string> currentAction = null;
				foreach(string rawLine in content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None))
				{
					string line = rawLine.Trim();
					if(line.Length == 0)
					{
						continue;
					}

					if(line.StartsWith('#'))
					{
						string actionName = line.Substring(1).Trim().ToLowerInvariant();
						if(actionName.Length == 0)
						{
							// A bare "#" ends the current section, and the lines after it are
							// dropped until the next header.
							currentAction = null;
							continue;
						}

						// An action repeated in a later file extends the existing list, and
						// duplicate words are kept.
						if(!vocabulary.TryGetValue(actionName, out currentAction))
						{
							currentAction = new List<string>();
							vocabulary[actionName] = currentAction;
						}

						continue;
					}

					currentAction?.Add(line.ToLowerInvariant());
				}
			}

			return vocabulary;
		}

		private static void ParseVoiceCommands(string content, Dictionary<string, HashSet<string>> target)
		{
			string currentAction = null;
			foreach(string rawLine in content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None))
			{
				string line = rawLine.Trim();
				if(line.Length == 0)
				{
					continue;
				}

				if(line.StartsWith('#'))
				{
					currentAction = line.Substring(1).Trim().ToLowerInvariant();
					if(currentAction.Length == 0)
					{
						currentAction = null;
						continue;
					}

					if(!target.TryGetValue(currentAction, out HashSet<string> commands))
					{
						commands = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
						target[currentAction] = commands;
					}

					// The command name itself also counts as a phrase of the command.
					commands.Add(currentAction);
					continue;
				}

				if(currentAction != null)
				{
					// The header branch already created this set, so the lookup cannot miss.
					target[currentAction].Add(line.ToLowerInvariant());
				}
			}
		}

		/// <summary>
		/// Builds the chain of languages to load, from the base language to the most specific one.
		/// For example de-AT -> en-GB, de, de-AT, when the game uses our base language en-GB no fallback is used.
		/// </summary>
		private static List<string> BuildFallbackChain(string language)
		{
			// The base language always comes first, so it is loaded even for unknown languages.
			List<string> chain = new List<string> { BaseLanguage };
			if(string.Equals(language, BaseLanguage, StringComparison.OrdinalIgnoreCase))
			{
				return chain;
			}

			// For example "de-AT" gives the generic language "de", so the chain is en-GB, de,
			// de-AT.
			string[] tagParts = language.Split('-');
			if(tagParts.Length >= 2)
			{
				string genericLanguage = tagParts[0].ToLowerInvariant();
				if(!chain.Any(c => string.Equals(c, genericLanguage, StringComparison.OrdinalIgnoreCase)))
				{
					chain.Add(genericLanguage);
				}
			}

			if(!chain.Any(c => string.Equals(c, language, StringComparison.OrdinalIgnoreCase)))
			{
				chain.Add(language);
			}

			return chain;
		}

		/// <summary>
		/// Reads a language resource file. Files placed next to the game executable e.g. Resources/Languages/en-GB/default.patterns override the embedded ones.
		/// </summary>
		private static string ReadResourceFile(string lang, string file)
		{
			// An invalid tag counts as a missing file, so the other languages of the chain still
			// load.
			if(!ValidLanguageTag.IsMatch(lang))
			{
				return null;
			}

			// A file next to the executable takes precedence over the embedded resource.
			string externalPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Languages", lang, file);
			if(File.Exists(externalPath))
			{
				return File.ReadAllText(externalPath);
			}

			Assembly assembly = typeof(LanguageLoader).Assembly;
			// The tag with underscores is tried first and the raw tag after it, e.g. en-GB gives
			// FenteZo.Core.Resources.Languages.en_GB.default.patterns.
			string resourceName = "FenteZo.Core.Resources.Languages." + lang.Replace('-', '_') + "." + file;
			using(Stream stream = assembly.GetManifestResourceStream(resourceName) ?? assembly.GetManifestResourceStream("FenteZo.Core.Resources.Languages." + lang + "." + file))
			{
				if(stream == null)
				{
					return null;
				}

				using(StreamReader reader = new StreamReader(stream))
				{
					return reader.ReadToEnd();
				}
			}
		}

		/// <summary>
		/// Merges the source dictionary into the target dictionary using the merge rules of the pattern file parser.
		/// </summary>
		private static void MergeInto(Dictionary<string, ActionDefinition> target, Dictionary<string, ActionDefinition> source)
		{
			foreach(KeyValuePair<string, ActionDefinition> kv in PatternFileParser.MergeOnDefaults(target, source))
			{
				// Only the entries returned by the merge are written, and other keys of the target
				// keep their value.
				target[kv.Key] = kv.Value;
			}
		}
	}
}
