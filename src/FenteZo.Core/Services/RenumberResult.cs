using System.Collections.Generic;
using System.Linq;

namespace FenteZo.Core.Services
{
	/// <summary>
	/// Reference to a location id inside a script (script editor s-expression or gnc script)
	/// </summary>
	public record ScriptLocationReference(string Path, string Snippet, int OldId, int? NewId);

	/// <summary>
	/// Result of a location id renumber operation
	/// </summary>
	public class RenumberResult
	{
		/// <summary>
		/// Mapping old id to new id of every location, including unchanged ones
		/// </summary>
		public Dictionary<int, int> Mapping { get; init; } = new Dictionary<int, int>();

		/// <summary>
		/// Location references found inside scripts
		/// </summary>
		public List<ScriptLocationReference> ScriptReferences { get; init; } = new List<ScriptLocationReference>();

		/// <summary>
		/// Amount of location ids which got changed
		/// </summary>
		public int ChangedCount => Mapping.Count(kv => kv.Key != kv.Value);
	}
}
