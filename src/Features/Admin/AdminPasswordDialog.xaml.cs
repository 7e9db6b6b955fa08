/*
 * Password prompt that guards the admin panel. The confirm button and the Enter key both run the
 * same check. On a match it sets IsAuthenticated, sets DialogResult to true and closes; otherwise
 * it shows an error, clears the box and refocuses it.
 */
using System.Windows;
using System.Windows.Input;

namespace Brilalin.LordaZo.Features.Admin;

public partial class AdminPasswordDialog : Window
{
    // A senha vem da variável de ambiente PDV_ADMIN_PASSWORD, para ser trocada sem recompilar;
    // sem ela, nenhuma senha abre o painel.
    private static string? AdminPassword => Environment.GetEnvironmentVariable("PDV_ADMIN_PASSWORD");

    /// <summary>
    /// Stays false when the dialog is cancelled or closed without a match; callers read it after
    /// the dialog closes.
    /// </summary>
    public bool IsAuthenticated { get; private set; }

    public AdminPasswordDialog()
    {
        InitializeComponent();
        PasswordBox.Focus();
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        TryAuthenticate();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            TryAuthenticate();
        }
    }

    private void TryAuthenticate()
    {
        // The environment variable is read again on every attempt, so the comparison is ordinal
        // and exact.
        if (PasswordBox.Password == AdminPassword)
        {
            IsAuthenticated = true;
            DialogResult = true;
            Close();
        }
        else
        {
            ErrorText.Text = "Senha incorreta.";
            PasswordBox.Clear();
            PasswordBox.Focus();
        }
    }
}
