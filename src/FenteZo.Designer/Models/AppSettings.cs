/*
 * Holds the user's preferences and stores them as one indented JSON file in a FenteZo folder under
 * the roaming application-data directory. Load deserializes that file, and falls back to a fresh
 * default instance when the file is missing, unreadable, malformed or holds a JSON null. Save
 * writes the whole object back, creating the folder first, and swallows any failure. Property
 * initializers act as the defaults for keys absent from the file, because System.Text.Json sets
 * only the properties it finds. AddRecentFile keeps RecentFiles ordered most recent first and
 * capped at MaxRecentFiles.
 */
namespace FenteZo.Designer.Models;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Global app settings persisted between sessions.</summary>
public class AppSettings
{
    /// <summary>
    /// This first group has no initializers, so a fresh instance gets false for each bool and the
    /// zero member of each enum.
    /// </summary>
    public PlayPanelMode            PlayPanel          { get; set; }
    public LinkVisibility           LinkVisibility     { get; set; }
    public bool                     PlayVoiceEnabled   { get; set; }
    public bool                     RecorderBreakOnFailure { get; set; }
    public bool                     SpeechInputEnabled { get; set; }
    public bool                     ScriptBrowserShowEngineDefaults { get; set; }
    public bool                     AutoIncrementVersion { get; set; }
    public Services.AppTheme        Theme              { get; set; }
    public bool                     AutoSaveEnabled    { get; set; }

    /// <summary>
    /// Resolved once per process; for example, on Windows this is the roaming AppData folder plus
    /// FenteZo\settings.json.
    /// </summary>
    private static readonly string SettingsPath =
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                     "FenteZo", "settings.json");

    /// <summary>
    /// Enums are written by name, not number. Named floating-point literals let the NaN defaults of
    /// FloatWindowLeft and FloatWindowTop be written as "NaN" and read back; without that option,
    /// serializing NaN throws, the exception is caught in Save, and nothing is written.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Any exception while reading or parsing is caught, so a corrupt file silently resets every
    /// setting to its default.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), JsonOptions) ?? new AppSettings();
        }
        catch { /* start fresh */ }
        return new AppSettings();
    }

    /// <summary>
    /// Overwrites the whole file each time; an IO or serialization exception is caught and the
    /// settings are simply not persisted.
    /// </summary>
    public void Save()
    {
        try
        {
            // The path always has a directory part, so the null-forgiving operator holds here.
            string dir = Path.GetDirectoryName(SettingsPath)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, JsonOptions));
        }
        catch { /* ignored */ }
    }

    /// <summary>
    /// Example with MaxRecentFiles 3: [A,B,C] plus B gives [B,A,C], since B is removed first so it
    /// moves rather than repeats. [B,A,C] plus D gives [D,B,A,C], which is cut to [D,B,A]. Matching
    /// is ordinal and case-sensitive, so two spellings of one path are kept as separate entries. A
    /// MaxRecentFiles of zero or less empties the list on every call.
    /// </summary>
    public void AddRecentFile(string path)
    {
        RecentFiles.Remove(path);
        RecentFiles.Insert(0, path);
        if (RecentFiles.Count > MaxRecentFiles)
            RecentFiles = RecentFiles.Take(MaxRecentFiles).ToList();
    }

    public GridSnapMode    GridSnap        { get; set; } = GridSnapMode.SnapThenFree;
    public double          CanvasZoom      { get; set; } = 1.0;
    public int             LocationBoxWidth  { get; set; } = 100;
    public int             LocationBoxHeight { get; set; } = 100;
    public int             GridGap         { get; set; } = 20;
    public double          PlayPanelWidth   { get; set; } = 320;
    public double          PlayPanelHeight  { get; set; } = 300;
    public double          PlayFontSize     { get; set; } = 12;
    public bool            PlayAudioEnabled { get; set; } = true;
    public string          RecorderLastFolder { get; set; } = string.Empty;

    // Play Preview — speech input.
    public double          SpeechAutoSubmitThreshold { get; set; } = 0.6;
    public bool            SpeechPersistentListening { get; set; } = true;
    public string          SpeechStopPhrases { get; set; } = "stop listening, mic off, microphone off, turn off microphone, turn off the microphone";
    public string          SpeechAcceptPhrases { get; set; } = "accept, enter, confirm, submit, send, go ahead, yes send, do it";
    public string          SpeechRejectPhrases { get; set; } = "reject, cancel, clear, try again, scratch that, never mind";

    // Floating play-test window. NaN = use defaults / placed by Windows on first run.
    public double          FloatWindowLeft   { get; set; } = double.NaN;
    public double          FloatWindowTop    { get; set; } = double.NaN;
    public double          FloatWindowWidth  { get; set; } = 380;
    public double          FloatWindowHeight { get; set; } = 600;

    // Designer LLM API settings
    public string          LLMProvider     { get; set; } = "Mock";
    public string          LLMApiKey       { get; set; } = string.Empty;
    public string          LLMModel        { get; set; } = string.Empty; // empty = provider default

    public string                ApiBaseUrl      { get; set; } = "http://localhost:5002";
    public List<string>          RecentFiles     { get; set; } = [];
    public int                   MaxRecentFiles  { get; set; } = 8;
    public GridStyle             GridStyle       { get; set; } = GridStyle.Dots;
    public bool                  OpenItemEditorOnCreate { get; set; } = true;
    public string                AuthorName      { get; set; } = string.Empty;

    /// <summary>Spaces per tab in the script code editors (4 by default).</summary>
    public int EditorTabSize { get; set; } = 4;

    /// <summary>How much a Version is raised/lowered by per step.</summary>
    public double VersionIncrementAmount { get; set; } = 0.1;
    public FenteZo.Core.Scripting.LanguageProfile DefaultLanguageProfile { get; set; } = new();
    /// <summary>Which authoring dialect script blocks and the Script Library are written in.</summary>
    public string ScriptStyleProfile        { get; set; } = "English";
    public string FormatCodeStyle           { get; set; } = "HTML"; // "HTML" | "ANSI"
    public int    AutoSaveMinutes           { get; set; } = 5;
    /// <summary>
    /// Computed from the user's Documents folder when the instance is constructed; a value present
    /// in the JSON replaces it.
    /// </summary>
    public string FunctionLibraryFolder     { get; set; } =
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "FenteZo", "Libraries");
    /// <summary>File path of the default GNL library.</summary>
    public string DefaultScriptLibraryPath { get; set; } = string.Empty;

    // Script editor highlighting palette
    public string EditorColKeyword    { get; set; } = "#CBA6F7";
    /// <summary>
    /// Each colour is a "#RRGGBB" hex string.
    /// </summary>
    public string EditorColString     { get; set; } = "#A6E3A1";
    public string EditorColNumber     { get; set; } = "#FAB387";
    public string EditorColComment    { get; set; } = "#585B70";
    public string EditorColFunction   { get; set; } = "#89DCEB";
    public string EditorColFuncName   { get; set; } = "#B4BEFE";
    public string EditorColObject     { get; set; } = "#89B4FA";
    public string EditorColBoolean    { get; set; } = "#F38BA8";
    public string EditorColVarString  { get; set; } = "#A6E3A1";
    public string EditorColVarNumber  { get; set; } = "#FAB387";
    public string EditorColVarBool    { get; set; } = "#F38BA8";
    public string EditorColVarUnknown { get; set; } = "#F9E2AF";
}
