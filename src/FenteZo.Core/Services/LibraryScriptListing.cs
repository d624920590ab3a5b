using System;
using System.Collections.Generic;
using System.Linq;
using FenteZo.Core.Models;
using FenteZo.Core.Scripting;

namespace FenteZo.Core.Services;

/// <summary>
/// Row of the script library browser.
/// </summary>
/// <param name="Name">Proc or function name</param>
/// <param name="Text">Global script source that defines this entry, used for preview and copying</param>
/// <param name="IsFunction">Is a function, procs and handlers are proc entries</param>
/// <param name="Source">Library this entry belongs to</param>
/// <param name="LibraryName">Name of the owning library e.g. Standard Library</param>
/// <param name="Owner">Library header, shown on the entry e.g. "Library: Universal Library" or "Engine default: Standard Library"</param>
/// <param name="Details">Secondary line of a library with source, language and version</param>
/// <param name="IsOverridden">An adventure global script or an earlier library entry with the same name hides this one</param>
public sealed record LibraryListRow(string Name, string Text, bool IsFunction, ScriptSource Source, string LibraryName, string Owner, string Details, bool IsOverridden)
{
	/// <summary>
	/// The entry belongs to a library of the game engine
	/// </summary>
	public bool IsEngineDefault => Source == ScriptSource.DefaultLibrary;
}

/// <summary>
/// Builds and filters the library browser rows.
/// Adventure library scripts are listed first, the engine default library scripts after them.
/// </summary>
public static class LibraryScriptListing
{
	public const string EngineDefaultLabel = "Engine default";
	public const string AdventureLibraryLabel = "Library";

	/// <summary>
	/// Build the list rows of all library scripts.
	/// </summary>
	/// <param name="adventure">Adventure, used to detect overrides by adventure global scripts and to resolve the library name</param>
	/// <param name="adventureLibrary">Loaded adventure library, null lists no adventure library entries</param>
	/// <param name="defaultLibrary">Loaded engine default library, null uses <see cref="ScriptLibraryService.Default"/></param>
	public static List<LibraryListRow> Build(Adventure adventure, ScriptLibrary? adventureLibrary, ScriptLibrary? defaultLibrary = null)
	{
		List<LibraryListRow> rows = new List<LibraryListRow>();
		// Keys carry an "f:" or "p:" prefix, so a proc and a function with the same name do not
		// hide each other.
		HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// The adventure library comes first, so an engine default entry with the same name is
		// marked overridden.
		foreach(var (library, source) in new[]
					{
						(adventureLibrary, ScriptSource.AdventureLibrary),
						(defaultLibrary ?? ScriptLibraryService.Default, ScriptSource.DefaultLibrary)
					})
		{
			if(library == null)
			{
				continue;
			}

			bool engineDefault = source == ScriptSource.DefaultLibrary;
			// The adventure library takes the name set on the adventure and falls back to the
			// source name of the library.
			string libraryName = !engineDefault && !string.IsNullOrWhiteSpace(adventure.ScriptLibrary) ? adventure.ScriptLibrary : library.SourceName;
			string libraryDisplayName = library.Name.Length > 0 ? library.Name : library.SourceName;
			// For example, an engine default library named "Standard Library" gives "Engine
			// default: Standard Library".
			string owner = FormatOwner(engineDefault ? EngineDefaultLabel : AdventureLibraryLabel, library.Name.Length > 0 || engineDefault ? library.Name : libraryName);

			// Empty parts are skipped, e.g. name "lib", no language and version "2" give "lib ·
			// v2".
			string details = string.Join(" · ", new[]
												{
													libraryName,
													library.Language,
													library.Version.Length > 0 ? "v" + library.Version : string.Empty
												}.Where(p => !string.IsNullOrWhiteSpace(p)));
			foreach(LibraryScript script in library.Scripts)
			{
				// The name is always registered first, even when an adventure global script hides
				// the entry, so later duplicates stay overridden too.
				bool overridden = !seen.Add((script.IsFunction ? "f:" : "p:") + script.Name) ||
								  (script.IsFunction
									  ? adventure.GlobalFunctions.ContainsKey(script.Name)
									  : adventure.GlobalProcedures.ContainsKey(script.Name) || adventure.GlobalEvents.ContainsKey(script.Name));
				rows.Add(new LibraryListRow(script.Name, script.ToGlobalSource(), script.IsFunction, source, libraryDisplayName, owner, details, overridden));
			}
		}

		return rows;
	}

	/// <summary>
	/// Builds the label shown on an entry, the name is omitted when it is empty or equals the label.
	/// </summary>
	public static string FormatOwner(string label, string name) =>
		string.IsNullOrWhiteSpace(name) || name.Equals(label, StringComparison.OrdinalIgnoreCase)
			? label
			: label + ": " + name;

	/// <summary>
	/// Checks whether a library entry is visible with the current engine default filter.
	/// </summary>
	public static bool IsShown(bool isEngineDefault, bool isOverridden, bool showEngineDefaults) =>
		!isEngineDefault || showEngineDefaults || isOverridden;

	/// <summary>
	/// Builds the hint shown when the active search hides matching engine default entries.
	/// </summary>
	public static string HiddenMatchHint(string search, int visibleMatches, int hiddenMatches) =>
		!string.IsNullOrWhiteSpace(search) && visibleMatches <= 0 && hiddenMatches > 0
			? $"{hiddenMatches} {(hiddenMatches == 1 ? "match" : "matches")} in engine defaults — show"
			: null;

	/// <summary>
	/// Checks whether the adventure library or the engine default library defines a proc or function of the given name,
	/// so that an adventure global script of that name overrides a library script.
	/// </summary>
	public static bool OverridesLibrary(string name, ScriptLibrary? adventureLibrary, bool isFunction = false)
	{
		foreach(ScriptLibrary library in new[] { adventureLibrary, ScriptLibraryService.Default })
		{
			// A missing library is skipped and the other library is still checked.
			if(library != null)
			{
				if((isFunction ? library.FindFunction(name) : library.FindProcedure(name)) != null)
				{
					return true;
				}
			}
		}

		return false;
	}
}
