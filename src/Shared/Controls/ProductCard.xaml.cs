using System.Windows;
using Brilalin.LordaZo.Core.Models.Products;

namespace Brilalin.LordaZo.Shared.Controls
{
    public partial class ProductCard
    {
        public static readonly DependencyProperty ProductProperty =
            DependencyProperty.Register(
                nameof(Product),
                typeof(ProductDto),
                typeof(ProductCard),
                new PropertyMetadata(null, OnProductChanged));

        /// <summary>
        /// Bubbling lets a parent list handle clicks from many cards with one handler;
        /// ProductRowCard raises this same event.
        /// </summary>
        public static readonly RoutedEvent ProductClickedEvent =
            EventManager.RegisterRoutedEvent(
                nameof(ProductClicked),
                RoutingStrategy.Bubble,
                typeof(RoutedEventHandler),
                typeof(ProductCard));

        public ProductCard()
        {
            InitializeComponent();
            // Ajusta a altura da área da imagem proporcional à largura (proporção 4:3 = ratio 0.75)
            SizeChanged += (_, e) =>
            {
                // Skips the zero width reported before layout so the image height is never set to
                // zero.
                if (e.NewSize.Width > 0)
                    ImageBorder.Height = e.NewSize.Width * 0.75;
            };
        }

        /// <summary>
        /// Produto associado ao card
        /// </summary>
        public ProductDto? Product
        {
            get => (ProductDto?)GetValue(ProductProperty);
            set => SetValue(ProductProperty, value);
        }

        /// <summary>
        /// Evento disparado quando card é clicado
        /// </summary>
        public event RoutedEventHandler ProductClicked
        {
            add => AddHandler(ProductClickedEvent, value);
            remove => RemoveHandler(ProductClickedEvent, value);
        }

        /// <summary>
        /// Handler quando Product é alterado — atualiza UI
        /// </summary>
        private static void OnProductChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Setting Product to null leaves the previous name and price text on screen.
            if (d is ProductCard card && e.NewValue is ProductDto product)
                card.UpdateUI(product);
        }

        /// <summary>
        /// Atualiza os textos de nome e preço do produto
        /// </summary>
        private void UpdateUI(ProductDto product)
        {
            ProductNameText.Text = product.Name;
            // pt-BR is fixed so the price shows as reais with a comma decimal regardless of the
            // machine culture, e.g. 12.5 becomes "R$ 12,50".
            ProductPriceText.Text = product.PriceAmount.ToString("C2", new System.Globalization.CultureInfo("pt-BR"));
        }

        private void RootButton_Click(object sender, RoutedEventArgs e)
        {
            // Clicks on an empty card raise nothing, so handlers can rely on Product being set.
            if (Product is not null)
                RaiseEvent(new RoutedEventArgs(ProductClickedEvent, this));
        }
    }
}
