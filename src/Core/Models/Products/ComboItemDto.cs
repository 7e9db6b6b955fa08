using System;
using System.Text.Json.Serialization;

namespace Brilalin.LordaZo.Core.Models.Products;

/// <summary>
/// Um produto dentro de uma composição/combo — escolhido em passos na tela de
/// composição, em ordem de <c>SortOrder</c>. <c>[JsonPropertyName]</c> aponta
/// o nome exato do campo no JSON da response.
/// </summary>
public class ComboItemDto
{
    /// <summary>
    /// Tipo do produto filho ("Finished" por padrão).
    /// </summary>
    [JsonPropertyName("FinishedProductType")]
    public string ProductTypeName { get; set; } = "Finished";

    /// <summary>
    /// Nome do produto filho do combo.
    /// </summary>
    [JsonPropertyName("FinishedProductName")]
    public string ProductName { get; set; } = string.Empty;

    /// <summary>
    /// Id da linha do item no combo.
    /// </summary>
    [JsonPropertyName("Id")]
    public Guid Id { get; set; }

    /// <summary>
    /// Produto filho dono das variações desta linha.
    /// </summary>
    [JsonPropertyName("FinishedProductId")]
    public Guid ProductId { get; set; }

    /// <summary>
    /// Variação selecionada nesta linha — <c>null</c> quando o produto filho
    /// não tem variação definida.
    /// </summary>
    [JsonPropertyName("VariationId")]
    public Guid? VariationId { get; set; }

    /// <summary>
    /// Nome da variação selecionada nesta linha.
    /// </summary>
    [JsonPropertyName("VariationName")]
    public string? VariationName { get; set; }

    /// <summary>
    /// Quantidade daquele produto dentro do combo.
    /// </summary>
    [JsonPropertyName("Quantity")]
    public decimal Quantity { get; set; }

    /// <summary>
    /// Ordem do passo na tela.
    /// </summary>
    [JsonPropertyName("SortOrder")]
    public int SortOrder { get; set; }

    /// <summary>
    /// Mostra a caixa "Variações" no passo do combo para este produto filho.
    /// Sem o campo no JSON, assume <c>true</c>.
    /// </summary>
    [JsonPropertyName("AllowVariationChoice")]
    public bool AllowVariationChoice { get; set; } = true;

    /// <summary>Linha pronta para exibir ("2x Chopp de Vinho").</summary>
    [JsonIgnore]
    public string DisplayText => $"{Quantity}x {ProductName}";
}
