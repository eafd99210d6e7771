namespace ValteTor.Game;

/// <summary>Immutable view of the update state: phase, installed and available
/// versions, status text, progress and whether an install may start.</summary>
public sealed record FunCraftUpdateSnapshot(
    FunCraftUpdatePhase Phase,
    string CurrentVersion,
    string AvailableVersion,
    string Status,
    int ProgressPercent,
    bool CanInstall,
    string InstallUnavailableReason = "");
