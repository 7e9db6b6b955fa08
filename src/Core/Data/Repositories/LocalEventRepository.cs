/*
 * Stores sync events in the local database and tracks their upload: events are added, read back in
 * batches of pending ones, then marked synced or given an error and retry count, and synced ones
 * are purged later. Pending means SyncedAt is null and RetryCount is below
 * PendingSalesGuard.MaxSyncRetryCount, the same test used by GetUnsyncedEventsAsync and
 * CountPendingEventsAsync. Every write method saves at once through the shared context. The class
 * also keeps a per-installation identifier and reports the highest device sequence recorded for an
 * installation.
 */
using Microsoft.EntityFrameworkCore;
using Brilalin.LordaZo.Core.Data.Entities;
using Brilalin.LordaZo.Core.Services;

namespace Brilalin.LordaZo.Core.Data.Repositories;

public readonly record struct ProductCacheStamp(int Count, DateTime? LastUpdatedAt);

public class LocalEventRepository : ILocalEventRepository
{
    private readonly PosLocalDbContext _context;

    public LocalEventRepository(PosLocalDbContext context)
    {
        _context = context;
    }

    public async Task AddEventAsync(LocalEvent localEvent)
    {
        _context.LocalEvents.Add(localEvent);
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Sorting happens before Take, so the batch is the first limit events in that order. For
    /// example, pending events with sequences 7, null and 3 come back as null, 3, 7. Events that
    /// reached the retry cap are skipped until their RetryCount is lowered.
    /// </summary>
    public async Task<List<LocalEvent>> GetUnsyncedEventsAsync(int limit = 200)
    {
        return await _context.LocalEvents
            .Where(e => e.SyncedAt == null && e.RetryCount < PendingSalesGuard.MaxSyncRetryCount)
            // Vendas offline têm DeviceSequence preenchido — o sequence é um contador
            // monotônico local do device que reflete a ORDEM causal do dispositivo
            // (OpenRegister → Sale 1 → Sale 2 → CancelRegister). Ordenar por OccurredAt
            // sozinho pode inverter ordem quando dois NOWs estão no mesmo ms ou quando
            // o relógio do device atrasou entre duas ações. Eventos sem sequence
            // (caixas antigos, raros) caem para o ordenamento por timestamp como fallback.
            .OrderBy(e => e.DeviceSequence == null ? 0 : 1)            // null primeiro
            .ThenBy(e => e.DeviceSequence)                              // sequence asc
            .ThenBy(e => e.OccurredAt)                                  // tiebreaker
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Ids that match no event are ignored. Setting SyncedAt removes the event from every pending
    /// query and makes it eligible for the delete methods.
    /// </summary>
    public async Task MarkEventsAsSyncedAsync(IEnumerable<string> eventIds)
    {
        var events = await _context.LocalEvents
            .Where(e => eventIds.Contains(e.EventId))
            .ToListAsync();

        foreach (var evt in events)
        {
            evt.SyncedAt = DateTime.UtcNow;
            evt.LastErrorMessage = null;
            evt.LeaderPin = null;  // limpa pin no sucesso
        }

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// The retry count is stored as given and is not incremented here. Once it reaches
    /// MaxSyncRetryCount, the event no longer counts as pending. An unknown id is ignored without
    /// error.
    /// </summary>
    public async Task UpdateEventSyncErrorAsync(string eventId, string errorMessage, int retryCount)
    {
        var evt = await _context.LocalEvents.FindAsync(eventId);
        if (evt != null)
        {
            evt.LastErrorMessage = errorMessage;
            evt.RetryCount = retryCount;
            evt.LastRetryAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();
        }
    }

    public async Task<List<LocalEvent>> GetEventsByAggregateAsync(string aggregateId, string aggregateType)
    {
        return await _context.LocalEvents
            .Where(e => e.AggregateId == aggregateId && e.AggregateType == aggregateType)
            .OrderBy(e => e.OccurredAt)
            .ToListAsync();
    }

    /// <summary>
    /// The comparison is strict, and unsynced events are never removed. Matching rows are loaded
    /// into memory before they are deleted.
    /// </summary>
    public async Task DeleteSyncedEventsOlderThanAsync(DateTime cutoffDate)
    {
        var eventsToDelete = await _context.LocalEvents
            .Where(e => e.SyncedAt != null && e.SyncedAt < cutoffDate)
            .ToListAsync();

        _context.LocalEvents.RemoveRange(eventsToDelete);
        await _context.SaveChangesAsync();
    }

    public async Task DeleteAllSyncedEventsAsync()
    {
        // Delete ALL events that were successfully synced
        var syncedEvents = await _context.LocalEvents
            .Where(e => e.SyncedAt != null)
            .ToListAsync();

        _context.LocalEvents.RemoveRange(syncedEvents);
        await _context.SaveChangesAsync();
    }

    public async Task<List<LocalEvent>> GetEventsByCashRegisterAsync(string cashRegisterId, string eventType)
    {
        return await _context.LocalEvents
            .Where(e => e.CashRegisterId == cashRegisterId && e.EventType == eventType)
            .OrderByDescending(e => e.OccurredAt)
            .ToListAsync();
    }

    /// <summary>
    /// Unlike GetUnsyncedEventsAsync, this ignores RetryCount, so events past the retry cap are
    /// still returned. It orders by OccurredAt only.
    /// </summary>
    public async Task<List<LocalEvent>> GetUnsyncedSalesForCashRegisterAsync(string cashRegisterId)
    {
        return await _context.LocalEvents
            .Where(e => e.CashRegisterId == cashRegisterId
                     && e.SyncedAt == null
                     && (e.EventType == "OrderCreated"
                         || e.EventType == "OrderCancelled"
                         || e.EventType == "CashMovementRecorded"))
            .OrderBy(e => e.OccurredAt)
            .ToListAsync();
    }

    /// <summary>
    /// Returns the newest events regardless of sync state.
    /// </summary>
    public async Task<List<LocalEvent>> GetAllEventsAsync(int limit = 500)
    {
        return await _context.LocalEvents
            .OrderByDescending(e => e.OccurredAt)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// The first call generates a GUID and saves it under the InstallationId key. Later calls
    /// return that stored value.
    /// </summary>
    public async Task<string> GetOrCreateInstallationIdAsync()
    {
        var identity = await _context.DeviceIdentities.FindAsync("InstallationId");
        if (identity != null)
            return identity.Value;

        var created = new DeviceIdentity
        {
            Key = "InstallationId",
            Value = Guid.NewGuid().ToString()
        };

        _context.DeviceIdentities.Add(created);
        await _context.SaveChangesAsync();
        return created.Value;
    }

    /// <summary>
    /// The selector yields long?, so MaxAsync returns null rather than throwing when the
    /// installation has no events or none with a sequence.
    /// </summary>
    public async Task<long?> GetMaxDeviceSequenceAsync(string deviceInstallId)
    {
        return await _context.LocalEvents
            .Where(e => e.DeviceInstallId == deviceInstallId)
            .MaxAsync(e => e.DeviceSequence);
    }

    /// <summary>
    /// Matches the register by AggregateId, not by the CashRegisterId column that the other
    /// register queries use.
    /// </summary>
    public async Task<bool> HasUnsentCashRegisterOpenAsync(string cashRegisterId)
    {
        return await _context.LocalEvents
            .AnyAsync(e =>
                e.AggregateId == cashRegisterId
                && e.EventType == "CashRegisterOpened"
                && e.SyncedAt == null);
    }

    /// <summary>
    /// Uses the same pending filter as GetUnsyncedEventsAsync but without its limit, so the count
    /// can exceed one batch.
    /// </summary>
    public async Task<int> CountPendingEventsAsync()
    {
        return await _context.LocalEvents
            .CountAsync(e =>
                e.SyncedAt == null
                && e.RetryCount < PendingSalesGuard.MaxSyncRetryCount);
    }
}
