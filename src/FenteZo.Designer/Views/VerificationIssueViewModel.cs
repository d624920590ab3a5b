using System.Windows;
using System.Windows.Media;
using FenteZo.Core.Services;

namespace FenteZo.Designer.Views;

/// <summary>
/// Wraps a single <see cref="VerificationIssue"/> with display-ready properties so the list can bind to it
/// without leaking framework types into the Core engine.
/// </summary>
public class VerificationIssueViewModel
{
    /// <summary>Gets the Source.</summary>
    public VerificationIssue Source { get; }

    /// <summary>Initializes a new instance of the <see cref="VerificationIssueViewModel"/> class.</summary>
    public VerificationIssueViewModel(VerificationIssue source)
    {
        // Every property reads through Source, so it must not be null. A Line of zero or below
        // shows blank, the delete button appears only when a RedundantDefaultScript exists, and
        // severities other than Error and Warning use the secondary text brush. A missing or
        // non-brush theme resource falls back to gray.
        Source = source;
    }

    /// <summary>Gets the Owner label.</summary>
    public string OwnerLabel => Source.OwnerLabel;

    /// <summary>Gets the Message.</summary>
    public string Message => Source.Message;

    /// <summary>Gets the Severity icon.</summary>
    public string SeverityIcon => Source.SeverityIcon;

    /// <summary>Gets the Severity.</summary>
    public VerificationSeverity Severity => Source.Severity;

    /// <summary>Gets the trigger name.</summary>
    public string TriggerName => Source.TriggerName;

    /// <summary>Gets the script text.</summary>
    public string ScriptText => Source.ScriptText;

    /// <summary>Gets the line number.</summary>
    public int Line => Source.Line;

    /// <summary>Gets the owner type.</summary>
    public string OwnerType => Source.OwnerType;

    /// <summary>Gets the owner name.</summary>
    public string OwnerName => Source.OwnerName;

    /// <summary>Gets the Visibility of the delete button.</summary>
    public Visibility DeleteVisibility =>
        Source.RedundantDefaultScript != null ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Gets the Line number.</summary>
    public string LineDisplay => Source.Line > 0 ? Source.Line.ToString() : string.Empty;

    /// <summary>Gets the Brush for the issue severity.</summary>
    public Brush SeverityColour => Source.Severity switch
    {
        VerificationSeverity.Error   => Application.Current.Resources["BrushAccentDanger"]  as Brush ?? Brushes.Gray,
        VerificationSeverity.Warning => Application.Current.Resources["BrushAccentWarning"] as Brush ?? Brushes.Gray,
        _                            => Application.Current.Resources["BrushTextSecondary"] as Brush ?? Brushes.Gray,
    };
}
