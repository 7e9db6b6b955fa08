/*
 * Keeps the point-of-sale cart: its line items and the totals derived from them. Totals are
 * recomputed when items are added, removed or cleared, when a quantity changes through the
 * increment or decrement commands, and when the delivery fee changes. Editing, viewing a recipe
 * and going to payment are not handled here; those commands only raise events for subscribers.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brilalin.LordaZo.Core.Models.Cart;
using Brilalin.LordaZo.Core.Models.Products;
using Brilalin.LordaZo.Core.Services;

namespace Brilalin.LordaZo.Features.POS;

public partial class CartViewModel : ObservableObject
{
    [ObservableProperty] private ObservableCollection<CartItemDto> _items = new();
    [ObservableProperty] private decimal _subtotal;
    [ObservableProperty] private decimal _total;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDeliveryFee))]
    private decimal _deliveryFee;
    [ObservableProperty] private decimal _addonsTotal;
    [ObservableProperty] private decimal _baseSubtotal;
    [ObservableProperty] private int _itemCount;

    public CartViewModel()
    {
        // Add, remove and clear all land here, so the totals follow the collection; the extra
        // Items notification refreshes bindings on the collection itself.
        Items.CollectionChanged += (s, e) =>
        {
            RecalculateTotals();
            OnPropertyChanged(nameof(Items));
        };
    }

    // ==================== PROPRIEDADES CALCULADAS ====================
    
    public bool HasDeliveryFee => DeliveryFee > 0;

    // ==================== EVENTS ====================
    
    public event EventHandler? ProceedToPayment;
    public event EventHandler<CartItemDto>? EditItemRequested;
    public event EventHandler<CartItemDto>? ViewRecipeRequested;

    // ==================== COMMANDS ====================

    [RelayCommand]
    public void AddProduct(ProductDto product)
    {
        // Reuses a line only for the same product, with no variant, that the intake rules allow
        // merging; adding such a product twice gives one line with quantity 2.
        var existing = Items.FirstOrDefault(i =>
            i.ProductId == product.Id && TableOrderIntake.IsMergeable(i) && i.VariantId is null);

        if (existing != null)
            IncrementQuantity(existing);
        else
            Items.Add(CartItemDto.FromProduct(product));
    }

    [RelayCommand]
    private void RemoveItem(CartItemDto item)
    {
        Items.Remove(item);
    }

    [RelayCommand]
    private void EditItem(CartItemDto item)
    {
        EditItemRequested?.Invoke(this, item);
    }

    [RelayCommand]
    private void ViewRecipe(CartItemDto item)
    {
        ViewRecipeRequested?.Invoke(this, item);
    }

    [RelayCommand]
    private void IncrementQuantity(CartItemDto item)
    {
        // Changing a quantity in place does not touch the collection, so totals must be recomputed
        // here.
        item.Quantity++;
        RecalculateTotals();
    }

    [RelayCommand]
    private void DecrementQuantity(CartItemDto item)
    {
        // At quantity 1 a decrement removes the line rather than leaving it at zero.
        if (item.Quantity > 1)
        {
            item.Quantity--;
            RecalculateTotals();
        }
        else
        {
            RemoveItem(item);
        }
    }

    [RelayCommand]
    private void ClearCart()
    {
        Items.Clear();
    }

    [RelayCommand]
    private void ProceedToPaymentCommand()
    {
        if (Items.Count == 0) return;
        ProceedToPayment?.Invoke(this, EventArgs.Empty);
    }

    partial void OnDeliveryFeeChanged(decimal value) => RecalculateTotals();

    private void RecalculateTotals()
    {
        // Example: lines totalling 30, one with quantity 3 and addons of 2, give AddonsTotal 6 and
        // BaseSubtotal 24; with a delivery fee of 5, Total is 35.
        Subtotal = Items.Sum(i => i.Subtotal);
        AddonsTotal = Items.Sum(i => i.AddonsPrice * i.Quantity);
        BaseSubtotal = Subtotal - AddonsTotal;
        Total = Subtotal + DeliveryFee;
        ItemCount = Items.Sum(i => i.Quantity);
    }
}
