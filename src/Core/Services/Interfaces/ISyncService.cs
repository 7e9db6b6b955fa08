/*
 * Synchronisation with the backend. Full and hard syncs report SyncProgress and can be cancelled,
 * pending events are pushed in batches of 50 by default, and reference data can be fetched from an
 * optional since time. Two events let listeners react when reference data was updated and when a
 * sync completed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Brilalin.LordaZo.Core.Models.Sync;

namespace Brilalin.LordaZo.Core.Services.Interfaces;

public interface ISyncService
{
    event EventHandler ReferenceDataUpdated;
    event EventHandler SyncCompleted;

    Task<SyncResult> FullSyncAsync(
        Guid storeId,
        Guid? activeCashRegisterId = null,
        IProgress<SyncProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<int> SyncEventsToBackendAsync(int batchSize = 50, CancellationToken cancellationToken = default);

    Task<PushOutcome> PushPendingEventsAsync(bool ignoreBackoff = false, CancellationToken cancellationToken = default);

    Task<bool> FetchReferenceDataFromBackendAsync(
        Guid storeId,
        DateTime? since = null,
        Guid? activeCashRegisterId = null,
        IProgress<SyncProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<SyncResult> HardSyncAsync(
        Guid storeId,
        IProgress<SyncProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
