/*
 * Keeps a local table of payment methods in step with incoming data and answers which methods a
 * store or terminal may use. Each write method stages adds, value copies or removals on the shared
 * PosLocalDbContext and then calls SaveChangesAsync once, so a batch lands in a single save.
 * Methods are matched on PaymentMethodId, and only active incoming entries are ever stored or
 * updated.
 */
using Microsoft.EntityFrameworkCore;
using Brilalin.LordaZo.Core.Data.Entities;

namespace Brilalin.LordaZo.Core.Data.Repositories;

public class PaymentMethodCacheRepository : IPaymentMethodCacheRepository
{
    private readonly PosLocalDbContext _ctx;

    public PaymentMethodCacheRepository(PosLocalDbContext ctx)
    {
        _ctx = ctx;
    }

    public async Task UpsertAsync(LocalPaymentMethod method, CancellationToken ct = default)
    {
        var existing = await _ctx.LocalPaymentMethods.FindAsync(new object[] { method.PaymentMethodId }, ct);
        if (existing == null)
        {
            await _ctx.LocalPaymentMethods.AddAsync(method, ct);
        }
        else
        {
            // SetValues copies every mapped property of the incoming object onto the tracked row,
            // so the row ends up matching the input rather than being merged with it.
            _ctx.Entry(existing).CurrentValues.SetValues(method);
        }
        await _ctx.SaveChangesAsync(ct);
    }

    public async Task UpsertManyAsync(IEnumerable<LocalPaymentMethod> methods, CancellationToken ct = default)
    {
        foreach (var m in methods)
        {
            // Inactive entries: remove local copy.
            if (!m.IsActive)
            {
                // An inactive entry deletes its local row if one exists; if none exists it is just
                // skipped.
                var stale = await _ctx.LocalPaymentMethods.FindAsync(new object[] { m.PaymentMethodId }, ct);
                if (stale != null) _ctx.LocalPaymentMethods.Remove(stale);
                continue;
            }

            var existing = await _ctx.LocalPaymentMethods.FindAsync(new object[] { m.PaymentMethodId }, ct);
            if (existing == null)
            {
                await _ctx.LocalPaymentMethods.AddAsync(m, ct);
            }
            else
            {
                _ctx.Entry(existing).CurrentValues.SetValues(m);
            }
        }
        // Nothing is written until every entry has been staged, so one save covers the whole
        // batch.
        await _ctx.SaveChangesAsync(ct);
    }

    public async Task ReconcileStoreAsync(string storeId, IEnumerable<LocalPaymentMethod> methods, CancellationToken ct = default)
    {
        // Inactive entries are dropped here, so their ids count as absent and their stored rows
        // get removed below.
        var incoming = methods.Where(m => m.IsActive).ToList();
        var incomingIds = incoming.Select(m => m.PaymentMethodId).ToHashSet();

        var existing = await _ctx.LocalPaymentMethods
            .Where(m => m.StoreId == storeId)
            .ToListAsync(ct);

        // Example: stored rows A and B for the store and active incoming B and C give A removed, B
        // updated and C added.
        foreach (var e in existing)
        {
            if (!incomingIds.Contains(e.PaymentMethodId))
                _ctx.LocalPaymentMethods.Remove(e);
        }
        foreach (var m in incoming)
        {
            var match = existing.FirstOrDefault(e => e.PaymentMethodId == m.PaymentMethodId);
            if (match == null)
                await _ctx.LocalPaymentMethods.AddAsync(m, ct);
            else
                _ctx.Entry(match).CurrentValues.SetValues(m);
        }
        await _ctx.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(string paymentMethodId, CancellationToken ct = default)
    {
        var existing = await _ctx.LocalPaymentMethods.FindAsync(new object[] { paymentMethodId }, ct);
        // A missing id is a no-op and skips the save.
        if (existing == null) return;
        _ctx.LocalPaymentMethods.Remove(existing);
        await _ctx.SaveChangesAsync(ct);
    }

    public async Task<List<LocalPaymentMethod>> ListAvailableForTerminalAsync(string storeId, string? posTerminalId, CancellationToken ct = default)
    {
        // 1st preference: methods pinned to this terminal.
        if (!string.IsNullOrEmpty(posTerminalId))
        {
            var pinned = await _ctx.LocalPaymentMethods
                .Where(m => m.StoreId == storeId && m.PosTerminalId == posTerminalId && m.IsActive)
                .ToListAsync(ct);
            // Pinned methods replace the store-wide list rather than adding to it; a null or empty
            // terminal id goes straight to the store-wide query.
            if (pinned.Count > 0) return pinned;
        }
        // 2nd preference: store-wide (PosTerminalId == null)
        return await _ctx.LocalPaymentMethods
            .Where(m => m.StoreId == storeId && m.PosTerminalId == null && m.IsActive)
            .ToListAsync(ct);
    }

    public async Task<List<LocalPaymentMethod>> ListByStoreAsync(string storeId, CancellationToken ct = default)
    {
        // Unlike the terminal lookup, this also returns inactive and terminal-pinned rows.
        return await _ctx.LocalPaymentMethods
            .Where(m => m.StoreId == storeId)
            .ToListAsync(ct);
    }
}
