using FenteZo.Core.Models;

namespace FenteZo.Core.Scripting;

/// <summary>
/// Interface consumed by handler classes to access the interpreter's evaluation
/// infrastructure without coupling directly to the ScriptInterpreter class.
/// </summary>
internal interface IScriptInterpreterContext
{
    /// <summary>
    /// Getter-only, so handlers can change these objects' contents but can't replace them through
    /// this interface.
    /// </summary>
    GameState State { get; }
    ScriptResult Result { get; }
    Random Rng { get; }
    Dictionary<string, object> LocalVars { get; }
    Dictionary<string, object>? LoopContext { get; }
    /// <summary>
    /// CurrentScript and ExitRequested are the only settable members here.
    /// </summary>
    string? CurrentScript { get; set; }
    bool ExitRequested { get; set; }
    string? PlayerInput { get; }
    Dictionary<string, string> PendingAnswers { get; }

    object Evaluate(ScriptNode node);
    List<object> EvalArgs(List<ScriptNode> argNodes);
    object ResolveLoopVar(string varName, string property);

    /// <summary>
    /// The resolvers return nullable results, so callers must handle null.
    /// </summary>
    Item? ResolveItem(List<ScriptNode> argNodes);
    Item? ResolveItemById(object val);
    Location? ResolveLocation(object val);
    NPC? ResolveNPC(List<ScriptNode> argNodes);

    void RemoveItemFromOwner(int itemId);
    void DuplicateItem(Item source);
    string CreateItem(List<ScriptNode> argNodes);
    string CreateNPC(List<ScriptNode> argNodes);

    // NPC movement (shared by game.move-npc and picklist movement)
    NPC? LastResolvedNpc { get; }
    void AnnounceNpcMove(NPC npc, Location oldLoc, Location newLoc);

    /// <summary>
    /// Output is processed unless the caller passes false.
    /// </summary>
    string Str(object val, bool processed = true);
    int ToInt(object val);
    int ToLocationId(object val);
    bool IsTruthy(object val);
    bool Eq(string a, string b);
    void EmitDescribeList(List<string> entries, List<ScriptNode> args);
    void ExecuteNamedCall(string scriptName);
    void ChargeOutput(string text);
    double ToDouble(object val);

    // Audio — alias resolution, command emission and per-alias volume tracking
    string ResolveAudioAlias(List<ScriptNode> argNodes);
    void EmitAudio(AudioCommand command);
    /// <summary>
    /// Volumes are double here, whereas IAudioWaitBridge.PlayFileAndWaitAsync takes int?.
    /// </summary>
    void TrackSoundPlay(string @alias, double volume);
    double RegisteredVolume(string @alias);
}
