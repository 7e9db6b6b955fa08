/*
 * Code-behind of the main PDV window: it binds the window to MainViewModel and turns side-menu
 * clicks and full-screen view events into view-model navigation calls or commands, so screen state
 * lives in the view model and not here. Once the window is loaded it attaches the scanner and
 * awaits the first sync, and when it closes it detaches the scanner. Each menu entry handler first
 * collapses the menu and then navigates. Logout comes from the view model's LogoutRequested event:
 * the window stops background sync, hands the application over to the login view and closes
 * itself, which also triggers the scanner detach.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Brilalin.LordaZo.Core.Models.CashRegister;
using Brilalin.LordaZo.Features.Auth;
using Brilalin.LordaZo.Features.Navigation;
using Brilalin.LordaZo.Features.POS;

namespace Brilalin.LordaZo;

/// <summary>
/// Janela principal do PDV: cabeçalho, menu lateral, venda e as telas cheias do MainViewModel.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// Kept only to resolve the LoginView at logout; GetRequiredService throws if LoginView is not
    /// registered.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public MainWindow(MainViewModel viewModel, IServiceProvider serviceProvider)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _serviceProvider = serviceProvider;
        // XAML bindings resolve against the view model only once DataContext is set, so the named
        // elements created by InitializeComponent start binding here.
        DataContext = _viewModel;

        _viewModel.LogoutRequested += OnLogoutRequested;
        // Scanner attachment and the first sync wait for Loaded, so they run once the window is
        // ready. The lambda is async, so the UI thread stays free while the sync is awaited.
        Loaded += async (_, _) =>
        {
            _viewModel.AttachScanner(this);
            await _viewModel.EnsureInitialSyncAsync();
        };
        // Undoes AttachScanner on every close, including the close at the end of
        // OnLogoutRequested.
        Closed += (_, _) => _viewModel.DetachScanner();
    }

    /// <summary>
    /// Volta para a tela de login; ela vira a janela principal antes desta fechar.
    /// </summary>
    private void OnLogoutRequested(object? sender, EventArgs e)
    {
        (Application.Current as App)?.StopBackgroundSync();
        var loginView = _serviceProvider.GetRequiredService<LoginView>();
        // If this window were still Application.MainWindow when it closed, a ShutdownMode of
        // OnMainWindowClose would end the application. Showing the login view first also keeps a
        // window open at the moment of Close.
        Application.Current.MainWindow = loginView;
        loginView.Show();
        Close();
    }

    private void MenuButton_Click(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt at each opening: highlighted section, last sync time and module
        // buttons are read from the view model now, so changes since the previous opening show up.
        SideMenu.SetActiveSection(CurrentSection());
        SideMenu.LastSyncText.Text = "Última: " + _viewModel.LastSyncDisplay;
        // Módulos que a loja não tem ficam fora do menu.
        SideMenu.DeliveryQueueButton.Visibility = SideMenu.DeliverySalesHistoryButton.Visibility =
            _viewModel.IsDeliveryFeatureAvailable ? Visibility.Visible : Visibility.Collapsed;
        // Both delivery buttons share the single IsDeliveryFeatureAvailable flag, while table tabs
        // and kitchen display each have their own.
        SideMenu.TableTabsButton.Visibility = _viewModel.IsTableOrderingAvailable ? Visibility.Visible : Visibility.Collapsed;
        SideMenu.KitchenDisplayButton.Visibility = _viewModel.IsKitchenDisplayAvailable ? Visibility.Visible : Visibility.Collapsed;
        SideMenu.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The first visible flag in this order wins. For example, with IsPosViewVisible true the
    /// result is Sales whatever the other flags say, and a screen whose flag is not listed here
    /// gives Other.
    /// </summary>
    private SideMenuSection CurrentSection() =>
        _viewModel.IsPosViewVisible ? SideMenuSection.Sales
        : _viewModel.IsSalesHistoryVisible ? SideMenuSection.SalesHistory
        : _viewModel.IsRecipeBookVisible ? SideMenuSection.RecipeBook
        : _viewModel.IsDeliveryQueueVisible ? SideMenuSection.DeliveryQueue
        : _viewModel.IsTableTabsVisible ? SideMenuSection.TableTabs
        : _viewModel.IsKitchenDisplayVisible ? SideMenuSection.KitchenDisplay
        : _viewModel.IsLeaderAreaVisible ? SideMenuSection.LeaderArea
        : SideMenuSection.Other;

    /// <summary>
    /// Every menu entry calls this before awaiting its navigation, so the overlay disappears at
    /// once instead of after the async work ends.
    /// </summary>
    private void CloseMenu() => SideMenu.Visibility = Visibility.Collapsed;

    // ── Menu lateral ─────────────────────────────────────────────────────
    private void SideMenu_CloseRequested(object? sender, EventArgs e) => CloseMenu();

    private void SideMenu_SalesClicked(object? sender, EventArgs e)
    {
        CloseMenu();
        _viewModel.NavigateToSales();
    }

    private async void SideMenu_SalesHistoryClicked(object? sender, EventArgs e)
    {
        CloseMenu();
        await _viewModel.NavigateToSalesHistoryAsync();
    }

    private async void SideMenu_DeliverySalesHistoryClicked(object? sender, EventArgs e)
    {
        CloseMenu();
        await _viewModel.NavigateToDeliverySalesHistoryAsync();
    }

    private async void SideMenu_EventLogClicked(object? sender, EventArgs e)
    {
        CloseMenu();
        await _viewModel.NavigateToEventLogAsync();
    }

    private async void SideMenu_SyncClicked(object? sender, EventArgs e)
    {
        CloseMenu();
        await _viewModel.TriggerManualSyncAsync();
    }

    private async void SideMenu_RecipeBookClicked(object? sender, EventArgs e)
    {
        CloseMenu();
        await _viewModel.NavigateToRecipeBookAsync();
    }

    private void SideMenu_DeliveryQueueClicked(object? sender, EventArgs e)
    {
        CloseMenu();
        _viewModel.NavigateToDeliveryQueue();
    }

    private void SideMenu_TableTabsClicked(object? sender, EventArgs e)
    {
        CloseMenu();
        _viewModel.NavigateToTableTabs();
    }

    private void SideMenu_KitchenDisplayClicked(object? sender, EventArgs e)
    {
        CloseMenu();
        _viewModel.NavigateToKitchenDisplay();
    }

    private async void SideMenu_LeaderAreaClicked(object? sender, EventArgs e)
    {
        CloseMenu();
        await _viewModel.NavigateToLeaderArea();
    }

    private async void SideMenu_UpdateClicked(object? sender, EventArgs e)
    {
        CloseMenu();
        // The menu's update entry reruns the view model's startup auto-update routine on demand.
        await _viewModel.RunStartupAutoUpdateAsync();
    }

    private void SideMenu_CloseCashRegisterClicked(object? sender, EventArgs e)
    {
        CloseMenu();
        _viewModel.CloseCashRegisterCommand.Execute(null);
    }

    private void SideMenu_DetachCashRegisterClicked(object? sender, EventArgs e)
    {
        CloseMenu();
        _viewModel.DetachCashRegisterCommand.Execute(null);
    }

    private void SideMenu_OpenCashRegisterClicked(object? sender, EventArgs e)
    {
        CloseMenu();
        _viewModel.OpenNewCashRegisterCommand.Execute(null);
    }

    private void SideMenu_CashWithdrawalClicked(object? sender, EventArgs e)
    {
        CloseMenu();
        // Withdrawal and supply go through one shared command and differ only by the
        // CashMovementType parameter; the other commands take null.
        _viewModel.RecordCashMovementCommand.Execute(CashMovementType.Withdrawal);
    }

    private void SideMenu_CashSupplyClicked(object? sender, EventArgs e)
    {
        CloseMenu();
        _viewModel.RecordCashMovementCommand.Execute(CashMovementType.Supply);
    }

    private void SideMenu_LogoutClicked(object? sender, EventArgs e)
    {
        CloseMenu();
        _viewModel.LogoutCommand.Execute(null);
    }

    // ── Telas cheias ─────────────────────────────────────────────────────
    private void PaymentView_NavigateBack(object? sender, EventArgs e) => _viewModel.NavigateBackFromPayment();

    /// <summary>
    /// Each full-screen view's back event maps to its own NavigateBackFrom method, and the window
    /// keeps no navigation history of its own.
    /// </summary>
    private void SalesHistoryView_NavigateBack(object? sender, EventArgs e) => _viewModel.NavigateBackFromSalesHistory();

    private void DeliverySalesHistoryView_BackRequested(object? sender, EventArgs e) => _viewModel.NavigateBackFromDeliverySalesHistory();

    private void EventLogView_NavigateBack(object? sender, EventArgs e) => _viewModel.NavigateBackFromEventLog();

    /// <summary>
    /// The admin panel is reached only from the event log screen's event.
    /// </summary>
    private void EventLogView_AdminPanelClicked(object? sender, EventArgs e) => _viewModel.OpenAdminPanel();

    private void PrinterSetup_Clicked(object? sender, EventArgs e) => _viewModel.NavigateToPrinterSetup();

    private void PrinterSetupView_NavigateBack(object? sender, EventArgs e) => _viewModel.NavigateBackFromPrinterSetup();

    private void LeaderAreaView_NavigateBack(object? sender, EventArgs e) => _viewModel.NavigateBackFromLeaderArea();

    private async void LeaderAreaView_HardSyncClicked(object? sender, EventArgs e) => await _viewModel.TriggerHardSyncAsync();
}
