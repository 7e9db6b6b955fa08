namespace Brilalin.LordaZo.Core.Models.Sync;

/// <summary>Fase do modal de sincronização. A ordem dos valores espelha a ordem das etapas exibidas.</summary>
public enum SyncPhase
{
    /// <summary>
    /// The steps show in declaration order, so a new phase must be inserted where it runs, with
    /// Completed and Failed kept last.
    /// </summary>
    PreparingSession,
    PushingEvents,
    FetchingUpdates,
    DownloadingImages,
    Saving,
    Completed,
    Failed
}
