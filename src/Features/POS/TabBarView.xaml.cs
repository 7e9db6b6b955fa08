/*
 * Code-behind for the bar of sale tabs: each handler takes the SaleTab from the clicked element's
 * DataContext and forwards it to a command on the TabManagerViewModel held in the control's own
 * DataContext. If that DataContext is another type, the commands are skipped through the
 * null-conditional calls. Closing a tab with cart items asks for confirmation first. Right-click
 * opens a modal rename dialog built in code, which writes the new label straight onto the tab.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brilalin.LordaZo.Features.POS
{
    public partial class TabBarView : UserControl
    {
        public TabBarView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Re-read on every access, so it follows DataContext changes; it is null when the
        /// DataContext is not a TabManagerViewModel.
        /// </summary>
        private TabManagerViewModel? TabManager => DataContext as TabManagerViewModel;

        // ----------------------------------------------------------------
        // Clique na pílula = selecionar comanda
        // ----------------------------------------------------------------
        private void TabPill_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The pill's DataContext is the SaleTab from the item template; clicks on anything
            // else are ignored.
            if (sender is FrameworkElement fe && fe.DataContext is SaleTab tab)
            {
                TabManager?.SelectTabCommand.Execute(tab);
            }
        }

        // ----------------------------------------------------------------
        // Clique direito = abrir diálogo de renomear
        // ----------------------------------------------------------------
        private void TabPill_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is SaleTab tab)
            {
                ShowRenameDialog(tab);
            }
        }

        // ----------------------------------------------------------------
        // Botão X = fechar comanda
        // ----------------------------------------------------------------
        private void CloseTabButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is SaleTab tab)
            {
                // Confirmar se a comanda tem itens
                if (tab.Cart.Items.Count > 0)
                {
                    var result = MessageBox.Show(
                        $"A comanda \"{tab.DisplayName}\" possui {tab.Cart.ItemCount} item(ns).\nDeseja descartá-la?",
                        "Fechar Comanda",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    // Any answer other than Yes, including closing the box, leaves the tab open.
                    if (result != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }

                // Empty tabs reach this line without any prompt.
                TabManager?.CloseTabCommand.Execute(tab);
            }
        }

        // ----------------------------------------------------------------
        // Botão + = nova comanda
        // ----------------------------------------------------------------
        private void AddTabButton_Click(object sender, RoutedEventArgs e)
        {
            // Criar comanda via comando do TabManager
            TabManager?.CreateTabCommand.Execute(null);
        }

        // ----------------------------------------------------------------
        // Diálogo de renomear comanda
        // ----------------------------------------------------------------
        private static void ShowRenameDialog(SaleTab tab)
        {
            // The main window is the owner, so CenterOwner places the dialog over it and the
            // dialog stays in front of it.
            var dialog = new Window
            {
                Title = "Renomear Comanda",
                Width = 350,
                Height = 160,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
            };

            var panel = new StackPanel { Margin = new Thickness(16) };

            panel.Children.Add(new TextBlock
            {
                Text = "Nome da comanda (deixe vazio para usar apenas o número):",
                Margin = new Thickness(0, 0, 0, 8),
                FontSize = 13,
            });

            // Prefilled with the current label, or empty when the tab has none.
            var textBox = new TextBox
            {
                Text = tab.Label ?? string.Empty,
                FontSize = 14,
                Padding = new Thickness(8, 6, 8, 6),
            };

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0),
            };

            // IsDefault makes Enter trigger this button's Click handler.
            var okButton = new Button
            {
                Content = "OK",
                Width = 80,
                Padding = new Thickness(0, 6, 0, 6),
                IsDefault = true,
            };

            // IsCancel lets Esc or this button close the dialog with a false result, leaving the
            // label untouched.
            var cancelButton = new Button
            {
                Content = "Cancelar",
                Width = 80,
                Padding = new Thickness(0, 6, 0, 6),
                Margin = new Thickness(8, 0, 0, 0),
                IsCancel = true,
            };

            okButton.Click += (_, _) =>
            {
                // Blank input clears the label to null so the tab falls back to its number, as the
                // prompt says; otherwise the input is trimmed, e.g. "  Mesa 4 " becomes "Mesa 4".
                tab.Label = string.IsNullOrWhiteSpace(textBox.Text) ? null : textBox.Text.Trim();
                // Setting DialogResult on a modal window closes it and ends ShowDialog.
                dialog.DialogResult = true;
            };

            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);

            panel.Children.Add(textBox);
            panel.Children.Add(buttonPanel);

            dialog.Content = panel;
            // Selecting the text lets typing replace the old name; this runs before ShowDialog
            // because that call blocks until the dialog closes.
            textBox.SelectAll();
            textBox.Focus();

            // The result is not read, because the OK handler has already written the label.
            dialog.ShowDialog();
        }
    }
}
