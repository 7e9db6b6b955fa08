/*
 * Code-behind for a tab bar that turns clicks on tab pills and buttons into commands on the
 * TabManagerViewModel held in DataContext. Left-click selects a tab and the add button creates
 * one. The close button asks for confirmation first when the tab's cart has items. Right-click
 * opens a modal rename dialog, built in code, that writes the tab's Label directly instead of
 * going through a command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brilalin.LordaZo.Features.POS
{
    public partial class LegacyTabBarView : UserControl
    {
        public LegacyTabBarView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Resolves to null when DataContext is missing or of another type, so every ?. command
        /// call below silently does nothing.
        /// </summary>
        private TabManagerViewModel? TabManager => DataContext as TabManagerViewModel;

        // ── Tab pill interaction ──────────────────────────────────────

        /// <summary>Single click selects the tab.</summary>
        private void TabPill_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Each pill's DataContext is its SaleTab item, so sender identifies which tab was
            // clicked. Elements without a SaleTab context are ignored.
            if (sender is FrameworkElement fe && fe.DataContext is SaleTab tab)
            {
                TabManager?.SelectTabCommand.Execute(tab);
            }
        }

        /// <summary>Right-click opens the rename dialog.</summary>
        private void TabPill_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is SaleTab tab)
            {
                ShowRenameDialog(tab);
            }
        }

        // ── Close ─────────────────────────────────────────────────────

        private void CloseTabButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is SaleTab tab)
            {
                // Confirm if cart has items
                if (tab.Cart.Items.Count > 0)
                {
                    var result = MessageBox.Show(
                        $"A comanda \"{tab.DisplayName}\" possui {tab.Cart.ItemCount} item(ns).\nDeseja descartá-la?",
                        "Fechar Comanda",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);
                    // Any answer other than Yes, including closing the box, keeps the tab open.
                    // Empty carts skip the prompt and close at once.
                    if (result != MessageBoxResult.Yes) return;
                }

                TabManager?.CloseTabCommand.Execute(tab);
            }
        }

        // ── Add ───────────────────────────────────────────────────────

        private void AddTabButton_Click(object sender, RoutedEventArgs e)
        {
            // The create command receives no parameter.
            TabManager?.CreateTabCommand.Execute(null);
        }

        // ── Rename dialog ────────────────────────────────────────────

        private static void ShowRenameDialog(SaleTab tab)
        {
            // Owned by the main window so it centres over it and stays above it while modal.
            var dialog = new Window
            {
                Title = "Renomear Comanda",
                Width = 350,
                Height = 160,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow
            };

            var panel = new StackPanel { Margin = new Thickness(16) };

            var label = new TextBlock
            {
                Text = "Nome da comanda (deixe vazio para usar apenas o número):",
                Margin = new Thickness(0, 0, 0, 8),
                FontSize = 13
            };

            var textBox = new TextBox
            {
                Text = tab.Label ?? string.Empty,
                FontSize = 14,
                Padding = new Thickness(8, 6, 8, 6)
            };

            var buttonsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };

            var okButton = new Button
            {
                Content = "OK",
                Width = 80,
                Padding = new Thickness(0, 6, 0, 6),
                IsDefault = true
            };

            var cancelButton = new Button
            {
                Content = "Cancelar",
                Width = 80,
                Padding = new Thickness(0, 6, 0, 6),
                Margin = new Thickness(8, 0, 0, 0),
                IsCancel = true
            };

            okButton.Click += (s, e) =>
            {
                // Blank or whitespace-only text clears the label to null, and anything else is
                // trimmed, so "  Mesa 4 " becomes "Mesa 4". Only this handler assigns Label, so
                // Cancel leaves the old name untouched. Setting DialogResult also closes the
                // window.
                tab.Label = string.IsNullOrWhiteSpace(textBox.Text) ? null : textBox.Text.Trim();
                dialog.DialogResult = true;
            };

            buttonsPanel.Children.Add(okButton);
            buttonsPanel.Children.Add(cancelButton);
            panel.Children.Add(label);
            panel.Children.Add(textBox);
            panel.Children.Add(buttonsPanel);
            dialog.Content = panel;

            // Selecting the whole text before showing means typing replaces the current name
            // instead of appending to it.
            textBox.SelectAll();
            textBox.Focus();

            // Blocks until the dialog closes. The result is not read because the OK handler has
            // already applied the change.
            dialog.ShowDialog();
        }
    }
}
