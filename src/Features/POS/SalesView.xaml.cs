using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brilalin.LordaZo.Core.Models.Products;

namespace Brilalin.LordaZo.Features.POS;

public partial class SalesView : UserControl
{
    private bool _f3Hooked;

    public SalesView()
    {
        InitializeComponent();

        // F3 → focus search box (fires only while visible; hooked once to avoid
        // stacking handlers on repeated loads).
        Loaded += (_, _) =>
        {
            // Loaded can fire again when the view is re-shown, and each time would add another
            // window handler.
            if (_f3Hooked) return;
            var window = Window.GetWindow(this);
            // Before the view is attached to a window there is nothing to hook yet; the flag stays
            // false so a later load can try again.
            if (window is null) return;
            _f3Hooked = true;
            // The handler is on the window's tunneling event, so F3 works whichever control has
            // focus.
            window.PreviewKeyDown += (_, e) =>
            {
                // The IsVisible check keeps F3 from taking focus while another screen covers this
                // one.
                if (e.Key == Key.F3 && IsVisible)
                {
                    var tb = ActiveSearchBox;
                    tb.Focus();
                    tb.SelectAll();
                    e.Handled = true;
                }
            };
        };
    }

    // Grab whichever search box is actually rendered for focus targeting.
    private TextBox ActiveSearchBox =>
        LegacySearchBox.IsVisible ? LegacySearchBox : SearchBox;

    private void SearchContainer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        SearchBox.Focus();
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Key.Enter and Key.Return have the same value in WPF, so either test matches the same
        // key.
        if ((e.Key == Key.Enter || e.Key == Key.Return) &&
            DataContext is SalesViewModel vm)
        {
            vm.SubmitSearchCommand.Execute(null);
            e.Handled = true;
        }
    }

    // Resolve the clicked product from the source element's DataContext.
    private void ProductCard_ProductClicked(object sender, RoutedEventArgs e)
    {
        // The source element carries the ProductDto as its DataContext; a click on anything else
        // is ignored.
        if (e.OriginalSource is not FrameworkElement fe) return;
        if (fe.DataContext is not ProductDto product) return;
        if (DataContext is not SalesViewModel vm) return;

        vm.SelectProductCommand.Execute(product);
        e.Handled = true;
    }
}
