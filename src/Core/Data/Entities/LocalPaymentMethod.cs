using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brilalin.LordaZo.Core.Data.Entities;

/// <summary>
/// Espelho local do `PaymentMethod` da API. Usado no 1º acesso/falha de sync
/// como fallback para o pagamento de DINHEIRO continuar funcionando offline.
/// A tabela virá populada pelo sync-client — enquanto isso, ao
/// menos o sintético "Dinheiro" existe para não travar o PDV.
/// </summary>
[Table("LocalPaymentMethods")]
public class LocalPaymentMethod
{
    [Key]
    [MaxLength(36)]
    public string PaymentMethodId { get; set; } = string.Empty;

    /// <summary>
    /// PosTerminal a que o método está vinculado (null = valer em qualquer terminal
    /// da loja). Decidido na API; aqui só chega já filtrado para o terminal local
    /// — a ordem do nosso app determina o símbolo exibido na fila de venda.
    /// </summary>
    [MaxLength(36)]
    public string? PosTerminalId { get; set; }

    [Required]
    [MaxLength(36)]
    public string StoreId { get; set; } = string.Empty;

    [Required]
    [MaxLength(100)]
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Stored as a raw int; no enum constrains the values here.
    /// </summary>
    public int Type { get; set; }

    [MaxLength(50)]
    public string? Brand { get; set; }

    [MaxLength(50)]
    public string? Acquirer { get; set; }

    /// <summary>Taxa de desconto cobrada pela adquirente/maquineta.</summary>
    public decimal Fee { get; set; }

    /// <summary>Prazo em dias em que o valor da venda cai na conta da loja.</summary>
    public int ReceiveDays { get; set; }

    public bool IsActive { get; set; } = true;

    /// <summary>
    /// IsSystem can flag a built-in method as opposed to one synced from the API.
    /// </summary>
    public bool IsSystem { get; set; }

    [Required]
    public DateTime UpdatedAt { get; set; }
}
