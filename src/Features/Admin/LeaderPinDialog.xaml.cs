/*
 * A modal PIN prompt whose check is the delegate supplied by the caller. The confirm button and
 * the Enter key both run TryAuthenticate. A correct PIN is stored, DialogResult is set to true and
 * the window closes; a wrong PIN shows an error and clears the box so the user can try again.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Brilalin.LordaZo.Features.Admin;

public partial class LeaderPinDialog : Window
{
    private readonly Func<string, bool> _verify;

    public bool IsAuthenticated { get; private set; }
    public string? EnteredPin { get; private set; }

    public LeaderPinDialog(Func<string, bool> verify, string? title = null, string? subtitle = null)
    {
        InitializeComponent();
        _verify = verify;

        if (!string.IsNullOrWhiteSpace(title))
        {
            Title = title;
            TitleText.Text = title;
        }

        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            SubtitleText.Text = subtitle;
        }

        PinBox.Focus();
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

    private void PinBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Return submits; other keys reach the box as usual.
        if (e.Key == Key.Return)
        {
            TryAuthenticate();
        }
    }

    private void TryAuthenticate()
    {
        var pin = PinBox.Password;
        if (_verify(pin))
        {
            EnteredPin = pin;
            IsAuthenticated = true;
            DialogResult = true;
            Close();
            return;
        }

        ErrorText.Text = "PIN incorreto.";
        // Clearing and refocusing lets the next attempt start from an empty box.
        PinBox.Clear();
        PinBox.Focus();
    }
}
