namespace FenteZo.Core.Scripting;

/// <summary>Where a script got loaded from — determines what saves reference.</summary>
public enum ScriptSource
{
    /// <summary>Bound directly to a live object (location/item/npc/topic) — references save by object id.</summary>
    Adventure,

    /// <summary>The adventure's ScriptLibrary.tale — references save as source text (the library cannot survive a save).</summary>
    AdventureLibrary,

    /// <summary>A built-in default asset shipped with the engine — references save by asset name.</summary>
    DefaultLibrary,
}
