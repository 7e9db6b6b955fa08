using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Brilalin.LordaZo.Core.Models.Recipes;

/// <summary>
/// Linha do painel de Receitas (CozinhaView) — um produto e o resumo da sua
/// receita: tem modo de preparo? quantos insumos/variações compõem?
/// O resumo de contagem (Receitas completas / Preparo pendente / Sem receita)
/// usa a heurística de presença (<see cref="Status"/>).
/// </summary>
public class RecipeSummaryDto
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("productType")]
    public string ProductType { get; set; } = string.Empty;

    [JsonPropertyName("imagePath")]
    public string? ImagePath { get; set; }

    [JsonPropertyName("categoryName")]
    public string? CategoryName { get; set; }

    [JsonPropertyName("variationCount")]
    public int VariationCount { get; set; }

    [JsonPropertyName("componentCount")]
    public int ComponentCount { get; set; }

    /// <summary>
    /// O produto tem modo de preparo cadastrado.
    /// </summary>
    [JsonPropertyName("hasPreparation")]
    public bool HasPreparation { get; set; }

    /// <summary>
    /// Produto vendível — filtro "Só produtos vendíveis" do painel. Não vem da
    /// desserialização; default <c>true</c>.
    /// </summary>
    [JsonIgnore]
    public bool IsSellable { get; set; } = true;

    /// <summary>Categoria do produto (Id) — filtro do painel de Receitas.</summary>
    [JsonIgnore]
    public Guid? CategoryId { get; set; }

    /// <summary>Caminho da miniatura no cache local de imagens.</summary>
    [JsonIgnore]
    public string? ImageCachePath { get; set; }

    /// <summary>Nomes dos insumos que compõem a receita.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> ComponentNames { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Estado da receita, para o resumo de contagem e a badge do painel.
    /// Heurística de presença de conteúdo.
    /// </summary>
    [JsonIgnore]
    public RecipeStatus Status
    {
        get
        {
            // HasPreparation comes from the API flag, not from parsed steps, so this can disagree
            // with RecipeDetailDto.Status for whitespace-only instructions.
            if (HasPreparation)
                return RecipeStatus.Complete;
            // Counts come straight from the JSON; the ComponentNames list is not consulted.
            if (ComponentCount > 0 || VariationCount > 0)
                return RecipeStatus.PreparationPending;
            return RecipeStatus.None;
        }
    }

    /// <summary>Rótulo do estado, em pt-BR — mesmos textos da badge do Detail.</summary>
    [JsonIgnore]
    public string StatusLabel => Status switch
    {
        RecipeStatus.Complete => "Receita completa",
        RecipeStatus.PreparationPending => "Preparo pendente",
        _ => "Sem receita",
    };

    /// <summary>Segunda linha da linha do painel: contagem de insumos (vazia sem receita).</summary>
    [JsonIgnore]
    public string ComponentCountLabel => ComponentCount switch
    {
        0 => string.Empty,
        1 => "1 insumo",
        _ => $"{ComponentCount} insumos",
    };

    /// <summary>Categoria para exibição — "Sem categoria" quando nula ou vazia.</summary>
    [JsonIgnore]
    public string CategoryLabel => string.IsNullOrWhiteSpace(CategoryName) ? "Sem categoria" : CategoryName!;
}
