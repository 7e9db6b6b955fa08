/*
 * Runs a dialog that picks one product variant along one or two axes, either showing both axes at
 * once or in two steps. The constructor loads the first-axis options from VariantPicker. Choosing
 * a first value rebuilds the second-axis list and tries to keep the previous second value.
 * Choosing a second value, or a first value when there is only one axis, fixes SelectedVariant.
 * Each state change ends in Refresh, which raises notifications for the computed display
 * properties. Primary either advances a step or stores the choice in Result and closes, and
 * cancelling leaves Result null.
 */
using System.Collections.ObjectModel;
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Brilalin.LordaZo.Core.Models.Products;
using Brilalin.LordaZo.Core.Variants;

namespace Brilalin.LordaZo.Features.POS;

/// <summary>
/// Seletor de variante de um produto (cor/tamanho/etc.)
/// dialogo compacto: um passo (escolhe o eixo) ou dois (atributo + cor)
/// Na edição de um item do carrinho se preseleciona a combinação atual
/// </summary>
public partial class VariantPickerDialogViewModel : ObservableObject
{
    private readonly ProductDetailDto _product;
    private readonly IReadOnlyList<ProductVariantDto> _variants;
    /// <summary>
    /// Both Primary (confirm) and Cancel invoke this action, so the caller reads Result after the
    /// dialog closes to tell the two apart.
    /// </summary>
    private readonly Action _closeDialogAction;
    /// <summary>
    /// When true, the quantity stepper is hidden and the confirm button reads "CONTINUAR" instead
    /// of "ADICIONAR"/"SALVAR".
    /// </summary>
    private readonly bool _hasMoreSteps;

    [ObservableProperty]
    private string? _selectedFirstValue;

    [ObservableProperty]
    private ProductVariantDto? _selectedVariant;

    [ObservableProperty]
    private int _currentStep;

    [ObservableProperty]
    private bool _isEditMode;

    public ObservableCollection<VariantOptionItemViewModel> FirstOptions { get; } = new();
    public ObservableCollection<VariantOptionItemViewModel> SecondOptions { get; } = new();

    [ObservableProperty]
    private int _quantity = 1;

    public VariantPickerDialogViewModel(ProductDetailDto product, Action closeDialogAction, bool stepByStep = false, bool hasMoreSteps = false)
    {
        _product = product;
        // A null variant list becomes an empty one, so the LINQ queries in PriceText and Preselect
        // run without a null check.
        _variants = product.Variants ?? new List<ProductVariantDto>();
        _closeDialogAction = closeDialogAction;
        _hasMoreSteps = hasMoreSteps;
        IsStepByStep = stepByStep;

        ProductName = product.Name;
        HasSecondAxis = VariantPicker.HasSecondAxis(product.VariantAxes, _variants);
        FirstAxisName = VariantPicker.AxisName(product.VariantAxes, 0);
        SecondAxisName = VariantPicker.AxisName(product.VariantAxes, 1);

        foreach (var option in VariantPicker.FirstAxisOptions(product.VariantAxes, _variants))
        {
            FirstOptions.Add(new VariantOptionItemViewModel(option));
        }

        Refresh();
    }

    public string ProductName { get; }
    public bool IsStepByStep { get; }
    public bool HasSecondAxis { get; }
    public string FirstAxisName { get; }
    public string SecondAxisName { get; }
    /// <summary>
    /// FirstOptions changes do not notify this property by themselves, so Refresh raises it
    /// explicitly.
    /// </summary>
    public bool HasNoOptions => FirstOptions.Count == 0;

    /// <summary>quantidade só faz parte da venda quando o diálogo é o único passo do produto</summary>
    public bool ShowQuantity => !IsStepByStep && !_hasMoreSteps;

    public bool ShowFirstAxis => !IsStepByStep || CurrentStep == 0;
    public bool ShowSecondAxis => HasSecondAxis && (!IsStepByStep || CurrentStep == 1);

    public string SecondAxisHint => HasSecondAxis && SelectedFirstValue == null
        ? "Escolha " + FirstAxisName.ToLowerInvariant() + " primeiro"
        : string.Empty;

    public string StepTitle => CurrentStep == 0 || !HasSecondAxis
        ? "Escolha " + FirstAxisName
        : $"Escolha {SecondAxisName} ({SelectedFirstValue})";

    /// <summary>
    /// In step-by-step mode on the second axis, CurrentStep is 1 and this reads "Etapa 2 de 2". A
    /// single-axis product always reads "Etapa 1 de 1".
    /// </summary>
    public string ProgressText => HasSecondAxis ? $"Etapa {CurrentStep + 1} de 2" : "Etapa 1 de 1";

    /// <summary>preço da escolha completa, ou faixa "a partir de" quando só o eixo de cima foi escolhido</summary>
    public string PriceText
    {
        get
        {
            var brl = CultureInfo.GetCultureInfo("pt-BR");

            if (SelectedVariant != null)
            {
                // Quantity multiplies the price only while the stepper is visible. For example,
                // 10.50 × 3 gives "R$ 31,50" in pt-BR formatting. Otherwise the unit price is
                // shown.
                return "R$ " + (SelectedVariant.Price * (ShowQuantity ? Quantity : 1)).ToString("N2", brl);
            }

            // With no full choice yet, only active variants count. Prices 20 and 25 give "a partir
            // de R$ 20,00", and equal prices show one plain price. With no active variants, the
            // product's own price is used.
            var prices = _variants.Where(v => v.IsActive).Select(v => v.Price).ToList();
            if (prices.Count == 0)
            {
                return "R$ " + _product.Price.ToString("N2", brl);
            }

            var min = prices.Min();
            var max = prices.Max();
            return min == max ? "R$ " + min.ToString("N2", brl) : "a partir de R$ " + min.ToString("N2", brl);
        }
    }

    /// <summary>passo intermediário (escolher "tamanho") → botão "AVANÇAR"</summary>
    public bool PrimaryAdvances => IsStepByStep && HasSecondAxis && CurrentStep == 0;

    public bool CanPrimary => PrimaryAdvances ? SelectedFirstValue != null : SelectedVariant != null;

    public string PrimaryText => PrimaryAdvances ? "AVANÇAR" : _hasMoreSteps ? "CONTINUAR" : IsEditMode ? "SALVAR" : "ADICIONAR";

    /// <summary>no passo 2 do modo passo a passo o botão volta em vez de cancelar</summary>
    public bool SecondaryGoesBack => IsStepByStep && CurrentStep == 1;

    public string SecondaryText => SecondaryGoesBack ? "VOLTAR" : "CANCELAR";

    /// <summary>
    /// a variante escolhida (null quando cancelou)
    /// </summary>
    public ProductVariantDto? Result { get; private set; }

    /// <summary>
    /// pré-seleciona a variante informada pelos eixos dela - usado para editar um item do carrinho
    /// </summary>
    public void Preselect(Guid variantId)
    {
        // An unknown or inactive id leaves the dialog untouched, and edit mode stays off.
        var variant = _variants.FirstOrDefault(v => v.Id == variantId && v.IsActive);
        if (variant == null)
        {
            return;
        }

        IsEditMode = true;

        // If the variant's first-axis value is not offered, edit mode is on but nothing is
        // selected, so the user must choose again.
        var first = FirstOptions.FirstOrDefault(o => o.Value == variant.Option1Value);
        if (first == null)
        {
            return;
        }

        // This call must come before the lookup below, because SelectFirst rebuilds SecondOptions.
        // The second option is then matched by variant id, not by its display value.
        SelectFirst(first);

        var second = SecondOptions.FirstOrDefault(o => o.Option.Variant?.Id == variant.Id);
        if (second != null)
        {
            SelectSecond(second);
        }
    }

    [RelayCommand]
    private void SelectFirst(VariantOptionItemViewModel? item)
    {
        if (item == null)
        {
            return;
        }

        foreach (var option in FirstOptions)
        {
            // Reference comparison marks only the clicked instance, even if two items share a
            // value.
            option.IsSelected = ReferenceEquals(option, item);
        }

        // The old second-axis value is read before SelectedVariant is overwritten, so that
        // changing the first value can keep the same second value.
        var previousSecond = SelectedVariant?.Option2Value;
        SelectedFirstValue = item.Value;

        SecondOptions.Clear();

        if (!HasSecondAxis)
        {
            // With a single axis, each first-axis option already carries its variant, so one click
            // completes the choice.
            SelectedVariant = item.Option.Variant;
        }
        else
        {
            foreach (var option in VariantPicker.SecondAxisOptions(_product.VariantAxes, _variants, item.Value))
            {
                SecondOptions.Add(new VariantOptionItemViewModel(option));
            }

            // For example, if the previous choice was M/Azul and the user picks G, Azul is
            // reselected when G offers it. Otherwise SelectedVariant becomes null, and CanPrimary
            // stays false until a second value is chosen.
            var carried = SecondOptions.FirstOrDefault(o => o.Value == previousSecond);
            if (carried != null)
            {
                carried.IsSelected = true;
                SelectedVariant = carried.Option.Variant;
            }
            else
            {
                SelectedVariant = null;
            }
        }

        Refresh();
    }

    [RelayCommand]
    private void SelectSecond(VariantOptionItemViewModel? item)
    {
        if (item == null)
        {
            return;
        }

        foreach (var option in SecondOptions)
        {
            option.IsSelected = ReferenceEquals(option, item);
        }

        SelectedVariant = item.Option.Variant;
        Refresh();
    }

    [RelayCommand]
    private void Primary()
    {
        // The command declares no CanExecute, so this check is what blocks confirming or advancing
        // without a selection.
        if (!CanPrimary)
        {
            return;
        }

        if (PrimaryAdvances)
        {
            // Advancing keeps any second-axis value carried over by SelectFirst, so step 2 may
            // already allow confirming.
            CurrentStep = 1;
            Refresh();
            return;
        }

        // Only the variant goes into Result. Quantity stays on this view model for the caller to
        // read.
        Result = SelectedVariant;
        _closeDialogAction();
    }

    [RelayCommand]
    private void Secondary()
    {
        // Going back keeps both selections, so advancing again returns to the same state.
        if (SecondaryGoesBack)
        {
            CurrentStep = 0;
            Refresh();
            return;
        }

        Cancel();
    }

    [RelayCommand]
    private void Cancel()
    {
        Result = null;
        _closeDialogAction();
    }

    [RelayCommand]
    private void IncrementQuantity()
    {
        Quantity++;
        Refresh();
    }

    [RelayCommand]
    private void DecrementQuantity()
    {
        // Quantity has a floor of 1 and no upper bound. Refresh still runs, so PriceText
        // recomputes either way.
        if (Quantity > 1)
        {
            Quantity--;
        }

        Refresh();
    }

    /// <summary>
    /// The computed properties have no backing fields, so any new computed property must be listed
    /// here or the bound UI will not update.
    /// </summary>
    private void Refresh()
    {
        OnPropertyChanged(nameof(ShowFirstAxis));
        OnPropertyChanged(nameof(ShowSecondAxis));
        OnPropertyChanged(nameof(SecondAxisHint));
        OnPropertyChanged(nameof(StepTitle));
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(PriceText));
        OnPropertyChanged(nameof(PrimaryAdvances));
        OnPropertyChanged(nameof(CanPrimary));
        OnPropertyChanged(nameof(PrimaryText));
        OnPropertyChanged(nameof(SecondaryGoesBack));
        OnPropertyChanged(nameof(SecondaryText));
        OnPropertyChanged(nameof(HasNoOptions));
    }
}
