using System;
using System.Collections.Generic;
using System.Linq;

namespace FenteZo.Core.Services
{
    /// <summary>
    /// A single verification issue.
    /// </summary>
    public class VerificationIssue
    {
        /// <summary>
        /// Owner entity type (Location, Object, Person, STT) or "Adventure".
        /// </summary>
        public string OwnerType { get; init; } = string.Empty;

        /// <summary>
        /// Owner entity name.
        /// </summary>
        public string OwnerName { get; init; } = string.Empty;

        /// <summary>
        /// Trigger name where the issue was found.
        /// </summary>
        public string TriggerName { get; init; } = string.Empty;

        /// <summary>
        /// The script text that contains the issue.
        /// </summary>
        public string ScriptText { get; init; } = string.Empty;

        /// <summary>
        /// Line number in the script (1-based, 0 if unknown).
        /// </summary>
        public int Line { get; init; }

        /// <summary>
        /// Severity level.
        /// </summary>
        public VerificationSeverity Severity { get; init; }

        /// <summary>
        /// The level of verification that produced this issue. Inline-script findings are
        /// <see cref="VerificationLevel.Syntax"/>; structural, parameter, reference and dead-code
        /// findings are <see cref="VerificationLevel.Structure"/>.
        /// </summary>
        public VerificationLevel Level { get; init; }

        /// <summary>
        /// Human-readable description of the issue.
        /// </summary>
        public string Message { get; init; } = string.Empty;

        /// <summary>
        /// Owner and trigger of every script that a duplicate finding involves.
        /// </summary>
        public List<(string OwnerName, string TriggerName)> RelatedScripts { get; init; } = new();

        /// <summary>
        /// True for the advisory "redundant default" conditional-text finding.
        /// </summary>
        public bool IsDuplicate { get; init; }

        /// <summary>
        /// When <see cref="IsDuplicate"/> is set, the script text the finding refers to.
        /// </summary>
        public string? RedundantDefaultScript { get; init; }

        /// <summary>
        /// Gets the owner label for display.
        /// </summary>
        public string OwnerLabel
        {
            // Falls back to the owner alone when there is no trigger, e.g. "Object 'Lamp'" instead
            // of "Object 'Lamp' — OnUse".
            get
            {
                if (!string.IsNullOrEmpty(TriggerName))
                    return $"{OwnerType} '{OwnerName}' — {TriggerName}";
                return $"{OwnerType} '{OwnerName}'";
            }
        }

        /// <summary>
        /// Gets the severity icon.
        /// </summary>
        public string SeverityIcon => Severity switch
        {
            VerificationSeverity.Error => "✕",
            VerificationSeverity.Warning => "⚠",
            _ => "ℹ"
        };

        /// <inheritdoc />
        public override string ToString()
        {
            if (Line > 0)
                return $"{SeverityIcon} {OwnerLabel}  Line {Line}: {Message}";
            return $"{SeverityIcon} {OwnerLabel}: {Message}";
        }
    }

    /// <summary>
    /// Result of an adventure verification.
    /// </summary>
    public class AdventureVerificationResult
    {
        /// <summary>
        /// All issues found.
        /// </summary>
        public List<VerificationIssue> Issues { get; } = new();

        /// <summary>
        /// Gets the number of errors.
        /// </summary>
        public int ErrorCount => Issues.Count(i => i.Severity == VerificationSeverity.Error);

        /// <summary>
        /// Gets the number of warnings.
        /// </summary>
        public int WarningCount => Issues.Count(i => i.Severity == VerificationSeverity.Warning);

        /// <summary>
        /// Gets the number of informational notices.
        /// </summary>
        public int InfoCount => Issues.Count(i => i.Severity == VerificationSeverity.Info);

        /// <summary>
        /// Gets whether verification passed (no errors).
        /// </summary>
        public bool IsValid => ErrorCount == 0;

        /// <summary>
        /// Number of scripts that were successfully parsed.
        /// </summary>
        public int ScriptCount { get; set; }

        /// <summary>
        /// Adds an issue.
        /// </summary>
        public void Add(VerificationIssue issue)
        {
            // Issues are appended as given, with no de-duplication. The counts and filters below
            // rescan the whole list on every read.
            Issues.Add(issue);
        }

        /// <summary>
        /// Adds an error.
        /// </summary>
        public void AddError(string ownerType, string ownerName, string trigger, string scriptText, int line, string message)
        {
            // Errors added here are always tagged Syntax level. A Structure-level error must be
            // built and passed to Add with Level set.
            Add(new VerificationIssue
            {
                Severity = VerificationSeverity.Error,
                Level = VerificationLevel.Syntax,
                OwnerType = ownerType,
                OwnerName = ownerName,
                TriggerName = trigger,
                ScriptText = scriptText,
                Line = line,
                Message = message
            });
        }

        /// <summary>
        /// Adds a warning.
        /// </summary>
        public void AddWarning(string ownerType, string ownerName, string message, VerificationLevel level = VerificationLevel.Structure)
        {
            // Warnings carry no trigger, script or line, so ToString shows only the owner and the
            // message.
            Add(new VerificationIssue
            {
                Severity = VerificationSeverity.Warning,
                Level = level,
                OwnerType = ownerType,
                OwnerName = ownerName,
                Message = message
            });
        }

        /// <summary>
        /// Adds an informational notice (advisory, not necessarily a defect).
        /// </summary>
        public void AddInfo(string ownerType, string ownerName, string message)
        {
            // Notices are always Structure level, with no trigger or line. They never affect
            // IsValid, which counts errors only.
            Add(new VerificationIssue
            {
                Severity = VerificationSeverity.Info,
                Level = VerificationLevel.Structure,
                OwnerType = ownerType,
                OwnerName = ownerName,
                Message = message
            });
        }

        /// <summary>
        /// Gets all errors.
        /// </summary>
        public IEnumerable<VerificationIssue> Errors => Issues.Where(i => i.Severity == VerificationSeverity.Error);

        /// <summary>
        /// Gets all warnings.
        /// </summary>
        public IEnumerable<VerificationIssue> Warnings => Issues.Where(i => i.Severity == VerificationSeverity.Warning);
    }
}
