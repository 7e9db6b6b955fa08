/*
 * Code-behind for the login window. It sets the injected view model as the DataContext and copies
 * the PasswordBox text into it by hand. It shows or hides the email and password placeholders as
 * text changes, and the close button shuts down the whole application. It also has a hidden admin
 * entry: seven quick clicks on the admin area open a password dialog, and a correct password opens
 * the admin panel, which is resolved from the service provider.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Brilalin.LordaZo.Features.Admin;

namespace Brilalin.LordaZo.Features.Auth;

public partial class LoginView : Window
{
    private static readonly TimeSpan ClickResetTimeout = TimeSpan.FromSeconds(3);
    private readonly IServiceProvider _serviceProvider;
    private int _adminClickCount;
    /// <summary>
    /// Starting at MinValue makes the first click always count as a timeout, so counting starts
    /// from zero.
    /// </summary>
    private DateTime _lastAdminClick = DateTime.MinValue;
    private const int RequiredClicks = 7;

    public LoginView(LoginViewModel viewModel, IServiceProvider serviceProvider)
    {
        InitializeComponent();
        _serviceProvider = serviceProvider;
        DataContext = viewModel;
    }

    private void EmailTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        EmailPlaceholder.Visibility = string.IsNullOrEmpty(EmailTextBox.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm)
        {
            // The password is pushed here rather than bound, and only when the DataContext really
            // is a LoginViewModel.
            vm.Password = PasswordBox.Password;
        }
        PasswordPlaceholder.Visibility = string.IsNullOrEmpty(PasswordBox.Password) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Application.Current.Shutdown();
    }

    private void AdminArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var now = DateTime.UtcNow;
        // The gap is measured from the previous click only. Clicks one second apart open the
        // dialog on the seventh click, but any pause longer than three seconds drops the count, so
        // that click counts as one.
        if (now - _lastAdminClick > ClickResetTimeout)
        {
            _adminClickCount = 0;
        }
        _lastAdminClick = now;
        _adminClickCount++;

        if (_adminClickCount >= RequiredClicks)
        {
            // The count is reset before the dialog opens, so every later attempt needs seven new
            // clicks whatever the dialog returns.
            _adminClickCount = 0;

            var passwordDialog = new AdminPasswordDialog
            {
                Owner = this
            };
            // ShowDialog returns a nullable bool, so both an explicit true and IsAuthenticated are
            // needed.
            if (passwordDialog.ShowDialog() == true && passwordDialog.IsAuthenticated)
            {
                // GetRequiredService throws if AdminPanelDialog is not registered, and a new
                // instance is owned by this window each time.
                var adminPanel = _serviceProvider.GetRequiredService<AdminPanelDialog>();
                adminPanel.Owner = this;
                adminPanel.ShowDialog();
            }
        }
    }
}
