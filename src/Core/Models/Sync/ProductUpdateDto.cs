namespace Brilalin.LordaZo.Core.Models.Sync;

/// <summary>
/// Snapshot de produto em /sync/updates; FullProductData é o ProductDetailDto em JSON.
/// </summary>
public class ProductUpdateDto
{
    public Guid ProductId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;
    public decimal BasePrice { get; set; }
    public string Currency { get; set; } = "BRL";
    public Guid? CategoryId { get; set; }
    public string ProductType { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? FullProductData { get; set; }
}
