namespace FenteZo.Core.Services;

/// <summary>Game details recorded with a problem report.</summary>
public sealed record ProblemReportData(
    string Version,
    int RevisionNumber,
    int EngineLevel,
    int LocationId,
    string LocationName,
    int TurnCount,
    int Seed,
    string RecentCommands);
