namespace Brilalin.LordaZo.Core.Models.Sync;

/// <summary>
/// Represents the progress of a sync operation in NuvemFiscal style with steps
/// Sempre representa 5 passos: Backup, PushEvents, FetchUpdates, ApplyReferenceData, Cleanup
/// </summary>
public class SyncProgress
{
    /// <summary>
    /// Current phase of the sync operation
    /// </summary>
    public SyncPhase Phase { get; init; }

    /// <summary>
    /// Current step index (0-based): 0=Backup, 1=PushEvents, 2=FetchUpdates, 3=ApplyReferenceData, 4=Cleanup
    /// Sempre 5 steps no total
    /// </summary>
    public int StepIndex { get; init; }

    /// <summary>
    /// Total number of steps. Always 5 (fixed by SyncService.BuildSteps)
    /// </summary>
    public int TotalSteps { get; init; } = 5;

    /// <summary>
    /// Name of the current step
    /// </summary>
    public string StepName { get; init; } = string.Empty;

    /// <summary>
    /// Detailed message about what's currently happening
    /// </summary>
    public string? DetailMessage { get; init; }

    /// <summary>
    /// Progress percentage (0-100) within current step
    /// </summary>
    public double Percentage { get; init; }

    /// <summary>
    /// Error message if sync failed
    /// </summary>
    public string? ErrorMessage { get; init; }
}
