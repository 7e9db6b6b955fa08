using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using Brilalin.LordaZo.Core.Models.Products;

namespace Brilalin.LordaZo.Core.Data.Entities;

/// <summary>
/// Entity completa alinhada com o LocalCatalogProductDto da API (14 campos).
/// Busca por barcode é feita via LocalBarcode (tabela separada) para suportar N:M.
/// ProductDataJson armazena o ProductDetailDto completo para operações offline.
/// </summary>
[Table("LocalProducts")]
public class LocalProduct
{
    [Key]
    [MaxLength(36)]
    public string ProductId { get; set; } = string.Empty;

    [Required]
    [MaxLength(200)]
    public string Name { get; set; } = string.Empty;

    [Required]
    [MaxLength(50)]
    public string Sku { get; set; } = string.Empty;

    /// <summary>
    /// Preço base. Alinhado com API field: BasePrice (não Price)
    /// </summary>
    [Required]
    public decimal BasePrice { get; set; }

    /// <summary>
    /// Three-letter currency code; new rows default to BRL.
    /// </summary>
    [Required]
    [MaxLength(3)]
    public string Currency { get; set; } = "BRL";

    /// <summary>
    /// ProductType da API: SIMPLE, COMBO, DYNAMIC, UNIT
    /// </summary>
    [Required]
    [MaxLength(50)]
    public string ProductType { get; set; } = string.Empty;

    [MaxLength(36)]
    public string? CategoryId { get; set; }

    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Sempre preenchido no sync (extraído de store.Id no GetProductForSyncAsync).
    /// Usado para filtragem multi-store e partitioned queries.
    /// </summary>
    [MaxLength(36)]
    public string StoreId { get; set; } = string.Empty;

    /// <summary>
    /// True quando o produto tem grupos de variedade cadastrados (Size/Color/Material etc.).
    /// Quando true, o checkout NÃO deve vendê-lo como produto único — é preciso abrir o seletor
    /// de variedade para o produto base (RequiresVariation=false) antes de adicionar ao carrinho.
    /// </summary>
    public bool HasVariations { get; set; }

    public bool HasAddons { get; set; }

    [MaxLength(500)]
    public string? ImageCachePath { get; set; }

    /// <summary>
    /// JSON serializado de ProductDetailDto completo da API.
    /// Contém Variations, VariationGroups, Addons e AddonGroups.
    /// Usado para exibição de detalhes e operações offline.
    /// </summary>
    [Required]
    public string ProductDataJson { get; set; } = string.Empty;

    [Required]
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Helper para deserializar ProductDataJson.
    /// Retorna null se JSON vazio/inválido.
    /// </summary>
    public ProductDetailDto? GetProductDetails()
    {
        // Empty or whitespace JSON returns null without attempting to parse.
        if (string.IsNullOrWhiteSpace(ProductDataJson))
            return null;

        try
        {
            // Case-insensitive so that both PascalCase and camelCase keys bind; a new options
            // object is built on each call.
            return JsonSerializer.Deserialize<ProductDetailDto>(
                ProductDataJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch
        {
            // Every parse error is swallowed, so callers cannot tell invalid JSON from missing
            // JSON.
            return null;
        }
    }
}
