/*
 * Reads a store's products with optional type, search, category and active filters, paged from
 * page 1 at 50 per page by default. It also reads a single product and the category list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brilalin.LordaZo.Core.Models.Products;

namespace Brilalin.LordaZo.Core.Services.Interfaces;

public interface IProductService
{
    Task<PagedProductResponse?> GetProductsAsync(
        Guid storeId,
        int? productType = null,
        string? searchTerm = null,
        Guid? categoryId = null,
        bool? isActive = null,
        int page = 1,
        int pageSize = 50);

    Task<ProductDto?> GetProductByIdAsync(Guid storeId, Guid productId);
    Task<List<CategoryDto>> GetCategoriesAsync(Guid storeId);
}
