/*
 * Serves a store's recipe list and recipe details from two sources: the local product cache, read
 * through short-lived repository scopes, and the remote API. Each public method starts from a
 * per-store snapshot built from local "Finished" products and tied to the repository's cache
 * stamp. A change of stamp or store causes a rebuild, guarded so that only one build runs at a
 * time. Server results are kept on that snapshot with their fetch times and reused for two
 * minutes. They are lost when the snapshot is rebuilt or Invalidate clears it. Network and
 * repository exceptions become null or empty results instead of being thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Brilalin.LordaZo.Core.Data.Entities;
using Brilalin.LordaZo.Core.Data.Repositories;
using Brilalin.LordaZo.Core.Models.Products;
using Brilalin.LordaZo.Core.Models.Recipes;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Infrastructure;

namespace Brilalin.LordaZo.Core.Services;

public class RecipeBookService : IRecipeBookService
{
    private readonly ApiClient _apiClient;
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Product type passed to the repository to select which local products count as recipes.
    /// </summary>
    private const string RecipeProductType = "Finished";

    /// <summary>
    /// Window in which a fetched server list or server detail is returned again instead of calling
    /// the API.
    /// </summary>
    private static readonly TimeSpan ServerFreshness = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Only one snapshot, for one store, is held at a time, so asking for another store replaces
    /// it; volatile so the unlocked fast path sees the latest reference.
    /// </summary>
    private volatile StoreRecipeCache? _cache;
    /// <summary>
    /// Serialises snapshot rebuilds so concurrent callers seeing the same new stamp build it only
    /// once.
    /// </summary>
    private readonly SemaphoreSlim _localBuildGate = new(1, 1);

    public RecipeBookService(ApiClient apiClient, IServiceScopeFactory scopeFactory)
    {
        _apiClient = apiClient;
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Drops the snapshot together with the server list and details stored on it, so the next call
    /// rebuilds from the local cache.
    /// </summary>
    public void Invalidate() => _cache = null;

    /// <summary>
    /// Never calls the API: within the window the server list is returned, otherwise the local list
    /// flagged as cached; e.g. a list fetched 90 s ago is returned, one fetched 3 min ago is not.
    /// </summary>
    public async Task<RecipeBookListResult> GetCachedRecipesAsync(Guid storeId, CancellationToken cancellationToken = default)
    {
        var snapshot = await GetLocalSnapshotAsync(storeId, cancellationToken);

        var server = snapshot.Server;
        if (server is not null && DateTime.UtcNow - snapshot.ServerFetchedAt < ServerFreshness)
        {
            return new RecipeBookListResult(server, IsFromCache: false);
        }

        return new RecipeBookListResult(snapshot.Local, IsFromCache: true);
    }

    public async Task<IReadOnlyList<RecipeSummaryDto>?> RefreshRecipesAsync(Guid storeId, CancellationToken cancellationToken = default)
    {
        var snapshot = await GetLocalSnapshotAsync(storeId, cancellationToken);

        var fresh = snapshot.Server;
        if (fresh is not null && DateTime.UtcNow - snapshot.ServerFetchedAt < ServerFreshness)
        {
            return fresh;
        }

        // Unlike GetCachedRecipesAsync, a failed or empty fetch returns null here rather than the
        // local list.
        List<RecipeSummaryDto>? recipes;
        try
        {
            recipes = await _apiClient.GetAsync<List<RecipeSummaryDto>>($"/{storeId}/products/recipes", cancellationToken);
        }
        catch (Exception)
        {
            return null;
        }

        if (recipes is null)
        {
            return null;
        }

        // Recipes missing from the local cache are marked not sellable; the others take the local
        // image path, category and component names.
        EnrichFromCache(recipes, snapshot.LocalById);
        recipes.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));

        // Stored on the snapshot captured at the start, so if it was replaced meanwhile this
        // result goes with the old one.
        snapshot.Server = recipes;
        snapshot.ServerFetchedAt = DateTime.UtcNow;

        return recipes;
    }

    /// <summary>
    /// Detail lookup without the API: the snapshot's Details (server or local entries) first, then
    /// the repository. A local entry is stored without a server timestamp, so
    /// RefreshRecipeDetailAsync will still fetch.
    /// </summary>
    public async Task<RecipeDetailDto?> GetCachedRecipeDetailAsync(Guid storeId, Guid productId, CancellationToken cancellationToken = default)
    {
        var snapshot = await GetLocalSnapshotAsync(storeId, cancellationToken);
        if (snapshot.Details.TryGetValue(productId, out var detail))
        {
            return detail;
        }

        // Looked up by product id alone, not filtered by store.
        var localProduct = await LoadLocalProductAsync(productId);
        var localDetails = localProduct?.GetProductDetails();
        if (localDetails is null)
        {
            return null;
        }

        var fromLocal = RecipeDetailDto.FromProductDetail(localDetails, localProduct!.ImageCachePath);
        snapshot.Details[productId] = fromLocal;
        return fromLocal;
    }

    public async Task<RecipeDetailDto?> RefreshRecipeDetailAsync(Guid storeId, Guid productId, CancellationToken cancellationToken = default)
    {
        var snapshot = await GetLocalSnapshotAsync(storeId, cancellationToken);
        // Needs both a fresh timestamp and a stored entry; entries added by
        // GetCachedRecipeDetailAsync have no timestamp and so always cause a fetch.
        if (snapshot.DetailsFromServerAt.TryGetValue(productId, out var fetchedAt)
            && DateTime.UtcNow - fetchedAt < ServerFreshness
            && snapshot.Details.TryGetValue(productId, out var cached))
        {
            return cached;
        }

        ProductDetailDto? remote;
        try
        {
            var response = await _apiClient.GetAsync<RecipeProductResponse>(
                $"/{storeId}/products/{productId}/complete", cancellationToken);
            remote = response?.ToProductDetail();
        }
        catch (Exception)
        {
            return null;
        }

        if (remote is null)
        {
            return null;
        }

        // Keeps the locally cached image path on the server detail, falling back to a repository
        // lookup when the product is not in the snapshot.
        var localImagePath = snapshot.LocalById.TryGetValue(productId, out var local)
            ? local.ImageCachePath
            : (await LoadLocalProductAsync(productId))?.ImageCachePath;

        var detail = RecipeDetailDto.FromProductDetail(remote, localImagePath);
        snapshot.Details[productId] = detail;
        snapshot.DetailsFromServerAt[productId] = DateTime.UtcNow;
        return detail;
    }

    /// <summary>
    /// Double-checked build: the first check avoids waiting on the gate, the second catches a
    /// snapshot another caller built while this one waited. The stamp is read from the repository
    /// on every call.
    /// </summary>
    private async Task<StoreRecipeCache> GetLocalSnapshotAsync(Guid storeId, CancellationToken cancellationToken)
    {
        var stamp = await ReadCacheStampAsync(storeId);

        var hit = _cache;
        if (hit is not null && hit.StoreId == storeId && hit.LocalStamp == stamp)
        {
            return hit;
        }

        await _localBuildGate.WaitAsync(cancellationToken);
        try
        {
            hit = _cache;
            if (hit is not null && hit.StoreId == storeId && hit.LocalStamp == stamp)
            {
                return hit;
            }

            var products = await LoadLocalRecipeProductsAsync(storeId);
            // Parsing and sorting run on the thread pool, off the caller's context.
            var (summaries, byId) = await Task.Run(() => BuildFromCache(products), cancellationToken);

            // A new snapshot starts with no server list and empty detail maps.
            var fresh = new StoreRecipeCache(storeId, stamp, summaries, byId);
            _cache = fresh;
            return fresh;
        }
        finally
        {
            _localBuildGate.Release();
        }
    }

    /// <summary>
    /// On failure a fixed (-1, null) stamp is returned and compared like any other stamp.
    /// </summary>
    private async Task<ProductCacheStamp> ReadCacheStampAsync(Guid storeId)
    {
        try
        {
            // A new scope per call, so the repository and its dependencies are disposed after each
            // query.
            using var scope = _scopeFactory.CreateScope();
            var productCache = scope.ServiceProvider.GetRequiredService<IProductCacheRepository>();
            return await productCache.GetProductCacheStampAsync(storeId.ToString());
        }
        catch (Exception)
        {
            return new ProductCacheStamp(-1, null);
        }
    }

    /// <summary>
    /// On failure the snapshot is built from an empty list and stored with the current stamp.
    /// </summary>
    private async Task<List<LocalProduct>> LoadLocalRecipeProductsAsync(Guid storeId)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var productCache = scope.ServiceProvider.GetRequiredService<IProductCacheRepository>();
            return await productCache.GetActiveProductsByStoreAndTypeAsync(storeId.ToString(), RecipeProductType);
        }
        catch (Exception)
        {
            return new List<LocalProduct>();
        }
    }

    private async Task<LocalProduct?> LoadLocalProductAsync(Guid productId)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var productCache = scope.ServiceProvider.GetRequiredService<IProductCacheRepository>();
            return await productCache.GetProductByIdAsync(productId.ToString());
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Mutates the server DTOs in place.
    /// </summary>
    private static void EnrichFromCache(
        List<RecipeSummaryDto> recipes,
        IReadOnlyDictionary<Guid, RecipeSummaryDto> localById)
    {
        foreach (var r in recipes)
        {
            if (!localById.TryGetValue(r.Id, out var local))
            {
                r.IsSellable = false;
                continue;
            }

            r.ImageCachePath = local.ImageCachePath;
            r.CategoryId = local.CategoryId;
            r.ComponentNames = local.ComponentNames;
        }
    }

    /// <summary>
    /// Products whose ProductId is not a GUID are skipped. With duplicate ids both appear in the
    /// list, but the map keeps the last.
    /// </summary>
    private static (List<RecipeSummaryDto> Summaries, Dictionary<Guid, RecipeSummaryDto> ById) BuildFromCache(
        List<LocalProduct> localProducts)
    {
        var summaries = new List<RecipeSummaryDto>(localProducts.Count);
        var byId = new Dictionary<Guid, RecipeSummaryDto>(localProducts.Count);

        foreach (var local in localProducts)
        {
            if (!Guid.TryParse(local.ProductId, out var id))
            {
                continue;
            }

            // Details may be null; counts are then 0, names empty, and the category comes from the
            // product.
            var details = local.GetProductDetails();
            var summary = new RecipeSummaryDto
            {
                Id = id,
                Name = local.Name,
                ImagePath = details?.ImagePath,
                ImageCachePath = local.ImageCachePath,
                ProductType = local.ProductType,
                CategoryName = details?.Categories.FirstOrDefault()?.CategoryName,
                CategoryId = ResolveCategoryId(local, details),
                VariationCount = details?.RecipeVariations.Count ?? 0,
                ComponentCount = details?.RecipeComponents.Count ?? 0,
                HasPreparation = !string.IsNullOrWhiteSpace(details?.PreparationInstructions),
                ComponentNames = CollectComponentNames(details),
            };

            summaries.Add(summary);
            byId[id] = summary;
        }

        summaries.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        return (summaries, byId);
    }

    /// <summary>
    /// Uses the first category's id unless it is missing or Guid.Empty, then the product's own
    /// CategoryId string if it parses, else null.
    /// </summary>
    private static Guid? ResolveCategoryId(LocalProduct product, ProductDetailDto? detail)
    {
        var fromDetail = detail?.Categories.FirstOrDefault()?.CategoryId;
        if (fromDetail is { } valid && valid != Guid.Empty)
        {
            return valid;
        }

        return Guid.TryParse(product.CategoryId, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Gathers names from base components, every variation's components and add-ons, drops blanks
    /// and dedupes case-insensitively keeping the first spelling; e.g. "Milk", "milk", " " gives
    /// ["Milk"].
    /// </summary>
    private static IReadOnlyList<string> CollectComponentNames(ProductDetailDto? detail)
    {
        if (detail is null)
        {
            return Array.Empty<string>();
        }

        var names = detail.RecipeComponents.Select(c => c.SupplyProductName)
            .Concat(detail.RecipeVariations.SelectMany(v => v.VariationComponents).Select(c => c.SupplyProductName))
            .Concat(detail.ProductAddons.Select(a => a.AddonProductName))
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        return names;
    }

    /// <summary>
    /// State for one store at one local stamp. The local list and map are fixed at build time,
    /// while the server list and detail maps are filled later by refresh calls, hence the
    /// concurrent dictionaries.
    /// </summary>
    private sealed class StoreRecipeCache
    {
        public StoreRecipeCache(Guid storeId, ProductCacheStamp localStamp,
            List<RecipeSummaryDto> local, Dictionary<Guid, RecipeSummaryDto> localById)
        {
            StoreId = storeId;
            LocalStamp = localStamp;
            Local = local;
            LocalById = localById;
        }

        public Guid StoreId { get; }
        public ProductCacheStamp LocalStamp { get; }
        public List<RecipeSummaryDto> Local { get; }
        public Dictionary<Guid, RecipeSummaryDto> LocalById { get; }
        /// <summary>
        /// Server is volatile, but ServerFetchedAt is a plain field written just after it.
        /// </summary>
        public volatile List<RecipeSummaryDto>? Server;
        public DateTime ServerFetchedAt;

        public ConcurrentDictionary<Guid, RecipeDetailDto> Details { get; } = new();
        public ConcurrentDictionary<Guid, DateTime> DetailsFromServerAt { get; } = new();
    }
}
