/*
 * Loads today's completed delivery orders for the store in the current session and exposes them,
 * with the day's totals, as bindable state for a history screen. LoadAsync reads the store id from
 * the session service and asks the delivery service for a summary. It then refills Orders and
 * copies the summary's counts and totals into observable properties. The derived flags are plain
 * getters, so LoadAsync raises their change notifications itself once loading ends.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brilalin.LordaZo.Core.Models.Delivery;
using Brilalin.LordaZo.Core.Services.Interfaces;

namespace Brilalin.LordaZo.Features.History;

/// <summary>
/// ViewModel para a tela de Histórico de Pedidos Entregues — lista delivery
/// orders COMPLETED do dia (servidor) com globais de total do dia.
/// </summary>
public partial class DeliverySalesHistoryViewModel : ObservableObject
{
    private readonly IDeliveryService _deliveryService;
    private readonly ISessionService _sessionService;

    public ObservableCollection<DeliveryOrderDto> Orders { get; } = new();

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private int _count;

    [ObservableProperty]
    private decimal _itemsTotal;

    [ObservableProperty]
    private decimal _deliveryFeeTotal;

    [ObservableProperty]
    private decimal _grandTotal;

    [ObservableProperty]
    private int _missingSaleCount;

    [ObservableProperty]
    private int _cancelledCount;

    public DeliverySalesHistoryViewModel(
        IDeliveryService deliveryService,
        ISessionService sessionService)
    {
        _deliveryService = deliveryService;
        _sessionService = sessionService;
    }

    /// <summary>Carrega os DO COMPLETED do dia do servidor.</summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        var storeId = _sessionService.StoreId;
        // With no store in the session the method returns before IsLoading is set, so the derived
        // flags are not re-notified and any orders already listed stay on screen.
        if (storeId == null)
        {
            ErrorMessage = "Sem loja na sessão.";
            return;
        }

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var summary = await _deliveryService.GetCompletedTodayAsync(storeId.Value);
            // Orders is cleared before the null check, so an unreachable server leaves an empty
            // list; the count and total properties keep whatever values they held before.
            Orders.Clear();
            if (summary == null)
            {
                ErrorMessage = "Não foi possível falar com o servidor.";
                return;
            }
            foreach (var o in summary.Orders)
                Orders.Add(o);

            Count = summary.Count;
            ItemsTotal = summary.ItemsTotal;
            DeliveryFeeTotal = summary.DeliveryFeeTotal;
            GrandTotal = summary.GrandTotal;
            MissingSaleCount = summary.MissingSaleCount;
            CancelledCount = summary.CancelledCount;
        }
        finally
        {
            // This runs after success, after a null summary and when the call throws (the
            // exception still propagates), so every path past the store check refreshes the
            // derived flags.
            IsLoading = false;
            OnPropertyChanged(nameof(HasOrders));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(HasMissingSales));
            OnPropertyChanged(nameof(HasCancelled));
            OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasMissingSales => MissingSaleCount > 0;

    public bool HasOrders => Orders.Count > 0;

    /// <summary>
    /// True only after a load that ended without an error message and returned no orders, e.g. a
    /// summary whose Orders list is empty.
    /// </summary>
    public bool IsEmpty => !IsLoading && Orders.Count == 0 && ErrorMessage == null;

    public bool HasError => ErrorMessage != null;

    /// <summary>Visibilidade da lista de DO canceladas.</summary>
    public bool HasCancelled => CancelledCount > 0;
}
