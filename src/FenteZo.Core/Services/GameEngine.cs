using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using FenteZo.Core.Models;
using FenteZo.Core.Parsing;
using FenteZo.Core.Scripting;
using FenteZo.Core.Services.Saving;

namespace FenteZo.Core.Services;

/// <summary>
/// One engine drives one GameState. The constructor installs its callbacks on that state, so a
/// second engine on the same state would replace them.
/// </summary>
public class GameEngine
{
    private readonly GameState _state;
    private readonly ILLMService _llm;
    /// <summary>
    /// A property rather than a stored field, so it always uses whatever generator the state holds
    /// now, including one restored by undo.
    /// </summary>
    private Random _rng => _state.Rng;
    /// <summary>
    /// Set only by AskWhichOne. The next turn consumes it whatever the reply is, so it never
    /// outlives the turn after its question.
    /// </summary>
    private PendingDisambiguation? _pendingDisambiguation;
    private readonly ScriptResolver _scriptResolver;

    /// <summary>The designer's "use the library scripts" switch for this adventure.</summary>
    internal bool UseScriptLibraries
    {
        get => _scriptResolver.LibrariesEnabled;
        set => _scriptResolver.LibrariesEnabled = value;
    }

    private Dictionary<string, ActionDefinition> _actions = new();
    private Dictionary<string, HashSet<string>> _voiceCommands = new();
    /// <summary>
    /// What "again" replays. Only commands that got as far as matching set it: pattern, inline,
    /// look and absence turns.
    /// </summary>
    private string _lastInput = string.Empty;
    private const int MaxUndoLevels = 10;
    private const int MaxVoiceAlternatives = 10;
    private string _defaultFailedScript = string.Empty;
    private readonly Dictionary<string, string> _actionFailedScripts = new();
    private readonly Dictionary<string, string> _suppressedActions = new();
    /// <summary>
    /// Gzipped JSON snapshots, newest on top. A command that reaches the snapshot step pushes one
    /// entry, and DropUndoSnapshot gives it back when the command turns out to change nothing.
    /// </summary>
    private readonly Stack<byte[]> _undoStack = new();
    private readonly Queue<string> _recentInputs = new();
    private readonly HashSet<string> _overridesRunning = new();
    private readonly Dictionary<string, HashSet<string>> _wordLists = new();

    private const int MaxReportedCommands = 50;
    private bool _commandsWereDropped;
    /// <summary>
    /// True only between a push and the end of the command that made it. It lets DropUndoSnapshot
    /// pop this command's own entry and never an older one.
    /// </summary>
    private bool _undoSnapshotPending;
    /// <summary>
    /// The rewritten command offered by the last "did you mean" question. The next turn consumes it
    /// whatever the reply is.
    /// </summary>
    private string? _pendingTypo;
    /// <summary>
    /// Both are one-turn flags set by RunCorrectedAsync. ProcessTurnCoreAsync reads them and clears
    /// them at once.
    /// </summary>
    private bool _suppressTypo;
    private bool _skipSnapshot;
    private Regex? _compoundVerbRegex;

    /// <summary>The limits this engine's scripts run under. Always present, either the loosened
    /// designer limits or the player's play-time limits.</summary>
    public ScriptLimits Limits => _limits;
    private readonly ScriptLimits _limits;

    /// <summary>The undo stack's current size in characters -- shown on the designer's Limits
    /// page so an author can see what a long game is costing.</summary>
    public long UndoChars
    {
        get
        {
            // The total counts the compressed byte length of each entry, the same measure
            // TrimUndoStack holds against MaxUndoChars.
            long total = 0;
            foreach (byte[] entry in _undoStack)
                total += entry.Length;
            return total;
        }
    }

    public GameEngine(GameState state, ILLMService? llm,
                      ScriptLibrary? adventureLibrary = null,
                      ScriptLimits? limits = null)
    {
        _state = state;
        // A null language model is replaced by the no-op service, so the turn code never has to
        // check for null.
        _llm = llm ?? NoLLMService.Instance;
        // With no limits given, the looser designer limits apply.
        _limits = limits ?? ScriptLimits.Designer;

        // Baseline first, before any script can have changed anything, so a save can say
        // afterwards what about the adventure has moved on. It only needs doing once: a
        // restored save arrives with its baseline already in it.
        state.AdventureBaselineJson ??= SaveGameService.Baseline(state.Adventure);
        _scriptResolver = new ScriptResolver(state.Adventure, adventureLibrary,
                                             ScriptLibraryService.Default);

        // Scripts get these through the state, because the state is all they can see.
        _state.ScriptResolver = _scriptResolver;
        // Read-only commands a script asks for come back in through RunCommandFromScript, which
        // caps the nesting depth.
        _state.CommandRunner = RunCommandFromScript;
        // CurrentInput is read when a script calls this, not when it is installed, so a response
        // renders against the command being handled at that moment. recordHistory is true here, so
        // these lines also go to the state's output history.
        _state.ResponseProvider = (actionName, outcomeName) =>
            RenderResponse(actionName, outcomeName, _state.Turn.CurrentInput?.Match, recordHistory: true);
        _state.Text = new EngineText(GetResponse);

        LoadPatterns();
        LoadFailedScripts();
    }

    private void UpdateLastSeen()
    {
        // Everything the player can see now is stamped with this room and turn. FindAbsentMatch
        // and the "last saw them in" replies read these stamps.
        int here = _state.Player.CurrentLocationId;
        foreach (var npc in _state.GetVisibleNpcs(here))
        {
            npc.LastSeenLocationId = here;
            npc.LastSeenTurn = _state.TurnCount;
        }
        foreach (var item in MatchContext.GetVisibleItems(_state))
        {
            item.LastSeenLocationId = here;
            item.LastSeenTurn = _state.TurnCount;
        }
    }

    private void LoadFailedScripts()
    {
        // These files are read once, at construction. ReloadPatterns does not read them again.
        string scriptsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripts");
        string defaultPath = Path.Combine(scriptsDir, "Default_Failed.script");
        if (File.Exists(defaultPath))
            _defaultFailedScript = File.ReadAllText(defaultPath);

        if (!Directory.Exists(scriptsDir)) return;
        foreach (string file in Directory.GetFiles(scriptsDir, "*_failed.script"))
        {
            // "LookIntoThePond_failed.script" becomes the key "lookintothepond", matching the
            // lower-cased action key RunFailedScript looks up.
            string name = Path.GetFileNameWithoutExtension(file).Replace("_failed", "").ToLowerInvariant();
            _actionFailedScripts[name] = File.ReadAllText(file);
        }
    }

    /// <summary>
    /// The first of these that exists answers: a per-action file, the adventure's
    /// "&lt;action&gt;_failed" event or procedure, a library procedure, the default file, and
    /// finally a fixed line.
    /// </summary>
    private ScriptResult RunFailedScript(string actionKey)
    {
        // Per-action script file (e.g. LookIntoThePond_failed.script)
        if (_actionFailedScripts.TryGetValue(actionKey.ToLowerInvariant(), out string? perAction))
            return MakeInterpreter("Global", _state.Adventure.AdventureName, actionKey).Run(perAction);

        // Adventure global "<action>_failed" procedure/event.
        string failedProc = actionKey.ToLowerInvariant() + "_failed";
        if (_state.Adventure.GlobalEvents.TryGetValue(failedProc, out string? adventureProc)
            || _state.Adventure.GlobalProcedures.TryGetValue(failedProc, out adventureProc))
            return MakeInterpreter("Global", _state.Adventure.AdventureName, failedProc).Run(adventureProc);

        // A library can supply its version of the handler.
        if (_scriptResolver.ResolveLibraryProcedure(failedProc) is { } libraryProc)
            return RunResolved(libraryProc);

        if (!string.IsNullOrWhiteSpace(_defaultFailedScript))
            return MakeInterpreter("Global", _state.Adventure.AdventureName, "DefaultFailed").Run(_defaultFailedScript);

        return new ScriptResult { OutputLines = { _state.Text.System("unknown", "I'm not sure what you mean.") } };
    }

    private void LoadPatterns()
    {
        // These caches are built lazily from the action set or the language text, so they are
        // dropped here and rebuilt from the new set on first use.
        _verbPreferences = null;
        _wordLists.Clear();
        _compoundVerbRegex = null;

        // With no language set, the built-in "en-GB" patterns are loaded.
        string lang = _state.Adventure.Language ?? "en-GB";
        _actions = LanguageLoader.Load(lang);
        _voiceCommands = LanguageLoader.LoadVoiceCommands(lang);

        // Adventure-specific patterns OVERLAY the built-ins. Most adventures describe only
        // their extra vocabulary or a couple of customised responses, so replacing the
        // defaults outright would leave them without basic commands.
        if (!string.IsNullOrWhiteSpace(_state.Adventure.AdventurePatterns))
        {
            var advPatterns = PatternFileParser.Parse(_state.Adventure.AdventurePatterns);
            _actions = PatternFileParser.MergeOnDefaults(_actions, advPatterns);
        }

        // Overrides are applied after the merge, so Removed and Suppressed reach
        // adventure-specific patterns as well as built-in ones.
        _suppressedActions.Clear();
        foreach (var (actionName, ov) in _state.Adventure.PatternOverrides)
        {
            if (ov.Status == PatternStatus.Removed)
            {
                _actions.Remove(actionName);
                continue;
            }
            if (!_actions.TryGetValue(actionName, out var action)) continue;
            // A suppressed action stays in _actions and still matches.
            // TryHandleAmbiguousOrSuppressed then answers with this text, or the stock "can't do
            // that" when the text is blank.
            if (ov.Status == PatternStatus.Suppressed)
                _suppressedActions[actionName] = ov.CustomFailureText;

            // Outcome scripts are attached only to actions still present, so an override for an
            // action that does not exist adds nothing.
            foreach (var outcome in ov.OutcomeScripts)
                if (!string.IsNullOrWhiteSpace(outcome.Script))
                    action.AddOutcomeScript(outcome.Name, outcome.Script);
        }
    }

    public void ReloadPatterns()
    {
        // The compiler cache is cleared first, so inline patterns that were edited are compiled
        // again rather than served from the cache.
        PatternCompiler.ClearCache();
        LoadPatterns();
    }

    public TurnResult Initialise()
    {
        var result = new TurnResult();
        // Game-start scripts run under their own budget, which is dropped in the finally block. An
        // ordinary turn therefore never inherits it.
        _state.Budget = new TurnBudget(_limits.ForGameStart());
        try
        {
            InitialiseCore(result);
        }
        catch (ScriptBudgetExceededException ex)
        {
            result.AddLine(_state.Text.System("scriptbudget", BudgetFallbackText));
            result.ScriptBudgetDetail = ex.Message;
        }
        finally
        {
            result.StepsUsed = _state.Budget?.StepsUsed ?? 0;
            _state.Budget = null;
        }
        return result;
    }

    private void InitialiseCore(TurnResult result)
    {
        // Zero means no location is set yet. A restored save keeps the location it was saved in.
        if (_state.Player.CurrentLocationId == 0)
            _state.Player.CurrentLocationId = _state.Adventure.StartLocationId;

        if (!string.IsNullOrWhiteSpace(_state.Adventure.IntroText))
            result.AddLine(_state.Adventure.IntroText);

        var startResult = RunScript("OnGameStart", _state.Adventure.GlobalEvents, "Global", _state.Adventure.AdventureName);
        result.AddResult(startResult, "OnGameStart");
        // A question asked by OnGameStart holds back the room entry. HandlePendingAnswer enters
        // the start location once the questions are done and no location has been visited.
        if (_state.PendingQuestion != null)
        {
            result.AddLine(_state.PendingQuestion.Question);
            return;
        }

        var startEntry = EnterLocation(_state.Player.CurrentLocationId);
        result.AddResult(startEntry.ExitResult);
        result.AddResult(startEntry.DescResult, startEntry.DescContext);
        result.AddResult(startEntry.EnterResult);
    }

    private LocationEntry EnterLocation(int locationId, int previousLocationId = 0)
    {
        // The location is set and marked visited before the null check, so even a missing location
        // becomes the current one.
        _state.Player.CurrentLocationId = locationId;
        _state.Player.MarkVisited(locationId);

        var loc = _state.Adventure.GetLocation(locationId);
        if (loc == null)
        {
            // Nothing to describe, enter or stop ambience for.
            var result = ScriptResultWithText(_state.Text.System("somewherestrange", "You are somewhere strange."));
            return new LocationEntry(new(), result, "", new());
        }

        // Only a real move records where the player came from. Entering at game start passes 0 and
        // leaves the previous location as it was.
        if (previousLocationId > 0 && previousLocationId != locationId)
            _state.Player.PreviousLocationId = previousLocationId;

        // The count goes up before AutoDescribeLocation runs. The first visit therefore sees 1 and
        // gets the long description, and the second sees 2 and gets the short one.
        loc.VisitCount++;
        loc.VisitAbsolute++;

        var exitResult = new ScriptResult();
        // Exit scripts run only when there is a previous location. The location's own OnExit runs
        // before the global OnLocationExit.
        if (previousLocationId > 0)
        {
            var prevLoc = _state.Adventure.GetLocation(previousLocationId);
            if (prevLoc != null)
            {
                if (prevLoc.Events.TryGetValue("OnExit", out var onExit) && !string.IsNullOrWhiteSpace(onExit))
                    MergeScriptResult(exitResult, MakeInterpreter("Location", prevLoc.Name, "OnExit").Run(onExit));

                if (_state.Adventure.GlobalEvents.TryGetValue("OnLocationExit", out var globalExit) && !string.IsNullOrWhiteSpace(globalExit))
                    MergeScriptResult(exitResult, MakeInterpreter("Adventure", _state.Adventure.AdventureName, "OnLocationExit").Run(globalExit));
            }
        }

        // Stop the previous location's sound. But when both locations are in the
        // same ambience loop, keep it playing so it carries on seamlessly.
        bool keepAudio = false;
        if (previousLocationId > 0 && previousLocationId != locationId)
        {
            var prevLoc = _state.Adventure.GetLocation(previousLocationId);
            if (prevLoc != null && !string.IsNullOrWhiteSpace(prevLoc.AudioAlias))
            {
                // The ambience carries on only when both rooms loop the same alias (case ignored)
                // and that sound is still registered as playing. For example, two caves both
                // looping "drip" get neither a Stop nor a fresh Play.
                keepAudio = prevLoc.AudioLoop && loc.AudioLoop &&
                            prevLoc.AudioAlias.Equals(loc.AudioAlias, StringComparison.OrdinalIgnoreCase) &&
                            _state.PlayingSounds.TryGetValue(prevLoc.AudioAlias, out var playing) &&
                            playing.IsPlaying;

                if (!keepAudio)
                {
                    exitResult.AudioCommands.Add(new AudioCommand
                    {
                        Type = AudioCommandType.Stop, Alias = prevLoc.AudioAlias
                    });
                    if (_state.PlayingSounds.TryGetValue(prevLoc.AudioAlias, out var snd))
                        snd.IsPlaying = false;
                }
            }
        }

        FireNPCTrigger(previousLocationId, "OnPlayerExit", exitResult);

        var descResult = new ScriptResult();
        string? descContext = null;
        bool handled = false;

        // The room's image and audio go into the description result first, ahead of anything the
        // enter scripts add.
        AddLocationMedia(loc, keepAudio, descResult);

        if (_state.Adventure.GlobalEvents.TryGetValue("OnLocationEnter", out var globalEnter) && !string.IsNullOrWhiteSpace(globalEnter))
        {
            MergeScriptResult(descResult, MakeInterpreter("Adventure", _state.Adventure.AdventureName, "OnLocationEnter").Run(globalEnter));
            // When both run, OnEnter comes second and its context is the one the description
            // keeps.
            descContext = "PlayingScript";
            handled = true;
        }

        if (loc.Events.TryGetValue("OnEnter", out var onEnter) && !string.IsNullOrWhiteSpace(onEnter))
        {
            MergeScriptResult(descResult, MakeInterpreter("Location", loc.Name, "OnEnter").Run(onEnter));
            descContext = "OnEnter";
            handled = true;
        }

        // The built-in description still runs when the scripts said nothing and did not end the
        // game. An OnEnter that only plays a sound therefore still gets the room described.
        if (!handled || (descResult.OutputLines.Count == 0 && !descResult.GameOver))
            MergeScriptResult(descResult, AutoDescribeLocation(loc));

        // The player is in the room now and everything about it has been decided, so this
        // is the one chance to add to the scene. It is the last thing said about this
        // location -- the NPC welcomes below follow it.
        if (!descResult.GameOver
            && _state.Adventure.GlobalEvents.TryGetValue("OnLocationEnterFinal", out var globalFinal)
            && !string.IsNullOrWhiteSpace(globalFinal))
        {
            MergeScriptResult(descResult,
                MakeInterpreter("Adventure", _state.Adventure.AdventureName, "OnLocationEnterFinal").Run(globalFinal));
        }

        var enterResult = new ScriptResult();
        FireNPCTrigger(locationId, "OnPlayerEnter", enterResult);

        // The player has arrived, and whatever this location did to an NPC is done, so
        // this is when they should say where they are.
        UpdateLastSeen();

        return new LocationEntry(exitResult, descResult, descContext, enterResult);
    }

    /// <summary>The image and audio a location declares, added to whatever it is about to say or do.</summary>
    private void AddLocationMedia(Location loc, bool keepAudio, ScriptResult descResult)
    {
        if (!string.IsNullOrWhiteSpace(loc.ImageAlias))
            descResult.ImagesToShow.Add(new ImageShow(loc.ImageAlias));

        if (!string.IsNullOrWhiteSpace(loc.AudioAlias) && !keepAudio)
        {
            // RegisteredVolume is the media file's base volume, or 100 when no media file has this
            // alias.
            double vol = _state.GetSoundVolume(loc.AudioAlias);
            var mf = _state.Adventure.MediaFiles.FirstOrDefault(
                m => m.Alias.Equals(loc.AudioAlias, StringComparison.OrdinalIgnoreCase));
            descResult.AudioCommands.Add(new AudioCommand
            {
                Type = AudioCommandType.Play, Alias = loc.AudioAlias,
                Volume = vol, Loop = loc.AudioLoop
            });
            _state.PlayingSounds[loc.AudioAlias] = new PlayingSound
            {
                Alias = loc.AudioAlias, IsPlaying = true, CurrentVolume = vol,
                RegisteredVolume = mf?.BaseVolume ?? 100, IsLooping = loc.AudioLoop
            };
        }
    }

    private void DescribeRoomAfterUndo(TurnResult result)
    {
        // Restoring the state put the random generator back at its value from before the
        // last turn, so the room re-describes the way it did then. The generator is put
        // back afterwards, so the re-describe uses up none of its numbers.
        var loc = _state.CurrentLocation;
        if (loc == null) return;

        int[]? rng = _state.GetRngState();
        var mediaResult = new ScriptResult();
        AddLocationMedia(loc, false, mediaResult);
        result.AddResult(mediaResult);

        var lookAction = _actions.Values.FirstOrDefault(a => a.ActionType == ActionType.Look);
        if (lookAction != null)
        {
            // The description and its prose responses belong to the re-describe, so they
            // render against their input as well.
            _state.Turn.CurrentInput = BuildInputContext(lookAction.Name, lookAction, null);
            RunLookAction(lookAction, null, result);
        }
        else
        {
            result.AddResult(ExecuteLook(), "OnExamine");
        }
        _state.SetRngState(rng);
    }

    private void FireNPCTrigger(int locationId, string trigger, ScriptResult result)
    {
        var loc = _state.Adventure.GetLocation(locationId);
        if (loc == null) return;

        // Disabled NPCs are skipped, so their OnPlayerExit and OnPlayerEnter never fire.
        foreach (int npcId in loc.NpcIds)
        {
            var npc = _state.Adventure.GetNPC(npcId);
            if (npc == null || !npc.IsEnabled) continue;
            if (npc.Events.TryGetValue(trigger, out var script) && !string.IsNullOrWhiteSpace(script))
                MergeScriptResult(result, MakeInterpreter("NPC", npc.Name, trigger).Run(script));
        }
    }

    private ScriptResult AutoDescribeLocation(Location loc)
    {
        var scriptResult = new ScriptResult();
        // VisitCount has already been incremented by EnterLocation, so 1 means this is the first
        // visit.
        string desc = loc.VisitCount <= 1 ? loc.GetLongDescription() : loc.GetShortDescription();
        if (!string.IsNullOrWhiteSpace(desc))
        {
            scriptResult.OutputLines.Add(desc);
            // Each line goes into the result and also into the state's output history.
            _state.Output(desc);
        }

        foreach (string exitLine in BuildExitDescription(loc, _state.Text))
        {
            scriptResult.OutputLines.Add(exitLine);
            _state.Output(exitLine);
        }
        return scriptResult;
    }

    private ScriptResult ExecuteLook()
    {
        var loc = _state.CurrentLocation;
        if (loc == null) return new ScriptResult();

        if (loc.Events.TryGetValue("OnExamine", out var script) && !string.IsNullOrWhiteSpace(script))
            return MakeInterpreter("Location", loc.Name, "OnExamine").Run(script);

        var result = new ScriptResult();
        void ln(string s) { result.OutputLines.Add(s); _state.Output(s); }

        string desc = loc.GetLongDescription();
        if (!string.IsNullOrWhiteSpace(desc))
            ln(desc);

        var npcLines = RoomText.NpcLines(_state, loc.Id);
        // A section gets its blank separator line only when it has something to list.
        if (npcLines.Count > 0) { ln(""); foreach (string l in npcLines) ln(l); }

        var itemLines = RoomText.ItemLines(_state, loc.Id);
        if (itemLines.Count > 0)
        {
            ln("");
            ln(_state.Text.System("youcansee", "You can see:"));
            foreach (string l in itemLines) ln("  " + l);
        }

        var exitLines = RoomText.ExitLines(_state, loc);
        if (exitLines.Count > 0)
        {
            ln("");
            ln(_state.Text.System("youcango", "You can go:"));
            foreach (string l in exitLines) ln(l);
        }

        return result;
    }

    private static List<string> BuildExitDescription(Location loc, EngineText text)
    {
        var lines = new List<string>();
        var enabled = loc.Links.Where(l => l.IsEnabled).ToList();
        if (enabled.Count == 0) return lines;

        // Links with their own exit text get a sentence each. The rest are collected into one
        // "Exits:" line, for example "Exits: north, up."
        var withDesc = enabled.Where(l => !string.IsNullOrWhiteSpace(l.GetExitDescription())).ToList();
        var noDesc = enabled.Where(l => string.IsNullOrWhiteSpace(l.GetExitDescription())).ToList();

        foreach (var link in withDesc)
        {
            string dir = link.Direction;
            string displayDir = text.Direction(dir);
            string desc = link.GetExitDescription();
            var args = new Dictionary<string, string>
            {
                ["dir"] = displayDir,
                ["dirlower"] = displayDir.ToLower(),
                ["desc"] = desc,
            };
            // The compass test uses the link's raw Direction, while the sentence uses the
            // translated display name.
            bool isCompass = dir.ToLowerInvariant() is "north" or "south" or "east" or "west"
                or "northeast" or "northwest" or "southeast" or "southwest";
            lines.Add(isCompass
                ? text.System("exitcompass", $"To the {displayDir.ToLower()}, {desc}.", args)
                : text.System("exitother", displayDir + ": " + desc + ".", args));
        }

        if (noDesc.Count > 0)
        {
            string compact = string.Join(", ", noDesc.Select(l => text.Direction(l.Direction)));
            lines.Add(text.System("exits", "Exits: " + compact + ".", new Dictionary<string, string> { ["list"] = compact }));
        }

        return lines;
    }

    private ScriptResult RunSceneryExamine(MatchResult? match)
    {
        // The match is stored before the script runs, so the scenery script can read what was
        // examined.
        if (match != null) _state.Turn.LastPatternMatch = match;

        string scriptsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripts");
        string path = Path.Combine(scriptsDir, "scenery_examine.script");
        string scriptContent;
        // A scenery_examine.script file beats the "examine"/"scenery" responses, and those beat
        // the built-in random lines.
        if (File.Exists(path))
            scriptContent = File.ReadAllText(path);
        else
        {
            string? fromResponses = GetResponse("examine", "scenery", match);
            if (!string.IsNullOrEmpty(fromResponses))
                return ScriptResultWithText(fromResponses);

            scriptContent = "let r = Randomise(4)\nif r = 1 then OutputText(\"You see nothing special here.\")\nif r = 2 then OutputText(\"Nothing of note.\")\nif r = 3 then OutputText(\"It's just part of the scenery.\")\nif r = 4 then OutputText(\"Unremarkable.\")";
        }

        return MakeInterpreter("Adventure", _state.Adventure.AdventureName, "SceneryExamine").Run(scriptContent);
    }

    /// <summary>A command's result containing just the given line.</summary>
    private static ScriptResult ScriptResultWithText(string text)
        => new() { OutputLines = { text } };

    private (ActionDefinition? action, MatchResult? matchResult) FindMatch(string input, MatchContext ctx)
    {
        foreach (var action in _actions.Values)
        {
            // Each action sets the carried or not-carried preference that suits its own verb
            // before its patterns are tried. The first pattern that matches wins.
            ctx.ItemPref = action.ActionType switch
            {
                ActionType.Get => ItemPreference.NotCarried,
                ActionType.Drop or ActionType.Put or ActionType.Give
                   or ActionType.Wear or ActionType.Remove => ItemPreference.Carried,
                _ => ItemPreference.None
            };

            foreach (var pattern in action.Patterns)
            {
                var result = PatternMatcher.Match(input, pattern, ctx);
                if (result.IsMatch){
                    // The context is reused by callers, so the preference is reset on every way
                    // out of this method.
                    ctx.ItemPref = ItemPreference.None;
                    return (action, result);}
            }
        }
        ctx.ItemPref = ItemPreference.None;
        return (null, null);
    }

    private InputSource _inputSource = InputSource.Typed;
    private List<string> _voiceAlternatives = new();

    /// <summary>
    /// Things the player has seen that are not here now, and whose name the input uses --
    /// what would have matched had they been present. Both lists the answer needs (items
    /// and NPCs) are built here, so neither has to be asked for twice.
    /// </summary>
    private AbsentMatch? FindAbsentMatch(string input)
    {
        var here = _state.CurrentLocation?.NpcIds.ToHashSet() ?? new HashSet<int>();
        // Enabled NPCs count as absent whenever they are not in this room, even if never seen.
        // Disabled ones count only if they have been seen somewhere.
        var absentNpcs = _state.Adventure.NPCs
            .Where(n => n.IsEnabled ? !here.Contains(n.Id) : n.LastSeenLocationId >= 0)
            .ToList();
        // An item counts only if it is visible, has been seen, still has an owner, and cannot be
        // reached from where the player is.
        var absentItems = _state.Adventure.Items
            .Where(i => i.IsVisible && i.LastSeenLocationId >= 0
                     && _state.FindItemOwner(i.Id) is not null && !ItemInPlayerScope(i))
            .ToList();
        if (absentNpcs.Count == 0 && absentItems.Count == 0) return null;

        var words = PatternMatcher.Normalise(input).ToList();

        MatchContext AbsentCtx()
        {
            var c = MatchContext.FromGameState(_state);
            c.NpcCandidatesOverride = c.VisibleNPCs.Concat(absentNpcs).ToList();
            c.ItemCandidatesOverride = c.VisibleItems.Concat(absentItems).ToList();
            // The absent search never matches more loosely than Standard, even when the game's own
            // strictness is set lower.
            if (c.Strictness < MatchStrictness.Standard)
                c.Strictness = MatchStrictness.Standard;
            return c;
        }

        // An NPC's or item's own pattern beats the generic "not here": it may well want to
        // be the one who answers. Only for things whose name the input actually uses.
        var ctx = AbsentCtx();
        foreach (var npc in absentNpcs)
        {
            // The name check comes first, so an absent NPC's patterns are tried only when the
            // input actually uses one of its names.
            if (npc.AllNames().All(n => NameMatcher.Score(n, words) == NameMatchQuality.None))
                continue;
            foreach (var pattern in npc.Patterns)
            {
                if (!pattern.IsEnabled || string.IsNullOrWhiteSpace(pattern.InlineScript)) continue;
                var m = TryMatchInlinePattern(pattern.Pattern, input, ctx);
                if (m != null) return new AbsentMatch(npc, null, null, m, Ambiguous: false, FromLocalPattern: true);
            }
        }
        foreach (var item in absentItems)
        {
            if (item.AllNames().All(n => NameMatcher.Score(n, words) == NameMatchQuality.None))
                continue;
            foreach (var pattern in item.Patterns)
            {
                if (!pattern.IsEnabled || string.IsNullOrWhiteSpace(pattern.InlineScript)) continue;
                var m = TryMatchInlinePattern(pattern.Pattern, input, ctx);
                if (m != null) return new AbsentMatch(null, item, null, m, Ambiguous: false, FromLocalPattern: true);
            }
        }

        // The absent candidates are appended to the visible ones, so this match can land on
        // either. The checks below keep only hits on absent things.
        var (action, match) = FindMatch(input, AbsentCtx());
        if (action == null || match == null) return null;

        var absentNpcIds = absentNpcs.Select(n => n.Id).ToHashSet();
        var absentItemIds = absentItems.Select(i => i.Id).ToHashSet();

        if (match.MatchedNPC != null && absentNpcIds.Contains(match.MatchedNPC.Id))
            return new AbsentMatch(match.MatchedNPC, null, action, match, Ambiguous: false, FromLocalPattern: false);

        var absentItem = match.MatchedItems.FirstOrDefault(i => absentItemIds.Contains(i.Id));
        if (absentItem != null)
            return new AbsentMatch(null, absentItem, action, match, Ambiguous: false, FromLocalPattern: false);

        // An ambiguous match counts as absent only when every candidate is absent. A mix that
        // includes something present returns null and is handled by the normal path.
        if (match.IsAmbiguous)
        {
            if (match.AmbiguousNpcCandidates.Count > 0 &&
                match.AmbiguousNpcCandidates.All(c => absentNpcIds.Contains(c.Npc.Id)))
                return new AbsentMatch(null, null, action, match, Ambiguous: true, FromLocalPattern: false);
            if (match.AmbiguousCandidates.Count > 0 &&
                match.AmbiguousCandidates.All(c => absentItemIds.Contains(c.Item.Id)))
                return new AbsentMatch(null, null, action, match, Ambiguous: true, FromLocalPattern: false);
        }
        return null;
    }

    private sealed record AbsentMatch(NPC? Npc, Item? Item, ActionDefinition? Action, MatchResult Match,
                                      bool Ambiguous, bool FromLocalPattern);

    private sealed record PendingDisambiguation(string Verb, string Original, int NounStart, int NounLength,
                                                List<DisambigCandidate> Candidates);

    private sealed record DisambigCandidate(string Name, List<string> Names);

    private record LocationEntry(ScriptResult ExitResult, ScriptResult DescResult, string? DescContext,
                                 ScriptResult EnterResult);

    private sealed class UndoSnapshot
    {
        public int[]? Rng { get; set; }
        public GameState State { get; set; } = new();
    }

    /// <summary>Runs the OnAbsent handling for whatever the player named: its OnAbsent
    /// event, then the action's `absent` outcome script or replies, then the built-ins.</summary>
    private TurnResult ResolveAbsence(string input, AbsentMatch am, TurnResult result)
    {
        _lastInput = input;
        _state.LastActionWasSave = false;
        result.WasPatternMatched = true;

        var npc = am.Npc;
        var item = am.Item;
        // A fresh match with the ambiguity cleared. For a named item, MatchedItems holds just that
        // item.
        var match = new MatchResult
        {
            IsMatch = true,
            Roles = am.Match.Roles,
            MatchedItems = item != null ? new() { item } : am.Match.MatchedItems,
            MatchedNPC = npc ?? am.Match.MatchedNPC,
            AbsentNpc = npc,
            AbsentItem = item,
            IsAbsentMatch = true,
            IsAmbiguous = false,
        };

        _state.Turn.LastPatternMatch = match;
        _state.Turn.CurrentInput = BuildInputContext(input, am.Action, match);
        if (npc != null) _state.LastMentionedNPC = npc;
        if (item != null) _state.LastMentionedItem = item;

        bool ran = false;

        // The NPC's OnAbsent is used when there is an NPC, and the item's only otherwise.
        string? eventScript = npc != null
            ? (npc.Events.TryGetValue("OnAbsent", out var npcScript) ? npcScript : null)
            : item != null && item.Events.TryGetValue("OnAbsent", out var itemScript) ? itemScript : null;
        if (!string.IsNullOrWhiteSpace(eventScript))
        {
            result.AddResult(MakeInterpreter(npc != null ? "NPC" : "Item", npc?.Name ?? item!.Name, "OnAbsent").Run(eventScript));
            // A script that calls "continue" lets the action's absent outcome and the built-in
            // reply run after it.
            ran = !_state.Turn.CurrentInput.ContinueRequested;
        }
        // Only a handled OnAbsent event or an absent outcome script costs a turn. A plain response
        // or the built-in reply leaves the turn free.
        bool countsAsTurn = ran;

        if (!ran && (npc != null || item != null) && am.Action != null && !am.FromLocalPattern)
        {
            if (am.Action.OutcomeScripts.TryGetValue("absent", out var outcomeScript) &&
                !string.IsNullOrWhiteSpace(outcomeScript))
            {
                result.AddResult(MakeInterpreter("Pattern", am.Action.Name, "absent.script").Run(outcomeScript));
                ran = true;
                countsAsTurn = true;
            }
            else
            {
                // Picking here only checks that an "absent" reply exists. AddResponse then picks
                // again to render it.
                if (am.Action.PickResponse("absent", _rng) != null)
                {
                    AddResponse(result, am.Action.Name, "absent", match);
                    ran = true;
                }
            }
        }

        if (!ran)
            result.AddLine(BuiltInAbsentReply(am, match));

        // A free turn skips end-of-turn scripts and the turn counter in CompleteScriptedTurn.
        if (!countsAsTurn)
            _state.Turn.TurnIsFree = true;

        return CompleteScriptedTurn(result);
    }

    private string BuiltInAbsentReply(AbsentMatch am, MatchResult match)
    {
        string Or(string rendered, string fallback)
            => string.IsNullOrWhiteSpace(rendered) ? fallback : rendered;

        var npc = am.Npc;
        var item = am.Item;
        // A reference that could name several absent things gets a reply that names none.
        if (am.Ambiguous || (npc == null && item == null))
        {
            // The original match is checked, because the rebuilt one has had its ambiguity
            // cleared. Item candidates get the "item ambiguous" reply, and anything else gets the
            // NPC one.
            return am.Match.AmbiguousCandidates.Count > 0
                ? Or(GetResponse("absent", "item ambiguous", match), "You don't have anything like that.")
                : Or(GetResponse("absent", "ambiguous", match), "There's nobody like that here.");
        }

        if (item != null)
        {
            string elsewhere = _state.Adventure.GetLocation(item.LastSeenLocationId)?.Name ?? "";
            return Or(GetResponse("absent", "item lastseen", match),
                      $"You don't have the {item.Label}. The last you saw of it, it was in {elsewhere}.");
        }

        // An NPC's Whereabouts variable is returned as written. It bypasses the response
        // templates.
        string? whereabouts = npc!.GetVariable("Whereabouts")?.Value?.ToString();
        if (!string.IsNullOrWhiteSpace(whereabouts))
            return whereabouts;

        var last = _state.Adventure.GetLocation(npc.LastSeenLocationId);
        // A negative last-seen id falls through to the "never" reply.
        if (npc.LastSeenLocationId >= 0 && last != null)
            return Or(GetResponse("absent", "lastseen", match),
                      npc.Label + " isn't here. You last saw them in " + last.Name + ".");

        return Or(GetResponse("absent", "never", match),
                  "You don't see " + npc.Label + " here.");
    }

    /// <summary>The tail of a turn -- room changes, game over, end-of-turn scripts, the
    /// follow-up question -- for results that come from scripts rather than the built-in
    /// dispatcher.</summary>
    private TurnResult CompleteScriptedTurn(TurnResult result)
    {
        // Here a pending question returns before the turn counter moves, so the counter advances
        // only on a turn that leaves no question open.
        ApplyPendingGoTo(result);

        if (result.IsGameOver)
        {
            result.AddResult(RunOnGameEnd(), "OnGameEnd");
            EndGame(result.GameOverMessage ?? "");
            return result;
        }

        if (!_state.Turn.TurnIsFree)
        {
            RunEndOfTurnScripts(result);
            ApplyPendingGoTo(result);
            if (FinishIfGameOver(result)) return result;
        }

        if (_state.PendingQuestion != null)
        {
            result.AddLine(_state.PendingQuestion.Question);
            return result;
        }

        if (!_state.Turn.TurnIsFree)
            _state.TurnCount++;
        result.QuitRequested = _state.QuitRequested;
        return result;
    }

    private Dictionary<string, ItemPreference>? _verbPreferences;

    /// <summary>
    /// An inline (location) pattern does not go through the action patterns, so without
    /// this a bare "take schedule" would find the schedule by name without the carried /
    /// not-carried preference the action's verb implies.
    /// </summary>
    private ItemPreference InlineItemPreference(string input)
    {
        var words = PatternMatcher.Normalise(input);
        if (words.Length == 0) return ItemPreference.None;

        _verbPreferences ??= BuildVerbPreferences();
        // Only the first normalised word is looked up. For example, "take schedule" finds "take"
        // and gets the not-carried preference.
        return _verbPreferences.TryGetValue(words[0], out var pref) ? pref : ItemPreference.None;
    }

    private Dictionary<string, ItemPreference> BuildVerbPreferences()
    {
        var map = new Dictionary<string, ItemPreference>(StringComparer.OrdinalIgnoreCase);
        foreach (var action in _actions.Values)
        {
            var pref = action.ActionType switch
            {
                ActionType.Get => ItemPreference.NotCarried,
                ActionType.Drop or ActionType.Put or ActionType.Give
                   or ActionType.Wear or ActionType.Remove => ItemPreference.Carried,
                _ => ItemPreference.None
            };
            if (pref == ItemPreference.None) continue;

            foreach (var pattern in action.Patterns)
            {
                // The first verb or literal of a pattern says which word a command starts with.
                foreach (var token in pattern.Tokens)
                {
                    if (token.Kind is not (PatternTokenKind.Required or PatternTokenKind.Literal))
                        continue;
                    foreach (string variant in token.Variants)
                    {
                        string? word = PatternMatcher.Normalise(variant).FirstOrDefault();
                        if (word != null)
                            map.TryAdd(word, pref); // an earlier action names this verb first
                    }
                    // Only the first verb or literal token of each pattern is used. For a given
                    // word, the first action that names it keeps its preference.
                    break;
                }
            }
        }
        return map;
    }

    private (ActionDefinition? action, MatchResult? matchResult, string? inlineScript) FindMatchWithInline(string input, MatchContext ctx)
    {
        ctx.ItemPref = InlineItemPreference(input);

        var loc = _state.CurrentLocation;

        // Inline patterns are tried in this order: the room's own, then those of items in the room
        // and then carried ones, then those of enabled NPCs here. Only after all of them come the
        // action patterns.
        foreach (var pattern in loc?.Patterns.Where(p => p.IsEnabled) ?? [])
        {
            if (string.IsNullOrWhiteSpace(pattern.InlineScript)) continue;
            var m = TryMatchInlinePattern(pattern.Pattern, input, ctx);
            if (m != null)
            {
                ctx.ItemPref = ItemPreference.None;
                return (null, m, pattern.InlineScript);
            }
        }

        // With no current location, only carried items are searched.
        var itemIds = loc?.ItemIds.Concat(_state.Player.CarriedItemIds)
                      ?? _state.Player.CarriedItemIds;
        foreach (int itemId in itemIds)
        {
            var item = _state.Adventure.GetItem(itemId);
            if (item == null) continue;
            foreach (var pattern in item.Patterns.Where(p => p.IsEnabled))
            {
                if (string.IsNullOrWhiteSpace(pattern.InlineScript)) continue;
                var m = TryMatchInlinePattern(pattern.Pattern, input, ctx);
                if (m != null)
                {
                    ctx.ItemPref = ItemPreference.None;
                    return (null, m, pattern.InlineScript);
                }
            }
        }

        // NPC-owned patterns: talking to an NPC is the canonical case -- the quiz
        // master listens to your answer, the shop keeper hears a request -- but the
        // same mechanism works whichever verb the player picks.
        if (loc != null)
        {
            foreach (int npcId in loc.NpcIds)
            {
                var npc = _state.Adventure.GetNPC(npcId);
                if (npc == null || !npc.IsEnabled) continue;
                foreach (var pattern in npc.Patterns.Where(p => p.IsEnabled))
                {
                    if (string.IsNullOrWhiteSpace(pattern.InlineScript)) continue;
                    var m = TryMatchInlinePattern(pattern.Pattern, input, ctx);
                    if (m != null)
                    {
                        ctx.ItemPref = ItemPreference.None;
                        return (null, m, pattern.InlineScript);
                    }
                }
            }
        }

        ctx.ItemPref = ItemPreference.None;
        var (action, match) = FindMatch(input, ctx);
        return (action, match, null);
    }

    /// <summary>
    /// Literal "|" alternatives get a fast path that needs no parsing; anything using
    /// brackets or braces goes through the same matcher every other pattern does.
    /// </summary>
    private static MatchResult? TryMatchInlinePattern(string pattern, string input, MatchContext ctx)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return null;

        if (pattern.Contains('[') || pattern.Contains('{'))
        {
            var compiled = PatternCompiler.Compile(pattern);
            var result = PatternMatcher.Match(input, compiled, ctx);
            return result.IsMatch ? result : null;
        }

        // A fast-path match carries no roles or items. The inline script sees only the raw input.
        return PatternMatchesInput(pattern, input) ? new MatchResult { IsMatch = true } : null;
    }

    private static bool PatternMatchesInput(string pattern, string input)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return false;
        string inputLower = input.Trim().ToLowerInvariant();
        return pattern.Split('|').Any(alt =>
        {
            string a = alt.Trim().ToLowerInvariant();
            // Each alternative must appear as whole words, ignoring case. "push button" matches
            // "push button now" and "please push button", but not "push buttons".
            return inputLower == a
                || inputLower.StartsWith(a + " ")
                || inputLower.Contains(" " + a + " ")
                || inputLower.EndsWith(" " + a);
        });
    }

    private string GetResponse(string actionName, string outcome, MatchResult? match = null,
                               IReadOnlyDictionary<string, string?>? args = null)
    {
        // An unknown action or outcome gives an empty string, never null. Callers supply their own
        // fallback text.
        if (!_actions.TryGetValue(actionName, out var action)) return string.Empty;

        var template = action.PickResponse(outcome, _rng);
        if (template == null) return string.Empty;

        match ??= MatchResult.NoMatch;
        var renderer = new ResponseTemplateRenderer(match, _state, _rng, args);
        return renderer.Render(template);
    }

    private bool TryVerbOnlyResponse(string input, TurnResult result)
    {
        // Find the verb-only pattern with the LONGEST matching verb prefix, so a
        // two-word verb like "pick up" beats a one-word verb's action when the player types
        // "pick up" alone.
        // Normalised so this works out which VERB a command began with the same way
        // pattern matching does, and leaves punctuation out of it.
        string[] words = PatternMatcher.Normalise(input);
        if (words.Length == 0) return false;
        ActionDefinition? bestAction = null;
        int bestCount = 0;
        foreach (var action in _actions.Values)
        {
            if (!VerbOnlyFailureActions.Contains(action.ActionType)) continue;
            foreach (var pattern in action.Patterns)
            {
                var verbToken = pattern.Tokens.FirstOrDefault(t =>
                    t.RoleName == "VERB" && t.Kind is PatternTokenKind.Literal or PatternTokenKind.Required);
                if (verbToken == null) continue;
                foreach (var variant in verbToken.Variants)
                {
                    string[] vwords = PatternMatcher.Normalise(variant);
                    // An empty verb, or a verb with more words than the input, can never be a
                    // prefix, so it is skipped.
                    if (vwords.Length == 0 || vwords.Length > words.Length) continue;
                    // Longest verb wins; an exact tie goes to the Put action, so an input
                    // that is only the verb is answered the same way whichever action
                    // happens to be defined first.
                    if (vwords.Length <= bestCount
                        && (vwords.Length != bestCount || action.ActionType != ActionType.Put))
                        continue;
                    if (!words.Take(vwords.Length).SequenceEqual(vwords, StringComparer.OrdinalIgnoreCase))
                        continue;
                    bestAction = action;
                    bestCount = vwords.Length;
                }
            }
        }
        if (bestAction == null) return false;

        // What is left of the input after the verb, minus any leading article.
        string[] rest = words.Skip(bestCount).Where(w => !VerbOnlyArticles.Contains(w)).ToArray();
        // For example, "get" and "get the" both leave nothing after the article is dropped and get
        // "nonoun". "get lamp" gets "failed".
        string state = rest.Length == 0 ? "nonoun" : "failed";

        // "get tree" where a fixed piece of furniture is called that: the item pattern cannot
        // match it, so the action's "cant" reply answers for the furniture instead.
        string nounText = string.Join(" ", rest);
        if (bestAction.ActionType == ActionType.Get && rest.Length > 0)
        {
            var piece = _state.CurrentLocation?.Furniture.FirstOrDefault(f => f.MatchesInput(nounText));
            if (piece != null && bestAction.Responses.ContainsKey("cant"))
            {
                state = "cant";
                nounText = piece.Name;
            }
        }

        // If the chosen action has no reply for this state, the input goes on to the nomatch
        // handling.
        if (!bestAction.Responses.ContainsKey(state)) return false;

        var match = rest.Length > 0
            ? new MatchResult { Roles = new(StringComparer.OrdinalIgnoreCase) { ["NOUN"] = nounText } }
            : MatchResult.NoMatch;

        AddResponse(result, bestAction.Name, state, match);
        return true;
    }

    private void AddResponse(TurnResult result, string actionName, string outcomeName, MatchResult? match)
    {
        result.AddResult(RenderResponse(actionName, outcomeName, match));
    }

    private ScriptResult RenderResponse(string actionName, string outcomeName,
                                        MatchResult? match, bool recordHistory = false)
    {
        ScriptResult output = new();

        void Emit(string line)
        {
            // Blank rendered lines are dropped, so an empty template adds nothing to the output or
            // the history.
            if (string.IsNullOrWhiteSpace(line)) return;
            output.OutputLines.Add(line);
            if (recordHistory) _state.Output(line);
        }

        if (!_actions.TryGetValue(actionName, out var action)) return output;

        // For "help", an OnHelp event takes over the whole reply, ahead of any override text or
        // template.
        if (actionName.Equals("help", StringComparison.OrdinalIgnoreCase)
            && outcomeName.Equals("succeed", StringComparison.OrdinalIgnoreCase)
            && _state.Adventure.GlobalEvents.TryGetValue("OnHelp", out string? onHelp)
            && !string.IsNullOrWhiteSpace(onHelp))
        {
            output.AddResult(MakeInterpreter("Adventure", _state.Adventure.AdventureName, "OnHelp").Run(onHelp));
            return output;
        }

        if (_state.Adventure.PatternOverrides.TryGetValue(actionName, out var ov))
        {
            // An override's own response text for this outcome comes before the action's
            // templates.
            var customOutcome = ov.OutcomeScripts.FirstOrDefault(o =>
                o.Name.Equals(outcomeName, StringComparison.OrdinalIgnoreCase));
            if (customOutcome != null && !string.IsNullOrWhiteSpace(customOutcome.ResponseText))
            {
                match ??= MatchResult.NoMatch;
                var custTemplate = ResponseTemplateParser.Parse(customOutcome.ResponseText);
                var custRenderer = new ResponseTemplateRenderer(match, _state, _rng);
                Emit(custRenderer.Render(custTemplate));
                return output;
            }
        }

        var template = action.PickResponse(outcomeName, _rng);
        // A missing outcome reply falls back to the action's "failed" reply and then to the
        // failed-script chain. "succeed" never falls back, and neither does an action with no
        // patterns.
        if (template == null && action.Patterns.Count > 0
            && !outcomeName.Equals("succeed", StringComparison.OrdinalIgnoreCase))
        {
            template = action.PickResponse("failed", _rng);
            if (template == null)
            {
                output.AddResult(RunFailedScript(actionName));
                return output;
            }
        }
        if (template == null) return output;

        string raw = template.Raw.Trim();
        if (raw.Equals("[HINT_SCRIPT]", StringComparison.OrdinalIgnoreCase))
        {
            output.AddResult(RunGlobalScript("OnHelp"));
            return output;
        }
        if (raw.Equals("[STATUS_SCRIPT]", StringComparison.OrdinalIgnoreCase))
        {
            output.AddResult(RunGlobalScript("ShowStatus"));
            return output;
        }
        if (raw.StartsWith("[SCRIPT:", StringComparison.OrdinalIgnoreCase) && raw.EndsWith("]"))
        {
            // "[SCRIPT:" is 8 characters, so "[SCRIPT:ShowMap]" runs the global script "ShowMap".
            string scriptName = raw[8..^1];
            output.AddResult(RunGlobalScript(scriptName));
            return output;
        }

        match ??= MatchResult.NoMatch;
        var renderer = new ResponseTemplateRenderer(match, _state, _rng);
        Emit(renderer.Render(template));
        return output;
    }

    private void SyncNpcLocation(NPC npc, int newLocationId)
    {
        // Used when the engine decides where the NPC goes. This moves the id between the rooms'
        // NPC lists and sets CurrentLocationId.
        if (npc.CurrentLocationId == newLocationId) return;
        _state.Adventure.GetLocation(npc.CurrentLocationId)?.NpcIds.Remove(npc.Id);
        var dest = _state.Adventure.GetLocation(newLocationId);
        if (dest != null && !dest.NpcIds.Contains(npc.Id))
            dest.NpcIds.Add(npc.Id);
        npc.CurrentLocationId = newLocationId;
    }

    private void SyncNpcIds(NPC npc, int oldLocationId)
    {
        // Used when something else has already set CurrentLocationId. Only the rooms' NPC lists
        // are brought into line with it.
        if (npc.CurrentLocationId == oldLocationId) return;
        _state.Adventure.GetLocation(oldLocationId)?.NpcIds.Remove(npc.Id);
        var dest = _state.Adventure.GetLocation(npc.CurrentLocationId);
        if (dest != null && !dest.NpcIds.Contains(npc.Id))
            dest.NpcIds.Add(npc.Id);
    }

    private void MoveNPCs(TurnResult turnResult)
    {
        foreach (var npc in _state.Adventure.NPCs)
        {
            if (!npc.IsEnabled) continue;
            // Dead and static NPCs neither follow nor roam, but their OnTurn still runs below.
            bool canRoam = npc.IsAlive && !npc.IsStatic;

            if (canRoam && npc.FollowsPlayer)
            {
                int playerLoc = _state.Player.CurrentLocationId;
                if (playerLoc != npc.CurrentLocationId)
                {
                    int oldLoc = npc.CurrentLocationId;
                    SyncNpcLocation(npc, playerLoc);
                    // A follower arrives with the player, so there is no departure line, only the
                    // arrival handling.
                    AnnounceNpcMove(npc, oldLoc, turnResult, announceLeave: false);
                    if (npc.Events.TryGetValue("OnPlayerEnter", out var enterScript) && !string.IsNullOrWhiteSpace(enterScript))
                    {
                        var npcEnterResult = MakeInterpreter("NPC", npc.Name, "OnPlayerEnter").Run(enterScript);
                        turnResult.AddResult(npcEnterResult);
                    }
                }
            }
            else if (canRoam)
            {
                switch (npc.MovementMode)
                {
                    case NpcMovementMode.RandomFromList:
                    {
                        int oldLoc = npc.CurrentLocationId;
                        // The movement service has already changed CurrentLocationId itself, so
                        // only the room lists are synced.
                        if (NpcMovementService.MoveNpc(npc, _state.Adventure, _rng))
                        {
                            SyncNpcIds(npc, oldLoc);
                            AnnounceNpcMove(npc, oldLoc, turnResult);
                        }
                        break;
                    }
                    case NpcMovementMode.Wander:
                    {
                        int oldLoc = npc.CurrentLocationId;
                        var loc = _state.Adventure.GetLocation(npc.CurrentLocationId);
                        var links = loc?.Links.Where(l => l.IsEnabled).ToList();
                        if (links?.Count > 0)
                        {
                            // Each roaming NPC draws from the shared generator in list order. Undo
                            // restores the generator, so moves replay the same way.
                            var link = links[_rng.Next(links.Count)];
                            var dest = link.Destinations.FirstOrDefault();
                            if (dest != null && dest.LocationId > 0)
                            {
                                SyncNpcLocation(npc, dest.LocationId);
                                AnnounceNpcMove(npc, oldLoc, turnResult);
                            }
                        }
                        break;
                    }
                    case NpcMovementMode.WeightedRandom:
                    {
                        int oldLoc = npc.CurrentLocationId;
                        int targetLoc = NpcMovementService.GetWeightedRandomLocation(npc, _state.Adventure, _rng);
                        if (targetLoc > 0 && targetLoc != oldLoc)
                        {
                            SyncNpcLocation(npc, targetLoc);
                            AnnounceNpcMove(npc, oldLoc, turnResult);
                        }
                        break;
                    }
                    case NpcMovementMode.PatrolRoute:
                    {
                        int oldLoc = npc.CurrentLocationId;
                        int targetLoc = NpcMovementService.GetNextPatrolLocation(npc);
                        if (targetLoc > 0 && targetLoc != oldLoc)
                        {
                            SyncNpcLocation(npc, targetLoc);
                            AnnounceNpcMove(npc, oldLoc, turnResult);
                        }
                        break;
                    }
                    case NpcMovementMode.Scripted:
                    {
                        if (!string.IsNullOrWhiteSpace(npc.MovementScript))
                        {
                            int oldLoc = npc.CurrentLocationId;
                            var movResult = MakeInterpreter("NPC", npc.Name, "MovementScript").Run(npc.MovementScript);
                            turnResult.AddResult(movResult);
                            // A movement script can change the NPC's location directly. The lists
                            // are synced after it, and no move is announced.
                            SyncNpcIds(npc, oldLoc);
                        }
                        break;
                    }
                }
            }

            // OnTurn runs for every enabled NPC, whether or not it moved.
            if (npc.Events.TryGetValue("OnTurn", out var script))
            {
                var npcResult = MakeInterpreter("NPC", npc.Name, "OnTurn").Run(script);
                turnResult.AddResult(npcResult);
            }
        }
    }

    private void AnnounceNpcMove(NPC npc, int oldLocationId, TurnResult turnResult, bool announceLeave = true)
    {
        var oldLoc = _state.Adventure.GetLocation(oldLocationId);
        var newLoc = _state.Adventure.GetLocation(npc.CurrentLocationId);
        if (newLoc == null || newLoc.Id == oldLocationId) return;

        int playerLoc = _state.Player.CurrentLocationId;

        // The departure line appears only if the player saw the NPC leave, and the arrival line
        // only if the player is where it arrived. OnLeave and OnEnter run either way.
        if (announceLeave && playerLoc == oldLocationId)
        {
            string departure = NpcMovementService.BuildLeaveMessage(npc, oldLoc, newLoc);
            if (!string.IsNullOrEmpty(departure))
                turnResult.AddLine(departure);
        }

        if (npc.Events.TryGetValue("OnLeave", out var leaveScript) && !string.IsNullOrWhiteSpace(leaveScript))
        {
            var leaveResult = MakeInterpreter("NPC", npc.Name, "OnLeave").Run(leaveScript);
            turnResult.AddResult(leaveResult);
        }

        if (playerLoc == newLoc.Id)
        {
            string arrival = NpcMovementService.BuildEnterMessage(npc, oldLoc, newLoc);
            if (!string.IsNullOrEmpty(arrival))
                turnResult.AddLine(arrival);
        }

        if (npc.Events.TryGetValue("OnEnter", out var enterScript) && !string.IsNullOrWhiteSpace(enterScript))
        {
            var enterResult = MakeInterpreter("NPC", npc.Name, "OnEnter").Run(enterScript);
            turnResult.AddResult(enterResult);
        }
    }

    private void RunDaemons(TurnResult result)
    {
        // The loop runs over a copy, so a daemon script that adds or removes daemons does not
        // break it.
        foreach (var daemon in _state.Adventure.Daemons.ToList())
        {
            if (!daemon.IsEnabled || string.IsNullOrWhiteSpace(daemon.Script)) continue;

            string script;
            // A daemon's Script is either the name of a global event or procedure, or the script
            // text itself.
            if (_state.Adventure.GlobalEvents.TryGetValue(daemon.Script, out var proc) ||
                _state.Adventure.GlobalProcedures.TryGetValue(daemon.Script, out proc))
                script = proc;
            else
                script = daemon.Script;

            if (string.IsNullOrWhiteSpace(script)) continue;

            var daemonResult = MakeInterpreter("Daemon", daemon.Name).Run(script);
            result.AddResult(daemonResult);
        }
    }

    /// <summary>Whether problem reporting is on for this run (the adventure's setting plus
    /// the player's consent). UI expectations live in FenteZo.UI, so the platform decides.</summary>
    public bool AcceptsProblemReports { get; set; }

    /// <summary>
    /// Remembers the player's own command so a report has a replay script. Capped, so a
    /// marathon session cannot grow the state without bound; anything pushed off the front
    /// makes the report a partial script, which it says so about.
    /// </summary>
    private void RememberInput(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return;
        _recentInputs.Enqueue(input.Trim());
        // With the cap at 50, the 51st command pushes out the first and marks the report as
        // partial.
        if (_recentInputs.Count > MaxReportedCommands)
        {
            _recentInputs.Dequeue();
            _commandsWereDropped = true;
        }
    }

    /// <summary>
    /// The one built-in verb of the problem-report feature: a reply that ONLY requests a
    /// report, so the UI knows the command itself should not be replayed in it.
    /// </summary>
    private bool TryAnswerReportRequest(string input, TurnResult result)
    {
        if (!AcceptsProblemReports) return false;
        // The whole trimmed input must be one of the report phrases, ignoring case.
        if (!Words("reportwords", "report|report a problem|report problem|report a bug|report bug")
                .Contains(input.Trim()))
            return false;

        DropUndoSnapshot();
        result.ReportRequested = true;
        return true;
    }

    /// <summary>Everything a report carries except the expected-behaviour text the UI appends.</summary>
    public ProblemReportData BuildProblemReport()
    {
        var adv = _state.Adventure;
        var script = new GniFile
        {
            AdventureName = adv.AdventureName,
        };
        script.Headers["seed"] = _state.RngSeed.ToString(System.Globalization.CultureInfo.InvariantCulture);
        script.Headers["version"] = adv.Version;
        script.Headers["language"] = adv.Language;
        // The flag stays set for the rest of the session once any command has been dropped.
        if (_commandsWereDropped)
            script.Lines.Add("# earlier commands were not kept, so this may not replay from the start");

        var recent = _recentInputs.ToList();
        // The report command itself is the one at the end; replaying it would write a
        // second report from the repro copy.
        if (recent.Count > 0 && Words("reportwords", "report").Contains(recent[^1]))
            recent.RemoveAt(recent.Count - 1);
        script.Lines.AddRange(recent);

        return new ProblemReportData(
            adv.Version,
            adv.RevisionNumber,
            EngineInfo.Level,
            _state.Player.CurrentLocationId,
            _state.CurrentLocation?.Name ?? string.Empty,
            _state.TurnCount,
            _state.RngSeed,
            script.ToText());
    }

    private (ActionDefinition, bool done) RunLookAction(
        ActionDefinition action, MatchResult? matchResult, TurnResult result)
    {
        var (resolved, scriptKey, skipBuiltIn) = RunActionOverride(action, result);
        // An override that redirected to a non-look action hands that action back with done =
        // false, and the caller runs it instead.
        if (resolved.ActionType != ActionType.Look) return (resolved, false);

        if (!skipBuiltIn)
        {
            var scriptResult = ExecuteLook();
            result.AddResult(scriptResult, "OnExamine");
            if (scriptResult.OutputLines.Count == 0)
                result.AddLine(GetResponse(action.Name, "succeed", matchResult));
            // The "succeed" outcome script of the action key the override left in place runs after
            // the look.
            if (_actions.TryGetValue(scriptKey, out var redirectedAction) &&
                redirectedAction.OutcomeScripts.TryGetValue("succeed", out var successScript))
                result.AddResult(MakeInterpreter("Pattern", redirectedAction.Name, "succeed.script").Run(successScript));
        }
        return (resolved, true);
    }

    private ScriptResult RunCommandFromScript(string text)
    {
        var result = new ScriptResult();
        text = (text ?? "").Trim();
        if (text.Length == 0) return result;

        // With MaxCommandDepth at 4, the fifth nested Game.RunCommand gets this error line instead
        // of running.
        if (_commandDepth >= MaxCommandDepth)
        {
            result.OutputLines.Add($"[Error: Game.RunCommand nested too deeply running '{text}']");
            return result;
        }

        var ctx = MatchContext.FromGameState(_state);
        // Only action patterns are matched here. Inline location, item and NPC patterns cannot be
        // reached from a script.
        var (action, matchResult) = FindMatch(text, ctx);
        if (action == null || matchResult == null)
        {
            result.OutputLines.Add($"[Warning: Game.RunCommand did not understand '{text}']");
            return result;
        }
        // Anything outside ReadOnlyCommands is refused, so a script cannot move, take or change
        // things through a typed command.
        if (!ReadOnlyCommands.Contains(action.ActionType))
        {
            result.OutputLines.Add(
                $"[Warning: Game.RunCommand only runs read-only commands (look, examine, inventory…); '{text}' was not run]");
            return result;
        }

        matchResult = PopulateNounFromInput(text, matchResult);

        // The command being run now has its own input context for the duration of the
        // callback, restored afterwards -- otherwise a response inside it would render
        // against whatever this did last, not the finding of the thing that triggered it.
        var savedInput = _state.Turn.CurrentInput;
        var sub = new TurnResult { ExecutedCommand = text };
        _commandDepth++;
        try
        {
            _state.Turn.CurrentInput = BuildInputContext(text, action, matchResult);
            if (action.ActionType == ActionType.Look)
            {
                var (looked, done) = RunLookAction(action, matchResult, sub);
                if (!done)
                    RunReadOnlyAction(looked, matchResult, sub);
            }
            else
            {
                RunReadOnlyAction(action, matchResult, sub);
            }
        }
        finally
        {
            _state.Turn.CurrentInput = savedInput;
            _commandDepth--;
        }

        result.AddOutput(sub);
        return result;
    }

    private void RunReadOnlyAction(ActionDefinition action, MatchResult? match, TurnResult turn)
    {
        // The check is made again after the override, because a redirect may name an action that
        // is not read-only.
        if (!ReadOnlyCommands.Contains(action.ActionType)) return;
        var (resolved, _, skipBuiltIn) = RunActionOverride(action, turn);
        if (!ReadOnlyCommands.Contains(resolved.ActionType)) return;
        ExecuteBuiltInAndRoute(resolved, match, skipBuiltIn, _state.Player.CurrentLocationId, turn);
    }

    /// <summary>The "this adventure has been updated" notice, when a loaded save was Updated.</summary>
    public string LoadNote(SaveLoadOutcome outcome)
        => outcome == SaveLoadOutcome.Updated
            ? _state.Text.System("saveupdated",
                "This adventure has been updated since you saved. Your progress has been kept.")
            : string.Empty;

    private ScriptResult ExecuteSave()
    {
        var result = new ScriptResult();
        try
        {
            if (!string.IsNullOrEmpty(_state.SaveFilePath))
            {
                var save = new JsonService();
                // GetResult rethrows the save's own exception rather than an AggregateException,
                // so the catch below reports its message.
                save.SaveGameAsync(_state, _state.SaveFilePath).GetAwaiter().GetResult();
                _state.LastActionWasSave = true;
            }
            string? response = GetResponse("save", "succeed");
            result.OutputLines.Add(!string.IsNullOrEmpty(response)
                ? response
                : "Game saved.");
        }
        catch (Exception ex)
        {
            // A failed save leaves LastActionWasSave as it was, so a quit straight afterwards
            // still asks first.
            result.OutputLines.Add(_state.Text.Get("save", "error",
                               "Could not save: " + ex.Message, null, new Dictionary<string, string> { ["error"] = ex.Message }));
        }
        return result;
    }

    private ScriptResult ExecuteQuit()
    {
        var result = new ScriptResult();
        // Every command sets LastActionWasSave back to false, so a quit skips the question only
        // when it comes straight after a save.
        if (!_state.LastActionWasSave)
        {
            _state.AwaitingQuitConfirm = true;
            string? confirm = GetResponse("quit", "confirm");
            result.OutputLines.Add(string.IsNullOrEmpty(confirm)
                ? "Do you want to save before you quit? (yes / no)"
                : confirm);
        }
        else
        {
            string? nosave = GetResponse("quit", "nosave");
            result.OutputLines.Add(string.IsNullOrEmpty(nosave)
                ? "Goodbye!"
                : nosave);
            MergeScriptResult(result, RunOnGameEnd());
            _state.QuitRequested = true;
        }
        return result;
    }

    private ScriptResult HandleQuitConfirm(string input)
    {
        var result = new ScriptResult();
        _state.AwaitingQuitConfirm = false;
        string answer = input.Trim().ToLowerInvariant();
        // Only these words, matched on the trimmed, lower-cased answer, save first. Any other
        // reply quits without saving.
        bool saveFirst = _state.Text.System("yeswords", "yes|y|yeah|yep|sure|ok|save")
                              .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                              .Contains(answer, StringComparer.OrdinalIgnoreCase);
        if (saveFirst)
        {
            var saveResult = ExecuteSave();
            result.OutputLines.AddRange(saveResult.OutputLines);
        }
        string? quitResponse = GetResponse("quit", saveFirst ? "saved" : "nosave");
        result.OutputLines.Add(string.IsNullOrEmpty(quitResponse)
            ? (saveFirst
                ? "Game saved. Goodbye!"
                : "Goodbye!")
            : quitResponse);
        MergeScriptResult(result, RunOnGameEnd());
        _state.QuitRequested = true;
        return result;
    }

    // Player answers are free text but the game prints them straight back into the log as
    // HTML, so markup is stripped. Angle brackets left by an incomplete tag are dropped
    // too, so nothing the player typed can open one.
    private static string SanitiseAnswer(string? answer)
    {
        // Null and empty come back unchanged.
        if (string.IsNullOrEmpty(answer)) return answer!;
        // For example, "<b>Bob</b>" becomes "Bob", and "a<b" has no closing bracket, so its "<" is
        // removed and it becomes "ab".
        return Regex.Replace(answer, @"<[^>]*>", string.Empty).Replace("<", "").Replace(">", "").Trim();
    }

    private ScriptResult HandlePendingAnswer(string answer)
    {
        var result = new ScriptResult();
        var pending = _state.PendingQuestion!;
        // Answers are keyed by question text, so asking the same question twice keeps only the
        // later answer.
        pending.CollectedAnswers[pending.Question] = SanitiseAnswer(answer);
        _state.PendingQuestion = null;

        if (!string.IsNullOrEmpty(pending.PendingScript))
        {
            var interp = MakeInterpreter("Global", _state.Adventure.AdventureName, "OnGameStart");
            interp.SetPendingAnswers(pending.CollectedAnswers);
            var r = interp.Run(pending.PendingScript);
            result.AddResult(r);

            // TryAdd keeps the new question's own answers and carries over only the ones it lacks.
            if (_state.PendingQuestion != null)
            {
                // Keep any answers collected so far.
                foreach (var kv in pending.CollectedAnswers)
                    _state.PendingQuestion.CollectedAnswers.TryAdd(kv.Key, kv.Value);
                result.OutputLines.Add(_state.PendingQuestion.Question);
            }
            else if (_state.Player.VisitedLocationIds.Count == 0)
            {
                int startId = _state.Adventure.StartLocationId > 0
                    ? _state.Adventure.StartLocationId
                    : _state.Player.CurrentLocationId;

                if (startId > 0)
                {
                    result.OutputLines.Add(string.Empty);
                    var startEntry = EnterLocation(startId);
                    result.AddResult(startEntry.ExitResult);
                    result.AddResult(startEntry.DescResult);
                    result.AddResult(startEntry.EnterResult);
                }
                // Finishing the game-start questions counts as one turn.
                _state.TurnCount++;
            }
        }

        return result;
    }

    private ScriptResult RunOnGameEnd() =>
        RunScript("OnGameEnd", _state.Adventure.GlobalEvents, "Global", _state.Adventure.AdventureName);

    private static void MergeScriptResult(ScriptResult target, ScriptResult source) => target.AddResult(source);

    /// <summary>
    /// A turn that produced nothing worth rewinding to -- a question, a read-only answer, a
    /// failed attempt -- gives back the stack entry its snapshot took, so "undo" has
    /// something real to undo rather than a turn that changed nothing.
    /// </summary>
    private void DropUndoSnapshot()
    {
        // The pending check keeps a second call in the same turn, or a turn whose snapshot failed,
        // from popping an older turn's entry.
        if (_undoSnapshotPending && _undoStack.Count > 0) _undoStack.Pop();
        _undoSnapshotPending = false;
    }

    private void SnapshotForUndo()
    {
        // Cleared before the attempt, so a snapshot that fails leaves nothing for DropUndoSnapshot
        // to pop.
        _undoSnapshotPending = false;
        try
        {
            // Gzipped, because what is worth keeping a lot of is worth keeping
            // small: a long game's stack of snapshots is megabytes of uncompressed
            // JSON, and the designer's Limits page puts a number on what it costs.
            byte[] compressed = Compress(JsonSerializer.Serialize(new UndoSnapshot
            {
                State = _state,
                Rng = _state.GetRngState(),
            }, new JsonSerializerOptions { WriteIndented = false }));
            _undoStack.Push(compressed);
            _undoSnapshotPending = true;
            // The pre-snapshot for a turn means the stack *before* its first push.
            _turnPreSnapshot ??= compressed;
            // After trimming, the entry just pushed is always kept on top.
            TrimUndoStack();
        }
        catch (Exception ex)
        {
            FenteZo.Core.Services.Diagnostics.ErrorLog.Write("Undo snapshot", ex);
        }
    }

    private static byte[] Compress(string json)
    {
        using var final = new MemoryStream();
        // The inner using block closes the GZipStream before ToArray, which writes its final
        // block. ToArray still works on the MemoryStream after it has been closed.
        using (var gzip = new GZipStream(final, CompressionLevel.Fastest))
        {
            byte[] raw = System.Text.Encoding.UTF8.GetBytes(json);
            gzip.Write(raw, 0, raw.Length);
        }
        return final.ToArray();
    }

    private static string Decompress(byte[] data)
    {
        using var stream = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private void TrimUndoStack()
    {
        // Ten levels of rewind plus the snapshot of the turn in progress; the character
        // cap only ever matters for a huge adventure, and the newest snapshot is never
        // dropped even then.
        var snapshots = _undoStack.ToArray(); // newest first
        // For example, 12 entries with no character cap: keep drops to 11 and the oldest goes.
        // With entries of 400, 300 and 300 bytes (newest first) and a cap of 800, the oldest 300
        // goes and 700 remains.
        int keep = snapshots.Length;
        long total = 0;
        foreach (byte[] s in snapshots) total += s.Length;
        while (keep > 1 && (keep > MaxUndoLevels + 1
            || (_limits.MaxUndoChars > 0 && total > _limits.MaxUndoChars)))
        {
            total -= snapshots[keep - 1].Length;
            keep--;
        }
        if (keep == snapshots.Length) return;
        _undoStack.Clear();
        // The entries are pushed back oldest first, so the newest ends up on top again.
        for (int i = keep - 1; i >= 0; i--) _undoStack.Push(snapshots[i]);
    }

    /// <summary>
    /// Steps back over the last turn. The newest snapshot was taken at the start of the
    /// current turn, so it is discarded, and the one below it -- the state before the
    /// last command -- is restored.
    /// </summary>
    public bool Undo(out string message)
    {
        // Stack [S1, S2] plus S3, pushed by this "undo" turn: S3 is popped, S2 (the state before
        // the last command) is restored and popped, and [S1] remains. A stack of one holds only
        // this turn's entry.
        if (_undoStack.Count <= 1)
        {
            message = _state.Text.Get("undo", "failed", "Nothing to undo.");
            return false;
        }

        _undoStack.Pop(); // the snapshot taken while the current state was being built

        // Peek rather than pop the restore target, so a failure part-way through leaves
        // the player where they were instead of in neither place.
        byte[] target = _undoStack.Peek();
        try
        {
            if (!RestoreFromSnapshot(Decompress(target), restorePlayingSounds: true, restoreRandom: true))
            {
                message = _state.Text.Get("undo", "error", "Undo failed.");
                return false;
            }

            // The target is popped only after a successful restore. On failure it stays, and only
            // this turn's own entry has been lost.
            _undoStack.Pop();
            message = _state.Text.Get("undo", "succeed", "Undone.");
            return true;
        }
        catch (Exception ex)
        {
            message = _state.Text.Get("undo", "error", "Undo failed: " + ex.Message);
            return false;
        }
    }

    private bool RestoreFromSnapshot(string json, bool restorePlayingSounds, bool restoreRandom = false)
    {
        var snapshot = System.Text.Json.JsonSerializer.Deserialize<UndoSnapshot>(json);
        var state = snapshot?.State;
        if (state == null) return false;

        // The generator goes back first: restoring the state can re-describe a room, and
        // that description runs off `random`, so it has to be the old numbers that do it.
        if (restoreRandom && snapshot!.Rng is { } rng) _state.SetRngState(rng);

        // Unless asked to, the sounds playing now stay as they are.
        var current = _state.PlayingSounds;

        // The one shared copy, so the snapshot and a load of the same file agree about
        // what is saved and how.
        StateRestore.Restore(_state, state);
        // Undo takes the snapshot's sounds. The rollback after an overrun keeps the current ones
        // and sets its own copy afterwards.
        _state.PlayingSounds = restorePlayingSounds ? state.PlayingSounds : current;
        return true;
    }

    private bool IsUndo(string input) => UndoWords.Contains(input.Trim());

    /// <summary>The inline script's namespace: its own input, where it can hand the turn
    /// off, and the match that found it.</summary>
    private InputContext BuildInputContext(string raw, ActionDefinition? action, MatchResult? match)
    {
        // The adjective falls back to the match's qualifiers joined with spaces when there is no
        // ADJECTIVE role.
        return new InputContext
        {
            Raw = raw,
            Action = action?.Name ?? "",
            Verb = match?.Roles.GetValueOrDefault("VERB") ?? "",
            Noun = match?.Roles.GetValueOrDefault("NOUN") ?? "",
            Target = match?.Roles.GetValueOrDefault("TARGET") ?? "",
            Adjective = match?.Roles.GetValueOrDefault("ADJECTIVE") ?? string.Join(" ", match?.Qualifiers ?? []),
            NounItem = match?.MatchedItems.Count > 0 ? match.MatchedItems[0] : null,
            TargetItem = match?.TargetItem,
            TargetNPC = match?.MatchedNPC,
            IsAmbiguous = match?.IsAmbiguous ?? false,
            Match = match,
        };
    }

    /// <summary>Runs a global script by name, wherever the resolver finds it.</summary>
    private ScriptResult RunGlobalScript(string name)
    {
        var script = _scriptResolver.ResolveProcedure(name);
        return script is null ? new() : RunResolved(script);
    }

    /// <summary>Runs any resolved script with the context it was declared for.</summary>
    private ScriptResult RunResolved(ResolvedScript script)
    {
        // Adventure scripts are attributed to the adventure by name. Library scripts keep the
        // context they were resolved with.
        if (script.Source == ScriptSource.Adventure)
            return MakeInterpreter("Global", _state.Adventure.AdventureName, script.Name).Run(script.Text);

        var interpreter = MakeInterpreter();
        interpreter.ScriptContext = script.Context;
        return interpreter.Run(script.Text);
    }

    private ScriptInterpreter MakeInterpreter(string ownerType = "", string ownerName = "", string trigger = "")
    {
        // Every script run by the engine is created here, so all of them carry on past an error.
        var interp = new ScriptInterpreter(_state)
        {
            // One broken script must not make the rest of the adventure refuse to answer.
            ContinueOnError = true,
        };
        // An empty ownerName means "not attributed" (a global script) -- record
        // nothing and keep the plain [Script] prefix.
        if (!string.IsNullOrEmpty(ownerName))
            interp.ScriptContext = string.IsNullOrEmpty(trigger)
                ? $"{ownerType} '{ownerName}'"
                : $"{ownerType} '{ownerName}' — {trigger}";
        return interp;
    }

    /// <summary>Picks the script for <paramref name="trigger"/> out of a location, NPC or
    /// adventure scripts dictionary and runs it attributed to its owner.</summary>
    private ScriptResult RunScript(string trigger, Dictionary<string, string>? scripts,
                                   string ownerType = "Global", string ownerName = "")
    {
        if (scripts == null) return new ScriptResult();
        if (!scripts.TryGetValue(trigger, out string? script)) return new ScriptResult();
        if (string.IsNullOrWhiteSpace(script)) return new ScriptResult();
        // An empty owner name is replaced by the adventure's name, so these scripts are always
        // attributed.
        string owner = string.IsNullOrEmpty(ownerName) ? _state.Adventure.AdventureName : ownerName;
        return MakeInterpreter(ownerType, owner, trigger).Run(script);
    }

    private string PickRandom(string[] options) => options[_rng.Next(options.Length)];

    private LLMContext BuildLLMContext(string input, MatchContext ctx) => new()
    {
        PlayerInput = input,
        AvailableDirections = ctx.Directions,
        ItemsInRoom = ctx.VisibleItems.Select(i => i.Label).ToList(),
        ItemsCarried = _state.Player.CarriedItemIds
            .Select(id => _state.Adventure.GetItem(id)?.Label)
            .Where(n => n != null).Cast<string>().ToList(),
        NPCsPresent = ctx.VisibleNPCs.Select(n => n.Label).ToList(),
        ValidCommands = _actions.Keys.ToList()
    };

    private static readonly HashSet<ActionType> VerbOnlyFailureActions = new()
    {
        ActionType.Get, ActionType.Drop, ActionType.Examine, ActionType.Read, ActionType.Use,
        ActionType.Open, ActionType.Close, ActionType.Eat, ActionType.Drink, ActionType.Break,
        ActionType.Push, ActionType.Pull, ActionType.Wear, ActionType.Remove, ActionType.Climb,
        ActionType.Put,
    };

    private static readonly HashSet<string> VerbOnlyArticles = new(StringComparer.OrdinalIgnoreCase)
        { "the", "a", "an", "some", "my", "that", "this" };

    /// <summary>
    /// Commands that only report on the game -- the only ones a script may run through
    /// Game.RunCommand.
    /// </summary>
    private static readonly HashSet<ActionType> ReadOnlyCommands = new()
    {
        ActionType.Look, ActionType.Examine, ActionType.Read, ActionType.Listen,
        ActionType.Inventory, ActionType.Topics, ActionType.Recap, ActionType.QuickRecap,
        ActionType.LastEntry,
    };

    /// <summary>
    /// Questions, meta-commands and fixed bookkeeping actions: they never advance the
    /// game, so they never count as a command an undo should step back over.
    /// </summary>
    private static readonly HashSet<string> FreeActionNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "help", "score", "inventory", "look", "hint", "recap",
        "quickrecap", "lastentry", "topics", "save", "quit", "undo", "again"
    };

    /// <summary>How many levels of Game.RunCommand a script may nest -- each one pushes an
    /// interpreter onto the .NET stack, so unbounded nesting is a recursion bomb. Legit
    /// nesting is shallow: a handler asking the game to re-run an action.</summary>
    private const int MaxCommandDepth = 4;

    private int _commandDepth;

    /// <summary>The fallback is phrased as a game event rather than an error -- it
    /// happens while the player is playing.</summary>
    private const string BudgetFallbackText =
        "Something in this adventure took too long to work out, so nothing happened. Try something else.";

    /// <summary>
    /// The state from just before the current turn began, so a turn that runs over its
    /// budget can be rolled back. Initialisation has no snapshot, as nothing comes before it.
    /// </summary>
    private byte[]? _turnPreSnapshot;

    public async Task<TurnResult> ProcessTurnAsync(string playerInput, CancellationToken cancellationToken = default)
    {
        // Nested calls from compound commands, disambiguation replies and typo corrections also
        // come in here while a budget is set. They share the outer turn's budget and its
        // pre-snapshot, so an overrun rolls back the whole command the player typed.
        if (_state.Budget != null)   // a command scheduled from script: its own turn's budget
            return await ProcessTurnCoreAsync(playerInput);

        // Only top-level input is remembered for reports. Nested parts and rewrites are not.
        RememberInput(playerInput);
        var budget = new TurnBudget(_limits, cancellationToken);
        _state.Budget = budget;
        // Reset so that this turn's first SnapshotForUndo becomes the rollback point.
        _turnPreSnapshot = null;
        // Timers, daemons, NPC moves and OnTurn run between here and the next
        // snapshot, and - unlike variables - there is no snapshot of "sounds
        // playing now" to restore them from.
        var soundsBefore = new Dictionary<string, PlayingSound>(_state.PlayingSounds);
        try
        {
            var result = await ProcessTurnCoreAsync(playerInput);
            result.StepsUsed = budget.StepsUsed;
            result.ScriptMs = budget.ElapsedMs;
            return result;
        }
        catch (ScriptBudgetExceededException ex)
        {
            // Only a budget overrun is turned into a rolled-back turn. Other exceptions propagate
            // after the finally block has run.
            return RollBackTurn(playerInput, ex, soundsBefore, budget);
        }
        finally
        {
            // The budget, the rollback point and the voice state never outlive the turn, even when
            // it throws.
            _state.Budget = null;
            _turnPreSnapshot = null;
            ClearVoiceInput();
        }
    }

    private TurnResult RollBackTurn(string playerInput, ScriptBudgetExceededException ex,
        Dictionary<string, PlayingSound> soundsBefore, TurnBudget budget)
    {
        if (_turnPreSnapshot != null)
        {
            // The sounds are not taken from the snapshot. They are put back from the copy made at
            // the start of the turn.
            try { RestoreFromSnapshot(Decompress(_turnPreSnapshot), restorePlayingSounds: false); }
            catch (Exception rollbackError) { FenteZo.Core.Services.Diagnostics.ErrorLog.Write("Turn rollback", rollbackError); }
            // The snapshot entries the turn managed to push belong to a state that no
            // longer exists; leaving them would let "undo" restore the half-run one.
            while (_undoStack.Count > 0 && _undoStack.Pop() != _turnPreSnapshot) { }
            _undoSnapshotPending = false;
            _state.PlayingSounds = soundsBefore;
        }
        // A question asked by the abandoned turn must not capture the next input.
        _pendingDisambiguation = null;
        _pendingTypo = null;
        _state.Turn.TurnIsFree = false;

        var result = new TurnResult { ExecutedCommand = playerInput.Trim(), IsFailure = true };
        // No pre-snapshot means the overrun came before this turn's snapshot, or the snapshot
        // failed, so nothing was restored.
        result.ScriptBudgetDetail = _turnPreSnapshot == null
            ? ex.Message + " (This turn could not be undone.)"
            : ex.Message;
        result.StepsUsed = budget.StepsUsed;
        result.ScriptMs = budget.ElapsedMs;
        result.AddLine(_state.Text.System("scriptbudget", BudgetFallbackText));
        return result;
    }

    private async Task<TurnResult> ProcessTurnCoreAsync(string playerInput)
    {
        var result = new TurnResult();

        // A game that has ended (win or lose) ignores further input entirely --
        // no snapshots, no NPC/daemon work, no output -- until a restart or reload.
        if (_state.IsGameOver)
        {
            result.AddLine(_state.Text.System("gameover", "The game is over."));
            return result;
        }
        // Blank input produces an empty result. It takes no snapshot and does not advance the
        // turn.
        if (string.IsNullOrWhiteSpace(playerInput)) return result;

        string input = playerInput.Trim();
        result.ExecutedCommand = input;

        // Consumed up front so nothing -- not even the early handlers below -- carries a
        // correction's no-prompt rule into the turn after the one it was set for.
        bool suppressTypo = _suppressTypo;
        bool skipSnapshot = _skipSnapshot;
        _suppressTypo = _skipSnapshot = false;

        // Answers to questions, quit confirmations and voice meta-commands come before the
        // snapshot, so they take no undo entry.
        if (TryHandleEarlyState(input, result) is { } earlyState) return earlyState;
        // These replies come before the snapshot too. The nested turn a reply runs takes its own
        // snapshot.
        if (await TryAnswerPendingPromptAsync(input, result) is { } pending) return pending;

        if (!skipSnapshot)
            SnapshotForUndo();
        // Undo comes after the snapshot because Undo pops this very entry before restoring the one
        // below it.
        if (TryHandleUndoOrAgain(ref input, result) is { } undoHandled) return undoHandled;

        // A link can have its own "display" text -- "a wooden door, leading north" -- so
        // typing that phrase means going that way, even though it names no real noun.
        input = RewriteLinkDescriptionAlias(input);

        // Cleared for every command, including each part of a compound, before anything can mark
        // it free.
        _state.Turn.TurnIsFree = false;

        // A compound command ("take A and B", "x, y and z") is split into its parts
        // and run in order, reusing the ordinary command path per part.
        if (await TryRunCompoundCommandAsync(input) is { } compound) return compound;

        // Speech recognition garbles words into homophones and invented hyphenations;
        // rewriting those against the known vocabulary is what lets an exact pattern
        // match below.
        if (IsVoiceInput)
        {
            string cleaned = ResolveVoiceInput(input);
            if (!string.Equals(cleaned, input, StringComparison.OrdinalIgnoreCase))
            {
                result.CorrectedCommand = cleaned;   // what the record should show as the command
                input = cleaned;
            }
        }

        MatchContext ctx = MatchContext.FromGameState(_state);
        var (action, matchResult, inlineScript) = FindMatchWithInline(input, ctx);

        // An inline pattern either handles the turn or hands it back with "continue", in
        // which case the ordinary action patterns get their turn.
        if (inlineScript != null)
        {
            if (RunInlineCommand(input, matchResult, inlineScript, result) is { } inlineResult)
                return inlineResult;
            // The inline script may have changed the room, so the context is rebuilt before the
            // action patterns are tried.
            ctx = MatchContext.FromGameState(_state);
            (action, matchResult) = FindMatch(input, ctx);
        }

        // Nothing here matched: perhaps the player named something that is not here.
        if (action == null)
        {
            // The absent search runs only when nothing present matched at all.
            if (FindAbsentMatch(input) is { } hit)
            {
                result.IsFailure = true;
                return ResolveAbsence(input, hit, result);
            }
        }

        if (action == null && TryAnswerExitsQuery(input, result)) return result;
        if (action == null && TryAnswerReportRequest(input, result)) return result;

        // One last chance before the configured nomatch response: a word the
        // player mistyped is near a pattern word. A confident match runs straight
        // away; anything less is asked about.
        if (action == null && !suppressTypo && TryResolveTypos(input, ctx) is { } typo)
        {
            // This turn has already pushed its snapshot, so the corrected command must not push
            // another.
            if (typo.IsAuto)
                return await RunCorrectedAsync(input, typo, typo.Rewritten, alreadySnapshotted: true);
            return AskTypo(input, typo, result);
        }

        if (action == null)
        {
            var llmContext = BuildLLMContext(input, ctx);
            var llmResult = await _llm.InterpretAsync(llmContext);
            // Only a confident interpretation is used. It is matched against action patterns with
            // the same context, and the player's own text is still what the action runs with.
            if (llmResult.IsConfident && !string.IsNullOrEmpty(llmResult.InterpretedCommand))
            {
                result.WasLLMInterpreted = true;
                (action, matchResult) = FindMatch(llmResult.InterpretedCommand, ctx);
            }
        }

        if (action == null || matchResult == null)
            return AnswerUnknownInput(input, result);

        return RunMatchedAction(input, action, matchResult, result);
    }

    /// <summary>
    /// A reply to the question the last turn asked: which of several things was meant,
    /// or whether an offered correction was.
    /// </summary>
    private async Task<TurnResult?> TryAnswerPendingPromptAsync(string input, TurnResult result)
    {
        // A name that matched several things asked which one was meant; this is that
        // reply. Anything that is not a usable pick runs normally.
        var pendingDisambig = _pendingDisambiguation;
        // Cleared before the reply is examined, so a question gets exactly one chance to be
        // answered.
        _pendingDisambiguation = null;
        if (pendingDisambig is { } p
            && ResolveDisambiguationReply(input, p.Candidates) is { } chosen)
        {
            // For example, "take the key" with a reply of "red" runs "take the red key" as a
            // nested turn.
            return await ProcessTurnAsync(RebuildDisambiguatedCommand(p, chosen));
        }

        // An offered correction: an affirmative takes it, anything else just proceeds as
        // typed.
        string? pendingTypo = _pendingTypo;
        _pendingTypo = null;
        if (pendingTypo != null
            && (IsTypoYes(input) || (IsVoiceInput && VoiceInputNormaliser.IsYes(input, VoiceVocab))))
            return await RunCorrectedAsync(input, null, pendingTypo, alreadySnapshotted: false);

        // A spoken "no" turns the offer down outright.
        if (pendingTypo != null && IsVoiceInput && VoiceInputNormaliser.IsNo(input, VoiceVocab))
        {
            result.AddLine(_state.Text.System("voicecancel", "Okay. What would you like to do?"));
            return result;
        }

        return null;
    }

    private async Task<TurnResult?> TryRunCompoundCommandAsync(string input)
    {
        var parts = SplitCompoundCommand(input);
        if (parts == null) return null;

        // The parts run as nested turns, each taking its own snapshot. Compound commands are
        // always splittable ones, never a save, so the save flag is cleared once for the whole
        // input.
        _state.LastActionWasSave = false;
        var combined = new TurnResult { ExecutedCommand = input };
        foreach (string part in parts)
        {
            TurnResult sub = await ProcessTurnAsync(part);
            combined.AddOutput(sub);
            combined.CorrectedCommand ??= sub.CorrectedCommand;
            combined.TypoNote ??= sub.TypoNote;
            // The combined outcome is the last part's. Failure and quit accumulate across all the
            // parts.
            combined.Outcome = sub.Outcome;
            combined.IsFailure |= sub.IsFailure;
            combined.QuitRequested |= sub.QuitRequested;
            if (sub.IsGameOver)
            {
                combined.IsGameOver = true;
                combined.GameOverMessage = sub.GameOverMessage;
                break;
            }
            // A follow-up prompt (disambiguation, typo) belongs to its own command's
            // reply; running the rest would scramble the conversation.
            if (_state.PendingQuestion != null || _pendingDisambiguation != null || _pendingTypo != null)
                break;
        }
        return combined;
    }

    /// <summary>
    /// An inline pattern's script either handles the turn itself or hands it back to
    /// the normal command pipeline via "continue". Returns null only in the handed-back
    /// case; everything else returns the turn's result.
    /// </summary>
    private TurnResult? RunInlineCommand(string input, MatchResult? matchResult,
                                         string inlineScript, TurnResult result)
    {
        // An inline command counts as the latest one, so "again" repeats it.
        _lastInput = input;
        _state.LastActionWasSave = false;
        if (matchResult != null) _state.Turn.LastPatternMatch = matchResult;

        _state.Turn.CurrentInput = BuildInputContext(input, null, matchResult);

        // A script that does not handle an ambiguous noun itself gets the same
        // "which one?" question as the action-pattern path.
        if (matchResult is { IsAmbiguous: true, AmbiguousCandidates: { Count: > 1 } } &&
            !inlineScript.Contains(nameof(InputContext.IsAmbiguous), StringComparison.OrdinalIgnoreCase))
            return AskWhichOne(matchResult, null, result);

        // Inline scripts are attributed to the current location's name, even when the pattern
        // belonged to an item or an NPC.
        var scriptResult = MakeInterpreter("Location", _state.CurrentLocation?.Name ?? "", "Pattern").Run(inlineScript);
        result.AddResult(scriptResult);

        ApplyPendingGoTo(result);

        if (FinishIfGameOver(result)) return result;

        // With "continue", the turn is neither finished nor counted here. The caller goes on to
        // match action patterns.
        if (_state.Turn.CurrentInput.ContinueRequested)
            return null;

        // Whether the turn counts is up to the script, through TurnIsFree. The undo snapshot is
        // kept either way.
        return FinishTurn(result, _state.Turn.TurnIsFree, false);
    }

    /// <summary>
    /// Nothing matched: try the verb-only rescue, then the voice reply, and only failing
    /// that the configured nomatch response.
    /// </summary>
    private TurnResult AnswerUnknownInput(string input, TurnResult result)
    {
        result.IsFailure = true;
        // A verb-only reply is a failure but keeps the snapshot. Only the voice path below drops
        // it.
        if (TryVerbOnlyResponse(input, result))
        {
            _state.LastActionWasSave = false;
            return result;
        }

        // A voice command that was not understood gets a listener-friendly reply, and
        // leaves nothing for undo to step back over.
        if (IsVoiceInput)
        {
            result.AddLine(_state.Text.System("voicenomatch",
                "Sorry, I didn't catch that. Try saying it another way, or say \"help\"."));
            _state.LastActionWasSave = false;
            DropUndoSnapshot();
            return result;
        }

        // OnInputError sees the raw input, with no action or match.
        _state.Turn.CurrentInput = BuildInputContext(input, null, null);
        if (_state.Adventure.GlobalEvents.TryGetValue("OnInputError", out string? onError)
            && !string.IsNullOrWhiteSpace(onError))
        {
            var errResult = MakeInterpreter("Adventure", _state.Adventure.AdventureName, "OnInputError").Run(onError);
            result.AddResult(errResult, "OnInputError");
        }
        else
            result.AddResult(RunFailedScript("unknown"), "OnInputError");

        _state.LastActionWasSave = false;
        return result;
    }

    private TurnResult RunMatchedAction(string input, ActionDefinition action,
                                        MatchResult matchResult, TurnResult result)
    {
        // The noun is filled in before the Remove-to-Get check and before the input context is
        // built, so both use it.
        matchResult = PopulateNounFromInput(input, matchResult);

        // A pattern that resolved to Remove for something the player does not carry is
        // retargeted to Get: carrying it is what the player is after.
        if (action.ActionType == ActionType.Remove
            && matchResult.MatchedItems.Count > 0
            && !_state.Player.HasItem(matchResult.MatchedItems[0].Id)
            && _actions.Values.FirstOrDefault(a => a.ActionType == ActionType.Get) is { } getAction)
            action = getAction;

        // The context is built after the Remove-to-Get swap, so scripts see the action that will
        // actually run.
        _state.Turn.CurrentInput = BuildInputContext(input, action, matchResult);

        result.WasPatternMatched = true;

        var ambiguousResult = TryHandleAmbiguousOrSuppressed(action, matchResult, result);
        if (ambiguousResult != null) return ambiguousResult;

        var specialResult = TryHandleSpecialActions(action, result);
        if (specialResult != null) return specialResult;

        if (action.ActionType == ActionType.Look)
        {
            // A look that finishes here costs no turn, skips end-of-turn scripts and drops its
            // snapshot.
            var (redirectedAction, done) = RunLookAction(action, matchResult, result);
            if (done)
            {
                // A look counts as the latest command, so a bare "again" repeats it.
                _lastInput = input;
                _state.LastActionWasSave = false;
                DropUndoSnapshot();
                result.QuitRequested = _state.QuitRequested;
                return result;
            }
            action = redirectedAction;
        }

        // Recorded before the override and the built-in run, so a move by either shows up as a
        // changed location.
        int prevLocId = _state.Player.CurrentLocationId;

        var (resolvedAction, scriptKey, skipBuiltIn) = RunActionOverride(action, result);
        action = resolvedAction;

        var (outcome, outputKey, builtInScript, movedToNewLoc) = ExecuteBuiltInAndRoute(
            action, matchResult, skipBuiltIn, prevLocId, result);

        // The outcome script of the key the override left in place runs after the built-in. It is
        // skipped when the built-in was overridden, or when a move has already produced the room
        // entry.
        if (!skipBuiltIn && !movedToNewLoc
            && _actions.TryGetValue(scriptKey, out var scriptAction)
            && scriptAction.OutcomeScripts.TryGetValue(outputKey, out var customOutcomeScript))
        {
            result.AddResult(MakeInterpreter("Pattern", scriptAction.Name, outputKey + ".script").Run(customOutcomeScript));
        }

        ApplyPendingGoTo(result);

        if (FinishIfGameOver(result)) return result;

        // A game-over turn returns above and leaves "again" pointing at the previous command.
        _lastInput = input;
        _state.LastActionWasSave = false;

        // A failed attempt that went nowhere costs no turn and leaves nothing for undo
        // to step back over; Custom (unknown-verb) actions always count.
        bool failedInPlace = action.ActionType != ActionType.Custom && !movedToNewLoc
            && !_state.Turn.PendingGoTo.HasValue
            && outcome == ActionOutcome.Failed;
        // For example, "drop lamp" without the lamp fails in place: no end-of-turn scripts, no
        // turn counted, no undo entry. Custom actions, moves and pending GoTo targets always
        // count.
        bool free = FreeActionNames.Contains(action.Name) || _state.Turn.TurnIsFree || failedInPlace;

        // A turn that a script marked free still keeps its undo entry. Only meta actions and
        // failures in place give it back.
        if (FreeActionNames.Contains(action.Name) || failedInPlace)
            DropUndoSnapshot();

        return FinishTurn(result, free, movedToNewLoc);
    }

    /// <summary>
    /// The close of a command's turn -- end-of-turn scripts unless the turn was free, the
    /// image rule, the turn counter -- shared by the pattern path and inline turns.
    /// </summary>
    private TurnResult FinishTurn(TurnResult result, bool isFree, bool movedToNewLoc)
    {
        // Free turns skip the end-of-turn scripts and the counter.
        if (!isFree)
        {
            RunEndOfTurnScripts(result);
            ApplyPendingGoTo(result);
            if (FinishIfGameOver(result)) return result;
        }

        // Moving to a new location but it has no image of its own: clear the one
        // shown before so it doesn't leave a stale picture on.
        if (movedToNewLoc && result.ImagesToShow.Count == 0 && !result.HideImage)
            result.HideImage = true;

        // Here the counter advances before any pending question is shown.
        if (!isFree) _state.TurnCount++;

        if (_state.PendingQuestion != null)
        {
            result.AddLine(_state.PendingQuestion.Question);
            return result;
        }

        result.QuitRequested = _state.QuitRequested;
        return result;
    }

    private void ApplyPendingGoTo(TurnResult result)
    {
        // Bounded so two locations that each GoTo the other can't ping-pong a turn forever.
        for (int hops = 0; hops < 5 && _state.Turn.PendingGoTo is int target; hops++)
        {
            // Cleared before the room is entered, so a GoTo set by that room's scripts starts the
            // next hop. After the fifth hop, a newly set target stays pending.
            _state.Turn.PendingGoTo = null;
            int fromLocation = _state.Player.CurrentLocationId;
            // An invalid target, or the current room, is dropped and ends the chain.
            if (target <= 0 || target == fromLocation || _state.Adventure.GetLocation(target) == null) break;
            var entry = EnterLocation(target, fromLocation);
            result.AddResult(entry.ExitResult);
            result.AddResult(entry.DescResult, entry.DescContext);
            result.AddResult(entry.EnterResult);
        }
    }

    /// <summary>
    /// A match that found no item and no NOUN role gets one from the input text itself:
    /// what is left once the verbs and articles are removed.
    /// </summary>
    private MatchResult PopulateNounFromInput(string input, MatchResult matchResult)
    {
        if (matchResult.MatchedItems.Count > 0 || matchResult.Roles.ContainsKey("NOUN"))
            return matchResult;

        var verbsAndArticles = NounStopWords;

        // For example, "look at the sky" gives the NOUN "sky", and "take the brass key" gives
        // "brass key", once the stop words are removed.
        var nounWords = input.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .SkipWhile(w => verbsAndArticles.Contains(w))
            .Where(w => !verbsAndArticles.Contains(w))
            .ToList();

        if (nounWords.Count == 0) return matchResult;

        var updated = new Dictionary<string, string?>(matchResult.Roles, StringComparer.OrdinalIgnoreCase)
            { ["NOUN"] = string.Join(" ", nounWords) };
        return new MatchResult
        {
            IsMatch = matchResult.IsMatch,
            Roles = updated,
            MatchedItems = matchResult.MatchedItems,
            MatchedNPC = matchResult.MatchedNPC,
            MatchedDirection = matchResult.MatchedDirection,
            IsAmbiguous = matchResult.IsAmbiguous,
            IsPlural = matchResult.IsPlural,
            Qualifiers = matchResult.Qualifiers,
            AmbiguousCandidates = matchResult.AmbiguousCandidates,
            AmbiguousNpcCandidates = matchResult.AmbiguousNpcCandidates,
            TypedText = matchResult.TypedText,
            TargetNPC = matchResult.TargetNPC,
            MatchedTopic = matchResult.MatchedTopic,
            IsAbsentMatch = matchResult.IsAbsentMatch,
            AbsentNpc = matchResult.AbsentNpc,
            AbsentItem = matchResult.AbsentItem,
            StackCount = matchResult.StackCount,
            StackAll = matchResult.StackAll
        };
    }

    private bool FinishIfGameOver(TurnResult result)
    {
        // The state's own flag makes OnGameEnd run once, however many times this is called in a
        // turn.
        if (!result.IsGameOver || _state.IsGameOver) return false;
        result.AddResult(RunOnGameEnd(), "OnGameEnd");
        EndGame(result.GameOverMessage ?? "");
        return true;
    }

    private void RunEndOfTurnScripts(TurnResult result)
    {
        // End-of-turn order: room OnTurn, global OnTurn, NPC moves and OnTurn, last-seen stamps,
        // daemons, then the daemon and timer counters.
        var locResult = RunScript("OnTurn", _state.CurrentLocation?.Events, "Location", _state.CurrentLocation?.Name ?? "");
        result.AddResult(locResult);

        var globalResult = RunScript("OnTurn", _state.Adventure.GlobalEvents, "Global", _state.Adventure.AdventureName);
        result.AddResult(globalResult);

        MoveNPCs(result);
        UpdateLastSeen();
        RunDaemons(result);

        // Advance daemons and game timers after NPC/daemon turn work.
        foreach (var daemon in _state.Adventure.Daemons.Where(d => d.IsEnabled))
        {
            // For example, a daemon whose count starts at 0 with StopAfterTurns 3 runs on three
            // turns and is then disabled. Zero means it never stops.
            daemon.TurnCount++;
            if (daemon.StopAfterTurns > 0 && daemon.TurnCount >= daemon.StopAfterTurns)
                daemon.IsEnabled = false;
        }

        // Only running timers advance, one per counted turn.
        foreach (var timer in _state.Adventure.Timers.Where(t => t.IsRunning))
            timer.ElapsedTurns++;
    }

    /// <summary>
    /// Matches a pending disambiguation reply against the candidates that were offered:
    /// an ordinal ("2", "second", "last"), a word from one of their names, or their full
    /// label. Null if the reply doesn't unmistakably choose one of them -- the question
    /// falls away and the reply is handled as a fresh command.
    /// </summary>
    private DisambigCandidate? ResolveDisambiguationReply(string reply, List<DisambigCandidate> candidates)
    {
        // A longer reply is a fresh command, never a choice among the candidates.
        var words = PatternMatcher.Normalise(reply);
        if (words.Length == 0 || words.Length > 4) return null; // "the first one" qualifies

        for (int i = 0; i < words.Length; i++)
        {
            // "last" with no candidates gives -1, which is treated as no ordinal at all.
            int ordinal = OrdinalIndex(words[i], candidates.Count);
            if (ordinal >= 0)
            {
                // An ordinal past the end of the list, such as "fourth" with two candidates,
                // chooses nothing and makes the reply a fresh command.
                if (ordinal >= candidates.Count) return null;
                return candidates[ordinal];
            }
        }

        var nameWords = candidates.SelectMany(c => c.Names)
                                  .SelectMany(n => PatternMatcher.Normalise(n)).ToHashSet();
        // Every word must be "one"/"ones", a stop word, or part of a candidate's name. "red"
        // qualifies, but "open the red" does not.
        if (words.Any(w => !OneWords.Contains(w) && !StopWords.Default.Contains(w) && !nameWords.Contains(w))) return null;

        var scored = candidates
            .Select(c => (c, score: c.Names.Max(n => NameMatcher.MatchedCount(n, words))))
            .Where(x => x.score > 0)
            .OrderByDescending(x => x.score)
            .ToList();
        if (scored.Count == 0) return null;
        // A tie chooses nothing. With "red key" and "blue key", the reply "key" scores 1 for each,
        // so it is handled as a fresh command.
        if (scored.Count > 1 && scored[0].score == scored[1].score) return null;
        return scored[0].c;
    }

    /// <summary>
    /// For example, "The TV Remote" becomes "the TV remote" and "Bob's Hat" becomes "Bob's hat".
    /// Single letters are always lower-cased.
    /// </summary>
    internal static string LowerKeepingProper(string name)
    {
        // Possessives and words written all in capitals are kept as written;
        // everything else is lower-cased.
        return string.Join(" ", name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w =>
            w.EndsWith("'s", StringComparison.Ordinal)
            || w.EndsWith("’s", StringComparison.Ordinal)
            || (w.Length > 1 && w.All(c => !char.IsLetter(c) || char.IsUpper(c)))
                ? w
                : w.ToLowerInvariant()));
    }

    /// <summary>
    /// A short display description ("a duck, perching on the tap") used in place of the
    /// label when it reads like a short phrase; otherwise the label with its article.
    /// </summary>
    internal static string ItemLabel(Item item, string article = "the")
    {
        string desc = item.EffectiveShortDescription?.Trim() ?? string.Empty;
        // Six words or fewer, one line, and no closing punctuation. "a duck, perching on the tap"
        // qualifies, but "A duck sits here." does not.
        bool looksProse = desc.Length > 0
                       && !desc.Contains('\n')
                       && !".!?;:".Contains(desc[^1])
                       && desc.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 6;
        if (!looksProse) return WithArticle(item.Label, article);

        string firstWord = desc.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
        bool hasArticle = firstWord.Equals("a", StringComparison.OrdinalIgnoreCase)
                       || firstWord.Equals("an", StringComparison.OrdinalIgnoreCase)
                       || firstWord.Equals("the", StringComparison.OrdinalIgnoreCase)
                       || firstWord.Equals("some", StringComparison.OrdinalIgnoreCase);
        // A description with its own article keeps it, with only the first letter lowered. One
        // without gets the given article.
        return hasArticle ? char.ToLowerInvariant(desc[0]) + desc[1..] : WithArticle(desc, article);
    }

    /// <summary>
    /// The name with a leading article, unless it starts with a possessive ("King Arthur's
    /// armour"), which needs none. `article` is the EngineText translated word.
    /// </summary>
    internal static string WithArticle(string name, string article = "the")
    {
        // For example, "Old Lamp" becomes "the old lamp", while "Bob's Lamp" becomes "Bob's lamp"
        // with no article. An empty article also gives the bare name.
        string lower = LowerKeepingProper(name);
        string first = lower.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        bool possessive = first.EndsWith("'s", StringComparison.Ordinal) || first.EndsWith("’s", StringComparison.Ordinal);
        return possessive || string.IsNullOrEmpty(article) ? lower : article + " " + lower;
    }

    private TurnResult? TryHandleAmbiguousOrSuppressed(ActionDefinition action, MatchResult matchResult, TurnResult result)
    {
        // Ambiguity is asked about before suppression is checked, so a suppressed action still
        // asks "which one?" first.
        if (matchResult.IsAmbiguous)
            return AskWhichOne(matchResult, action, result);

        // A suppressed action is not counted as a turn and goes no further than this reply.
        if (_suppressedActions.TryGetValue(action.Name, out string? suppressedText))
        {
            result.AddLine(string.IsNullOrWhiteSpace(suppressedText)
                ? _state.Text.System("cantdothat", "You can't do that here.")
                : suppressedText);
            _state.LastActionWasSave = false;
            return result;
        }

        return null;
    }

    private TurnResult AskWhichOne(MatchResult matchResult, ActionDefinition? action, TurnResult result)
    {
        var text = _state.Text;
        // The article and the "or" word come from the language text, so the question reads in the
        // adventure's language.
        string article = text.System("article", "the");
        string orWord = text.System("listor", "or");
        // Natural list for a choice: "a, b or c" rather than "a or b or c".
        string InList(List<string> names)
            => names.Count > 2
                ? string.Join(", ", names.Slice(0, names.Count - 1)) + " " + orWord + " " + names[^1]
                : string.Join(" " + orWord + " ", names);

        string question;
        if (matchResult.AmbiguousCandidates.Count > 0)
        {
            // The candidates the player's own describing words pointed at.
            var qualified = matchResult.AmbiguousCandidates.Where(c => c.MatchedTokens.Count > 0).ToList();

            // One of them is not a question: name it, and mention the others.
            var names = matchResult.AmbiguousCandidates
                .Select(c => ItemLabel(c.Item, article)).ToList();
            // Exactly one candidate picked out by the player's describing words is offered as a
            // yes-or-no suggestion rather than a list.
            if (qualified.Count == 1)
            {
                string one = ItemLabel(qualified[0].Item, article);
                string others = string.Join(", ",
                    matchResult.AmbiguousCandidates.Where(c => c.Item.Id != qualified[0].Item.Id)
                               .Select(c => ItemLabel(c.Item, article)));
                question = text.Get("prompt", "didyoumean",
                    $"Did you mean {one}? (Also here: {others})", null,
                    new Dictionary<string, string> { ["item"] = one, ["others"] = others });
            }
            else
                question = text.Get("prompt", "which",
                    $"Which did you mean — {InList(names)}?", null,
                    new Dictionary<string, string> { ["list"] = InList(names) });
        }
        else if (matchResult.AmbiguousNpcCandidates.Count > 0)
        {
            string list = InList(matchResult.AmbiguousNpcCandidates
                .Select(c => WithArticle(c.Npc.Label, article)).ToList());
            question = text.Get("prompt", "which", $"Which did you mean — {list}?", null,
                                new Dictionary<string, string> { ["list"] = list });
        }
        else
        {
            // With no candidates listed, the action's own "ambiguous" reply is used, then a plain
            // "which one".
            question = GetResponse(action?.Name ?? "", "ambiguous", matchResult) ?? "";
            if (string.IsNullOrWhiteSpace(question))
                question = text.Get("prompt", "whichone", "Which one did you mean?");
        }

        result.AddLine(question);
        _state.LastActionWasSave = false;

        // The player may answer with an ordinal or one of the candidates' names; the next
        // command is then rebuilt around that choice.
        if (matchResult.AmbiguousCandidates.Count > 1)
        {
            string original = _state.Turn.CurrentInput?.Raw ?? string.Empty;
            var candidates = matchResult.AmbiguousCandidates
                .Select(c => new DisambigCandidate(c.Item.Label, c.Item.AllNames().ToList()))
                .ToList();
            string verb = matchResult.Roles.GetValueOrDefault("VERB") ?? "";
            // The verb is passed so its words are not mistaken for part of the reference.
            var (start, length) = FindAmbiguousSpan(original, verb, candidates);
            // Where the reference could not be found in the input, a command that is only
            // a verb and a noun can still be rebuilt as "verb choice".
            bool standsAlone = matchResult.Roles.Keys
                .All(k => k is "VERB" or "NOUN" or "ADJECTIVE");
            // Items can fall back to rebuilding as "verb choice". NPCs are remembered only when
            // the reference was found in the input.
            if (length > 0 || (standsAlone && verb.Length > 0))
                _pendingDisambiguation = new PendingDisambiguation(verb, original, start, length, candidates);
        }
        else if (matchResult.AmbiguousNpcCandidates.Count > 1)
        {
            string original = _state.Turn.CurrentInput?.Raw ?? string.Empty;
            var candidates = matchResult.AmbiguousNpcCandidates
                .Select(c => new DisambigCandidate(c.Npc.Label, c.Npc.AllNames().ToList()))
                .ToList();
            string verb = matchResult.Roles.GetValueOrDefault("VERB") ?? "";
            var (start, length) = FindAmbiguousSpan(original, verb, candidates);
            if (length > 0)
                _pendingDisambiguation = new PendingDisambiguation(verb, original, start, length, candidates);
        }

        return result;
    }

    /// <summary>
    /// Where in the raw input the ambiguous reference sits: the first unbroken run of
    /// words taken from the candidates' names, leaving out the verb and filler words.
    /// </summary>
    private (int start, int length) FindAmbiguousSpan(string raw, string verb, List<DisambigCandidate> candidates)
    {
        // (-1, 0) means the reference was not found.
        if (string.IsNullOrWhiteSpace(raw)) return (-1, 0);

        var nameWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in candidates)
            foreach (var n in c.Names)
                foreach (string w in PatternMatcher.Normalise(n))
                    nameWords.Add(w);
        var verbWords = new HashSet<string>(PatternMatcher.Normalise(verb), StringComparer.OrdinalIgnoreCase);
        var noise = SpanNoiseWords;

        int start = -1, end = -1;
        // For example, "take the key from box" with candidates "red key" and "blue key" finds just
        // "key". "take" is the verb, "the" is noise, and "from" ends the run.
        foreach (Match m in Regex.Matches(raw, @"\S+"))
        {
            string norm = string.Join(" ", PatternMatcher.Normalise(m.Value));
            if (norm.Length > 0 && !noise.Contains(norm) && !verbWords.Contains(norm) && nameWords.Contains(norm))
            {
                if (start < 0) start = m.Index;
                end = m.Index + m.Length;
            }
            else if (start >= 0)
            {
                break; // the run ended; a second mention belongs to a second reference
            }
        }
        return start >= 0 ? (start, end - start) : (-1, 0);
    }

    /// <summary>
    /// If the whole input is just an exit's own display text ("a wooden door, leading north")
    /// and nothing else in the room (item, NPC, furniture) wants that same text, the player is
    /// naming a door -- rewrite it to a plain "go" in that direction, so the normal pipeline
    /// handles it as though the player had typed it.
    /// </summary>
    private string RewriteLinkDescriptionAlias(string input)
    {
        var loc = _state.CurrentLocation;
        if (loc == null || string.IsNullOrWhiteSpace(input)) return input;

        var links = loc.Links.Where(l => l.IsEnabled).ToList();
        // Rooms whose links have no description text are left alone.
        if (links.Count == 0 || links.All(l => string.IsNullOrWhiteSpace(l.Description))) return input;

        string[] words = PatternMatcher.Normalise(input);
        if (words.Length == 0) return input;

        // The direction is already understood -- it needs no aliasing at all.
        if (links.Any(l => PatternMatcher.Normalise(l.Direction).SequenceEqual(words, StringComparer.OrdinalIgnoreCase)))
            return input;

        // For example, "go through the wooden door" skips "go", "through" and "the", leaving
        // "wooden door".
        int i = 0;
        bool startedWithMoveVerb = LinkMoveVerbs.Contains(words[0]);
        if (startedWithMoveVerb) i = 1;
        while (i < words.Length && LinkFillerWords.Contains(words[i])) i++;

        var rest = words[i..];
        if (rest.Length == 0) return input;

        var candidates = links
            .Where(l => !string.IsNullOrWhiteSpace(l.Description))
            .Where(l =>
            {
                var descWords = PatternMatcher.Normalise(l.Description)
                    .Where(w => !LinkFillerWords.Contains(w)).ToArray();
                return descWords.Length > 0 && descWords.SequenceEqual(rest, StringComparer.OrdinalIgnoreCase);
            })
            .ToList();
        // Exactly one link must match. If none does, or two share the words, the input is left
        // alone.
        if (candidates.Count != 1) return input;

        // Without an explicit move verb ("go ..."), an item, NPC or piece of furniture
        // whose name uses the same words gets first refusal over the link.
        if (!startedWithMoveVerb)
        {
            var ctx = MatchContext.FromGameState(_state);
            bool ambiguousWithScope =
                ctx.VisibleItems.Cast<object>().Concat(ctx.VisibleNPCs).Any(o =>
                {
                    var names = o is Item item ? item.AllNames() : ((NPC)o).AllNames();
                    return names.Any(n => rest.All(r => PatternMatcher.Normalise(n)
                        .Contains(r, StringComparer.OrdinalIgnoreCase)));
                }) || loc.Furniture.Any(f => f.MatchesInput(string.Join(" ", rest)));
            if (ambiguousWithScope) return input;
        }

        // For example, a link north described as "a wooden door" turns "wooden door" or "go to the
        // wooden door" into "go north".
        return $"go {candidates[0].Direction}";
    }

    /// <summary>
    /// The original command with the chosen name in place of the ambiguous reference, or
    /// the verb and the chosen name where the reference could not be found.
    /// </summary>
    private static string RebuildDisambiguatedCommand(PendingDisambiguation p, DisambigCandidate chosen)
    {
        // For example, an original of "take the key from box" with the span "key" and the choice
        // "red key" becomes "take the red key from box".
        if (p.NounLength > 0 && p.NounStart >= 0 && p.NounStart + p.NounLength <= p.Original.Length)
            return p.Original[..p.NounStart] + chosen.Name + p.Original[(p.NounStart + p.NounLength)..];
        return p.Verb + " " + chosen.Name;
    }

    private TurnResult? TryHandleSpecialActions(ActionDefinition action, TurnResult result)
    {
        // Save and quit run their own code, with no override and no end-of-turn work.
        if (action.ActionType == ActionType.Save)
        {
            result.AddResult(ExecuteSave());
            return result;
        }

        if (action.ActionType == ActionType.Quit)
        {
            result.AddResult(ExecuteQuit());
            result.QuitRequested = _state.QuitRequested;
            return result;
        }

        return null;
    }

    /// <summary>
    /// The turn-level states that preempt everything else: an open question, the quit
    /// confirmation, and spoken narration meta-commands.
    /// </summary>
    private TurnResult? TryHandleEarlyState(string input, TurnResult result)
    {
        // An open question takes any input as its answer, even "undo" or "quit".
        if (_state.PendingQuestion != null)
        {
            result.AddResult(HandlePendingAnswer(input));
            result.QuitRequested = _state.QuitRequested;
            return result;
        }
        if (_state.AwaitingQuitConfirm)
        {
            result.AddResult(HandleQuitConfirm(input));
            result.QuitRequested = _state.QuitRequested;
            return result;
        }
        // A voice meta-command is recognised whether the input was typed or spoken.
        if (TryHandleVoiceMetaCommand(input, result)) return result;
        return null;
    }

    /// <summary>
    /// "verb X, Y and Z" or "verb A and B" → its individual commands, or null. Input whose
    /// visible item or NPC names themselves contain "and" is left alone, as one noun.
    /// </summary>
    private List<string>? SplitCompoundCommand(string input)
    {
        // For example, "take lamp, key and rope" becomes "take lamp", "take key" and "take rope".
        Match compound = CompoundVerbRegex.Match(input);
        if (!compound.Success) return null;

        string rest = compound.Groups["rest"].Value;
        string andPattern = AndPattern;
        // The translated "and" is matched as a whole word, so "candle" does not split.
        if (!Regex.IsMatch(rest, andPattern + @"|,", RegexOptions.IgnoreCase)) return null;

        // Nothing in the rest may be able to mean more than one thing: a room item or an
        // NPC whose name carries the word "and" makes the whole input one noun.
        var ctx = MatchContext.FromGameState(_state);
        // Any visible item or NPC whose label contains "and" stops all splitting in this room,
        // whether or not the input names it.
        if (ctx.VisibleItems.Any(i => Regex.IsMatch(i.Label, andPattern, RegexOptions.IgnoreCase))
            || ctx.VisibleNPCs.Any(n => Regex.IsMatch(n.Label, andPattern, RegexOptions.IgnoreCase)))
            return null;

        var parts = Regex.Split(rest, @"\s*(?:,|" + andPattern + @")\s*", RegexOptions.IgnoreCase)
            .Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        // "take lamp," leaves a single part and is handled as one command.
        if (parts.Count < 2) return null;

        string verb = compound.Groups["verb"].Value;
        return parts.Select(p => verb + " " + p).ToList();
    }

    /// <summary>Handles undo/again specially: each rewrites the input rather than matching it.</summary>
    private TurnResult? TryHandleUndoOrAgain(ref string input, TurnResult result)
    {
        // Undo answers even when it fails. Only a successful undo re-describes the room.
        if (IsUndo(input))
        {
            if (Undo(out string message))
            {
                result.AddLine(message);
                DescribeRoomAfterUndo(result);
            }
            else
            {
                result.AddLine(message);
            }
            return result;
        }

        if (IsAgain(input) && string.IsNullOrEmpty(_lastInput))
        {
            result.AddLine(GetResponse("again", "failed")!);
            return result;
        }
        // "again" runs the previous command through the whole pipeline once more, as a new counted
        // turn.
        if (IsAgain(input)) input = _lastInput;

        return null;
    }

    /// <summary>
    /// Runs the adventure's or a library's script for an action, and returns the action
    /// that should actually run (a script may redirect it), the key its outcome scripts
    /// are looked up by, and whether the script took the command over from the built-in.
    /// </summary>
    private (ActionDefinition action, string key, bool skipBuiltIn) RunActionOverride(
        ActionDefinition action, TurnResult result)
    {
        bool skipBuiltIn = false;
        // Overrides, redirects and outcome scripts are all looked up by this lower-cased name.
        string actionKey = action.Name.ToLowerInvariant();
        // Already running us: run the built-in, so an override calling its own action
        // cannot recurse.
        if (_overridesRunning.Contains(actionKey))
            return (action, actionKey, false);

        ResolvedScript? procScript;
        // An adventure procedure or event named after the action beats a library script of the
        // same name.
        if (_state.Adventure.GlobalProcedures.TryGetValue(actionKey, out string? adventureScript)
            || _state.Adventure.GlobalEvents.TryGetValue(actionKey, out adventureScript))
        {
            procScript = new ResolvedScript(actionKey, adventureScript, ScriptSource.Adventure,
                                            _state.Adventure.AdventureName, 0);
        }
        else
        {
            procScript = _scriptResolver.ResolveAction(actionKey);
            // A room's own OnExamine event beats a library's "look".
            if (procScript != null && action.ActionType == ActionType.Look
                && (_state.CurrentLocation?.Events.TryGetValue("OnExamine", out string? lookScript) ?? false)
                && !string.IsNullOrWhiteSpace(lookScript))
                procScript = null;
        }

        if (procScript != null)
        {
            // Cleared before the script runs, so only a "continue" from this script lets the
            // built-in run.
            _state.Turn.CurrentInput.ContinueRequested = false;
            _overridesRunning.Add(actionKey);
            try { result.AddResult(RunResolved(procScript)); }
            finally { _overridesRunning.Remove(actionKey); }
            // A redirect always lets the built-in of the new action run, without that action's own
            // override. An unknown name keeps the original action, and its built-in still runs.
            string? redirected = _state.Turn.CurrentInput.RedirectAction;
            if (redirected != null)
            {
                _state.Turn.CurrentInput.RedirectAction = null;
                _state.Turn.CurrentInput.ContinueRequested = false;
                if (_actions.TryGetValue(redirected, out var another))
                {
                    action = another;
                    actionKey = another.Name.ToLowerInvariant();
                }
            }
            else if (!_state.Turn.CurrentInput.ContinueRequested)
                skipBuiltIn = true;
        }
        // The key returned is the redirected action's, so outcome scripts are looked up on the
        // action that actually ran.
        return (action, actionKey, skipBuiltIn);
    }

    private (ActionOutcome outcome, string outputKey, ScriptResult? builtInScript, bool movedToNewLoc)
        ExecuteBuiltInAndRoute(ActionDefinition action, MatchResult? matchResult, bool skipBuiltIn,
                               int prevLocId, TurnResult result)
    {
        var outcome = ActionOutcome.Succeed;
        string outputKey = "succeed";
        ScriptResult? builtInScript = null;
        if (!skipBuiltIn)
        {
            // A fresh handler each time, reading the current state.
            var builtIn = new BuiltInActionHandler(_state);
            (outcome, outputKey, builtInScript) = builtIn.Execute(action.ActionType, matchResult);
            result.Outcome = outcome;
            result.IsFailure = outcome == ActionOutcome.Failed;
        }

        // Only a successful built-in counts as a move. A script that changed the location does
        // not.
        bool movedToNewLoc = !skipBuiltIn && _state.Player.CurrentLocationId != prevLocId
            && outcome == ActionOutcome.Succeed;

        if (!skipBuiltIn)
        {
            if (movedToNewLoc)
            {
                var entry = EnterLocation(_state.Player.CurrentLocationId, prevLocId);
                result.AddResult(entry.ExitResult);
                result.AddResult(entry.DescResult, entry.DescContext);
                result.AddResult(entry.EnterResult);
            }
            else if (outputKey == "scenery")
                result.AddResult(RunSceneryExamine(matchResult), "OnExamine");
            else if (outputKey == "scripted")
            {
                // A scripted outcome speaks for itself; the stock reply would repeat it.
                if (builtInScript?.OutputLines.Count > 0)
                    result.AddResult(builtInScript);
            }
            else if (builtInScript?.OutputLines.Count > 0)
            {
                // Taking or dropping everything opens with the stock reply before the list.
                if (outcome == ActionOutcome.Succeed && outputKey == "succeedall"
                    && action.ActionType is ActionType.Get or ActionType.Drop)
                    AddResponse(result, action.Name, outputKey, matchResult);
                result.AddResult(builtInScript);
            }
            else
                AddResponse(result, action.Name, outputKey, matchResult);
        }
        // A built-in result with no lines is still merged, as long as the move did not produce a
        // room entry.
        if (!movedToNewLoc && builtInScript != null && builtInScript.OutputLines.Count == 0)
            result.AddResult(builtInScript);
        return (outcome, outputKey, builtInScript, movedToNewLoc);
    }

    private void EndGame(string message)
    {
        // Once this is set, ProcessTurnCoreAsync answers every input with "The game is over."
        _state.IsGameOver = true;
        _state.GameOverMessage = message;
    }

    private bool IsAgain(string input)
        => AgainWords.Contains(input.Trim());

    /// <summary>
    /// Handles spoken meta commands: pause/resume/repeat (reported to the frontend, which
    /// owns the speech player) and voice-on/voice-off (game state).
    /// </summary>
    private bool TryHandleVoiceMetaCommand(string input, TurnResult result)
    {
        // Voice phrases are matched on the lower-cased, trimmed input exactly as written in the
        // language file.
        string lower = input.ToLowerInvariant().Trim();

        string? command = ResolveVoiceCommand(lower);
        if (command == null) return false;

        switch (command)
        {
            case "pause":
                // With narration off, pause, resume and repeat are not meta-commands, and the
                // input goes on to be matched as an ordinary command.
                if (!_state.TTSEnabled) return false;
                result.VoiceAction = VoiceMetaAction.Pause;
                return true;
            case "resume":
                if (!_state.TTSEnabled) return false;
                result.VoiceAction = VoiceMetaAction.Resume;
                return true;
            case "repeat":
                if (!_state.TTSEnabled) return false;
                result.VoiceAction = VoiceMetaAction.Repeat;
                return true;
            case "voice-on":
                _state.TTSEnabled = true;
                result.AddLine(_state.Text.System("voiceon", "Voice narration enabled."));
                return true;
            case "voice-off":
                _state.TTSEnabled = false;
                result.AddLine(_state.Text.System("voiceoff", "Voice narration disabled."));
                return true;
            default: return false;
        }
    }

    /// <summary>
    /// Maps a turn input to its canonical command key ("pause"/"resume"/"repeat"/
    /// "voice-on"/"voice-off"), using the language's voice_commands.txt phrases.
    /// </summary>
    private string? ResolveVoiceCommand(string lowerInput)
    {
        // The first key whose phrases contain the input wins.
        foreach (var (key, variants) in _voiceCommands)
            if (variants.Contains(lowerInput)) return key;
        return null;
    }

    /// <summary>Whether the player's answer to a pending correction prompt is the
    /// affirmative one, in the language's own words.</summary>
    private bool IsTypoYes(string input)
        => TypoYesWords.Contains(string.Join(" ", PatternMatcher.Normalise(input)));

    // The vocabulary is built afresh each time, from the room as it is now.
    private TypoResult? TryResolveTypos(string input, MatchContext ctx)
    {
        // The resolver uses IsDryRunCommand to reject a rewrite the game would not recognise.
        var vocab = BuildTypoVocabulary(ctx);
        return TypoResolver.Resolve(input, vocab, IsDryRunCommand,
                                    IsVoiceInput ? new TypoVoiceOptions(_state.ConfirmVoiceGuesses) : null);
    }

    /// <summary>
    /// Everything a command word is allowed to be. Stop words and other ordinary English
    /// are only known, never corrected towards. Room, object and NPC names go into the
    /// nouns, not the verb pool -- naming a thing and saying what to do with it are
    /// different words being got right.
    /// </summary>
    private TypoVocabulary BuildTypoVocabulary(MatchContext ctx)
    {
        var v = new TypoVocabulary();

        // Every word a pattern can produce: words before the first role in their own
        // pool, as the command words; later ones as structure.
        foreach (var action in _actions.Values)
            foreach (var pattern in action.Patterns)
                AddPatternWords(v, pattern);

        var loc = _state.CurrentLocation;
        if (loc != null)
        {
            // Inline (location / item / NPC) patterns name the things that are about
            // to be done -- "push button", "talk <TOPIC>" -- so they are verb pools.
            foreach (var p in loc.Patterns) AddInlinePatternWords(v, p.Pattern);
            // Room items come first, then carried ones, as in FindMatchWithInline.
            foreach (int itemId in loc.ItemIds.Concat(_state.Player.CarriedItemIds))
            {
                var item = _state.Adventure.GetItem(itemId);
                if (item != null) foreach (var p in item.Patterns) AddInlinePatternWords(v, p.Pattern);
            }
            foreach (int npcId in loc.NpcIds)
            {
                var npc = _state.Adventure.GetNPC(npcId);
                if (npc != null) foreach (var p in npc.Patterns) AddInlinePatternWords(v, p.Pattern);
            }
            foreach (var link in loc.Links.Where(l => l.IsEnabled))
            {
                v.Add(v.Directions, link.Direction);
                // A link's description counts as a direction word as well as its direction name.
                v.Add(v.Directions, link.Description);
            }
            // Named things belong with the nouns -- naming a thing is not saying what
            // to do with it.
            foreach (var piece in loc.Furniture)
            {
                v.Add(v.Nouns, piece.Name);
                foreach (string a in piece.Aliases) v.Add(v.Nouns, a);
            }
        }
        foreach (string d in ctx.Directions) v.Add(v.Directions, d);
        foreach (var item in ctx.VisibleItems)
            foreach (string n in item.AllNames()) v.Add(v.Nouns, n);
        foreach (var npc in ctx.VisibleNPCs)
        {
            foreach (string n in npc.AllNames()) v.Add(v.Nouns, n);
            // A visible topic's keyword and aliases are nouns too.
            foreach (var topic in npc.Topics.Where(tp => tp.IsVisible))
            {
                v.Add(v.Nouns, topic.Keyword);
                foreach (string a in topic.Aliases) v.Add(v.Nouns, a);
            }
        }

        // Grammar and the rest of the adventure's names are known but never pattern
        // words, so they are accepted as spelt and never corrected into something else.
        foreach (string w in StopWords.Default) v.AddKnown(w);
        foreach (string w in StopWords.HedgeWords) v.AddKnown(w);
        // Every item and NPC name in the adventure is known, not only the visible ones, so a name
        // typed correctly for something elsewhere is never "corrected".
        foreach (var item in _state.Adventure.Items)
            foreach (string n in item.AllNames()) v.AddKnown(n);
        foreach (var npc in _state.Adventure.NPCs)
        {
            foreach (string n in npc.AllNames()) v.AddKnown(n);
            foreach (var topic in npc.Topics)
            {
                v.AddKnown(topic.Keyword);
                foreach (string a in topic.Aliases) v.AddKnown(a);
            }
        }
        return v;
    }

    private static void AddPatternWords(TypoVocabulary v, CompiledPattern pattern)
    {
        // Only the first required literal or verb token goes to the verbs. Every later word token,
        // and every optional one, is structure.
        bool pastNoun = false;
        foreach (var token in pattern.Tokens)
        {
            // Only the words a command begins with are verbs; optional words and
            // words after the first one are structure.
            if (token.Kind is not (PatternTokenKind.Literal or PatternTokenKind.Required or PatternTokenKind.Optional))
                continue;
            var pool = pastNoun || token.Kind == PatternTokenKind.Optional ? v.Structure : v.Verbs;
            foreach (string w in token.Variants) v.Add(pool, w);
            if (token.Kind != PatternTokenKind.Optional) pastNoun = true;
        }
    }

    private static void AddInlinePatternWords(TypoVocabulary v, string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return;
        // Same compilation the matcher uses where the pattern allows it, so what
        // counts as "a word the pattern can produce" cannot drift from how it is
        // matched; the "|" fast path is exactly as simple as matching is.
        if (pattern.Contains('[') || pattern.Contains('{'))
        {
            // A malformed inline pattern contributes no words.
            try { AddPatternWords(v, PatternCompiler.Compile(pattern)); }
            catch (PatternSyntaxException) { /* a malformed pattern matches nothing either */ }
        }
        else
            foreach (string w in pattern.Split('|'))
                v.Add(v.Verbs, w);
    }

    private static void MergeTurnResult(TurnResult into, TurnResult sub)
    {
        into.AddOutput(sub);
        // The corrected turn's flags replace the wrapper's, so the result reports what the command
        // that ran did.
        into.VoiceAction = sub.VoiceAction;
        into.ReportRequested = sub.ReportRequested;
        into.IsGameOver = sub.IsGameOver;
        into.GameOverMessage = sub.GameOverMessage;
        into.Outcome = sub.Outcome;
        into.IsFailure = sub.IsFailure;
        into.QuitRequested = sub.QuitRequested;
        into.WasPatternMatched = sub.WasPatternMatched;
        into.WasLLMInterpreted = sub.WasLLMInterpreted;
    }

    /// <summary>
    /// Runs a corrected command as the player's own, with the correction announced --
    /// shared by the automatic path and the asked-and-answered path.
    /// </summary>
    private async Task<TurnResult> RunCorrectedAsync(string original, TypoResult? typo, string corrected, bool alreadySnapshotted)
    {
        // Correction is switched off for the corrected command, so it can never be corrected
        // again. The flags are cleared afterwards for when the nested turn returned before reading
        // them.
        _suppressTypo = true;
        _skipSnapshot = alreadySnapshotted;
        TurnResult sub = await ProcessTurnAsync(corrected);
        _suppressTypo = false;
        _skipSnapshot = false;

        var result = new TurnResult { ExecutedCommand = original, CorrectedCommand = corrected };
        if (typo != null)
            result.TypoNote = typo.Note;
        // The announcement is added before the corrected command's own output is merged in.
        result.AddLine(_state.Text.System("typoauto", "(Taking that as \"" + corrected + "\".)",
                                          new Dictionary<string, string> { ["command"] = corrected }));
        MergeTurnResult(result, sub);
        return result;
    }

    /// <summary>Answers "what exits are there?"/"where can I go?" from the room itself, in
    /// a form a listener can follow.</summary>
    private bool TryAnswerExitsQuery(string input, TurnResult result)
    {
        // Only inputs that the voice vocabulary recognises as an exits question are answered here,
        // whether typed or spoken.
        if (!VoiceInputNormaliser.IsExitsQuery(input, VoiceVocab)) return false;

        var loc = _state.CurrentLocation;
        string exits = loc == null ? string.Empty : RoomText.ExitsText(_state, loc);
        result.AddLine(exits.Length == 0
            ? _state.Text.System("noexits", "There are no obvious exits.")
            : _state.Text.System("exits", "Exits: " + exits + ".", new Dictionary<string, string> { ["list"] = exits }));
        _state.LastActionWasSave = false;
        // A question changes nothing, so it leaves nothing for undo to step back over.
        DropUndoSnapshot();
        return true;
    }

    /// <summary>A correction is a proposal, never an execution: the rewritten command is
    /// rendered as a question and only its affirmative answer runs it. Whatever else is
    /// typed simply proceeds as typed.</summary>
    private TurnResult AskTypo(string original, TypoResult typo, TurnResult result)
    {
        // The next turn runs this only on a yes. Anything else drops it and is handled as typed.
        _pendingTypo = typo.Rewritten;
        result.IsFailure = true;
        var args = new Dictionary<string, string> { ["command"] = typo.Rewritten };
        result.AddLine(IsVoiceInput
            ? _state.Text.System("voiceconfirm", "Did you mean: " + typo.Rewritten + "?", args)
            : _state.Text.System("typoask", "Did you mean \"" + typo.Rewritten + "\"?", args));
        return result;
    }

    /// <summary>True while the input being processed came from speech.</summary>
    private bool IsVoiceInput => _inputSource == InputSource.Voice;

    /// <summary>The shared voice vocabulary of this game's language, loaded once.</summary>
    private VoiceVocabulary VoiceVocab
        => _voiceVocab ??= VoiceVocabulary.Load(_state.Adventure.Language);
    private VoiceVocabulary? _voiceVocab;

    /// <summary>
    /// The voice-aware entry point front-ends should use: normalises the speech
    /// engine's text (punctuation, dictation, articles, number words) and carries
    /// the engine's other hypotheses along, so an unmatched command can be retried
    /// as an alternative. Plain text input goes through
    /// <see cref="ProcessTurnAsync(string, CancellationToken)"/> unchanged.
    /// </summary>
    public Task<TurnResult> ProcessTurnAsync(PlayerInput input, CancellationToken cancellationToken = default)
    {
        string text = input.Text;
        // Voice state is set only on the outer call. A nested call keeps whatever the outer turn
        // set.
        if (_state.Budget == null
            && input.Source == InputSource.Voice)
        {
            _inputSource = InputSource.Voice;
            text = VoiceInputNormaliser.Clean(input.Text, VoiceVocab);
            // Each alternative is cleaned the same way as the main text. Empty ones and duplicates
            // of the main reading are dropped, and at most 10 are kept.
            _voiceAlternatives = (input.Alternatives ?? Array.Empty<string>())
                .Select(a => VoiceInputNormaliser.Clean(a, VoiceVocab))
                .Where(a => a.Length > 0 && !string.Equals(a, text, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaxVoiceAlternatives)
                .ToList();
        }

        return ProcessTurnAsync(text, cancellationToken);
    }

    /// <summary>
    /// A voice reading that failed to match in an earlier turn must never start speaking
    /// for a later typed one.
    /// </summary>
    private void ClearVoiceInput()
    {
        // ProcessTurnAsync calls this in its finally block after every top-level turn.
        _inputSource = InputSource.Typed;
        _voiceAlternatives = new();
    }

    /// <summary>
    /// Whether a rewriting is a command the game recognises -- answered by matching
    /// rather than by a second list of verbs. Matching is a pure read of the state, so
    /// asking costs nothing but the nested call.
    /// </summary>
    private bool IsDryRunCommand(string candidate)
    {
        var ctx = MatchContext.FromGameState(_state);
        // This builds a fresh context and goes through the same inline-then-action order as a real
        // turn.
        var (action, match, inline) = FindMatchWithInline(candidate, ctx);
        if (inline != null) return true;    // scenery, items and NPCs speak inline commands
        if (action is null || match is null) return false;

        // A verb alone that found nothing to act on is not a command the game would
        // recognise -- it meant "what did you want to X?" and touched nothing.
        if (VerbOnlyFailureActions.Contains(action.ActionType)
            && match.MatchedItems.Count == 0 && match.MatchedNPC == null)
            return false;

        return true;
    }

    /// <summary>The first reading of this input -- or of any of its alternative
    /// hypotheses -- that the game understands after rewriting its words, or the input
    /// unchanged.</summary>
    private string ResolveVoiceInput(string input)
    {
        // The reading as heard is tried first. Only when the game does not recognise it are
        // rewrites of it and of the alternatives tried, in that order.
        if (IsDryRunCommand(input)) return input;
        foreach (string source in new[] { input }.Concat(_voiceAlternatives))
            foreach (string variant in VoiceInputNormaliser.Variants(source, VoiceVocab))
            {
                if (!string.Equals(variant, input, StringComparison.OrdinalIgnoreCase)
                    && IsDryRunCommand(variant)) return variant;
            }
        return input;
    }

    // Command-vocabulary sets are read from the adventure's language text, with the
    // English words as defaults, so a language that writes these in its own words is
    // understood too. Built once per key, ignoring case.
    private HashSet<string> Words(string key, string fallback)
    {
        // The set for each key is built once. The engine keeps it until LoadPatterns clears the
        // cache.
        if (_wordLists.TryGetValue(key, out var words)) return words;
        words = new HashSet<string>(
            _state.Text.System(key, fallback).Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.OrdinalIgnoreCase);
        _wordLists[key] = words;
        return words;
    }

    private HashSet<string> NounStopWords
        => Words("nounstopwords", "get|take|grab|pick|up|drop|put|down|all|everything|examine|look|at|read|use|open|close|push|pull|break|eat|drink|give|talk|to|the|a|an|some|my|your");

    private HashSet<string> SpanNoiseWords
        => Words("spannoisewords", "the|a|an|some|my|your|of|and|to|on|in|with|at");

    private HashSet<string> LinkMoveVerbs
        => Words("linkmoveverbs", "go|walk|head|move|run|travel|step|proceed|venture");

    private HashSet<string> LinkFillerWords
        => Words("linkfillerwords", "to|the|a|an|toward|towards|into|through|via|along|onto");

    private HashSet<string> OneWords => Words("onewords", "one|ones");

    private HashSet<string> AgainWords => Words("againwords", "again|g|repeat|do it again|do that again");

    private HashSet<string> UndoWords => Words("undowords", "undo|undo last|oops");

    private HashSet<string> TypoYesWords => Words("typoyeswords", "yes|y|yeah|yep|yup");

    private int OrdinalIndex(string word, int candidateCount)
    {
        // Ordinals go up to "fourth"; "last" means the last candidate.
        if (Words("ordinal1", "first|1st|1").Contains(word)) return 0;
        if (Words("ordinal2", "second|2nd|2").Contains(word)) return 1;
        if (Words("ordinal3", "third|3rd|3").Contains(word)) return 2;
        if (Words("ordinal4", "fourth|4th|4").Contains(word)) return 3;
        if (Words("ordinallast", "last").Contains(word)) return candidateCount - 1;
        return -1;
    }

    /// <summary>
    /// The compound verb regex is built once from the translated verb list, escaped, and anchored
    /// to the start of the input.
    /// </summary>
    private Regex CompoundVerbRegex
        => _compoundVerbRegex ??= new Regex(
            "^(?<verb>" + string.Join("|", Words("compoundverbs", "take|get|grab|pick up|collect|drop|discard|examine|inspect|x|look at")
                .Select(Regex.Escape)) + @")\s+(?<rest>.+)$",
            RegexOptions.IgnoreCase);

    /// <summary>
    /// The translated "and" is escaped and bounded by \b, so it only matches as a whole word.
    /// </summary>
    private string AndPattern
        => @"\b" + Regex.Escape(_state.Text.System("listand", "and")) + @"\b";

    /// <summary>Whether <paramref name="item"/> is the player's or in the player's room,
    /// reached through any number of containers but never through an NPC.</summary>
    private bool ItemInPlayerScope(Item item)
    {
        // At most six owner lookups are made. For example, a key in a box in a chest in the room
        // takes three. Nesting deeper than six is treated as out of scope.
        for (int depth = 0; depth < 6; depth++)
        {
            var owner = _state.FindItemOwner(item.Id);
            if (owner == null) return false;
            switch (owner.OwnerType)
            {
                case OwnerType.Player: return true;
                case OwnerType.Location: return owner.OwnerId == _state.Player.CurrentLocationId;
                case OwnerType.NPC: return false;
                case OwnerType.Container:
                    var container = _state.Adventure.GetItem(owner.OwnerId);
                    if (container == null) return false;
                    item = container;
                    break;
                default: return false;
            }
        }
        return false;
    }
}
