/*
 * Local cache of fiscal documents: batch upsert, lookup of one order's document, and batch lookup
 * returning a dictionary.
 */
using Brilalin.LordaZo.Core.Data.Entities;

namespace Brilalin.LordaZo.Core.Data.Repositories;

public interface IFiscalDocumentCacheRepository
{
    Task UpsertAsync(IEnumerable<LocalFiscalDocument> documents, CancellationToken ct = default);
    Task<LocalFiscalDocument?> GetByOrderIdAsync(string orderId, CancellationToken ct = default);
    Task<Dictionary<string, LocalFiscalDocument>> GetByOrderIdsAsync(IEnumerable<string> orderIds, CancellationToken ct = default);
}
