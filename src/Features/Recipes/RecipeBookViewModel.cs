using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brilalin.LordaZo.Core.Models.Products;
using Brilalin.LordaZo.Core.Models.Recipes;
using Brilalin.LordaZo.Core.Search;
using Brilalin.LordaZo.Core.Services.Interfaces;

namespace Brilalin.LordaZo.Features.Recipes;
public partial class RecipeBookViewModel : ObservableObject
{
    private readonly IRecipeBookService _recipeBookService;
    private readonly IProductService _productService;
    private readonly ISessionService _sessionService;

    public RecipeBookViewModel(
        IRecipeBookService recipeBookService,
        IProductService productService,
        ISessionService sessionService)
    {
        _recipeBookService = recipeBookService;
        _productService = productService;
        _sessionService = sessionService;

        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(SearchText) or nameof(SelectedCategory))
                ApplyFilters();
            // Keeps exactly one chip marked: the one that is the same instance as
            // SelectedCategory, not one that merely shares its Id.
            if (e.PropertyName == nameof(SelectedCategory))
                foreach (var c in Categories)
                    c.IsSelected = ReferenceEquals(c, SelectedCategory);
        };
    }

    public event EventHandler<Guid>? AddToCartRequested;
    public event EventHandler? BackToSalesRequested;

    /// <summary>
    /// True when the list pane should be on screen. The detail pane sits on top of
    /// the same grid cell, so exactly one of the two is visible at any time.
    /// </summary>
    public bool IsListVisible => !IsDetailVisible;
    public bool HasSelectedRecipe => SelectedRecipe is not null;
    public string ResultCountLabel
    {
        get
        {
            var category = SelectedCategory is null || SelectedCategory.Id == Guid.Empty
                ? "Todas as categorias"
                : SelectedCategory.Name;

            var suffix = FilteredRecipes.Count == 1 ? "receita" : "receitas";
            return $"{FilteredRecipes.Count} {suffix} · {category}";
        }
    }

    /// <summary>
    /// When true, the view model considers local data authoritative and does
    /// not perform a background API fetch when the cache is present.
    /// </summary>
    public bool PreferLocalData { get; set; }

    [ObservableProperty] private ObservableCollection<RecipeSummaryDto> _filteredRecipes = new();
    [ObservableProperty] private ObservableCollection<CategoryDto> _categories = new();
    [ObservableProperty] private CategoryDto? _selectedCategory;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _isShowingCachedData;
    [ObservableProperty] private bool _isRefreshing;

    // ── Detail pane state ────────────────────────────────────────────────────
    // Which card is open. Cleared when the detail closes, so a refresh that
    // arrives after the user walked away cannot repaint a view that is gone.
    private Guid? _openRecipeId;

    // Everything the API gave us. The visible list is a filtered copy — filtering
    // is per category and per search term, so it must never touch this.
    private readonly List<RecipeSummaryDto> _allRecipes = new();

    // Session scope
    private Guid? _storeId;

    /// <summary>
    /// The recipe shown in the detail pane; null while it loads or when the pane is closed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsListVisible))]
    [NotifyPropertyChangedFor(nameof(HasSelectedRecipe))]
    private RecipeDetailDto? _selectedRecipe;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsListVisible))]
    private bool _isDetailVisible;

    [ObservableProperty]
    private bool _isDetailLoading;

    [ObservableProperty]
    private bool _canAddSelectedToCart;

    [RelayCommand]
    public async Task LoadAsync()
    {
        ErrorMessage = string.Empty;
        // The spinner shows only on a first load; with a list already painted, the reload happens
        // behind the existing cards.
        IsLoading = _allRecipes.Count == 0;

        try
        {
            _storeId = _sessionService.StoreId;

            if (!_storeId.HasValue)
            {
                ErrorMessage = "Sessão inválida. Faça login novamente.";
                return;
            }

            await LoadCategoriesAsync(_storeId.Value);

            // Cache first, always. The last list someone saw is better than
            // a spinner while we wait for a network we may not have.
            var cached = await _recipeBookService.GetCachedRecipesAsync(_storeId.Value);
            Publish(cached.Recipes);
            // Recomputed after the cache paint so an empty cache keeps the spinner while a cached
            // list hides it.
            IsLoading = _allRecipes.Count == 0;

            if (PreferLocalData)
            {
                IsShowingCachedData = true;
                return;
            }

            if (!cached.IsFromCache)
            {
                // Nothing came from the cache, so there is nothing to refresh.
                IsShowingCachedData = false;
                return;
            }

            // We painted something useful. Ask the API for a fresher list;
            // Publish skips the repaint when nothing actually changed.
            IsRefreshing = true;

            var fresh = await _recipeBookService.RefreshRecipesAsync(_storeId.Value);

            // A null refresh means the API gave nothing, so the cached list stays on screen and is
            // flagged as such.
            IsShowingCachedData = fresh is null;
            if (fresh is not null)
                Publish(fresh);
        }
        catch (Exception)
        {
            // With recipes already painted the error is swallowed, keeping the last list instead
            // of an error message.
            if (_allRecipes.Count == 0)
                ErrorMessage = "Não foi possível carregar o livro de receitas.";
        }
        finally
        {
            IsLoading = false;
            IsRefreshing = false;
        }
    }

    // ── Detail pane commands ─────────────────────────────────────────────────

    /// <summary>
    /// Opened from a card. Paints the cached detail immediately, then — unless the
    /// store prefers its own data — asks the API for the freshest one. The same two
    /// steps as the list: the detail opening must never depend on the network.
    /// </summary>
    [RelayCommand]
    private async Task OpenRecipeAsync(RecipeSummaryDto? recipe)
    {
        if (recipe is null || !_storeId.HasValue)
            return;

        ErrorMessage = string.Empty;

        // Open on the skeleton, not the previous recipe's numbers.
        IsDetailVisible = true;
        IsDetailLoading = true;
        // Cleared so the pane shows the skeleton and not the numbers of the previously opened
        // recipe.
        SelectedRecipe = null;
        CanAddSelectedToCart = false;
        _openRecipeId = recipe.Id;

        try
        {
            var cached = await _recipeBookService.GetCachedRecipeDetailAsync(_storeId.Value, recipe.Id);

            // A second card opened during the await replaces _openRecipeId; this result then
            // belongs to a pane that is gone and must not overwrite the newer one.
            if (!IsStillOpen(recipe.Id))
                return;

            // One picture, per recipe. The detail is the same definition the
            // summary names, so the photo that was on the card belongs here too.
            if (cached is not null && cached.ImageCachePath is null)
                cached.ImageCachePath = recipe.ImageCachePath;

            if (cached is not null)
            {
                SelectedRecipe = cached;
                // Whether the recipe can be sold comes from the summary card, not from the detail.
                CanAddSelectedToCart = recipe.IsSellable;
                IsDetailLoading = false;
            }

            if (PreferLocalData)
            {
                if (cached is null)
                    FailToOpen(recipe.Id);
                return;
            }

            var fresh = await _recipeBookService.RefreshRecipeDetailAsync(_storeId.Value, recipe.Id);

            // The same check after the network call: the user may have gone back to the list or
            // opened another card while the refresh ran.
            if (!IsStillOpen(recipe.Id))
                return;

            if (fresh is not null)
            {
                if (fresh.ImageCachePath is null)
                    fresh.ImageCachePath = recipe.ImageCachePath;

                SelectedRecipe = fresh;
                CanAddSelectedToCart = recipe.IsSellable;
            }
            else if (cached is null)
            {
                FailToOpen(recipe.Id);
            }
        }
        catch (Exception)
        {
            // A failure after the cached detail was painted keeps that detail on screen; only an
            // empty pane closes with an error.
            if (SelectedRecipe is null)
                FailToOpen(recipe.Id);
        }
        finally
        {
            // Only the request that still owns the pane may clear the loading flag; a stale one
            // would hide the skeleton of the newer request.
            if (IsStillOpen(recipe.Id))
                IsDetailLoading = false;
        }
    }

    [RelayCommand]
    private void BackToList()
    {
        // Clearing the id first makes any request still in flight see IsStillOpen as false.
        _openRecipeId = null;
        IsDetailVisible = false;
        SelectedRecipe = null;
    }

    [RelayCommand]
    private void BackToSales()
    {
        BackToSalesRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void AddToCart()
    {
        // The command returns early when there is no detail or the recipe is not sellable.
        if (SelectedRecipe is null || !CanAddSelectedToCart)
            return;

        // The detail carries the ProductId that is handed on to the sales screen.
        AddToCartRequested?.Invoke(this, SelectedRecipe.ProductId);
    }

    [RelayCommand]
    private void SelectCategory(CategoryDto? category)
    {
        SelectedCategory = category;
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
    }

    private bool IsStillOpen(Guid recipeId) => _openRecipeId == recipeId;

    /// <summary>
    /// Runs only for the recipe still open, so a late failure from an older request cannot close a
    /// pane the user has since moved on to.
    /// </summary>
    private void FailToOpen(Guid recipeId)
    {
        if (!IsStillOpen(recipeId))
            return;

        ErrorMessage = "Não foi possível abrir esta receita.";
        _openRecipeId = null;
        IsDetailVisible = false;
    }

    /// <summary>
    /// Standing on the screen nobody should see a reshuffled list, so we only
    /// touch the collection when the API disagrees with what is already painted.
    /// </summary>
    private void Publish(IReadOnlyList<RecipeSummaryDto> recipes)
    {
        // An equal list returns before any write, so FilteredRecipes keeps its instance and
        // ResultCountLabel is not raised again; the first call with an empty result and an empty
        // _allRecipes also returns here without filtering.
        if (SaysTheSame(_allRecipes, recipes))
            return;

        _allRecipes.Clear();
        _allRecipes.AddRange(recipes);
        ApplyFilters();
    }

    /// <summary>
    /// Compares position by position, so the same recipes in another order count as a change and
    /// cause a repaint. Fields left out of the comparison, such as ImageCachePath or
    /// ComponentNames, can change without the list being republished.
    /// </summary>
    private static bool SaysTheSame(IReadOnlyList<RecipeSummaryDto> current, IReadOnlyList<RecipeSummaryDto> incoming)
    {
        if (current.Count != incoming.Count)
            return false;

        for (var i = 0; i < current.Count; i++)
        {
            var a = current[i];
            var b = incoming[i];

            if (a.Id != b.Id
                || a.Status != b.Status
                || a.ComponentCount != b.ComponentCount
                || a.VariationCount != b.VariationCount
                || a.IsSellable != b.IsSellable
                || !string.Equals(a.Name, b.Name, StringComparison.Ordinal)
                || !string.Equals(a.CategoryName, b.CategoryName, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private async Task LoadCategoriesAsync(Guid storeId)
    {
        // A null categories result leaves the chip row as it was — the recipe list
        // itself still works, the user just loses a filter.
        var categories = await _productService.GetCategoriesAsync(storeId);
        if (categories is null)
            return;

        // Remembered by Id because the chip instances are rebuilt below; the old object would no
        // longer be in Categories.
        var previousId = SelectedCategory?.Id;

        Categories.Clear();
        // Guid.Empty marks the all-categories chip; ApplyFilters and ResultCountLabel treat that
        // Id as no filter.
        Categories.Add(new CategoryDto { Id = Guid.Empty, Name = "Todos", IsActive = true });
        foreach (var c in categories.Where(c => c.IsActive))
            Categories.Add(c);

        SelectedCategory = previousId is null
            ? Categories.FirstOrDefault()
            : Categories.FirstOrDefault(c => c.Id == previousId.Value) ?? Categories.FirstOrDefault();
    }

    private void ApplyFilters()
    {
        var filtered = _allRecipes.AsEnumerable();

        // Each recipe carries a single category. Match by Id first and fall back to a
        // case-insensitive display-name match for rows without a CategoryId.
        if (SelectedCategory is not null && SelectedCategory.Id != Guid.Empty)
        {
            var categoryId = SelectedCategory.Id;
            var categoryName = SelectedCategory.Name;
            // Recipes with a CategoryId are matched only by Id; the name is compared only when the
            // Id is absent.
            filtered = filtered.Where(r =>
                r.CategoryId == categoryId ||
                (r.CategoryId is null &&
                 string.Equals(r.CategoryName, categoryName, StringComparison.CurrentCultureIgnoreCase)));
        }

        var search = SearchText?.Trim();
        if (!string.IsNullOrEmpty(search))
        {
            // Tokenize once here instead of re-splitting the needle inside Matches for every recipe.
            var tokens = TextSearch.Tokenize(search);
            // A recipe matches on its own name or on any ingredient name with the same tokens.
            filtered = filtered.Where(r =>
                TextSearch.Matches(r.Name, tokens) ||
                r.ComponentNames.Any(n => TextSearch.Matches(n, tokens)));
        }

        // A new collection instance is assigned rather than modified in place, so bindings are
        // refreshed through the property change.
        FilteredRecipes = new ObservableCollection<RecipeSummaryDto>(filtered);
        // ResultCountLabel is computed, so it must be raised by hand after the count or category
        // changes.
        OnPropertyChanged(nameof(ResultCountLabel));
    }
}
