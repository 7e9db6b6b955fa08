/*
 * Bindable payment-method entry whose Key and DisplayName are fixed at creation, while Amount can
 * change and notifies bound views.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brilalin.LordaZo.Core.Models.CashRegister;

public partial class PaymentMethodEntry : ObservableObject
{
    public required string Key { get; init; }
    public required string DisplayName { get; init; }
    /// <summary>
    /// The toolkit's source generator turns this field into a public Amount property that raises
    /// change notifications, which requires the class to be partial.
    /// </summary>
    [ObservableProperty] private decimal _amount;
}
