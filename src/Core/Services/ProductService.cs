/*
 * Serves product and category lookups from the local product cache repository. Each public method
 * opens its own DI scope, resolves IProductCacheRepository from it and disposes the scope when the
 * call ends. Listing pulls the store's rows, filters them by type, search text and active flag,
 * maps each row and pages the result in memory. Mapping prefers the JSON snapshot stored on each
 * row and falls back to the row's own columns. Any exception in a public method becomes a null
 * return.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Brilalin.LordaZo.Core.Data.Repositories;
using Brilalin.LordaZo.Core.Models.Products;
using Brilalin.LordaZo.Core.Search;
using Brilalin.LordaZo.Core.Services.Interfaces;

namespace Brilalin.LordaZo.Core.Services;

public class ProductService : IProductService
{
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// One options object is shared by every call and instance, so System.Text.Json can reuse the
    /// metadata it caches per options instance.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true
    };
    
    public ProductService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }
    
    public async Task<PagedProductResponse?> GetProductsAsync(
        Guid storeId, 
        int? productType = null, 
        string? searchTerm = null, 
        Guid? categoryId = null,
        bool? isActive = null, 
        int page = 1, 
        int pageSize = 50)
    {
        try
        {
            // The scope is disposed when the method returns, so the repository resolved from it
            // lives only for this call.
            using var scope = _scopeFactory.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<IProductCacheRepository>();
            
            // Get products - optimized query by store AND category at repository level
            List<Brilalin.LordaZo.Core.Data.Entities.LocalProduct> allProducts;
            
            // Guid.Empty counts as no category, so a default Guid from the caller lists the whole
            // store.
            if (categoryId.HasValue && categoryId.Value != Guid.Empty)
            {
                // Use optimized query that filters by both store and category
                allProducts = await repo.GetProductsByCategoryAndStoreAsync(
                    categoryId.Value.ToString(), 
                    storeId.ToString());
            }
            else
            {
                // Get products for this store only - NEVER use global query
                allProducts = await repo.GetActiveProductsByStoreAsync(storeId.ToString());
            }
            
            // Filter by product type (Finished, Basic, Combo are valid)
            allProducts = allProducts.Where(p => 
                p.ProductType == "Finished" || p.ProductType == "Basic" || p.ProductType == "Combo"
            ).ToList();
            
            // Filter by search term
            if (!string.IsNullOrWhiteSpace(searchTerm))
            {
                // Names are matched through TextSearch with the tokenized term, while SKUs are
                // matched against the whole trimmed term as a case-insensitive substring; either
                // match keeps the product.
                var tokens = TextSearch.Tokenize(searchTerm);
                var term = searchTerm.Trim();
                allProducts = allProducts.Where(p =>
                    TextSearch.Matches(p.Name, tokens) ||
                    p.Sku.Contains(term, StringComparison.OrdinalIgnoreCase)
                ).ToList();
            }
            
            // Filter by active status
            if (isActive.HasValue)
            {
                // This runs on what the repository query already returned, so it can only narrow
                // that set.
                allProducts = allProducts.Where(p => p.IsActive == isActive.Value).ToList();
            }
            
            // Map to ProductDto
            var productDtos = new List<ProductDto>();
            foreach (var localProduct in allProducts)
            {
                // MapToProductDto throws only when its fallback cannot parse ProductId; that
                // exception reaches the outer catch and turns the whole page into null.
                var dto = MapToProductDto(localProduct);
                if (dto != null) productDtos.Add(dto);
            }
            
            // Pagination
            var totalCount = productDtos.Count;
            // TotalCount is taken after filtering but before paging. With page 3 and pageSize 50,
            // the list skips 100 and takes up to 50; a page of 0 or less gives a negative skip,
            // which LINQ treats as zero.
            var paginatedProducts = productDtos
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .ToList();
            
            return new Brilalin.LordaZo.Core.Models.Products.PagedProductResponse
            {
                Products = paginatedProducts,
                TotalCount = totalCount,
                Page = page,
                PageSize = pageSize
            };
        }
        catch (Exception)
        {
            return null;
        }
    }
    
    public async Task<ProductDto?> GetProductByIdAsync(Guid storeId, Guid productId)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<IProductCacheRepository>();
            // The lookup uses the product id alone; storeId is not passed to the repository.
            var cachedProduct = await repo.GetProductByIdAsync(productId.ToString());
            
            if (cachedProduct == null)
            {
                return null;
            }
            
            return MapToProductDto(cachedProduct);
        }
        catch (Exception)
        {
            return null;
        }
    }
    
    public async Task<List<CategoryDto>?> GetCategoriesAsync(Guid storeId)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<IProductCacheRepository>();
            var cachedCategories = await repo.GetActiveCategoriesByStoreAsync(storeId.ToString());
            
            // Guid.Parse throws on a malformed CategoryId, and the catch then replaces the whole
            // list with null.
            return cachedCategories.Select(c => new CategoryDto
            {
                Id = Guid.Parse(c.CategoryId),
                Name = c.Name,
                IsActive = c.IsActive,
                ImageCachePath = c.ImageCachePath
            }).ToList();
        }
        catch (Exception)
        {
            return null;
        }
    }
    
    /// <summary>
    /// Maps a LocalProduct (cache entity) to ProductDto.
    /// Deserializes the full product data from JSON.
    /// </summary>
    private ProductDto? MapToProductDto(Brilalin.LordaZo.Core.Data.Entities.LocalProduct localProduct)
    {
        try
        {
            // Deserialize the full product data from JSON
            var productDto = JsonSerializer.Deserialize<ProductDto>(localProduct.ProductDataJson, JsonOptions);
            
            if (productDto != null)
            {
                // Override with local cache path
                productDto.ImageCachePath = localProduct.ImageCachePath;
                return productDto;
            }
        }
        catch (Exception)
        {
        }
        
        // Fallback: Create basic ProductDto from cache data
        return new ProductDto
        {
            Id = Guid.Parse(localProduct.ProductId),
            Name = localProduct.Name,
            Sku = localProduct.Sku,
            PriceAmount = localProduct.BasePrice,
            PriceCurrency = localProduct.Currency,
            ProductType = localProduct.ProductType,
            IsActive = localProduct.IsActive,
            ImageCachePath = localProduct.ImageCachePath
        };
    }
}
