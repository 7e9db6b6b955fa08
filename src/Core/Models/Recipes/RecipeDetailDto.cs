/*
 * Builds the read-only recipe model behind the preparation modal from an already downloaded
 * product. FromProductDetail copies the product's identity and price, splits its preparation text
 * into numbered steps with ParseSteps, and turns sorted recipe components and variations into
 * display lines. Status follows from which of those lists are filled, and the labels, empty-state
 * texts and count captions derive from that status and the list sizes. RecipeProductResponse maps
 * the API's JSON into a ProductDetailDto so the same builder serves it, and WithOrderChoices
 * returns a copy carrying the order's choice chips.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brilalin.LordaZo.Core.Models.Products;

namespace Brilalin.LordaZo.Core.Models.Recipes;

/// <summary>
/// Receita montada <b>localmente</b> a partir do produto baixado.
/// É a fonte do modal "Como preparar" da CozinhaView.
/// </summary>
public class RecipeDetailDto
{
    public string ProductName { get; init; } = string.Empty;
    public string Sku { get; init; } = string.Empty;
    public string ProductType { get; init; } = string.Empty;
    public System.Guid ProductId { get; init; }
    public string? CategoryName { get; init; }
    /// <summary>
    /// ImageCachePath and OrderChoices are settable after construction; every other field is
    /// init-only.
    /// </summary>
    public string? ImageCachePath { get; set; }
    public decimal Price { get; init; }
    public string? PreparationInstructions { get; init; }
    public IReadOnlyList<RecipeStep> Steps { get; init; } = System.Array.Empty<RecipeStep>();
    public IReadOnlyList<RecipeComponentLine> Components { get; init; } = System.Array.Empty<RecipeComponentLine>();
    public IReadOnlyList<RecipeVariationGroup> Variations { get; init; } = System.Array.Empty<RecipeVariationGroup>();
    /// <summary>
    /// Empty by default, so HasOrderChoices is false until WithOrderChoices supplies chips; that
    /// copy shares the original's step, component and variation lists rather than rebuilding them.
    /// </summary>
    public IReadOnlyList<RecipeChoiceChip> OrderChoices { get; set; } = System.Array.Empty<RecipeChoiceChip>();

    /// <summary>
    /// Steps take priority: any step makes the recipe Complete even with no components; otherwise
    /// components or variations make it PreparationPending, and none of the three gives None.
    /// </summary>
    public RecipeStatus Status
    {
        get
        {
            if (Steps.Count > 0) return RecipeStatus.Complete;
            if (Components.Count > 0 || Variations.Count > 0) return RecipeStatus.PreparationPending;
            return RecipeStatus.None;
        }
    }

    public string StatusLabel => Status switch
    {
        RecipeStatus.Complete => "Receita completa",
        RecipeStatus.PreparationPending => "Preparo pendente",
        _ => "Sem receita",
    };

    public bool HasSteps => Steps.Count > 0;
    public bool HasComponents => Components.Count > 0;
    public bool HasVariations => Variations.Count > 0;
    public bool HasOrderChoices => OrderChoices.Count > 0;
    public bool HasNoSteps => Steps.Count == 0;

    /// <summary>
    /// Only PreparationPending gets its own title and body; Complete and None share the generic
    /// texts, which matter in practice only when there are no steps.
    /// </summary>
    public string EmptyTitle => Status == RecipeStatus.PreparationPending
        ? "Preparo ainda não cadastrado"
        : "Sem modo de preparo";

    public string EmptyBody => Status == RecipeStatus.PreparationPending
        ? "Os componentes deste produto já estão definidos, mas o passo a passo ainda não foi escrito.\nO cadastro é feito pelo líder no WebAdmin — aqui a consulta é somente leitura."
        : "Este produto não tem modo de preparo nem insumos cadastrados.\nRetire do expositor, confira a validade e entregue.";

    /// <summary>
    /// One step reads "1 PASSO", three read "3 PASSOS"; zero would read "0 PASSOS", but HasMeta is
    /// false then.
    /// </summary>
    public string StepsMeta => Steps.Count == 1 ? "1 PASSO" : $"{Steps.Count} PASSOS";
    public string ComponentsMeta => Components.Count == 1 ? "1 INSUMO" : $"{Components.Count} INSUMOS";
    public bool HasMeta => Steps.Count > 0;
    public string ComponentsSubtitle => Components.Count == 1
        ? "Insumo que compõe este produto · 1 item"
        : $"Insumos que compõem este produto · {Components.Count} itens";
    /// <summary>
    /// Null, empty or whitespace-only names all fall back to "Sem categoria".
    /// </summary>
    public string CategoryLabel => string.IsNullOrWhiteSpace(CategoryName) ? "Sem categoria" : CategoryName!;

    /// <summary>
    /// Retorna uma cópia com <see cref="OrderChoices"/> definido.
    /// </summary>
    public RecipeDetailDto WithOrderChoices(IReadOnlyList<RecipeChoiceChip> orderChoices) =>
        new()
        {
            ProductId = ProductId,
            ProductName = ProductName,
            Sku = Sku,
            ProductType = ProductType,
            CategoryName = CategoryName,
            ImageCachePath = ImageCachePath,
            Price = Price,
            PreparationInstructions = PreparationInstructions,
            Steps = Steps,
            Components = Components,
            Variations = Variations,
            OrderChoices = orderChoices,
        };

    /// <summary>
    /// The category shown is the first in the product's list, or null when it has none. Components
    /// and variations are ordered by SortOrder, and variations without components are dropped, so
    /// they neither appear nor push Status to PreparationPending. Each list is built with ToList,
    /// holding the values read at this moment.
    /// </summary>
    public static RecipeDetailDto FromProductDetail(ProductDetailDto product, string? imageCachePath = null)
    {
        return new RecipeDetailDto
        {
            ProductId = product.Id,
            ProductName = product.Name,
            Sku = product.Sku,
            ProductType = product.ProductType,
            CategoryName = product.Categories.FirstOrDefault()?.CategoryName,
            ImageCachePath = imageCachePath,
            Price = product.Price,
            PreparationInstructions = product.PreparationInstructions,
            Steps = ParseSteps(product.PreparationInstructions),
            Components = product.RecipeComponents
                .OrderBy(c => c.SortOrder)
                .Select(c => new RecipeComponentLine(c.SupplyProductName, c.Quantity, c.Unit))
                .ToList(),
            Variations = product.RecipeVariations
                .OrderBy(v => v.SortOrder)
                .Where(v => v.VariationComponents.Count > 0)
                .Select(v => new RecipeVariationGroup(
                    v.FullDescription,
                    v.VariationComponents.OrderBy(c => c.SortOrder)
                        .Select(c => new RecipeComponentLine(c.SupplyProductName, c.Quantity, c.Unit))
                        .ToList()))
                .ToList(),
        };
    }

    /// <summary>
    /// Quebra o texto de preparo em etapas — uma por linha não vazia, mantendo a
    /// ordem original. Remove prefixos de numeração/marcador já presentes
    /// ("1.", "2)", "-", "•"...) para não duplicar a numeração da UI. O
    /// <see cref="RecipeStep.Number"/> vem do índice da linha (começa em 1).
    /// </summary>
    internal static IReadOnlyList<RecipeStep> ParseSteps(string? preparationInstructions)
    {
        // Null, empty or whitespace-only text yields no steps, leaving Status to depend on
        // components and variations alone.
        if (string.IsNullOrWhiteSpace(preparationInstructions))
            return System.Array.Empty<RecipeStep>();

        // Turns CRLF and lone CR into LF so one Split handles all three line endings; CRLF is
        // replaced first so it becomes one break, not two.
        var normalized = preparationInstructions.Replace("\r\n", "\n").Replace('\r', '\n');
        // Example: "1. Fry\r\n\r\n- Serve" splits into "1. Fry", "" and "- Serve", strips to
        // "Fry", "" and "Serve", drops the blank line and numbers the rest 1 and 2; numbering
        // after the filter keeps the numbers free of gaps.
        return normalized
            .Split('\n')
            .Select(line => EnumeratorPrefix.Replace(line.Trim(), string.Empty).Trim())
            .Where(line => line.Length > 0)
            .Select((line, index) => new RecipeStep(index + 1, line))
            .ToList();
    }

    /// <summary>
    /// Removes one leading marker: one or two digits followed by a dot, parenthesis, hyphen or en
    /// dash, or a lone hyphen, en dash, bullet or asterisk, plus surrounding whitespace. "2 ovos"
    /// keeps its number because no punctuation follows it, and "100." is left whole since three
    /// digits do not match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex EnumeratorPrefix = new(
        @"^\s*(?:\d{1,2}\s*[\.\)\-–]|[\-–•*])\s*",
        System.Text.RegularExpressions.RegexOptions.Compiled);
}

/// <summary>Um passo do modo de preparo. <see cref="Number"/> começa em 1.</summary>
public class RecipeStep
{
    /// <summary>
    /// ParseSteps assigns the number from the line's position after blank lines are removed.
    /// </summary>
    public RecipeStep(int number, string text)
    {
        Number = number;
        Text = text;
    }

    public int Number { get; }
    public string Text { get; }
}

/// <summary>Linha da tabela "Insumos" — nome, quantidade e unidade.</summary>
public class RecipeComponentLine
{
    public RecipeComponentLine(string name, decimal quantity, string unit)
    {
        Name = name;
        Quantity = quantity;
        Unit = unit;
    }

    public string Name { get; }
    /// <summary>
    /// QuantityText shows whole values with the N0 format, so 2.000 becomes "2" and large values
    /// get the culture's group separator, and others with up to three decimals, so 0.25 stays
    /// "0.25" and 0.1234 rounds to "0.123".
    /// </summary>
    public decimal Quantity { get; }
    public string Unit { get; }

    /// <summary>Quantidade formatada — sem casas decimais quando inteira.</summary>
    public string QuantityText =>
        Quantity == decimal.Truncate(Quantity)
            ? Quantity.ToString("N0", CultureInfo.CurrentCulture)
            : Quantity.ToString("0.###", CultureInfo.CurrentCulture);
}

/// <summary>
/// Grupo de adaptação — uma variação do produto com os insumos que ela usa.
/// </summary>
public class RecipeVariationGroup
{
    /// <summary>
    /// FromProductDetail passes the variation's FullDescription as the title and components already
    /// sorted by SortOrder.
    /// </summary>
    public RecipeVariationGroup(string title, IReadOnlyList<RecipeComponentLine> components)
    {
        Title = title;
        Components = components;
    }

    public string Title { get; }
    public IReadOnlyList<RecipeComponentLine> Components { get; }
}

/// <summary>
/// Chip de Personalização na receita — uma adaptação ou ajuste vigente no
/// pedido. <see cref="IsHighlighted"/> destaca o chip da escolha do pedido.
/// </summary>
public class RecipeChoiceChip
{
    /// <summary>
    /// Chips are not highlighted unless the caller says so.
    /// </summary>
    public RecipeChoiceChip(string text, bool isHighlighted = false)
    {
        Text = text;
        IsHighlighted = isHighlighted;
    }

    public string Text { get; }
    public bool IsHighlighted { get; }
}

/// <summary>
/// Produto com receita, como vem no JSON da API.
/// </summary>
public class RecipeProductResponse
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public System.Guid Id { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("sku")]
    public string? Sku { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("priceAmount")]
    public decimal PriceAmount { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("priceCurrency")]
    public string? PriceCurrency { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("productType")]
    public string? ProductType { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("imagePath")]
    public string? ImagePath { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("preparationInstructions")]
    public string? PreparationInstructions { get; set; }

    /// <summary>
    /// Categories and the three recipe lists may be null when absent from the JSON; ToProductDetail
    /// swaps each for an empty list, a missing Sku and ProductType for an empty string, a missing
    /// currency for "BRL", and keeps only id and name of each category.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("categories")]
    public System.Collections.Generic.List<RecipeProductCategory>? Categories { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("recipeComponents")]
    public System.Collections.Generic.List<RecipeComponentDto>? RecipeComponents { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("recipeVariations")]
    public System.Collections.Generic.List<RecipeVariationDto>? RecipeVariations { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("productAddons")]
    public System.Collections.Generic.List<ProductAddonDto>? ProductAddons { get; set; }

    /// <summary>
    /// Converte para ProductDetailDto para reaproveitar
    /// RecipeDetailDto.FromProductDetail.
    /// </summary>
    public ProductDetailDto ToProductDetail() => new()
    {
        Id = this.Id,
        Name = this.Name,
        Sku = this.Sku ?? string.Empty,
        Price = this.PriceAmount,
        Currency = this.PriceCurrency ?? "BRL",
        ProductType = this.ProductType ?? string.Empty,
        ImagePath = this.ImagePath,
        PreparationInstructions = this.PreparationInstructions,
        Categories = (this.Categories ?? new System.Collections.Generic.List<RecipeProductCategory>())
            .Select(c => new ProductCategoryDto { CategoryId = c.Id, CategoryName = c.Name })
            .ToList(),
        RecipeComponents = this.RecipeComponents ?? new System.Collections.Generic.List<RecipeComponentDto>(),
        RecipeVariations = this.RecipeVariations ?? new System.Collections.Generic.List<RecipeVariationDto>(),
        ProductAddons = this.ProductAddons ?? new System.Collections.Generic.List<ProductAddonDto>(),
    };
}

/// <summary>Categoria embutida no produto com receita.</summary>
public class RecipeProductCategory
{
    /// <summary>
    /// Mapped to CategoryId and CategoryName by ToProductDetail; the first of these becomes the
    /// recipe's CategoryName.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public System.Guid Id { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
}
