/*
 * Side menu control that turns each button click into a parameterless event for the host to
 * handle, so it holds no navigation logic itself. The host sends state back in two ways:
 * SetActiveSection tags the current button, and the DeliveryPendingCount dependency property
 * switches between a count badge and a "new" pill. Each click on the title shows the build version
 * for three seconds and adds to a click counter. Seven clicks with no three-second pause open an
 * admin password dialog, and only a successful login raises EventLogClicked. Two lazily created
 * DispatcherTimers carry this state between clicks.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Brilalin.LordaZo.Features.Admin;

namespace Brilalin.LordaZo.Features.Navigation;

public partial class SideMenuView : UserControl
{
    /// <summary>
    /// Title clicks since the last reset; goes back to 0 when the reset timer fires or when the
    /// seventh click opens the dialog.
    /// </summary>
    private int _titleClickCount;
    /// <summary>
    /// Created on the first title click and reused; restarting it on every click makes the
    /// three-second window rolling rather than fixed from the first click.
    /// </summary>
    private DispatcherTimer? _titleClickResetTimer;
    private DispatcherTimer? _versionIndicatorTimer;
    /// <summary>
    /// SetActiveSection gives this Tag to at most one button and sets all the others to null.
    /// </summary>
    private const string ActiveTag = "on";

    public SideMenuView()
    {
        InitializeComponent();
    }

    // ── App navigation events ────────────────────────────────────────────
    public event EventHandler? CloseRequested;
    /// <summary>
    /// Each event is raised with EventArgs.Empty by its button handler, and the null-conditional
    /// invoke makes a click with no subscriber a no-op. EventLogClicked has no button; only the
    /// title gesture raises it.
    /// </summary>
    public event EventHandler? SalesClicked;
    public event EventHandler? SalesHistoryClicked;
    public event EventHandler? DeliverySalesHistoryClicked;
    public event EventHandler? EventLogClicked;
    public event EventHandler? SyncClicked;
    public event EventHandler? RecipeBookClicked;
    public event EventHandler? DeliveryQueueClicked;
    public event EventHandler? TableTabsClicked;
    public event EventHandler? KitchenDisplayClicked;
    public event EventHandler? LeaderAreaClicked;
    public event EventHandler? UpdateClicked;

    // ── Cash events (surfaced to sidebar) ────────────────────────────────
    public event EventHandler? CloseCashRegisterClicked;
    public event EventHandler? DetachCashRegisterClicked;
    public event EventHandler? OpenCashRegisterClicked;
    public event EventHandler? CashWithdrawalClicked;
    public event EventHandler? CashSupplyClicked;

    // ── Session events ───────────────────────────────────────────────────
    public event EventHandler? LogoutClicked;

    private void CloseButton_Click(object sender, RoutedEventArgs e)
        => CloseRequested?.Invoke(this, EventArgs.Empty);

    private void SalesButton_Click(object sender, RoutedEventArgs e)
        => SalesClicked?.Invoke(this, EventArgs.Empty);

    private void SalesHistoryButton_Click(object sender, RoutedEventArgs e)
        => SalesHistoryClicked?.Invoke(this, EventArgs.Empty);

    private void DeliverySalesHistoryButton_Click(object sender, RoutedEventArgs e)
        => DeliverySalesHistoryClicked?.Invoke(this, EventArgs.Empty);

    private void RecipeBookButton_Click(object sender, RoutedEventArgs e)
        => RecipeBookClicked?.Invoke(this, EventArgs.Empty);

    private void DeliveryQueueButton_Click(object sender, RoutedEventArgs e)
        => DeliveryQueueClicked?.Invoke(this, EventArgs.Empty);

    private void TableTabsButton_Click(object sender, RoutedEventArgs e)
        => TableTabsClicked?.Invoke(this, EventArgs.Empty);

    private void KitchenDisplayButton_Click(object sender, RoutedEventArgs e)
        => KitchenDisplayClicked?.Invoke(this, EventArgs.Empty);

    // ── Delivery queue badge ─────────────────────────────────────────────

    public static readonly DependencyProperty DeliveryPendingCountProperty =
        DependencyProperty.Register(
            nameof(DeliveryPendingCount),
            typeof(int),
            typeof(SideMenuView),
            new PropertyMetadata(0, OnDeliveryPendingCountChanged));

    /// <summary>
    /// WPF bindings and setters write the dependency property directly, bypassing this wrapper, so
    /// the badge logic sits in the change callback and not here.
    /// </summary>
    public int DeliveryPendingCount
    {
        get => (int)GetValue(DeliveryPendingCountProperty);
        set => SetValue(DeliveryPendingCountProperty, value);
    }

    /// <summary>
    /// WPF calls this only on a real value change, so with the default of 0 it does not run until
    /// the count first changes; until then the markup decides what the badge and pill show.
    /// </summary>
    private static void OnDeliveryPendingCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not SideMenuView view)
            return;

        int count = (int)e.NewValue;
        // Example: a count of 3 shows the badge with text "3" and hides the pill; 0 or any
        // negative value hides the badge and shows the pill.
        view.DeliveryBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        view.DeliveryBadgeText.Text = count.ToString();
        view.DeliveryNewPill.Visibility = count > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Marca o item do menu correspondente à seção atual como ativo.
    /// </summary>
    public void SetActiveSection(SideMenuSection section)
    {
        // Every button is compared on its own, so a section that matches none of these seven
        // clears all tags.
        SalesButton.Tag = section == SideMenuSection.Sales ? ActiveTag : null;
        SalesHistoryButton.Tag = section == SideMenuSection.SalesHistory ? ActiveTag : null;
        RecipeBookButton.Tag = section == SideMenuSection.RecipeBook ? ActiveTag : null;
        DeliveryQueueButton.Tag = section == SideMenuSection.DeliveryQueue ? ActiveTag : null;
        TableTabsButton.Tag = section == SideMenuSection.TableTabs ? ActiveTag : null;
        KitchenDisplayButton.Tag = section == SideMenuSection.KitchenDisplay ? ActiveTag : null;
        LeaderAreaButton.Tag = section == SideMenuSection.LeaderArea ? ActiveTag : null;
    }

    private void CylaTixTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The version appears on every click, including the seventh.
        ShowVersionIndicator();

        _titleClickCount++;

        if (_titleClickResetTimer is null)
        {
            _titleClickResetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            // The handler stops the timer so it fires once per quiet period, then clears the
            // count.
            _titleClickResetTimer.Tick += (_, _) =>
            {
                _titleClickResetTimer.Stop();
                _titleClickCount = 0;
            };
        }

        // Stop followed by Start restarts the interval: clicks at 0s, 2s and 4s reach a count of 3
        // because no gap reaches three seconds.
        _titleClickResetTimer.Stop();
        _titleClickResetTimer.Start();

        if (_titleClickCount < 7)
            return;

        // The count resets before the dialog opens, so a cancelled or failed login needs seven
        // fresh clicks.
        _titleClickResetTimer.Stop();
        _titleClickCount = 0;

        var dialog = new AdminPasswordDialog { Owner = Window.GetWindow(this) };
        // ShowDialog blocks until the dialog closes; the event needs both a true dialog result and
        // IsAuthenticated.
        if (dialog.ShowDialog() == true && dialog.IsAuthenticated)
            EventLogClicked?.Invoke(this, EventArgs.Empty);
    }

    private void ShowVersionIndicator()
    {
        VersionIndicatorText.Text = "Versao " + GetAppVersion();
        VersionIndicatorText.Visibility = Visibility.Visible;

        if (_versionIndicatorTimer is null)
        {
            _versionIndicatorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _versionIndicatorTimer.Tick += (_, _) =>
            {
                _versionIndicatorTimer.Stop();
                VersionIndicatorText.Visibility = Visibility.Collapsed;
            };
        }

        // Restarting the timer keeps the indicator visible for three seconds after the latest
        // click.
        _versionIndicatorTimer.Stop();
        _versionIndicatorTimer.Start();
    }

    private static string GetAppVersion()
    {
        // Reads the assembly that contains this control.
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var informationalVersion = assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            // Drops any build metadata after '+', for example "1.4.2+abc123" becomes "1.4.2".
            var plusIndex = informationalVersion.IndexOf('+');
            return plusIndex < 0
                ? informationalVersion
                : informationalVersion[..plusIndex];
        }

        var version = assembly.GetName().Version;
        return version is null
            ? "0.0.0"
            : $"{version.Major}.{version.Minor}.{version.Build}";
    }
    private void SyncButton_Click(object sender, RoutedEventArgs e)
        => SyncClicked?.Invoke(this, EventArgs.Empty);

    private void LeaderAreaButton_Click(object sender, RoutedEventArgs e)
        => LeaderAreaClicked?.Invoke(this, EventArgs.Empty);

    private void UpdateButton_Click(object sender, RoutedEventArgs e)
        => UpdateClicked?.Invoke(this, EventArgs.Empty);

    // ── Cash button handlers ─────────────────────────────────────────────
    private void CloseCashRegisterButton_Click(object sender, RoutedEventArgs e)
        => CloseCashRegisterClicked?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// The cash and logout handlers below only forward clicks; opening, closing and moving cash are
    /// left to the subscribers.
    /// </summary>
    private void DetachCashRegisterButton_Click(object sender, RoutedEventArgs e)
        => DetachCashRegisterClicked?.Invoke(this, EventArgs.Empty);

    private void OpenCashRegisterButton_Click(object sender, RoutedEventArgs e)
        => OpenCashRegisterClicked?.Invoke(this, EventArgs.Empty);

    private void CashWithdrawalButton_Click(object sender, RoutedEventArgs e)
        => CashWithdrawalClicked?.Invoke(this, EventArgs.Empty);

    private void CashSupplyButton_Click(object sender, RoutedEventArgs e)
        => CashSupplyClicked?.Invoke(this, EventArgs.Empty);

    // ── Session handlers ─────────────────────────────────────────────────
    private void LogoutButton_Click(object sender, RoutedEventArgs e)
        => LogoutClicked?.Invoke(this, EventArgs.Empty);
}
