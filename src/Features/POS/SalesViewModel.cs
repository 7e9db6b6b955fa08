using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brilalin.LordaZo.Core.Models.Products;
using Brilalin.LordaZo.Core.Search;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Shared.Imaging;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Brilalin.LordaZo.Features.POS
{
    public partial class SalesViewModel : ObservableObject
    {
        private readonly IProductService _productService;
        private readonly ISessionService _sessionService;
        /// <summary>
        /// Set by LoadDataAsync and read by LoadProductsAsync; null means there is no valid session
        /// and nothing is loaded.
        /// </summary>
        private Guid? _currentStoreId;

        /// <summary>
        /// Prefetching uses the decode width constant that AsyncImage exposes.
        /// </summary>
        private const int ProductCardDecodeWidth = AsyncImage.DecodeWidth;
        /// <summary>
        /// Only this many of the first filtered products get their images warmed.
        /// </summary>
        private const int PrefetchCount = 12;

        [ObservableProperty]
        private string _searchText = string.Empty;

        [ObservableProperty]
        private ObservableCollection<CategoryDto> _categories = new();

        [ObservableProperty]
        private ObservableCollection<ProductDto> _products = new();

        [ObservableProperty]
        private ObservableCollection<ProductDto> _bestSellers = new();

        /// <summary>
        /// Replaced with a new collection on every filter pass rather than edited in place.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ProductDto> _filteredProducts = new();

        [ObservableProperty]
        private CategoryDto? _selectedCategory;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private string _errorMessage = string.Empty;

        [ObservableProperty]
        private string _scanMessage = string.Empty;

        [ObservableProperty]
        private string _outdatedTerminalsNotice = string.Empty;

        /// <summary>
        /// The latest notice is kept even while hidden, so dismissing can record exactly the text
        /// that was last pushed.
        /// </summary>
        private string? _latestOutdatedTerminalsNotice;
        private string? _dismissedOutdatedTerminalsNotice;
        private System.Windows.Threading.DispatcherTimer? _scanMessageTimer;

        public event System.EventHandler<ProductDto>? ProductSelected;
        public event System.EventHandler<string>? BarcodeSubmitted;

        public SalesViewModel(IProductService productService, ISessionService sessionService)
        {
            _productService = productService;
            _sessionService = sessionService;

            // Subscribe to search text changes for live filtering
            PropertyChanged += (s, e) =>
            {
                // FilterProducts itself raises PropertyChanged for FilteredProducts, which neither
                // check matches, so re-filtering does not loop.
                if (e.PropertyName == nameof(SearchText) || e.PropertyName == nameof(SelectedCategory))
                {
                    FilterProducts();
                }
                if (e.PropertyName == nameof(SelectedCategory))
                {
                    // A null selection clears every category's IsSelected flag.
                    foreach (var cat in Categories)
                        cat.IsSelected = cat == SelectedCategory;
                }
            };

            // The load task is not awaited, so the constructor returns before any data arrives;
            // failures inside the try are turned into ErrorMessage.
            LoadDataAsync();
        }

        [RelayCommand]
        private void SelectCategory(CategoryDto category)
        {
            SelectedCategory = category;
        }

        [RelayCommand]
        private void SelectProduct(ProductDto product)
        {
            ProductSelected?.Invoke(this, product);
        }

        [RelayCommand]
        private void SubmitSearch()
        {
            var term = SearchText?.Trim();
            // Surrounding whitespace is ignored, and barcode codes are trimmed too, so " 789 "
            // matches a stored "789 ". The comparison is ordinal and case-sensitive, and nothing
            // is raised when no product matches.
            if (string.IsNullOrEmpty(term)) return;

            // When the exact term matches a product barcode, publish it as a barcode.
            if (Products.Any(p => MatchesBarcode(p, term)))
                BarcodeSubmitted?.Invoke(this, term);
        }

        /// <summary>True when the trimmed term equals one of the product's barcode codes.</summary>
        private static bool MatchesBarcode(ProductDto product, string term) =>
            product.Barcodes.Any(b => string.Equals(b.Code?.Trim(), term, StringComparison.Ordinal));

        [RelayCommand]
        private void ClearFilters()
        {
            // Each assignment triggers its own filter pass, so clearing filters twice.
            SearchText = string.Empty;
            SelectedCategory = null;
        }

        [RelayCommand]
        public async Task LoadDataAsync()
        {
            IsLoading = true;
            ErrorMessage = string.Empty;

            try
            {
                // Use the active store id.
                _currentStoreId = _sessionService.StoreId;
                // Stops before any service call; the finally block would also reset IsLoading.
                if (_currentStoreId == null)
                {
                    ErrorMessage = "Sessão inválida. Faça login novamente.";
                    IsLoading = false;
                    return;
                }

                // Load categories
                var categories = await _productService.GetCategoriesAsync(_currentStoreId.Value);
                // A null result leaves the existing categories as they were.
                if (categories != null)
                {
                    // Preserve the selection across a data reload so it isn't reset
                    var previousSelectedId = SelectedCategory?.Id;

                    Categories.Clear();
                    // Add "All" category
                    Categories.Add(new CategoryDto { Id = Guid.Empty, Name = "Todos", Icon = "🏪", IsActive = true });

                    foreach (var cat in categories.Where(c => c.IsActive))
                    {
                        // Map category names to icons if needed
                        if (string.IsNullOrEmpty(cat.ImageCachePath))
                        {
                            // An icon is derived from the name only when the category has no
                            // cached image path.
                            cat.Icon = MapCategoryIcon(cat.Name);
                        }
                        Categories.Add(cat);
                    }

                    if (previousSelectedId.HasValue)
                    {
                        SelectedCategory = Categories.FirstOrDefault(c => c.Id == previousSelectedId.Value);
                    }
                }

                // Load products
                await LoadProductsAsync();
            }
            catch (Exception ex)
            {
                // Data loaded before the failing call stays in place.
                ErrorMessage = "Erro ao carregar dados: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task LoadProductsAsync()
        {
            if (_currentStoreId == null) return;

            // A single request whose Products are used as-is; a null response leaves Products,
            // BestSellers and the filter untouched.
            var response = await _productService.GetProductsAsync(_currentStoreId.Value, 2, null, null, true, 1, 1000);
            if (response != null)
            {
                Products.Clear();
                foreach (var product in response.Products)
                {
                    Products.Add(product);
                }

                // Top 4 best sellers
                BestSellers.Clear();
                // Simply the first four in the order the service returns them, or fewer if fewer
                // products came back.
                foreach (var product in response.Products.Take(4))
                {
                    BestSellers.Add(product);
                }

                FilterProducts();
            }
        }

        private void FilterProducts()
        {
            var filtered = Products.AsEnumerable();

            // Filter by selected category
            if (SelectedCategory != null && SelectedCategory.Id != Guid.Empty)
            {
                // When a real category is selected, products with null Categories are excluded.
                filtered = filtered.Where(p => p.Categories != null && p.Categories.Any(c => c.Id == SelectedCategory.Id));
            }

            // Filter by search text: names match by tokens, SKU by substring, barcode exactly.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Tokenize once outside the lambda.
                var nameTokens = TextSearch.Tokenize(SearchText);
                // Example: a search of "  abc " gives term "abc", which matches SKU "XABC1"
                // case-insensitively, but a barcode only if it is exactly "abc".
                var term = SearchText.Trim();
                filtered = filtered.Where(p =>
                    TextSearch.Matches(p.Name, nameTokens)
                    || p.Sku.Contains(term, StringComparison.OrdinalIgnoreCase)
                    || MatchesBarcode(p, term));
            }

            // Materialized once, so the grid collection and the prefetch see the same list.
            var results = filtered.ToList();
            FilteredProducts = new ObservableCollection<ProductDto>(results);

            PrefetchImages(results);
        }

        /// <summary>
        /// Warm the decoded-image cache for the first tiles in the POS grid.
        /// A failure here must not affect search, filtering or item selection.
        /// </summary>
        private static void PrefetchImages(System.Collections.Generic.IReadOnlyList<ProductDto> products)
        {
            try
            {
                // Products without a cache path are skipped, so fewer than PrefetchCount paths may
                // be requested.
                var paths = products
                    .Take(PrefetchCount)
                    .Select(p => p.ImageCachePath)
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Select(path => path!)
                    .ToList();

                if (paths.Count == 0) return;

                AsyncImage.Cache.Prefetch(paths, ProductCardDecodeWidth);
            }
            catch (Exception)
            {
                // Prefetch is a best-effort optimization only.
            }
        }

        private string MapCategoryIcon(string categoryName)
        {
            // The first matching check wins. For example, "Milkshake de Sorvete" gets 🥤 because
            // milkshake is tested before sorvete. Names matching nothing get the generic store
            // icon.
            var lower = categoryName.ToLower();

            if (lower.Contains("açaí")) return "🍨";
            if (lower.Contains("milkshake")) return "🥤";
            if (lower.Contains("sundae")) return "🍦";
            if (lower.Contains("casquinha") || lower.Contains("cone")) return "🍦";
            if (lower.Contains("bebida") || lower.Contains("drink")) return "🥤";
            if (lower.Contains("sorvete")) return "🍨";
            if (lower.Contains("picolé")) return "🍭";

            return "🏪";
        }

        public void SetOutdatedTerminalsNotice(string notice)
        {
            _latestOutdatedTerminalsNotice = notice;
            // Null shows nothing. A notice equal to the dismissed one stays hidden, while any
            // different text is shown again.
            OutdatedTerminalsNotice = notice != null && notice != _dismissedOutdatedTerminalsNotice
                ? notice
                : string.Empty;
        }

        [RelayCommand]
        private void DismissOutdatedTerminalsNotice()
        {
            // Records the latest pushed notice, so that same text stays suppressed by later
            // SetOutdatedTerminalsNotice calls.
            _dismissedOutdatedTerminalsNotice = _latestOutdatedTerminalsNotice;
            OutdatedTerminalsNotice = string.Empty;
        }

        public void ShowScanMessage(string message)
        {
            ScanMessage = message;
            // Created once and reused for all later messages.
            this._scanMessageTimer ??= new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(4)
            };
            // Restarting gives each new message the full four seconds. Removing before adding
            // keeps exactly one Tick subscription however often this runs.
            this._scanMessageTimer.Stop();
            this._scanMessageTimer.Tick -= this.OnScanMessageExpired;
            this._scanMessageTimer.Tick += this.OnScanMessageExpired;
            this._scanMessageTimer.Start();
        }

        private void OnScanMessageExpired(object? sender, EventArgs e)
        {
            // Stopping makes the timer fire once per message instead of every four seconds.
            this._scanMessageTimer?.Stop();
            ScanMessage = string.Empty;
        }
    }
}
