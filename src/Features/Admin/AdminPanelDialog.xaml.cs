/*
 * Window that hosts the admin panel: its bindings run against the view model passed in, and its
 * close button closes it.
 */
using System.Windows;
using Brilalin.LordaZo.Infrastructure;

namespace Brilalin.LordaZo.Features.Admin;

public partial class AdminPanelDialog : Window
{
    public AdminPanelDialog(AdminPanelViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
