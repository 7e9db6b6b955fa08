using CommunityToolkit.Mvvm.ComponentModel;
using Brilalin.LordaZo.Core.Models.Exchanges;

namespace Brilalin.LordaZo.Core.Models.Payment;

/// <summary>
/// Item de pagamento usado no rodapé do attendance e nas modal payments
/// </summary>
public partial class PaymentEntryDto : ObservableObject
{
    /// <summary>
    /// Identificador único para o item de pagamento para uso no UI (WPF bindings)
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// Método: Money, Pix, CreditCard, DebitCard, StoreCredit, VoucherCredit.
    /// O backend usa isso para casar com a forma de pagamento na tela de pagamentos.
    /// </summary>
    [ObservableProperty] private string _method = string.Empty;

    /// <summary>
    /// ID da forma de pagamento na tela de pagamentos.
    /// </summary>
    [ObservableProperty] private string? _paymentMethodId;

    /// <summary>
    /// Origem interna do saldo usado em um pagamento de venda.
    /// </summary>
    public StoreCreditUse? StoreCredit { get; init; }

    /// <summary>
    /// Valor do pagamento/credito na moeda descrita por <see cref="Currency"/>.
    /// </summary>
    [ObservableProperty] private decimal _amount;

    /// <summary>
    /// Codigo da moeda (ex.: BRL) que descreve <see cref="Amount"/>. Default
    /// BRL para preservar o comportamento atual.
    /// </summary>
    [ObservableProperty] private string _currency = "BRL";

    /// <summary>
    /// Rótulo opcional, útil p.ex. no estorno para o cliente enxergar qual modo será usado
    /// </summary>
    [ObservableProperty] private string _displayName = string.Empty;

    /// <summary>
    /// Data/hora de criação do item no PDV
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.Now;
}
