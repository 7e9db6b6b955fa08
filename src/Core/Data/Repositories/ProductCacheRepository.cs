/*
 * Keeps a local cache of products, barcodes, categories, users, stores and sync checkpoints, all
 * through one shared database context. Writes look each row up by primary key, then either copy
 * the new values onto the tracked row or add it, and commit with one SaveChangesAsync per call.
 * Reads mostly keep active rows, filter by store or category, and sort by name or sort order.
 * Deleting products also drops their barcodes, and replacing barcodes clears rows by product and
 * by store-plus-code before inserting.
 */
using Microsoft.EntityFrameworkCore;
using Brilalin.LordaZo.Core.Data.Entities;

namespace Brilalin.LordaZo.Core.Data.Repositories;

/// <summary>
/// Implementação do Repository para acesso ao cache local (SQLite).
/// </summary>
public class ProductCacheRepository : IProductCacheRepository
{
    /// <summary>
    /// Every method uses this one context, so entities loaded by a tracking query or FindAsync stay
    /// tracked for later calls on the same instance.
    /// </summary>
    private readonly PosLocalDbContext _context;

    public ProductCacheRepository(PosLocalDbContext context)
    {
        _context = context;
    }

    public async Task UpsertProductAsync(LocalProduct product)
    {
        // FindAsync checks entities the context already tracks before querying by key. SetValues
        // then copies the incoming scalar values onto the tracked row, so only properties that
        // differ are saved as modified.
        var existing = await _context.LocalProducts.FindAsync(product.ProductId);
        if (existing != null)
        {
            _context.Entry(existing).CurrentValues.SetValues(product);
        }
        else
        {
            _context.LocalProducts.Add(product);
        }
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// All items are staged first and committed in one SaveChangesAsync at the end. If a new
    /// ProductId appears twice in the input, the second FindAsync returns the first copy, which is
    /// already tracked as Added, so the later item's values overwrite it and one row is inserted.
    /// </summary>
    public async Task UpsertProductsAsync(IEnumerable<LocalProduct> products)
    {
        foreach (var product in products)
        {
            var existing = await _context.LocalProducts.FindAsync(product.ProductId);
            if (existing != null)
            {
                _context.Entry(existing).CurrentValues.SetValues(product);
            }
            else
            {
                _context.LocalProducts.Add(product);
            }
        }
        await _context.SaveChangesAsync();
    }

    public async Task DeleteProductsAsync(IEnumerable<string> productIds)
    {
        // The ids are materialized so they can be counted and sent to the database as an IN list
        // through Contains.
        var ids = productIds.ToList();
        if (ids.Count == 0) return;

        var toRemove = await _context.LocalProducts
            .Where(p => ids.Contains(p.ProductId))
            .ToListAsync();

        // If no product row matches, the method returns here and leaves any barcodes carrying
        // those ids untouched.
        if (toRemove.Count == 0) return;

        // Barcodes are matched against every requested id, not only the ids of products that were
        // found.
        var barcodes = await _context.LocalBarcodes
            .Where(b => ids.Contains(b.ProductId))
            .ToListAsync();
        if (barcodes.Count > 0) _context.LocalBarcodes.RemoveRange(barcodes);

        // Product and barcode deletions are committed together in the single save below.
        _context.LocalProducts.RemoveRange(toRemove);
        await _context.SaveChangesAsync();
    }

    public async Task DeleteCategoriesAsync(IEnumerable<string> categoryIds)
    {
        var ids = categoryIds.ToList();
        if (ids.Count == 0) return;

        // Only category rows are removed; products that still point at these category ids are not
        // changed.
        var toRemove = await _context.LocalCategories
            .Where(c => ids.Contains(c.CategoryId))
            .ToListAsync();

        if (toRemove.Count == 0) return;

        _context.LocalCategories.RemoveRange(toRemove);
        await _context.SaveChangesAsync();
    }

    public async Task<LocalProduct?> GetProductByIdAsync(string productId)
    {
        // AsNoTracking means that changes to the returned product are not saved by
        // SaveChangesAsync; to persist them, pass the product back through UpsertProductAsync.
        return await _context.LocalProducts
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.ProductId == productId);
    }

    public async Task<List<LocalProduct>> GetActiveProductsAsync()
    {
        // This query tracks its results, unlike the store-and-type query and the id lookup.
        return await _context.LocalProducts
            .Where(p => p.IsActive)
            .OrderBy(p => p.Name)
            .ToListAsync();
    }

    public async Task<List<LocalProduct>> GetProductsByCategoryAsync(string categoryId)
    {
        return await _context.LocalProducts
            .Where(p => p.CategoryId == categoryId && p.IsActive)
            .OrderBy(p => p.Name)
            .ToListAsync();
    }

    public async Task<List<LocalProduct>> GetActiveProductsByStoreAsync(string storeId)
    {
        return await _context.LocalProducts
            .Where(p => p.StoreId == storeId && p.IsActive)
            .OrderBy(p => p.Name)
            .ToListAsync();
    }

    public async Task<List<LocalProduct>> GetActiveProductsByStoreAndTypeAsync(string storeId, string productType)
    {
        return await _context.LocalProducts
            .AsNoTracking()
            .Where(p => p.StoreId == storeId && p.IsActive && p.ProductType == productType)
            .OrderBy(p => p.Name)
            .ToListAsync();
    }

    public async Task<ProductCacheStamp> GetProductCacheStampAsync(string storeId)
    {
        // One filter feeds both queries, so the count and the maximum describe the same set of
        // active products in the store.
        var query = _context.LocalProducts
            .Where(p => p.StoreId == storeId && p.IsActive);

        var count = await query.CountAsync();
        // Checking the count first means MaxAsync never runs on an empty set. For example, three
        // active products whose latest UpdatedAt is T give (3, T), and no active products give (0,
        // null).
        if (count == 0)
        {
            return new ProductCacheStamp(0, null);
        }

        var maxUpdated = await query.MaxAsync(p => p.UpdatedAt);
        return new ProductCacheStamp(count, maxUpdated);
    }

    public async Task<List<LocalProduct>> GetProductsByCategoryAndStoreAsync(string categoryId, string storeId)
    {
        return await _context.LocalProducts
            .Where(p => p.CategoryId == categoryId && p.StoreId == storeId && p.IsActive)
            .OrderBy(p => p.Name)
            .ToListAsync();
    }

    // ===== CATEGORIES =====

    public async Task UpsertCategoryAsync(LocalCategory category)
    {
        // This follows the same key lookup and value copy as the product upsert.
        var existing = await _context.LocalCategories.FindAsync(category.CategoryId);
        if (existing != null)
        {
            _context.Entry(existing).CurrentValues.SetValues(category);
        }
        else
        {
            _context.LocalCategories.Add(category);
        }
        await _context.SaveChangesAsync();
    }

    public async Task UpsertCategoriesAsync(IEnumerable<LocalCategory> categories)
    {
        foreach (var category in categories)
        {
            var existing = await _context.LocalCategories.FindAsync(category.CategoryId);
            if (existing != null)
            {
                _context.Entry(existing).CurrentValues.SetValues(category);
            }
            else
            {
                _context.LocalCategories.Add(category);
            }
        }
        await _context.SaveChangesAsync();
    }

    public async Task<LocalCategory?> GetCategoryByIdAsync(string categoryId)
    {
        // FindAsync can return the tracked instance, so edits to it are saved by the next
        // SaveChangesAsync on this context.
        return await _context.LocalCategories.FindAsync(categoryId);
    }

    public async Task<List<LocalCategory>> GetActiveCategoriesAsync()
    {
        // Categories are sorted by SortOrder, and Name breaks ties.
        return await _context.LocalCategories
            .Where(c => c.IsActive)
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Name)
            .ToListAsync();
    }

    public async Task<List<LocalCategory>> GetActiveCategoriesByStoreAsync(string storeId)
    {
        return await _context.LocalCategories
            .Where(c => c.StoreId == storeId && c.IsActive)
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Name)
            .ToListAsync();
    }

    // ===== USERS =====

    public async Task UpsertUserAsync(LocalUser user)
    {
        var existing = await _context.LocalUsers.FindAsync(user.UserId);
        if (existing != null)
        {
            _context.Entry(existing).CurrentValues.SetValues(user);
        }
        else
        {
            _context.LocalUsers.Add(user);
        }
        await _context.SaveChangesAsync();
    }

    public async Task UpsertUsersAsync(IEnumerable<LocalUser> users)
    {
        foreach (var user in users)
        {
            var existing = await _context.LocalUsers.FindAsync(user.UserId);
            if (existing != null)
            {
                // When the incoming user has offline login enabled but no credential hash, the
                // stored hash, version and timestamp are copied onto the caller's object first, so
                // SetValues does not null them out. If offline login is disabled and the hash is
                // null, the stored hash is cleared.
                if (user.OfflineCredentialHash == null && user.OfflineLoginEnabled)
                {
                    user.OfflineCredentialHash = existing.OfflineCredentialHash;
                    user.OfflineCredentialVersion = existing.OfflineCredentialVersion;
                    user.OfflinePasswordUpdatedAt = existing.OfflinePasswordUpdatedAt;
                }
                _context.Entry(existing).CurrentValues.SetValues(user);
            }
            else
            {
                _context.LocalUsers.Add(user);
            }
        }
        await _context.SaveChangesAsync();
    }

    public async Task<LocalUser?> GetUserByIdAsync(string userId)
    {
        return await _context.LocalUsers.FindAsync(userId);
    }

    public async Task<List<LocalUser>> GetAllUsersAsync()
    {
        // No IsActive filter is applied here; every cached user is returned, sorted by first name
        // and then last name.
        return await _context.LocalUsers.OrderBy(u => u.FirstName).ThenBy(u => u.LastName).ToListAsync();
    }

    // ===== STORES =====

    public async Task UpsertStoreAsync(LocalStore store)
    {
        var existing = await _context.LocalStores.FindAsync(store.StoreId);
        if (existing != null)
        {
            _context.Entry(existing).CurrentValues.SetValues(store);
        }
        else
        {
            _context.LocalStores.Add(store);
        }
        await _context.SaveChangesAsync();
    }

    public async Task UpsertStoresAsync(IEnumerable<LocalStore> stores)
    {
        foreach (var store in stores)
        {
            var existing = await _context.LocalStores.FindAsync(store.StoreId);
            if (existing != null)
            {
                _context.Entry(existing).CurrentValues.SetValues(store);
            }
            else
            {
                _context.LocalStores.Add(store);
            }
        }
        await _context.SaveChangesAsync();
    }

    public async Task<LocalStore?> GetStoreByIdAsync(string storeId)
    {
        return await _context.LocalStores
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.StoreId == storeId);
    }

    public async Task<List<LocalStore>> GetActiveStoresAsync()
    {
        return await _context.LocalStores
            .AsNoTracking()
            .Where(s => s.IsActive)
            .OrderBy(s => s.Name)
            .ToListAsync();
    }

    // ===== SYNC CHECKPOINT =====

    public async Task UpsertSyncCheckpointAsync(SyncCheckpoint checkpoint)
    {
        // Checkpoints are keyed by Key rather than by an id property.
        var existing = await _context.SyncCheckpoints.FindAsync(checkpoint.Key);
        if (existing != null)
        {
            _context.Entry(existing).CurrentValues.SetValues(checkpoint);
        }
        else
        {
            _context.SyncCheckpoints.Add(checkpoint);
        }
        await _context.SaveChangesAsync();
    }

    public async Task<SyncCheckpoint?> GetSyncCheckpointAsync(string key)
    {
        return await _context.SyncCheckpoints.FindAsync(key);
    }

    public async Task ClearAllCacheAsync()
    {
        // Passing each DbSet to RemoveRange enumerates it, loading every row into the tracker. All
        // six tables are then emptied by the single save below.
        _context.LocalProducts.RemoveRange(_context.LocalProducts);
        _context.LocalBarcodes.RemoveRange(_context.LocalBarcodes);
        _context.LocalCategories.RemoveRange(_context.LocalCategories);
        _context.LocalUsers.RemoveRange(_context.LocalUsers);
        _context.LocalStores.RemoveRange(_context.LocalStores);
        _context.SyncCheckpoints.RemoveRange(_context.SyncCheckpoints);

        await _context.SaveChangesAsync();
    }

    public async Task ReplaceProductBarcodesAsync(
        IEnumerable<string> productIds,
        IEnumerable<LocalBarcode> barcodes)
    {
        // Distinct keeps duplicate ids out of the IN list. An empty id list returns before
        // anything is removed or added, even when barcodes are supplied.
        var ids = productIds.Distinct().ToList();
        if (ids.Count == 0) return;

        // This removes every barcode of the listed products in all stores, not only the stores in
        // the incoming set.
        var existing = await _context.LocalBarcodes
            .Where(b => ids.Contains(b.ProductId))
            .ToListAsync();
        if (existing.Count > 0) _context.LocalBarcodes.RemoveRange(existing);

        var incoming = barcodes.ToList();
        if (incoming.Count > 0)
        {
            // The first query filters only by code. The StoreId-plus-Code pairing with the
            // incoming list is checked in memory afterwards. For example, incoming code X for
            // store S1 removes an existing X in S1 that belongs to another product and keeps X in
            // S2.
            var codes = incoming.Select(b => b.Code).ToList();
            // Códigos que mudaram de produto → também remove pelo código, na mesma loja (índice
            // único StoreId+Code); o mesmo código em outra loja fica.
            var conflicting = (await _context.LocalBarcodes
                .Where(b => codes.Contains(b.Code))
                .ToListAsync())
                .Where(b => incoming.Any(i => i.StoreId == b.StoreId && i.Code == b.Code))
                .ToList();
            if (conflicting.Count > 0) _context.LocalBarcodes.RemoveRange(conflicting);
            // Incoming barcodes are added exactly as given, including any whose ProductId is not
            // in ids.
            await _context.LocalBarcodes.AddRangeAsync(incoming);
        }

        await _context.SaveChangesAsync();
    }

    public async Task<LocalBarcode?> FindBarcodeAsync(string code, string storeId)
    {
        // A null or blank code returns null without querying. The trimmed code must equal the
        // stored code exactly, and storeId is compared without trimming.
        if (string.IsNullOrWhiteSpace(code)) return null;
        var normalized = code.Trim();
        return await _context.LocalBarcodes
            .AsNoTracking()
            .FirstOrDefaultAsync(b => b.StoreId == storeId && b.Code == normalized);
    }
}
