using System.Collections.Generic;

namespace Brilalin.LordaZo.Core.Models.Products;

/// <summary>DTO para parsing de envelope paginado de produtos.</summary>
public class PagedProductResponse
{
    /// <summary>
    /// The paging fields are plain ints and default to 0 when absent.
    /// </summary>
    public List<ProductDto> Products { get; set; } = new();
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalCount { get; set; }
    public int TotalPages { get; set; }
}
