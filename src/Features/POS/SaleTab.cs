/*
 * Represents one open sale: a cart, with an optional label, links to a customer order or table,
 * and a marker that it was kept when a cash register closed. Its display text comes from the
 * number, the label, the cart's item count and the cart total. The constructor subscribes to cart
 * changes so that MetaText change notifications follow cart edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Brilalin.LordaZo.Core.Models.TableOrdering;

namespace Brilalin.LordaZo.Features.POS;

public partial class SaleTab : ObservableObject
{
    public Guid Id { get; }
    public int Number { get; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    private string? _label;

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRetained))]
    [NotifyPropertyChangedFor(nameof(MetaText))]
    private Guid? _retainedFromCashRegisterId;
    public CartViewModel Cart { get; }
    public DateTime CreatedAt { get; }
    public bool IsRetained => RetainedFromCashRegisterId.HasValue;
    /// <summary>
    /// Holds no value of its own; reads and writes go straight to the cart.
    /// </summary>
    public decimal DeliveryFee
    {
        get => Cart.DeliveryFee;
        set => Cart.DeliveryFee = value;
    }
    public Guid? CustomerOrderId { get; set; }
    public Guid? TableTabId { get; set; }
    public int? TableNumber { get; set; }
    public List<Guid> TableOrderIds { get; set; } = new();

    /// <summary>
    /// Built anew on each read, with a copy of the order id list; a missing table number becomes 0.
    /// </summary>
    public TableSaleLink? TableSale => TableTabId is Guid tabId
        ? new TableSaleLink(
            tabId,
            TableNumber ?? 0,
            TableOrderIds.ToList())
        : null;

    /// <summary>
    /// For example, Number 3 with Label "Mesa" gives "3 - Mesa", and a blank label gives "Comanda
    /// 3".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Label)
        ? $"Comanda {Number}"
        : $"{Number} - {Label}";

    public string MetaText
    {
        get
        {
            var count = Cart.Items.Count;
            var itemLabel = count == 1 ? "item" : "itens";
            var summary = $"{count} {itemLabel} · R$ {Cart.Total:N2}";
            return IsRetained ? $"Caixa encerrado · {summary}" : summary;
        }
    }

    public SaleTab(int number)
        : this(number, Guid.NewGuid(), DateTime.Now)
    {
    }

    public SaleTab(int number, Guid id, DateTime createdAt)
    {
        Id = id;
        Number = number;
        Cart = new CartViewModel();
        CreatedAt = createdAt;
        // MetaText is computed from the cart's Items and Total, so this forwarding keeps bound
        // views from showing a stale count or total.
        Cart.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(CartViewModel.Total)
                or nameof(CartViewModel.Items))
            {
                OnPropertyChanged(nameof(MetaText));
            }
        };
    }
}
