using System.Collections.Generic;
using System.Linq;

namespace FenteZo.Designer.ViewModels;

/// <summary>
/// Backing item for one row of the outcome editor: one custom outcome name with
/// its response override (use default / template / script).
/// </summary>
public class OutcomeOverrideViewModel : ViewModelBase
{
    public enum ResponseMode { Default, Template, Script }

    public OutcomeOverrideViewModel(string name, string description,
        IReadOnlyList<string>? defaultTemplates = null)
    {
        OutcomeName = name;
        OutcomeDescription = description;
        // A null list becomes empty, so the Count checks below never meet null.
        DefaultTemplates = defaultTemplates ?? System.Array.Empty<string>();
    }

    public string OutcomeName { get; }
    public string OutcomeDescription { get; }

    private ResponseMode _mode;
    public ResponseMode Mode
    {
        get => _mode;
        set
        {
            // Every property derived from Mode is raised here, since the radio buttons and the
            // mode label bind to them separately.
            _mode = value;
            OnPropertyChanged(nameof(Mode));
            OnPropertyChanged(nameof(IsDefault));
            OnPropertyChanged(nameof(IsTemplate));
            OnPropertyChanged(nameof(IsScript));
            OnPropertyChanged(nameof(HasOverride));
            OnPropertyChanged(nameof(ModeDisplay));
        }
    }

    public bool IsDefault => Mode == ResponseMode.Default;
    public bool IsTemplate => Mode == ResponseMode.Template;
    public bool IsScript => Mode == ResponseMode.Script;

    private string _templateText = string.Empty;
    public string TemplateText
    {
        get => _templateText;
        set { _templateText = value; OnPropertyChanged(nameof(TemplateText)); OnPropertyChanged(nameof(HasOverride)); }
    }

    private string _scriptText = string.Empty;
    public string ScriptText
    {
        get => _scriptText;
        set { _scriptText = value; OnPropertyChanged(nameof(ScriptText)); OnPropertyChanged(nameof(HasOverride)); }
    }

    /// <summary>
    /// Leftover template or script text counts as an override even in Default mode. Switching back
    /// to Default alone does not clear it.
    /// </summary>
    public bool HasOverride =>
        Mode != ResponseMode.Default
        || !string.IsNullOrWhiteSpace(TemplateText)
        || !string.IsNullOrWhiteSpace(ScriptText);

    public string ModeDisplay => Mode switch
    {
        ResponseMode.Template => "Template",
        ResponseMode.Script => "Script",
        _ => "Default"
    };

    /// <summary>
    /// Default response template(s) for this outcome; one variant is picked at
    /// random. Empty if none.
    /// </summary>
    public IReadOnlyList<string> DefaultTemplates { get; }

    /// <summary>True if at least one default template is available.</summary>
    public bool HasDefaultTemplates => DefaultTemplates.Count > 0;

    /// <summary>One-line preview of the default text, shown next to the Default mode.</summary>
    public string DefaultPreview
    {
        get
        {
            if (DefaultTemplates.Count == 0)
                return "Default: (no text in the language file)";
            if (DefaultTemplates.Count == 1)
                return "Default: " + DefaultTemplates[0];

            // Three templates give "(+2 variants)" and two give "(+1 variant)".
            return $"Default: {DefaultTemplates[0]}  (+{DefaultTemplates.Count - 1} variant{(DefaultTemplates.Count == 2 ? "" : "s")})";
        }
    }

    /// <summary>Full tooltip listing every variant (one is picked at random).</summary>
    public string DefaultTooltip => DefaultTemplates.Count == 0
        ? "The language file has no response text for this outcome."
        : "Picked at random from:\n" + string.Join("\n", DefaultTemplates.Select(t => "• " + t));
}
