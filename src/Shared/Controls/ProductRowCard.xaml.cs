/*
 * A row-style product card that raises ProductCard's ProductClicked routed event, so an ancestor
 * handling that event gets clicks from both card types.
 */
using System.Windows;
using Brilalin.LordaZo.Core.Models.Products;

namespace Brilalin.LordaZo.Shared.Controls
{
    public partial class ProductRowCard
    {
        /// <summary>
        /// Registered without metadata, so the default is null and there is no change callback.
        /// </summary>
        public static readonly DependencyProperty ProductProperty =
            DependencyProperty.Register(nameof(Product), typeof(ProductDto), typeof(ProductRowCard));

        public ProductRowCard()
        {
            InitializeComponent();
        }

        public ProductDto? Product
        {
            get => (ProductDto?)GetValue(ProductProperty);
            set => SetValue(ProductProperty, value);
        }

        private void RootButton_Click(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored while no product is set.
            if (Product != null)
                RaiseEvent(new RoutedEventArgs(ProductCard.ProductClickedEvent, this));
        }
    }
}
