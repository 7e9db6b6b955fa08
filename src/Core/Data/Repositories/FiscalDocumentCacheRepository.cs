using Microsoft.EntityFrameworkCore;
using Brilalin.LordaZo.Core.Data;
using Brilalin.LordaZo.Core.Data.Entities;

namespace Brilalin.LordaZo.Core.Data.Repositories
{
    /// <summary>
    /// Implementação do cache de documentos fiscais (NFCe/NFe).
    /// </summary>
    public class FiscalDocumentCacheRepository : IFiscalDocumentCacheRepository
    {
        private readonly PosLocalDbContext _ctx;

        public FiscalDocumentCacheRepository(PosLocalDbContext ctx)
        {
            _ctx = ctx;
        }

        /// <summary>
        /// Adds or updates one cached document per OrderId, then saves the whole batch with a
        /// single SaveChanges.
        /// </summary>
        public async Task UpsertAsync(IEnumerable<LocalFiscalDocument> documents, CancellationToken ct = default)
        {
            foreach (var incoming in documents)
            {
                // FindAsync looks up the OrderId key among documents already tracked in this batch
                // before the database, so two incoming items with the same new OrderId are merged.
                var existing = await _ctx.LocalFiscalDocuments.FindAsync(new object[] { incoming.OrderId }, ct);

                if (existing == null)
                {
                    await _ctx.LocalFiscalDocuments.AddAsync(incoming, ct);
                }
                else
                {
                    // Last-write-wins: só sobrescreve se o incoming não for mais antigo
                    if (incoming.UpdatedAt >= existing.UpdatedAt)
                        _ctx.Entry(existing).CurrentValues.SetValues(incoming);
                }
            }

            await _ctx.SaveChangesAsync(ct);
        }

        public async Task<LocalFiscalDocument?> GetByOrderIdAsync(string orderId, CancellationToken ct = default)
        {
            return await _ctx.LocalFiscalDocuments
                .AsNoTracking()
                .FirstOrDefaultAsync(d => d.OrderId == orderId, ct);
        }

        public async Task<Dictionary<string, LocalFiscalDocument>> GetByOrderIdsAsync(
            IEnumerable<string> orderIds, CancellationToken ct = default)
        {
            // Duplicate ids are collapsed before the IN query; an empty list returns at once
            // without touching the database.
            var ids = orderIds.Distinct().ToList();
            if (ids.Count == 0)
                return new Dictionary<string, LocalFiscalDocument>();

            var docs = await _ctx.LocalFiscalDocuments
                .AsNoTracking()
                .Where(d => ids.Contains(d.OrderId))
                .ToListAsync(ct);

            // Keys ignore case for lookups, but two stored OrderIds differing only in case would
            // make ToDictionary throw.
            return docs.ToDictionary(d => d.OrderId, StringComparer.OrdinalIgnoreCase);
        }
    }
}
