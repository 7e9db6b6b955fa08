using Brilalin.LordaZo.Core.Data.Entities;

namespace Brilalin.LordaZo.Core.Data.Repositories;

public interface IProductCacheRepository
{
    // Product Methods
    Task UpsertProductAsync(LocalProduct product);
    /// <summary>
    /// Bulk upsert keyed by ProductId.
    /// </summary>
    Task UpsertProductsAsync(IEnumerable<LocalProduct> products);
    Task<LocalProduct?> GetProductByIdAsync(string productId);
    Task<List<LocalProduct>> GetActiveProductsAsync();
    Task<List<LocalProduct>> GetProductsByCategoryAsync(string categoryId);
    Task<List<LocalProduct>> GetActiveProductsByStoreAsync(string storeId);
    Task<List<LocalProduct>> GetProductsByCategoryAndStoreAsync(string categoryId, string storeId);
    Task<List<LocalProduct>> GetActiveProductsByStoreAndTypeAsync(string storeId, string productType);

    /// <summary>
    /// Cabeça incremental do catálogo de produtos: quantos produtos ativos a loja tem
    /// e o maior <c>UpdatedAt</c> entre eles. O .NET compara com a cabeça que o servidor
    /// devolve no manifesto; se bater, o catálogo volta idêntico e o pull pode nem rodar.
    /// </summary>
    Task<ProductCacheStamp> GetProductCacheStampAsync(string storeId);

    /// <summary>
    /// Removes products by id.
    /// </summary>
    Task DeleteProductsAsync(IEnumerable<string> productIds);

    // Barcode Methods
    Task ReplaceProductBarcodesAsync(IEnumerable<string> productIds, IEnumerable<LocalBarcode> barcodes);
    /// <summary>
    /// Looks up within one store, so the same code can map to different products in different
    /// stores.
    /// </summary>
    Task<LocalBarcode?> FindBarcodeAsync(string code, string storeId);

    // Category Methods
    Task UpsertCategoryAsync(LocalCategory category);
    /// <summary>
    /// Bulk upsert keyed by CategoryId.
    /// </summary>
    Task UpsertCategoriesAsync(IEnumerable<LocalCategory> categories);
    Task<LocalCategory?> GetCategoryByIdAsync(string categoryId);
    Task<List<LocalCategory>> GetActiveCategoriesAsync();
    Task<List<LocalCategory>> GetActiveCategoriesByStoreAsync(string storeId);
    Task DeleteCategoriesAsync(IEnumerable<string> categoryIds);

    // User Methods
    Task UpsertUserAsync(LocalUser user);
    Task UpsertUsersAsync(IEnumerable<LocalUser> users);
    Task<LocalUser?> GetUserByIdAsync(string userId);
    Task<List<LocalUser>> GetAllUsersAsync();

    // Store Methods
    Task UpsertStoreAsync(LocalStore store);
    Task UpsertStoresAsync(IEnumerable<LocalStore> stores);
    Task<LocalStore?> GetStoreByIdAsync(string storeId);
    Task<List<LocalStore>> GetActiveStoresAsync();

    // SyncCheckpoint Methods
    Task UpsertSyncCheckpointAsync(SyncCheckpoint checkpoint);
    /// <summary>
    /// Returns null when the key has never been synced.
    /// </summary>
    Task<SyncCheckpoint?> GetSyncCheckpointAsync(string key);

    /// <summary>
    /// Limpa tudo do cache (CatalogSyncClient + outbox 'Sent'/'Dead'). Outbox 'Queued'
    /// e 'Failing' são preservados — segurança: nunca perder venda não-confirmada.
    /// Usado pela OfflineRecoveryService ao detectar drift em runtime.
    /// </summary>
    Task ClearAllCacheAsync();
}
