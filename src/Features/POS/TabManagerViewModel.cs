using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brilalin.LordaZo.Core.Models.Cart;
using Brilalin.LordaZo.Infrastructure;

namespace Brilalin.LordaZo.Features.POS;

/// <summary>
/// As comandas (abas de venda) do terminal: sempre há ao menos uma e no máximo
/// <see cref="MaxTabs"/>. StateChanged avisa toda mudança que precisa ser gravada.
/// </summary>
public partial class TabManagerViewModel : ObservableObject
{
    /// <summary>Limite de comandas abertas ao mesmo tempo.</summary>
    public const int MaxTabs = 20;

    public ObservableCollection<SaleTab> Tabs { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveCart))]
    private SaleTab _activeTab;

    public event EventHandler? ActiveTabChanged;
    public event EventHandler? StateChanged;

    public TabManagerViewModel()
    {
        _activeTab = AddTab(new SaleTab(1));
        _activeTab.IsActive = true;
    }

    public CartViewModel ActiveCart => ActiveTab.Cart;

    public bool HasRetainedTabs => Tabs.Any(t => t.IsRetained);

    partial void OnActiveTabChanged(SaleTab value)
    {
        foreach (var tab in Tabs)
            tab.IsActive = tab == value;
        ActiveTabChanged?.Invoke(this, EventArgs.Empty);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void SelectTab(SaleTab tab) => ActiveTab = tab;

    /// <summary>Nova comanda vazia, que passa a ser a ativa; no limite nada acontece.</summary>
    [RelayCommand]
    private void CreateTab()
    {
        if (Tabs.Count >= MaxTabs) return;
        ActiveTab = AddTab(new SaleTab(NextNumber()));
    }

    /// <summary>
    /// Fecha a comanda e descarta o carrinho (a confirmação fica com quem chama). Fechar a
    /// última abre uma nova vazia; fechar a ativa passa para a vizinha.
    /// </summary>
    [RelayCommand]
    public void CloseTab(SaleTab tab)
    {
        var index = Tabs.IndexOf(tab);
        if (index < 0) return;

        Unhook(tab);
        Tabs.RemoveAt(index);
        if (Tabs.Count == 0)
            AddTab(new SaleTab(1));

        if (ActiveTab == tab)
            ActiveTab = Tabs[Math.Min(index, Tabs.Count - 1)];
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void CloseActiveTabAfterPayment() => CloseTab(ActiveTab);

    /// <summary>
    /// Comanda da conta da mesa (a já ligada à mesa ou uma nova "Mesa N") com os itens montados
    /// da conta, e ativa. Null quando uma nova passaria do limite de comandas.
    /// </summary>
    public SaleTab? OpenTableTab(Guid tableTabId, int tableNumber, List<Guid> orderIds, List<CartItemDto> items)
    {
        var tab = Tabs.FirstOrDefault(t => t.TableTabId == tableTabId);
        if (tab == null)
        {
            if (Tabs.Count >= MaxTabs) return null;
            tab = AddTab(new SaleTab(NextNumber()) { Label = $"Mesa {tableNumber}", TableTabId = tableTabId, TableNumber = tableNumber });
        }

        tab.TableOrderIds = orderIds.ToList();
        tab.Cart.Items.Clear();
        foreach (var item in items)
            tab.Cart.Items.Add(item);
        ActiveTab = tab;
        return tab;
    }

    /// <summary>As comandas com itens ficam retidas do caixa que terminou; as vazias seguem livres.</summary>
    public void RetainTabsForEndedRegister(Guid cashRegisterId)
    {
        foreach (var tab in Tabs.Where(t => !t.IsRetained && t.Cart.Items.Count > 0))
            tab.RetainedFromCashRegisterId = cashRegisterId;
    }

    /// <summary>A comanda retida passa a ser do caixa atual e é cobrada como as outras.</summary>
    public void ChargeRetainedTab(SaleTab tab) => tab.RetainedFromCashRegisterId = null;

    /// <summary>Descarta a comanda retida sem cobrança.</summary>
    public void CancelRetainedTab(SaleTab tab) => CloseTab(tab);

    /// <summary>As comandas como são gravadas em disco, sob o caixa informado.</summary>
    public StoredTabState Snapshot(Guid? cashRegisterId) => new()
    {
        CashRegisterId = cashRegisterId,
        ActiveTabId = ActiveTab.Id,
        Tabs = Tabs.Select(t => new StoredTab
        {
            Id = t.Id,
            Number = t.Number,
            Label = t.Label,
            CreatedAt = t.CreatedAt,
            RetainedFromCashRegisterId = t.RetainedFromCashRegisterId,
            DeliveryFee = t.DeliveryFee,
            CustomerOrderId = t.CustomerOrderId,
            TableTabId = t.TableTabId,
            TableNumber = t.TableNumber,
            TableOrderIds = t.TableOrderIds.ToList(),
            Items = t.Cart.Items.ToList()
        }).ToList()
    };

    /// <summary>Troca as comandas abertas pelas gravadas, com a mesma identidade e a ativa de antes.</summary>
    public void Restore(StoredTabState state)
    {
        foreach (var tab in Tabs)
            Unhook(tab);
        Tabs.Clear();

        foreach (var stored in state.Tabs)
        {
            var tab = new SaleTab(stored.Number, stored.Id, stored.CreatedAt)
            {
                Label = stored.Label,
                RetainedFromCashRegisterId = stored.RetainedFromCashRegisterId,
                DeliveryFee = stored.DeliveryFee,
                CustomerOrderId = stored.CustomerOrderId,
                TableTabId = stored.TableTabId,
                TableNumber = stored.TableNumber,
                TableOrderIds = stored.TableOrderIds
            };
            foreach (var item in stored.Items ?? [])
                tab.Cart.Items.Add(item);
            AddTab(tab);
        }

        if (Tabs.Count == 0)
            AddTab(new SaleTab(1));
        ActiveTab = Tabs.FirstOrDefault(t => t.Id == state.ActiveTabId) ?? Tabs[0];
    }

    private SaleTab AddTab(SaleTab tab)
    {
        tab.PropertyChanged += OnTabChanged;
        tab.Cart.PropertyChanged += OnTabChanged;
        Tabs.Add(tab);
        return tab;
    }

    private void Unhook(SaleTab tab)
    {
        tab.PropertyChanged -= OnTabChanged;
        tab.Cart.PropertyChanged -= OnTabChanged;
    }

    private void OnTabChanged(object? sender, PropertyChangedEventArgs e) => StateChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>O menor número que nenhuma comanda aberta usa.</summary>
    private int NextNumber() => Enumerable.Range(1, MaxTabs + 1).First(n => Tabs.All(t => t.Number != n));
}
